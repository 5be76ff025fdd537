namespace IxraVan.Configuration.P3;

/// <summary>
/// The minimum and maximum are held both as integers and as hex strings, and nothing here checks
/// that the two forms agree.
/// </summary>
public sealed record P3VehicleConfigurationManualValueSchema(
    string TypeId,
    int Minimum,
    int Maximum,
    string MinimumHex,
    string MaximumHex);

/// <summary>
/// Represents the outcome of a manual vehicle configuration value entry and validation operation.
/// </summary>
/// <remarks>Use this type to determine whether a manual value entry is valid, to understand the reason for
/// failure if not, and to access detailed information about the parsed value and its canonical form.</remarks>
/// <param name="IsValid">Indicates whether the manual value entry is valid and can be accepted for configuration updates.</param>
/// <param name="FailureReason">Specifies the reason for failure if <paramref name="IsValid"/> is <see langword="false"/>. If valid, this is
/// <see cref="P3VehicleConfigurationManualValueFailureReason.None"/>.</param>
/// <param name="ParameterId">The unique identifier of the configuration parameter being validated. This value is not checked by the result.</param>
/// <param name="Value">The normalized byte value extracted from the input. Only relevant if <paramref name="IsValid"/> is <see
/// langword="true"/>.</param>
/// <param name="Format">The format in which the input was provided (e.g., decimal or hexadecimal), as detected by the validation
/// process.</param>
/// <param name="CatalogOption">The matching P3 catalog option, if the resulting value corresponds to a known entry; otherwise <see langword="null"/> for a
/// non-standard value.</param>
public readonly record struct P3VehicleConfigurationManualValueResult(
    bool IsValid,
    P3VehicleConfigurationManualValueFailureReason FailureReason,
    int ParameterId,
    byte Value,
    P3VehicleConfigurationManualValueFormat Format,
    P3VehicleConfigurationOption? CatalogOption)
{
    public bool IsCatalogMatch => CatalogOption is not null;

    /// <summary>
    /// False when there is no catalog match, because a null option does not equal true.
    /// </summary>
    public bool IsSelectableCatalogChoice => CatalogOption?.IsSelectable == true;

    /// <summary>
    /// Matches IsCatalogMatch, so a catalog entry counts as standard even when it is not
    /// selectable.
    /// </summary>
    public bool IsStandardCatalogChoice => IsCatalogMatch;

    /// <summary>
    /// An invalid result is never non-standard, even though it has no catalog option.
    /// </summary>
    public bool IsNonStandard => IsValid && !IsCatalogMatch;

    /// <summary>
    /// Gets the stable identifier of the resolved choice, or an empty string if unavailable.
    /// </summary>
    public string ResolvedChoiceId => CatalogOption?.StableId ?? string.Empty;

    /// <summary>
    /// Gets the resolved English label of the catalog option, using a generic non-standard label when applicable.
    /// </summary>
    public string ResolvedLabelEn => CatalogOption?.LabelEn
        ?? (IsValid ? "Non-standard value" : string.Empty);

    /// <summary>
    /// Gets the resolved Russian label of the catalog option, using a generic non-standard label when applicable.
    /// </summary>
    public string ResolvedLabelRu => CatalogOption?.LabelRu
        ?? (IsValid ? "Нестандартное значение" : string.Empty);

    /// <summary>
    /// Gets the normalized uppercase hexadecimal representation of the value, or an empty string if invalid.
    /// </summary>
    public string NormalizedHex => IsValid ? $"{Value:X2}" : string.Empty;
}
