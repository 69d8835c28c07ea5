/*
 * Two ways of delivering mouse input: as background messages or through the physical cursor.
 */
namespace AutoPT.Application.Contracts;

public enum MouseDeliveryMode
{
    BackgroundMessage,
    PhysicalCursor
}
