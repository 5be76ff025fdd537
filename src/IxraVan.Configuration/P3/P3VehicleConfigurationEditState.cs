namespace IxraVan.Configuration.P3;

/// <summary>
/// Represents an editor-facing configuration change while preserving the original baseline.
/// </summary>
/// <param name="ParameterStableId">Canonical parameter stable identifier.</param>
/// <param name="ParameterId">Canonical 1-based parameter identifier.</param>
/// <param name="OriginalValue">Baseline value loaded before editing began.</param>
/// <param name="NewValue">Current edited value.</param>
/// <param name="ResolvedChoiceId">Catalog choice identifier, or an empty string for a non-standard value.</param>
/// <param name="ResolvedLabelEn">English catalog label, or the non-standard fallback.</param>
/// <param name="ResolvedLabelRu">Russian catalog label, or the non-standard fallback.</param>
/// <param name="IsCatalogMatch">True when the value matches a catalog option by value.</param>
/// <param name="IsSelectableCatalogChoice">True when the matching catalog option can be chosen again.</param>
public sealed record P3VehicleConfigurationChange(
    string ParameterStableId,
    int ParameterId,
    byte OriginalValue,
    byte NewValue,
    string ResolvedChoiceId,
    string ResolvedLabelEn,
    string ResolvedLabelRu,
    bool IsCatalogMatch,
    bool IsSelectableCatalogChoice);

/// <summary>
/// Contains an immutable edit operation result and the resulting state.
/// </summary>
/// <param name="IsValid">True when the operation changed the edit state.</param>
/// <param name="FailureReason">Structured rejection reason.</param>
/// <param name="ManualValueFailureReason">Underlying manual-value rejection reason, when applicable.</param>
/// <param name="Value">Accepted value, or 0 when <see cref="IsValid"/> is false.</param>
/// <param name="CatalogOption">Matching catalog option, when one exists.</param>
/// <param name="State">Resulting state, or null when the operation was rejected.</param>
public readonly record struct P3VehicleConfigurationEditApplyResult(
    bool IsValid,
    P3VehicleConfigurationEditFailureReason FailureReason,
    P3VehicleConfigurationManualValueFailureReason ManualValueFailureReason,
    byte Value,
    P3VehicleConfigurationOption? CatalogOption,
    P3VehicleConfigurationEditState? State)
{
    /// <summary>True when the value exactly matches a catalog option.</summary>
    public bool IsCatalogMatch => CatalogOption is not null;

    /// <summary>True when the value matches a selectable catalog option.</summary>
    public bool IsSelectableCatalogChoice => CatalogOption?.IsSelectable == true;

    /// <summary>True when a valid manual value has no catalog match.</summary>
    public bool IsNonStandard => IsValid && !IsCatalogMatch;

    /// <summary>Resolved catalog stable identifier, or an empty string for non-standard values.</summary>
    public string ResolvedChoiceId => CatalogOption?.StableId ?? string.Empty;

    /// <summary>Resolved English label.</summary>
    public string ResolvedLabelEn => CatalogOption?.LabelEn ?? (IsValid ? "Non-standard value" : string.Empty);

    /// <summary>Resolved Russian label.</summary>
    public string ResolvedLabelRu => CatalogOption?.LabelRu ?? (IsValid ? "Нестандартное значение" : string.Empty);
}

/// <summary>
/// Immutable vehicle-configuration editing state with explicit original and current complete value arrays.
/// </summary>
public sealed class P3VehicleConfigurationEditState
{
    private readonly P3VehicleConfigurationSelection[] _selections;
    private readonly byte[] _originalValues;
    private readonly byte[] _currentValues;
    private readonly IReadOnlyList<P3VehicleConfigurationChange> _changes;

    /// <summary>
    /// Private so that every instance comes from Create or ApplyValue; the arrays passed in are
    /// owned by the new instance and never exposed directly, and the change list is computed once
    /// here.
    /// </summary>
    private P3VehicleConfigurationEditState(
        P3VehicleConfigurationSelection[] selections,
        byte[] originalValues,
        byte[] currentValues)
    {
        _selections = selections;
        _originalValues = originalValues;
        _currentValues = currentValues;
        _changes = BuildChanges(selections, originalValues, currentValues);
    }

    /// <summary>Exact original values captured when editing began.</summary>
    public ReadOnlyMemory<byte> OriginalValues => _originalValues.ToArray();

