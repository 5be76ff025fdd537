/*
 * Validates a manually typed byte for a 1-based parameter against a list of selections. It first
 * checks that the list has the canonical catalog shape, then checks the parameter id, then parses
 * the text as hexadecimal or decimal into the schema range. Finally it looks up the catalog option
 * with that byte. Every failure comes back through Invalid with a reason rather than an exception;
 * only a null selections list throws. The records at the end carry catalog options, parameter
 * definitions and display rows.
 */
using System.Globalization;

namespace IxraVan.Configuration.P3;

public static class P3VehicleConfigurationManualValueValidator
{
    /// <summary>
    /// TryParse reads Minimum and Maximum from this schema, so accepted values are 0 through 255.
    /// </summary>
    public static P3VehicleConfigurationManualValueSchema Schema { get; }
        = new("uint8", 0, 255, "00", "FF");

    public static P3VehicleConfigurationManualValueResult Validate(
        IReadOnlyList<P3VehicleConfigurationSelection> selections,
        int parameterId,
        string? text)
    {
        ArgumentNullException.ThrowIfNull(selections);
        // The schema check runs before the id check, so a malformed list reports SchemaInvalid
        // even when the id is also out of range.
        if (!HasCanonicalSchema(selections)) {
            return Invalid(P3VehicleConfigurationManualValueFailureReason.SchemaInvalid, parameterId);
        }
        // Ids are 1-based: with 3 selections, only 1, 2 and 3 pass, and 0 or 4 give
        // ParameterUnknown.
        if (parameterId < 1 || parameterId > selections.Count) {
            return Invalid(P3VehicleConfigurationManualValueFailureReason.ParameterUnknown, parameterId);
        }

        var valueText = (text ?? string.Empty).Trim();
        if (valueText.Length == 0) {
            return Invalid(P3VehicleConfigurationManualValueFailureReason.ValueEmpty, parameterId);
        }

        // The format is guessed from the text: a "0x" prefix or any letter A–F means hexadecimal.
        // "10" is read as decimal 10, while "1A" becomes 26 and "FF" becomes 255.
        var looksHex = valueText.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            || valueText.Any(character => character is >= 'A' and <= 'F' or >= 'a' and <= 'f');
        return Validate(
            selections,
            parameterId,
            valueText,
            looksHex
                ? P3VehicleConfigurationManualValueFormat.Hexadecimal
                : P3VehicleConfigurationManualValueFormat.Decimal);
    }

    public static P3VehicleConfigurationManualValueResult Validate(
        IReadOnlyList<P3VehicleConfigurationSelection> selections,
        int parameterId,
        string? text,
        P3VehicleConfigurationManualValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(selections);
        if (!HasCanonicalSchema(selections)) {
            return Invalid(P3VehicleConfigurationManualValueFailureReason.SchemaInvalid, parameterId);
        }
        if (parameterId < 1 || parameterId > selections.Count) {
            return Invalid(P3VehicleConfigurationManualValueFailureReason.ParameterUnknown, parameterId);
        }
        var valueText = (text ?? string.Empty).Trim();
        if (valueText.Length == 0) {
            return Invalid(P3VehicleConfigurationManualValueFailureReason.ValueEmpty, parameterId);
        }
        // TryParse sets failure whenever it returns false, so the value here is present.
        if (!TryParse(valueText, parameterId, format, out var byteValue, out var failure)) {
            return failure!.Value;
        }

        var selection = selections[parameterId - 1];
        // No matching catalog option leaves option null, yet the result still reports success with
        // the parsed byte.
        var option = selection.CatalogOptions.FirstOrDefault(option => option.Value == byteValue);
        return new P3VehicleConfigurationManualValueResult(
            true,
            P3VehicleConfigurationManualValueFailureReason.None,
            parameterId,
            byteValue,
            format,
            option);
    }

