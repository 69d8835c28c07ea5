using AutoPT.Desktop.Foundation;

namespace AutoPT.Domain.Settings;

/// <summary>
/// The automation settings of one edition, as LocalAutomationSettingsStore keeps them. The indexes
/// point into MainViewModel's ScanSpeeds, AttackButtons and PotionModes.
/// </summary>
internal sealed record AutomationSettings(
    int ScanSpeedIndex,
    int AttackButtonIndex,
    int PotionModeIndex,
    IReadOnlyList<SkillSettings> Skills,
    IReadOnlyList<PotionSettings> Potions);
