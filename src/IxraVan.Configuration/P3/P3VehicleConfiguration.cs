/*
 * Loads a CSV reference of 252 configuration parameters, from a file path or an embedded resource,
 * and uses it to decode a diagnostic response into labeled rows. Both loaders pass raw bytes to
 * LoadBytes, which rejects content whose SHA-256 differs from ExpectedSha256. It then parses the
 * CSV, groups option rows by parameter and requires every id from 1 to 252. Decode expects that
 * list in id order: it checks the response header, length and an additive checksum, then maps each
 * value byte to the option with the same value. Neither class keeps state between calls.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace IxraVan.Configuration.P3;

/// <summary>
/// Загружает актуальный проверенный справочник CEM P3.
/// </summary>
public static class P3VehicleConfigurationCatalog
{
    /// <summary>
    /// Used both as the valid id range for catalog rows and as the parameter count a response must
    /// announce in its first byte.
    /// </summary>
    public const int ExpectedParameterCount = 252;
    public const string SchemaVersion = "p3-cem-r5f64524-options-en-ru.v1";
    /// <summary>
    /// Uppercase hex, matching the Convert.ToHexString output it is compared against ordinally.
    /// </summary>
    public const string ExpectedSha256 = "20EB86A5B610E452A270487D8C2D71BDEE9F1613684558541F6ABCE486630DBE";
    private const string EmbeddedResourceName = "IxraVan.Configuration.Data.VIDA.p3_cem_r5f64524_options_en_ru.csv";

    /// <summary>
    /// Options whose English or Russian label matches one of these, ignoring case and surrounding
    /// whitespace, stay in the list but are flagged as not selectable. The set includes the two
    /// fallback labels used by LoadBytes, so placeholder options are unselectable too.
    /// </summary>
    private static readonly HashSet<string> NonSelectableLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        "Faulty value",
        "Неправильное значение",
        "Parameter error",
        "Неверный параметр",
        "Undefined value",
        "Неопределяемая величина",
    };

    public static IReadOnlyList<P3VehicleConfigurationDefinition> Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Путь к справочнику конфигурации пустой.", nameof(path));
        }
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Не найден справочник конфигурации CEM P3.", path);
        }

        return LoadBytes(File.ReadAllBytes(path));
    }

    public static IReadOnlyList<P3VehicleConfigurationDefinition> LoadEmbedded()
    {
        using Stream stream = typeof(P3VehicleConfigurationCatalog).Assembly.GetManifestResourceStream(EmbeddedResourceName)
            ?? throw new InvalidDataException("Встроенный справочник конфигурации CEM P3 не найден.");
        using MemoryStream buffer = new();
        // The resource stream is copied into memory so the hash check in LoadBytes covers exactly
        // the bytes that are then parsed.
        stream.CopyTo(buffer);
        return LoadBytes(buffer.ToArray());
    }

    private static IReadOnlyList<P3VehicleConfigurationDefinition> LoadBytes(byte[] catalogBytes)
    {
        // The raw bytes are hashed before any decoding, so even a byte-order mark or different
        // line endings count as a mismatch.
        string catalogHash = Convert.ToHexString(SHA256.HashData(catalogBytes));
        if (!string.Equals(catalogHash, ExpectedSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Справочник CEM P3 не соответствует версии {SchemaVersion}: " +
                $"SHA-256 {catalogHash}, ожидается {ExpectedSha256}.");
        }

        // Any of the three newline styles ends a record, so a quoted field cannot span lines;
        // SplitCsvLine reports such a field as unclosed.
        string[] lines = Encoding.UTF8
            .GetString(catalogBytes)
            .Split(["\r\n", "\n", "\r"], StringSplitOptions.None);
        if (lines.Length == 0)
        {
            throw new InvalidDataException("Справочник конфигурации CEM P3 пустой.");
        }

        // Maps column names to positions case-insensitively, after stripping a BOM from each
        // header. ToDictionary throws on duplicate column names, and because SplitCsvLine is lazy,
        // an unclosed quote in the header throws here.
        Dictionary<string, int> headerMap = SplitCsvLine(lines[0])
            .Select(header => header.TrimStart('\uFEFF'))
            .Select((header, index) => new { header, index })
            .ToDictionary(item => item.header, item => item.index, StringComparer.OrdinalIgnoreCase);
        List<OptionCsvRow> rows = [];

        foreach (string line in lines.Skip(1))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            string[] cells = SplitCsvLine(line).ToArray();
            // Rows without a numeric parameter number, or with one outside 1..252, are dropped
            // silently; if a parameter loses every row this way, the completeness check below
            // reports it.
            if (!int.TryParse(GetCell(cells, headerMap, "parameterNoText"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parameterId))
            {
                continue;
            }
            if (parameterId is < 1 or > ExpectedParameterCount)
            {
                continue;
            }

            // Each CSV row is one option of one parameter, with the parameter names repeated
            // across rows; en-GB text wins over en-US. A hex value that does not parse throws from
            // byte.Parse, unlike the integer columns, which fall back.
            rows.Add(new OptionCsvRow(
                parameterId,
                GetCell(cells, headerMap, "parameterRawName").Trim(),
                FirstNonEmpty(GetCell(cells, headerMap, "parameterNameEnGb"), GetCell(cells, headerMap, "parameterNameEnUs")),
                GetCell(cells, headerMap, "parameterNameRu"),
                ParseIntOrMax(GetCell(cells, headerMap, "optionSort")),
                ParseHexByteOrZero(GetCell(cells, headerMap, "hexValue")),
                FirstNonEmpty(GetCell(cells, headerMap, "optionTextEnGb"), GetCell(cells, headerMap, "optionTextEnUs")),
                GetCell(cells, headerMap, "optionTextRu")));
        }

        // Groups keep rows in file order, so the first row of a parameter supplies its names.
        P3VehicleConfigurationDefinition[] definitions = rows
            .GroupBy(row => row.Id)
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                int parameterId = group.Key;
                OptionCsvRow first = group.First();
                // Rows with no label in either language are dropped. OrderBy is stable, so rows
                // with the same sort key, including unparseable ones mapped to int.MaxValue, keep
                // their file order.
                P3VehicleConfigurationOption[] options = group
                    .Where(row => !string.IsNullOrWhiteSpace(row.OptionEn) || !string.IsNullOrWhiteSpace(row.OptionRu))
                    .OrderBy(row => row.OptionSort)
                    .Select(row => new P3VehicleConfigurationOption(
                        P3VehicleConfigurationStableIds.Choice(parameterId, row.Value),
                        row.Value,
                        FirstNonEmpty(row.OptionEn, row.OptionRu, "Undefined value"),
                        FirstNonEmpty(row.OptionRu, row.OptionEn, "Неопределяемая величина"),
                        IsSelectableOption(row.OptionEn, row.OptionRu)))
                    .ToArray();
                // A parameter whose rows all lacked labels still gets one option, value 0x00,
                // marked not selectable.
                if (options.Length == 0)
                {
                    options =
                    [
                        new P3VehicleConfigurationOption(
                            P3VehicleConfigurationStableIds.Choice(parameterId, 0),
                            0x00,
                            "Undefined value",
                            "Неопределяемая величина",
                            false),
                    ];
                }

                return new P3VehicleConfigurationDefinition(
                    P3VehicleConfigurationStableIds.Parameter(parameterId),
                    group.Key,
                    FirstNonEmpty(first.RawName, group.Key.ToString("000", CultureInfo.InvariantCulture)),
                    FirstNonEmpty(first.NameEn, first.RawName),
                    FirstNonEmpty(first.NameRu, first.NameEn, first.RawName),
                    Array.AsReadOnly(options));
            })
            .ToArray();

        // Ids were already limited to 1..252 and grouped, so an empty result means exactly 252
        // definitions in ascending order, which is the shape Decode checks for.
        int[] missingIds = Enumerable.Range(1, ExpectedParameterCount)
            .Except(definitions.Select(definition => definition.Id))
            .ToArray();
        if (missingIds.Length > 0)
        {
            throw new InvalidDataException(
                "В справочнике CEM P3 нет параметров: " + string.Join(", ", missingIds));
        }

        return Array.AsReadOnly(definitions);
    }

    private static string GetCell(string[] cells, IReadOnlyDictionary<string, int> headerMap, string header)
        => headerMap.TryGetValue(header, out int index) && index >= 0 && index < cells.Length ? cells[index] : string.Empty;

    /// <summary>
    /// Unparseable sort keys become int.MaxValue, so those options sort last.
    /// </summary>
    private static int ParseIntOrMax(string text)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : int.MaxValue;

    private static byte ParseHexByteOrZero(string text)
    {
        string normalized = (text ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return 0x00;
        }
        if (normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[2..];
        }

        // Accepts an optional 0x prefix, so "0x1F" and "1f" both give 31; byte.Parse throws for
        // text above FF or with non-hex characters.
        return byte.Parse(normalized, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the first value with non-whitespace content, trimmed, or an empty string if there is
    /// none.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (string value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private static bool IsSelectableOption(string labelEn, string labelRu)
        => !NonSelectableLabels.Contains(labelEn.Trim()) && !NonSelectableLabels.Contains(labelRu.Trim());

    private sealed record OptionCsvRow(
        int Id,
        string RawName,
        string NameEn,
        string NameRu,
        int OptionSort,
        byte Value,
        string OptionEn,
        string OptionRu);

    /// <summary>
    /// Splits one CSV record on commas outside quotes. Quote characters toggle quoting and are
    /// dropped, and a doubled quote inside a quoted field yields one literal quote: a,"b,""c"""
    /// gives a and b,"c". Fields are not trimmed here.
    /// </summary>
    private static IEnumerable<string> SplitCsvLine(string line)
    {
        StringBuilder cell = new();
        bool quoted = false;
        for (int index = 0; index < line.Length; index++)
        {
            char current = line[index];
            if (current == '"')
            {
                if (quoted && index + 1 < line.Length && line[index + 1] == '"')
                {
                    cell.Append('"');
                    index++;
                    continue;
                }

                quoted = !quoted;
                continue;
            }

            if (current == ',' && !quoted)
            {
                yield return cell.ToString();
                cell.Clear();
                continue;
            }

            cell.Append(current);
        }

        // As this is an iterator, the exception is raised when enumeration reaches the end of the
        // line, not when the method is called.
        if (quoted)
        {
            throw new InvalidDataException("В справочнике CEM P3 не закрыто CSV-поле в кавычках.");
        }

        // The last field is emitted even when empty, so a trailing comma produces an extra empty
        // cell.
        yield return cell.ToString();
    }
}

/// <summary>
/// Декодирует ответ CEM F106 с конфигурацией автомобиля.
/// </summary>
public static class P3VehicleConfigurationDecoder
{
    /// <summary>
    /// Expects definitions in the order LoadBytes returns them. Throws InvalidDataException for a
    /// wrong count, length, catalog shape or checksum. A value byte without a matching option only
    /// produces an unknown-label row whose known flag is false.
    /// </summary>
    public static P3VehicleConfigurationSnapshot Decode(
        byte[] diagnosticData,
        IReadOnlyList<P3VehicleConfigurationDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(diagnosticData);
        ArgumentNullException.ThrowIfNull(definitions);
        if (diagnosticData.Length < 2)
        {
            throw new InvalidDataException("Ответ CEM F106 короче заголовка конфигурации.");
        }

        // Layout: byte 0 is the parameter count, byte 1 the checksum, then one value byte per
        // parameter in id order.
        int parameterCount = diagnosticData[0];
        if (parameterCount != P3VehicleConfigurationCatalog.ExpectedParameterCount)
        {
            throw new InvalidDataException(
                $"CEM F106 вернул {parameterCount} параметров вместо ожидаемых {P3VehicleConfigurationCatalog.ExpectedParameterCount}.");
        }

        // With 252 parameters the response must be exactly 254 bytes.
        int expectedLength = parameterCount + 2;
        if (diagnosticData.Length != expectedLength)
        {
            throw new InvalidDataException(
                $"Длина ответа CEM F106 {diagnosticData.Length}, " +
                $"ожидается {expectedLength} байта.");
        }

        if (definitions.Count != parameterCount ||
            definitions.Where((definition, index) => definition.Id != index + 1).Any())
        {
            throw new InvalidDataException("Справочник CEM P3 не содержит непрерывный список 1..252.");
        }

        byte checksumInPacket = diagnosticData[1];
        // The checksum covers only the value bytes, not the count byte.
        byte calculatedChecksum = CalculateChecksum(diagnosticData.AsSpan(2, parameterCount));
        if (checksumInPacket != calculatedChecksum)
        {
            throw new InvalidDataException(
                $"Checksum CEM F106 не совпадает: в ответе 0x{checksumInPacket:X2}, " +
                $"рассчитано 0x{calculatedChecksum:X2}.");
        }

        List<P3VehicleConfigurationRow> rows = new(parameterCount);
        for (int index = 0; index < parameterCount; index++)
        {
            P3VehicleConfigurationDefinition definition = definitions[index];
            byte rawValue = diagnosticData[index + 2];
            // If options share a value, the first in sort order wins.
            P3VehicleConfigurationOption? option = definition.Options.FirstOrDefault(candidate => candidate.Value == rawValue);
            rows.Add(new P3VehicleConfigurationRow(
                definition.Id,
                definition.RawName,
                definition.NameEn,
                definition.NameRu,
                rawValue,
                option?.LabelEn ?? $"Unknown in reference: 0x{rawValue:X2}",
                option?.LabelRu ?? $"Неизвестно в справочнике: 0x{rawValue:X2}",
                option is not null));
        }

        // ToArray stores a copy of the response, so later changes to the caller's array do not
        // affect the snapshot.
        return new P3VehicleConfigurationSnapshot(
            (byte)parameterCount,
            checksumInPacket,
            calculatedChecksum,
            rows.AsReadOnly(),
            diagnosticData.ToArray());
    }

    /// <summary>
    /// Adds the bytes modulo 256: 0xF0 and 0x20 sum to 0x110, giving 0x10. An empty span gives 0.
    /// </summary>
    public static byte CalculateChecksum(ReadOnlySpan<byte> configurationValues)
    {
        int sum = 0;
        foreach (byte value in configurationValues)
        {
            sum = (sum + value) & 0xFF;
        }

        return (byte)sum;
    }
}
