/*
 * Builds per-parameter configuration choices by pairing snapshot rows with catalog definitions by
 * position, formats and checks fixed-width ASCII keys for parameters and their values, and
 * computes CEM configuration edits for a TFT cluster. Create requires both lists to hold exactly
 * the catalog's expected count, in ID order. The configuration block stores the parameter count in
 * byte 0, a checksum in byte 1 and parameter N at byte N+1. RequiresUpdate and Apply both go
 * through Create, so they reject the same malformed input.
 */
using System.Globalization;

namespace IxraVan.Configuration.P3;

/// <summary>Модель выбора UDS-конфигурации ECU P3.</summary>
public static class P3VehicleConfigurationSelectionModel
{
    /// <summary>Создает selectable-выбор для каждого параметра ровно в порядке ID 1..252.</summary>
    /// <exception cref="ArgumentNullException">Отсутствует текущий снимок или справочник.</exception>
    /// <exception cref="InvalidDataException">Полнота или порядок данных нарушены.</exception>
    public static IReadOnlyList<P3VehicleConfigurationSelection> Create(
        P3VehicleConfigurationSnapshot snapshot,
        IReadOnlyList<P3VehicleConfigurationDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(definitions);
        // Counts are checked before the loop so that indexing definitions[i] cannot run past
        // either list.
        if (snapshot.Rows.Count != P3VehicleConfigurationCatalog.ExpectedParameterCount
            || definitions.Count != P3VehicleConfigurationCatalog.ExpectedParameterCount)
            throw new InvalidDataException("Для выбора конфигурации требуется полный список 1..252.");
        var result = new P3VehicleConfigurationSelection[snapshot.Rows.Count];
        for (var i = 0; i < result.Length; i++)
        {
            var current = snapshot.Rows[i];
            var definition = definitions[i];
            // Position i must hold ID i+1 in both lists; one out-of-order or missing row rejects
            // the whole set rather than mispairing names and options.
            if (current.Id != i + 1 || definition.Id != current.Id)
                throw new InvalidDataException("Строки текущей конфигурации не совпадают со справочником 1..252.");
            // The selectable subset is kept alongside the full option list, so a current value
            // that is no longer selectable can still be labelled.
            var selectable = definition.Options.Where(option => option.IsSelectable).ToArray();
            result[i] = new P3VehicleConfigurationSelection(
                definition.StableId, current.Id,
                current.RawName, current.NameEn, current.NameRu,
                current.RawValue, current.ValueEn, current.ValueRu, current.IsKnown,
                definition.Options, Array.AsReadOnly(selectable));
        }
        return Array.AsReadOnly(result);
    }
}

/// <summary>Стабильный ASCII-ключ и проверка соответствия для строк UDS-справочника P3.</summary>
public static class P3VehicleConfigurationStableIds
{
    /// <summary>Формирует ключ параметра <c>p3.XXX</c>.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Параметр не входит в диапазон 1..252.</exception>
    public static string Parameter(int parameterId)
    {
        ValidateParameterId(parameterId);
        return "p3." + parameterId.ToString("000", CultureInfo.InvariantCulture);
    }

    /// <summary>Формирует ключ selectable-варианта <c>p3.XXX.NN</c> из двоичного значения.</summary>
    public static string Choice(int parameterId, byte value) =>
        $"{Parameter(parameterId)}.{value:X2}";

    internal static bool MatchesParameter(string? stableId, int parameterId)
    {
        // Six characters is "p3." plus three digits; the range check keeps each digit within 0..9
        // for the prefix comparison.
        if (stableId is null || stableId.Length != 6 || parameterId is < 1 or > P3VehicleConfigurationCatalog.ExpectedParameterCount) return false;
        return MatchesParameterPrefix(stableId, parameterId);
    }

