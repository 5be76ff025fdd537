/*
 * Turns a 140-byte block of one-byte configuration values into English and Russian parameter names
 * and option labels, and records edits to those values. The labels come from a CSV catalog
 * embedded in the assembly, which is loaded once on first use and rejected unless its SHA-256
 * matches a fixed hash and it yields exactly 129 parameters. The edit state keeps a cloned
 * original sector and a sorted map of pending edits, and every change returns a new state.
 * ProjectSector passes the original sector, the VIN and the edits to P2ConfigurationSector.Apply.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.VisualBasic.FileIO;

namespace IxraVan.Configuration.P2;

public static class P2VehicleConfigurationCatalog
{
    /// <summary>
    /// Parameter ids run from 1 to 140, and id n sits at index n-1 of the value block.
    /// </summary>
    public const int ValueCount = 140;
    private const string ResourceName = "IxraVan.Configuration.Data.VIDA.p2_cem_m30835f_55f_options_en_ru.csv";
    private const string ExpectedSha256 = "9D886A405520EFA750B77D67B5CDDE73DEE9EB1833657FE12DF89D60909FA4B0";
    /// <summary>
    /// An option whose English or Russian label matches one of these, ignoring case, is marked not
    /// selectable, and ApplyChoice refuses it.
    /// </summary>
    private static readonly HashSet<string> NonSelectableLabels = new(
        ["Faulty value", "Неправильное значение", "Parameter error", "Неверный параметр", "Undefined value", "Неопределяемая величина"],
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The default Lazy mode builds the catalog once across threads; if loading throws, every later
    /// access rethrows the same exception.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<int, Definition>> Definitions = new(LoadDefinitions);

    public static IReadOnlyList<P2VehicleConfigurationOption> GetOptions(int parameterId)
    {
        // Ids outside 1..140 throw. Ids in range but not in the catalog (11 of them, since exactly
        // 129 load) return an empty list.
        if (parameterId is < 1 or > ValueCount) throw new ArgumentOutOfRangeException(nameof(parameterId));
        if (!Definitions.Value.TryGetValue(parameterId, out var definition)) return [];
        // Options are ordered by the catalog sort column, where a missing or unparsable sort
        // counts as 0.
        return Array.AsReadOnly(definition.Options.OrderBy(item => item.Value.Sort).Select(item => new P2VehicleConfigurationOption(
            parameterId,
            item.Key,
            item.Value.NameEn,
            item.Value.NameRu,
            !NonSelectableLabels.Contains(item.Value.NameEn) && !NonSelectableLabels.Contains(item.Value.NameRu))).ToArray());
    }

    public static IReadOnlyList<P2VehicleConfigurationRow> Decode(ReadOnlySpan<byte> values, byte storedChecksum)
    {
        // Both the length and the checksum are checked before any catalog lookup, so a bad block
        // throws without producing any rows.
        if (values.Length != ValueCount) throw new InvalidDataException("P2 configuration length is invalid.");
        var sum = 0;
        // The checksum is the byte sum modulo 256: values 0xFF and 0x02 give 0x101 & 0xFF = 0x01.
        foreach (var value in values) sum = (sum + value) & 0xFF;
        if (sum != storedChecksum) throw new InvalidDataException("P2 configuration checksum does not match.");
        var definitions = Definitions.Value;
        var rows = new P2VehicleConfigurationRow[ValueCount];
        for (var index = 0; index < ValueCount; index++)
        {
            var parameterId = index + 1;
            var value = values[index];
            // A parameter missing from the catalog gets placeholder names such as "Parameter 007",
            // a hex label and a false known flag.
            if (!definitions.TryGetValue(parameterId, out var definition))
            {
                rows[index] = new(parameterId, $"Parameter {parameterId:000}", $"Параметр {parameterId:000}", value,
                    $"Unknown in reference: 0x{value:X2}", $"Неизвестно в справочнике: 0x{value:X2}", false);
                continue;
            }
            // A byte the catalog doesn't list, such as 0x1A, becomes "Unknown in reference: 0x1A"
            // and is flagged as unknown.
            if (!definition.Options.TryGetValue(value, out var option))
            {
                rows[index] = new(parameterId, definition.NameEn, definition.NameRu, value,
                    $"Unknown in reference: 0x{value:X2}", $"Неизвестно в справочнике: 0x{value:X2}", false);
                continue;
            }
            rows[index] = new(parameterId, definition.NameEn, definition.NameRu, value, option.NameEn, option.NameRu, true);
        }
        return Array.AsReadOnly(rows);
    }

    private static IReadOnlyDictionary<int, Definition> LoadDefinitions()
    {
        using var resource = typeof(P2VehicleConfigurationCatalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidDataException("Embedded P2 configuration catalog is missing.");
        using var buffer = new MemoryStream();
        resource.CopyTo(buffer);
        var bytes = buffer.ToArray();
        // The hash covers the raw bytes before parsing, so any change to the embedded file makes
        // loading fail.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), ExpectedSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Embedded P2 configuration catalog changed.");
        }
        using var stream = new MemoryStream(bytes);
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        using var parser = new TextFieldParser(reader)
        {
            TextFieldType = FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true,
        };
        parser.SetDelimiters(",");
        // Header names have a leading U+FEFF stripped and match case-insensitively; a duplicate
        // header makes ToDictionary throw.
        var columns = (parser.ReadFields() ?? throw new InvalidDataException("P2 configuration catalog is empty."))
            .Select((name, index) => (name, index)).ToDictionary(entry => entry.name.TrimStart('\uFEFF'), entry => entry.index, StringComparer.OrdinalIgnoreCase);
        var definitions = new Dictionary<int, Definition>();
        while (!parser.EndOfData)
        {
            var cells = parser.ReadFields() ?? throw new InvalidDataException("P2 catalog row is empty.");
            // Rows with a non-integer or out-of-range parameter number are skipped.
            if (!int.TryParse(Cell(cells, columns, "parameterNoText"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                || id is < 1 or > ValueCount) continue;
            // The English name falls back from GB to US to the raw name, and the Russian name
            // falls back to the English one.
            var nameEn = FirstNonempty(Cell(cells, columns, "parameterNameEnGb"), Cell(cells, columns, "parameterNameEnUs"), Cell(cells, columns, "parameterRawName"));
            var nameRu = FirstNonempty(Cell(cells, columns, "parameterNameRu"), nameEn);
            // The first row seen for an id fixes its names; later rows only add options.
            if (!definitions.TryGetValue(id, out var definition))
            {
                definition = new Definition(nameEn, nameRu, new());
                definitions.Add(id, definition);
            }
            // The parameter is registered before the hex check, so an id with no valid option
            // still counts toward 129 with an empty option list.
            var hex = Cell(cells, columns, "hexValue").Trim();
            if (!hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                || !byte.TryParse(hex.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)) continue;
            var optionEn = FirstNonempty(Cell(cells, columns, "optionTextEnGb"), Cell(cells, columns, "optionTextEnUs"));
            var optionRu = FirstNonempty(Cell(cells, columns, "optionTextRu"), optionEn);
            int.TryParse(Cell(cells, columns, "optionSort"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sort);
            // If a byte value appears more than once for a parameter, the first row wins.
            definition.Options.TryAdd(value, new Option(optionEn, optionRu, sort));
        }
        // Exactly 129 distinct ids must load, otherwise the catalog is rejected.
        if (definitions.Count != 129) throw new InvalidDataException("P2 configuration catalog parameter count changed.");
        return definitions;
    }

    /// <summary>
    /// A missing column or a short row gives an empty string; any other cell is trimmed.
    /// </summary>
    private static string Cell(string[] cells, IReadOnlyDictionary<string, int> columns, string name) =>
        columns.TryGetValue(name, out var index) && index < cells.Length ? cells[index].Trim() : string.Empty;
    /// <summary>
    /// Returns the first value that isn't whitespace, trimmed, or an empty string if there is none.
    /// </summary>
    private static string FirstNonempty(params string[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    private sealed record Definition(string NameEn, string NameRu, Dictionary<byte, Option> Options);
    private sealed record Option(string NameEn, string NameRu, int Sort);
}

/// <summary>
/// States never change their edit map. All states derived from one Create share the same cloned
/// sector array.
/// </summary>
public sealed class P2VehicleConfigurationEditState
{
    private readonly byte[] _originalSector;
    /// <summary>
    /// Holds only the parameters whose value differs from the original sector, in ascending id
    /// order.
    /// </summary>
    private readonly SortedDictionary<int, byte> _edits;

    private P2VehicleConfigurationEditState(byte[] originalSector, string vin, SortedDictionary<int, byte> edits)
    {
        _originalSector = originalSector;
        Vin = vin;
        _edits = edits;
    }

    public string Vin { get; }
    public bool HasChanges => _edits.Count > 0;
    /// <summary>
    /// Each read returns a separate copy of the edits.
    /// </summary>
    public IReadOnlyDictionary<int, byte> Changes => new ReadOnlyDictionary<int, byte>(new SortedDictionary<int, byte>(_edits));

    public static P2VehicleConfigurationEditState Create(byte[] originalSector, string expectedVin)
    {
        ArgumentNullException.ThrowIfNull(originalSector);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedVin);
        // Cloning means later writes to the caller's array don't change the state.
        var sector = (byte[])originalSector.Clone();
        var vin = P2ConfigurationSector.ReadVin(sector);
        // The VIN comparison ignores case, and a mismatch throws.
        if (!string.Equals(vin, expectedVin, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("P2 configuration VIN does not match.");
        P2ConfigurationSector.Decode(sector);
        return new P2VehicleConfigurationEditState(sector, vin, new SortedDictionary<int, byte>());
    }

    public byte GetValue(int parameterId)
    {
        ValidateParameterId(parameterId);
        // A pending edit wins; otherwise the value is read from the sector at ValuesOffset + id -
        // 1, so id 1 reads ValuesOffset itself.
        return _edits.TryGetValue(parameterId, out var value) ? value : _originalSector[P2ConfigurationSector.ValuesOffset + parameterId - 1];
    }

    public P2VehicleConfigurationEditState ApplyChoice(int parameterId, byte value)
    {
        ValidateParameterId(parameterId);
        // Only selectable catalog values pass. A parameter missing from the catalog has no
        // options, so any choice for it throws.
        if (!P2VehicleConfigurationCatalog.GetOptions(parameterId).Any(option => option.Value == value && option.IsSelectable))
            throw new InvalidDataException("P2 configuration choice is not selectable.");
        return WithValue(parameterId, value);
    }

    /// <summary>
    /// Accepts "0x1f", "1F" or "f" without a catalog check. Null, "0x" and "100" all throw.
    /// </summary>
    public P2VehicleConfigurationEditState ApplyManualHex(int parameterId, string text)
    {
        ValidateParameterId(parameterId);
        var span = (text ?? string.Empty).Trim().AsSpan();
        if (span.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) span = span[2..];
        if (span.Length is < 1 or > 2 || !byte.TryParse(span, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            throw new InvalidDataException("P2 configuration value must be one byte in hex.");
        return WithValue(parameterId, value);
    }

    public P2VehicleConfigurationEditState Reset(int parameterId)
    {
        ValidateParameterId(parameterId);
        // Reset writes back the original byte, and WithValue then drops the entry.
        return WithValue(parameterId, _originalSector[P2ConfigurationSector.ValuesOffset + parameterId - 1]);
    }

    public byte[] ProjectSector()
    {
        if (!HasChanges) throw new InvalidDataException("P2 configuration has no changes.");
        return P2ConfigurationSector.Apply(_originalSector, Vin, _edits);
    }

    /// <summary>
    /// Setting a value equal to the original removes the entry. With an original of 0x05, setting
    /// 0x07 records 0x07, and setting 0x05 again clears it so HasChanges turns false.
    /// </summary>
    private P2VehicleConfigurationEditState WithValue(int parameterId, byte value)
    {
        var next = new SortedDictionary<int, byte>(_edits);
        var original = _originalSector[P2ConfigurationSector.ValuesOffset + parameterId - 1];
        if (value == original) next.Remove(parameterId);
        else next[parameterId] = value;
        return new P2VehicleConfigurationEditState(_originalSector, Vin, next);
    }

    private static void ValidateParameterId(int parameterId)
    {
        if (parameterId is < 1 or > P2VehicleConfigurationCatalog.ValueCount) throw new ArgumentOutOfRangeException(nameof(parameterId));
    }
}
