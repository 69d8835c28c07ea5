/*
 * Lists the two mouse buttons the contracts distinguish: Left and Right.
 */
namespace AutoPT.Application.Contracts;

public enum MouseButton
{
    Left,
    Right
}