    /// <summary>Current exact edited values.</summary>
    public ReadOnlyMemory<byte> CurrentValues => _currentValues.ToArray();

    /// <summary>Ordered changes relative to the original values.</summary>
    public IReadOnlyList<P3VehicleConfigurationChange> Changes => _changes;

    /// <summary>True when any current value differs from its original value.</summary>
    public bool HasChanges => _changes.Count > 0;

    /// <summary>
    /// Creates an edit state from a nonempty canonical selection list.
    /// </summary>
    /// <param name="selections">Resolved selection state for every canonical parameter.</param>
    /// <returns>A new immutable edit state.</returns>
    public static P3VehicleConfigurationEditState Create(IReadOnlyList<P3VehicleConfigurationSelection> selections)
    {
        ArgumentNullException.ThrowIfNull(selections);
        // Rejects any list that is not the full canonical schema; the rest of the class indexes
        // arrays by parameterId - 1 and relies on slot n holding parameter n + 1.
        if (!P3VehicleConfigurationManualValueValidator.HasCanonicalSchema(selections))
        {
            throw new InvalidDataException("Для редактора конфигурации требуется полная каноническая схема 1..252.");
        }

        // Clones each selection's option lists so later changes to the caller's collections cannot
        // alter catalog lookups or change labels in this state.
        var cloned = selections.Select(CloneSelection).ToArray();
        var originalValues = cloned.Select(selection => selection.OriginalValue).ToArray();
        return new P3VehicleConfigurationEditState(
            cloned,
            originalValues,
            originalValues.ToArray());
    }

    /// <summary>Returns the current value for a canonical 1-based parameter identifier.</summary>
    /// <param name="parameterId">Canonical parameter identifier.</param>
    /// <returns>Current parameter value.</returns>
    public byte GetValue(int parameterId)
    {
        // The range check uses the current array length, which equals the selection count because
        // both come from the same cloned list.
        if (parameterId < 1 || parameterId > _currentValues.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(parameterId));
        }

