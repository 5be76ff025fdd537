/*
 * Lists the reasons a manually entered value can be rejected, with None meaning accepted.
 */
namespace IxraVan.Configuration.P3;

public enum P3VehicleConfigurationManualValueFailureReason
{
    None,
    SchemaInvalid,
    ParameterUnknown,
    ParameterNotWritable,
    ValueEmpty,
    ValueFormatInvalid,
    ValueOutOfRange
}
