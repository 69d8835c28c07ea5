namespace AutoPT.Domain.Automation;

public sealed record AutomationOptions;
