/*
 * Two records: a held window's handle with its client size, and an empty frame record.
 */
using AutoPT.Domain.Geometry;

namespace AutoPT.Domain.Windowing;

public sealed record GameWindowSessionInfo(nint Handle, Size ClientSize);

public sealed record CapturedFrame;
