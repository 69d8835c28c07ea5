/*
 * Immutable potion row settings, with timing and threshold kept as text.
 */
namespace AutoPT.Desktop.Foundation;

internal sealed record PotionSettings(string Name, bool Enabled, string Key, string Seconds, string Threshold);
