/*
 * Bundles a byte count, stored and calculated checksums, rows and diagnostic bytes.
 */
namespace IxraVan.Configuration.P3;

public sealed record P3VehicleConfigurationSnapshot(
    byte NumberOfBytes,
    byte StoredChecksum,
    byte CalculatedChecksum,
    IReadOnlyList<P3VehicleConfigurationRow> Rows,
    ReadOnlyMemory<byte> DiagnosticData)
{
    public int UnknownValueCount => Rows.Count(static row => !row.IsKnown);

    /// <summary>
    /// Shows only the stored checksum as two uppercase hex digits; 10 gives "0A".
    /// </summary>
    public string ChecksumDisplay => $"{StoredChecksum:X2}";
}
