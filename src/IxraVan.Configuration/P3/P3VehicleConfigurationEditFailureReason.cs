/*
 * Lists the reasons an edit can fail, with None meaning no failure.
 */
namespace IxraVan.Configuration.P3;

public enum P3VehicleConfigurationEditFailureReason
{
    None,
    SchemaInvalid,
    ParameterUnknown,
    ChoiceUnknown,
    ChoiceNotSelectable,
    ManualValueUnavailable
}
