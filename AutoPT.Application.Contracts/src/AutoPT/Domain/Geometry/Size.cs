namespace AutoPT.Domain.Geometry;

public readonly record struct Size(int Width, int Height);

/// <summary>
/// The client size the automation is laid out for.
/// </summary>
public static class LogicalFrame
{
    public static Size Size { get; } = new(1024, 768);
}
