/*
 * Declares an empty record that carries no members or data.
 */
namespace AutoPT.Domain.Vision;

public sealed record VisionSnapshot;
