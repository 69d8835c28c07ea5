/*
 * Always reports vision as not ready, with a fixed status text explaining why.
 */
using AutoPT.Application.Contracts;

namespace AutoPT.Infrastructure;

public sealed class UnavailableVisionCapability : IVisionCapability
{
    public bool IsReady => false;
    public string Status => "Bộ suy luận chưa được triển khai trong giai đoạn 1";
}
