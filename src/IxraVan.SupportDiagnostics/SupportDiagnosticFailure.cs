/*
 * Carries one support diagnostic failure as an immutable record: a correlation id, a timestamp,
 * the variant, the operation and stage, and the cause, role and reason of the failure. It also
 * holds an optional UDS service id and negative response code, plus optional native call
 * measurements.
 */
using System.Text.Json.Serialization;

namespace IxraVan.SupportDiagnostics;

public sealed record SupportDiagnosticFailure(
    Guid CorrelationId, DateTimeOffset OccurredAtUtc, SupportDiagnosticVariantKind Variant,
    SupportDiagnosticOperationKind Operation, SupportDiagnosticFailureStage Stage,
    SupportDiagnosticFailureCause Cause, SupportDiagnosticFailureRole Role,
    SupportDiagnosticFailureReason Reason, byte? ServiceId = null, byte? NegativeResponseCode = null)
{
    /// <summary>
    /// The native fields are left out of the serialized JSON when they are null, so a failure with
    /// no native call data writes none of these members.
    /// </summary>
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