    internal static bool MatchesChoice(string? stableId, int parameterId, byte value)
    {
        if (stableId is null || stableId.Length != 9 || parameterId is < 1 or > P3VehicleConfigurationCatalog.ExpectedParameterCount ||
            !MatchesParameterPrefix(stableId, parameterId)) return false;
        // Compares against uppercase hex to mirror Choice's X2 format: value 0xA7 must appear as
        // "A7", so "a7" does not match.
        return stableId[6] == '.' && stableId[7] == ToUpperHex(value >> 4) &&
            stableId[8] == ToUpperHex(value & 0xF);
    }

    /// <summary>
    /// Callers must check length and range first; for parameter 7 the expected digits are
    /// '0','0','7', and for 252 they are '2','5','2'.
    /// </summary>
    private static bool MatchesParameterPrefix(string stableId, int parameterId) =>
        stableId[0] == 'p' && stableId[1] == '3' && stableId[2] == '.' &&
        stableId[3] == '0' + parameterId / 100 &&
        stableId[4] == '0' + (parameterId / 10 % 10) &&
        stableId[5] == '0' + (parameterId % 10);

    private static char ToUpperHex(int value) => value < 10
        ? (char)('0' + value)
        : (char)('A' + value - 10);

    private static void ValidateParameterId(int parameterId)
    {
        if (parameterId is < 1 or > P3VehicleConfigurationCatalog.ExpectedParameterCount)
            throw new ArgumentOutOfRangeException(nameof(parameterId), parameterId,
                $"Идентификатор параметра должен быть в диапазоне 1..{P3VehicleConfigurationCatalog.ExpectedParameterCount}.");
    }
}

/// <summary>Изменения конфигурации CEM F106 для TFT-комбинации приборов.</summary>
public static class TftCemConfigurationEdits
{
    /// <summary>Возвращает true, если хотя бы один параметр отличается от требуемого значения.</summary>
    public static bool RequiresUpdate(ReadOnlySpan<byte> configuration, int sensors)
    {
        foreach (var (parameterId, value) in Create(configuration, sensors))
        {
            // Parameter N sits at byte N+1 because bytes 0 and 1 hold the count and checksum;
            // parameter 13 is read from byte 14.
            if (configuration[parameterId + 1] != value)
                return true;
        }
        return false;
    }

    /// <summary>Применяет требуемые значения и пересчитывает контрольную сумму в байте 1.</summary>
    public static byte[] Apply(ReadOnlySpan<byte> configuration, int sensors)
    {
        var edits = Create(configuration, sensors);
        var next = configuration.ToArray();
        // The checked cast cannot fail for the pairs Create returns, since every value is 1, 2 or
        // 4.
        foreach (var (parameterId, value) in edits)
            next[parameterId + 1] = checked((byte)value);
        // The sum covers bytes 2 onward, so it excludes the count and the checksum itself. An int
        // cannot overflow over at most 252 bytes of 255.
        var sum = 0;
        foreach (var value in next.AsSpan(2))
            sum += value;
        // Only the low byte is kept: a total of 0x1F3 stores 0xF3.
        next[1] = (byte)sum;
        return next;
    }

    /// <summary>Формирует пары (параметр, значение) для полной конфигурации из 252 параметров.</summary>
    /// <exception cref="InvalidDataException">Конфигурация неполная.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Количество датчиков не равно 1 или 2.</exception>
    public static (int, int)[] Create(ReadOnlySpan<byte> configuration, int sensors)
    {
        // Byte 0 must equal the expected parameter count; a shorter or partly filled block is
        // rejected before any index is read.
        if (configuration.Length != 254 || configuration[0] != P3VehicleConfigurationCatalog.ExpectedParameterCount)
            throw new InvalidDataException("Incomplete CEM F106 configuration.");
        if (sensors is not (1 or 2))
            throw new ArgumentOutOfRangeException(nameof(sensors));
        // Byte 113 is parameter 112. A nonzero value there is left as is, and only a zero value
        // gets the extra edit (112, 1).
        if (configuration[113] != 0)
            return new[] { (13, 4), (40, 2), (247, sensors) };
        return new[] { (13, 4), (40, 2), (112, 1), (247, sensors) };
    }
}
