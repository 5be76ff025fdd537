using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxraVan.SupportDiagnostics;

/// <summary>
/// The record a capture hands to its sink: no correlation or variant, since the sink's owner adds
/// them. The native transfer fields are dropped from the JSON when null, as on
/// SupportDiagnosticFailure.
/// </summary>
public sealed record SupportDiagnosticFailureDetail(
    SupportDiagnosticOperationKind Operation, SupportDiagnosticFailureStage Stage,
    SupportDiagnosticFailureCause Cause, SupportDiagnosticFailureRole Role,
    SupportDiagnosticFailureReason Reason, byte? ServiceId = null, byte? NegativeResponseCode = null)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SupportDiagnosticNativeApi? NativeApi { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? NativeStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public uint? NativeRequestedCount { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public uint? NativeReportedCount { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public uint? NativeTimeoutMs { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? NativeElapsedMs { get; init; }
}

/// <summary>
/// One compact JSON text a record, so a line-based sink keeps one record a line.
/// </summary>
public static class SupportDiagnosticFailureDetailCodec
{
    public static string Encode(SupportDiagnosticFailureDetail detail) => JsonSerializer.Serialize(detail);
}
