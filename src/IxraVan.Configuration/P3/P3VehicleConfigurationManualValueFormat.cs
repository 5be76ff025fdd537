/*
 * Picks whether a manual value is read as decimal or hexadecimal.
 */
namespace IxraVan.Configuration.P3;

public enum P3VehicleConfigurationManualValueFormat
{
    Decimal,
    Hexadecimal
}
