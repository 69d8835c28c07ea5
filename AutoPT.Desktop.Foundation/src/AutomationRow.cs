namespace AutoPT.Desktop.Foundation;

/// <summary>
/// One editable skill or potion row of the automation panel. Key and Seconds stay raw strings
/// until a run starts; Threshold is used by potions only.
/// </summary>
public sealed class AutomationRow(string name, bool enabled, string key, string seconds, string threshold = "")
{
    public string Name { get; } = name;
    public bool Enabled { get; set; } = enabled;
    public string Key { get; set; } = key;
    public string Seconds { get; set; } = seconds;
    public string Threshold { get; set; } = threshold;
}
