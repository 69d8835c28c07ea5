/*
 * Names the two editions; automation settings are loaded and saved per edition.
 */
namespace AutoPT.Domain.Settings;

public enum ProductEdition
{
    Lite,
    Full
}
