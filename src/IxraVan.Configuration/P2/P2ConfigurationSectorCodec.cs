using System.Text;

namespace IxraVan.Configuration.P2;

/// <summary>Чистый декодер и патчер sector 303104..311296 для P2/M189.</summary>
public static class P2ConfigurationSector
{
    /// <summary>Физический offset sector.</summary>
    public const int FlashOffset = 0x04A000;
    /// <summary>Длина sector.</summary>
    public const int Length = 0x2000;
    /// <summary>Первый flash offset после sector.</summary>
    public const int FlashEndExclusive = FlashOffset + Length;
    /// <summary>Длина page записи.</summary>
    public const int WritePageLength = 0x200;
    /// <summary>Количество 512-байтных pages в sector.</summary>
    public const int WritePageCount = Length / WritePageLength;
    /// <summary>Смещение VIN.</summary>
    public const int VinOffset = 0x0B;
    /// <summary>Смещение фактического количества строк.</summary>
    public const int CountOffset = 0x100;
    /// <summary>Смещение простой контрольной суммы.</summary>
    public const int ChecksumOffset = 0x101;
    /// <summary>Смещение массива FSCP-значений параметров 1..140.</summary>
    public const int ValuesOffset = 0x102;

    /// <summary>Читает VIN без завершающего нуля и проверяет запрещенные для VIN символы I/O/Q.</summary>
    public static string ReadVin(ReadOnlySpan<byte> sector)
    {
        RequireSector(sector);
        var raw = sector.Slice(VinOffset, 17);
        foreach (var value in raw)
        {
            // Only uppercase letters and digits pass. Lowercase is rejected here, even though the
            // later VIN comparison ignores case.
            var valid = value is >= (byte)'A' and <= (byte)'Z' or >= (byte)'0' and <= (byte)'9';
            if (!valid || value is (byte)'I' or (byte)'O' or (byte)'Q')
                throw new InvalidDataException("P2 configuration sector VIN is invalid.");
        }
        // The VIN is the 17 bytes starting at 0x0B, and every byte has passed the ASCII check
        // above.
        return Encoding.ASCII.GetString(raw);
    }

    /// <summary>Декодирует обязательные 140 записей и контрольную сумму 0x101.</summary>
    public static IReadOnlyList<P2VehicleConfigurationRow> Decode(ReadOnlySpan<byte> sector)
    {
        RequireSector(sector);
        // The count byte must be exactly 140; any other value is rejected before the values are
        // read.
        if (sector[CountOffset] != P2VehicleConfigurationCatalog.ValueCount)
            throw new InvalidDataException("P2 configuration sector count is invalid.");
        return P2VehicleConfigurationCatalog.Decode(sector.Slice(ValuesOffset, P2VehicleConfigurationCatalog.ValueCount), sector[ChecksumOffset]);
    }

    /// <summary>
    /// Принимает первый Original только если две полные reads идентичны, VIN совпадает,
    /// count равен 140, checksum корректен, а каждый FSCP-код известен в локальном справочнике.
    /// </summary>
    public static byte[] ConfirmOriginal(ReadOnlySpan<byte> firstRead, ReadOnlySpan<byte> secondRead,
        string expectedVin)
    {
        RequireSector(firstRead);
        RequireSector(secondRead);
        // Both reads must be identical across all 0x2000 bytes, so a single unstable read prevents
        // a base image from being accepted.
        if (!firstRead.SequenceEqual(secondRead))
            throw new InvalidDataException("P2 configuration Original reads do not match.");
        if (!string.Equals(ReadVin(firstRead), expectedVin, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("P2 configuration Original VIN does not match.");
        // Every parameter the catalog defines must hold a code it knows; parameters it does not
        // define have no codes to check.
        if (Decode(firstRead).Any(row => !row.IsKnown && P2VehicleConfigurationCatalog.GetOptions(row.Id).Count > 0))
            throw new InvalidDataException("P2 configuration Original has an unknown FSCP code.");
        return firstRead.ToArray();
    }

    /// <summary>Проверка full-sector readback.</summary>
    public static void VerifyReadback(ReadOnlySpan<byte> expectedSector, ReadOnlySpan<byte> actualSector)
    {
        RequireSector(expectedSector);
        RequireSector(actualSector);
        if (!expectedSector.SequenceEqual(actualSector))
            throw new InvalidDataException("P2 configuration full-page readback does not match.");
    }

    /// <summary>
    /// Собирает полный 8 KiB образ из проверенного Original: обновляет только указанные
    /// FSCP-значения и checksum 0x101, без восстановления заводских данных.
    /// </summary>
    public static byte[] Apply(byte[] originalSector, string expectedVin,
        IReadOnlyDictionary<int, byte> edits)
    {
        ArgumentNullException.ThrowIfNull(originalSector);
        ArgumentNullException.ThrowIfNull(edits);
        // ReadVin also enforces the 0x2000-byte length before the VIN is compared.
        if (!string.Equals(ReadVin(originalSector), expectedVin, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("P2 configuration VIN does not match.");
        // The original is validated first, so edits are never built on a base image that fails
        // decoding.
        Decode(originalSector);
        if (edits.Count == 0)
            throw new InvalidDataException("P2 configuration has no changes.");
        // The image is cloned, so the caller's original array stays untouched.
        var next = (byte[])originalSector.Clone();
        foreach (var (parameterId, value) in edits)
        {
            if (parameterId is < 1 or > P2VehicleConfigurationCatalog.ValueCount)
                throw new InvalidDataException("P2 configuration parameter ID is invalid.");
            // Parameter N is stored at 0x102 + N - 1, so parameter 1 is at 0x102 and parameter 140
            // at 0x18D.
            next[ValuesOffset + parameterId - 1] = value;
        }
        // Edits that only repeat the current values are rejected, just like an empty edit set.
        if (next.AsSpan(ValuesOffset, P2VehicleConfigurationCatalog.ValueCount)
                .SequenceEqual(originalSector.AsSpan(ValuesOffset, P2VehicleConfigurationCatalog.ValueCount)))
            throw new InvalidDataException("P2 configuration is unchanged.");
        // The checksum covers only the 140 values and wraps modulo 256; the VIN and the count byte
        // are not included.
        byte sum = 0;
        foreach (var value in next.AsSpan(ValuesOffset, P2VehicleConfigurationCatalog.ValueCount))
            sum = (byte)(sum + value);
        next[ChecksumOffset] = sum;
        // Decoding the result rejects an image that fails decoding, for example one whose new
        // value is not in the catalog.
        Decode(next);
        return next;
    }

    private static void RequireSector(ReadOnlySpan<byte> sector)
    {
        if (sector.Length != Length)
            throw new InvalidDataException("P2 configuration sector must be 0x2000 bytes.");
    }
}

/// <summary>Одна FSCP-строка конфигурации sector 303104/M189, нумерация 1..140.</summary>
public sealed record P2VehicleConfigurationRow(
    int Id, string NameEn, string NameRu, byte Value, string ValueEn, string ValueRu, bool IsKnown);

/// <summary>Код одного selectable-варианта P2-конфигурации.</summary>
public sealed record P2VehicleConfigurationOption(
    int ParameterId, byte Value, string LabelEn, string LabelRu, bool IsSelectable);
