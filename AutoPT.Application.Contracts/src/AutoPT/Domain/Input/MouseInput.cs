using AutoPT.Application.Contracts;

namespace AutoPT.Domain.Input;

/// <summary>
/// X and Y are client-area coordinates.
/// </summary>
public sealed record MouseInput(MouseButton Button, int X, int Y);
