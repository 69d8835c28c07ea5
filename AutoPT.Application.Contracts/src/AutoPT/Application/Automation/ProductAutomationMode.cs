/*
 * Names the two automation modes a product can select: Lite and AI.
 */
namespace AutoPT.Application.Automation;

public enum ProductAutomationMode
{
    Lite,
    AI
}
