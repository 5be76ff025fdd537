/*
 * Holds one parameter's identifiers, optional names, its original byte with optional labels and a
 * known flag, plus catalog and selectable option lists.
 */
namespace IxraVan.Configuration.P3;

public sealed record P3VehicleConfigurationSelection(
    string StableId,
    int Id,
    string? RawName,
    string? NameEn,
    string? NameRu,
    byte OriginalValue,
    string? OriginalValueEn,
    string? OriginalValueRu,
    bool IsOriginalKnown,
    IReadOnlyList<P3VehicleConfigurationOption> CatalogOptions,
    IReadOnlyList<P3VehicleConfigurationOption> SelectableOptions);