        return _currentValues[parameterId - 1];
    }

    /// <summary>
    /// Applies manual input in the given format and returns the resulting state.
    /// </summary>
    public P3VehicleConfigurationEditApplyResult ApplyManualValue(
        int parameterId,
        string text,
        P3VehicleConfigurationManualValueFormat format)
    {
        var manual = P3VehicleConfigurationManualValueValidator.Validate(_selections, parameterId, text, format);
        if (!manual.IsValid)
        {
            // Only an unknown parameter keeps its own edit reason; every other validator failure
            // becomes ManualValueUnavailable, and the detailed cause is passed on as the manual
            // reason.
            var failure = manual.FailureReason == P3VehicleConfigurationManualValueFailureReason.ParameterUnknown
                ? P3VehicleConfigurationEditFailureReason.ParameterUnknown
                : P3VehicleConfigurationEditFailureReason.ManualValueUnavailable;
            return Invalid(failure, manual.FailureReason);
        }

        return ApplyValue(parameterId, manual.Value, manual.CatalogOption);
    }

    /// <summary>Applies manual input without an explicit format.</summary>
    public P3VehicleConfigurationEditApplyResult ApplyManualValue(int parameterId, string text)
    {
        var manual = P3VehicleConfigurationManualValueValidator.Validate(_selections, parameterId, text);
        if (!manual.IsValid)
        {
            var failure = manual.FailureReason == P3VehicleConfigurationManualValueFailureReason.ParameterUnknown
                ? P3VehicleConfigurationEditFailureReason.ParameterUnknown
                : P3VehicleConfigurationEditFailureReason.ManualValueUnavailable;
            return Invalid(failure, manual.FailureReason);
        }

        return ApplyValue(parameterId, manual.Value, manual.CatalogOption);
    }

    /// <summary>Applies a selectable catalog choice by stable identifier.</summary>
    public P3VehicleConfigurationEditApplyResult ApplyChoice(int parameterId, string choiceStableId)
    {
        if (parameterId < 1 || parameterId > _selections.Length)
        {
            return Invalid(P3VehicleConfigurationEditFailureReason.ParameterUnknown);
        }

        // Choice identifiers are compared ordinally, so case and culture must match exactly; a
        // null or unknown identifier gives ChoiceUnknown.
        var option = _selections[parameterId - 1].CatalogOptions.FirstOrDefault(
            candidate => string.Equals(candidate.StableId, choiceStableId, StringComparison.Ordinal));
        if (option is null)
        {
            return Invalid(P3VehicleConfigurationEditFailureReason.ChoiceUnknown);
        }

        // Catalog options that cannot be selected can still be reached through manual input or
        // Reset, but not chosen by identifier here.
        if (!option.IsSelectable)
        {
            return Invalid(P3VehicleConfigurationEditFailureReason.ChoiceNotSelectable);
        }

        // Choosing the value the parameter already holds is accepted and produces a new state with
        // no added change.
        return ApplyValue(parameterId, option.Value, option);
    }

    /// <summary>Resets one parameter to its original value without changing unrelated entries.</summary>
    public P3VehicleConfigurationEditApplyResult Reset(int parameterId)
    {
        if (parameterId < 1 || parameterId > _selections.Length)
        {
            return Invalid(P3VehicleConfigurationEditFailureReason.ParameterUnknown);
        }

        var originalValue = _originalValues[parameterId - 1];
        // The original value may match no catalog option, and then option is null and the result
        // reports a non-standard value. The first option with an equal value wins when several
        // share it.
        var option = _selections[parameterId - 1].CatalogOptions.FirstOrDefault(
            candidate => candidate.Value == originalValue);
        // A reset to a value that is already current is still reported as valid and still yields a
        // new state.
        return ApplyValue(parameterId, originalValue, option);
    }

    private P3VehicleConfigurationEditApplyResult ApplyValue(
        int parameterId,
        byte value,
        P3VehicleConfigurationOption? option)
    {
        // Copies before writing so the previous state keeps its values; each accepted edit yields
        // a new instance while original values and selections stay shared, since nothing writes to
        // them.
        var currentValues = _currentValues.ToArray();
        currentValues[parameterId - 1] = value;
        var state = new P3VehicleConfigurationEditState(_selections, _originalValues, currentValues);
        return new P3VehicleConfigurationEditApplyResult(
            true,
            P3VehicleConfigurationEditFailureReason.None,
            P3VehicleConfigurationManualValueFailureReason.None,
            value,
            option,
            state);
    }

    private static P3VehicleConfigurationEditApplyResult Invalid(
        P3VehicleConfigurationEditFailureReason reason,
        P3VehicleConfigurationManualValueFailureReason manualReason = P3VehicleConfigurationManualValueFailureReason.None)
    {
        // A rejected operation always carries value 0, no option and no state, so callers must
        // keep the state they already hold.
        return new P3VehicleConfigurationEditApplyResult(false, reason, manualReason, 0, null, null);
    }

    private static P3VehicleConfigurationSelection CloneSelection(P3VehicleConfigurationSelection selection)
    {
        var catalog = selection.CatalogOptions.ToArray();
        var selectable = selection.SelectableOptions.ToArray();
        return selection with
        {
            CatalogOptions = Array.AsReadOnly(catalog),
            SelectableOptions = Array.AsReadOnly(selectable)
        };
    }

    private static IReadOnlyList<P3VehicleConfigurationChange> BuildChanges(
        IReadOnlyList<P3VehicleConfigurationSelection> selections,
        IReadOnlyList<byte> originalValues,
        IReadOnlyList<byte> currentValues)
    {
        var changes = new List<P3VehicleConfigurationChange>();
        // Goes through slots in parameter order, so Changes is ordered by parameter identifier; a
        // slot set back to its original value drops out of the list.
        for (var offset = 0; offset < currentValues.Count; offset++)
        {
            var originalValue = originalValues[offset];
            var currentValue = currentValues[offset];
            if (originalValue == currentValue)
            {
                continue;
            }

            var selection = selections[offset];
            // Matches by value only and takes the first match, the same rule Reset uses; a value
            // with no catalog entry gets an empty choice identifier and the non-standard labels.
            var option = selection.CatalogOptions.FirstOrDefault(candidate => candidate.Value == currentValue);
            changes.Add(new P3VehicleConfigurationChange(
                selection.StableId,
                selection.Id,
                originalValue,
                currentValue,
                option?.StableId ?? string.Empty,
                option?.LabelEn ?? "Non-standard value",
                option?.LabelRu ?? "Нестандартное значение",
                option is not null,
                option?.IsSelectable ?? false));
        }

        return Array.AsReadOnly(changes.ToArray());
    }
}
