/*
 * Immutable settings for one indexed skill slot, with the cooldown kept as text.
 */
namespace AutoPT.Desktop.Foundation;

internal sealed record SkillSettings(int Index, bool Enabled, string Key, string Cooldown);