    private static bool TryParse(
        string valueText,
        int parameterId,
        P3VehicleConfigurationManualValueFormat format,
        out byte byteValue,
        out P3VehicleConfigurationManualValueResult? failure)
    {
        byteValue = 0;
        failure = null;
        var numberText = valueText;
        NumberStyles styles;
        if (format == P3VehicleConfigurationManualValueFormat.Hexadecimal) {
            // Only one "0x" prefix is removed, and the rest must be hex digits only. So "0x"
            // alone, "0x-1" or " 0x 1" fail as ValueFormatInvalid before int parsing.
            if (numberText.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
                numberText = numberText[2..];
            }
            if (numberText.Length == 0 || !numberText.All(Uri.IsHexDigit)) {
                failure = Invalid(P3VehicleConfigurationManualValueFailureReason.ValueFormatInvalid, parameterId);
                return false;
            }
            styles = NumberStyles.AllowHexSpecifier;
        } else if (format == P3VehicleConfigurationManualValueFormat.Decimal) {
            // A leading sign is allowed, so "+7" gives 7. "-1" parses to -1 and then fails the
            // range check as ValueOutOfRange.
            styles = NumberStyles.AllowLeadingSign;
        } else {
            failure = Invalid(P3VehicleConfigurationManualValueFailureReason.ValueFormatInvalid, parameterId);
            return false;
        }

        // A parse failure on text made only of valid digits can only mean int overflow, so it is
        // reported as out of range. For example, decimal "99999999999" gives ValueOutOfRange,
        // while "1.5" gives ValueFormatInvalid.
        if (!int.TryParse(numberText, styles, CultureInfo.InvariantCulture, out var numeric)) {
            failure = Invalid(
                numberText.All(format == P3VehicleConfigurationManualValueFormat.Hexadecimal ? Uri.IsHexDigit : char.IsDigit)
                    ? P3VehicleConfigurationManualValueFailureReason.ValueOutOfRange
                    : P3VehicleConfigurationManualValueFailureReason.ValueFormatInvalid,
                parameterId);
            return false;
        }
        // Hex "100" parses to 256, which is above Maximum, so it fails here.
        if (numeric < Schema.Minimum || numeric > Schema.Maximum) {
            failure = Invalid(P3VehicleConfigurationManualValueFailureReason.ValueOutOfRange, parameterId);
            return false;
        }

        // The range check above keeps numeric within 0..255, so this cast cannot overflow.
        byteValue = checked((byte)numeric);
        return true;
    }

    internal static bool HasCanonicalSchema(IReadOnlyList<P3VehicleConfigurationSelection> selections)
    {
        // The list must hold exactly the catalog's expected count. Position i must carry id i+1
        // and a stable id matching that parameter.
        if (selections.Count != P3VehicleConfigurationCatalog.ExpectedParameterCount) {
            return false;
        }
        for (var index = 0; index < selections.Count; index++) {
            var expectedId = index + 1;
            var selection = selections[index];
            if (selection.Id != expectedId
                || !P3VehicleConfigurationStableIds.MatchesParameter(selection.StableId, expectedId)
                || !HasCanonicalOptions(selection, expectedId)) {
                return false;
            }
        }
        return true;
    }

    private static bool HasCanonicalOptions(
        P3VehicleConfigurationSelection selection,
        int parameterId)
    {
        // One flag for each possible byte value, so indexing by option.Value stays in bounds. A
        // second option with the same value fails the check.
        Span<bool> seenValues = stackalloc bool[256];
        foreach (var option in selection.CatalogOptions) {
            if (seenValues[option.Value]
                || !P3VehicleConfigurationStableIds.MatchesChoice(option.StableId, parameterId, option.Value)) {
                return false;
            }
            seenValues[option.Value] = true;
        }
        // Each selectable option must be marked selectable and must match some catalog option by
        // both ordinal stable id and value.
        foreach (var option in selection.SelectableOptions) {
            if (!option.IsSelectable
                || !selection.CatalogOptions.Any(catalogOption => string.Equals(
                    catalogOption.StableId,
                    option.StableId,
                    StringComparison.Ordinal)
                    && catalogOption.Value == option.Value)) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A failure always carries value 0, Decimal format and no option, whatever format was
    /// requested.
    /// </summary>
    private static P3VehicleConfigurationManualValueResult Invalid(
        P3VehicleConfigurationManualValueFailureReason failureReason,
        int parameterId) => new(
            false,
            failureReason,
            parameterId,
            0,
            P3VehicleConfigurationManualValueFormat.Decimal,
            null);
}

public sealed record P3VehicleConfigurationOption(
    string StableId,
    byte Value,
    string LabelEn,
    string LabelRu,
    bool IsSelectable);

public sealed record P3VehicleConfigurationDefinition(
    string StableId,
    int Id,
    string RawName,
    string NameEn,
    string NameRu,
    IReadOnlyList<P3VehicleConfigurationOption> Options);

/// <summary>
/// A display row for one parameter: the raw byte with its English and Russian texts, plus whether
/// the value is known.
/// </summary>
public sealed record P3VehicleConfigurationRow(
    int Id,
    string RawName,
    string NameEn,
    string NameRu,
    byte RawValue,
    string ValueEn,
    string ValueRu,
    bool IsKnown)
{
    /// <summary>
    /// Id 7 shows as "007".
    /// </summary>
    public string IdDisplay => Id.ToString("000", CultureInfo.InvariantCulture);
    /// <summary>
    /// RawValue 10 shows as "0A".
    /// </summary>
    public string HexDisplay => $"{RawValue:X2}";
}
