/*
 * Exposes readiness and a status string, and IAutomationEngine inherits both.
 */
namespace AutoPT.Application.Contracts;

public interface IVisionCapability
{
    bool IsReady { get; }

    string Status { get; }
}
