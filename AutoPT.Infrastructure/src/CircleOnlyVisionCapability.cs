/*
 * Always reports vision as not ready, with a fixed status text.
 */
using AutoPT.Application.Contracts;

namespace AutoPT.Infrastructure;

public sealed class CircleOnlyVisionCapability : IVisionCapability
{
    public bool IsReady => false;
    public string Status => "AutoPT Lite không có vision";
}
