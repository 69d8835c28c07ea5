namespace AutoPT.Domain.Input;

/// <summary>
/// Key is named as the settings name it, e.g. "F1" or "1".
/// </summary>
public sealed record KeyInput(string Key);
