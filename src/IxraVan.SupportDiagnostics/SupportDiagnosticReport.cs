/*
 * Defines an immutable diagnostic report record and a decision object that pairs a decision kind
 * and reason code with an optional report. Decisions can be created only inside this assembly,
 * because their constructor is internal.
 */
using System.Text.Json.Serialization;

namespace IxraVan.SupportDiagnostics;

public sealed record SupportDiagnosticReport(
    int SchemaVersion,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset IntervalStartsAtUtc,
    DateTimeOffset IntervalEndsAtUtc,
    SupportDiagnosticProductVersions Versions,
    Guid InstallationId,
    string SupportId,
    string VehicleFingerprintSha256,
    SupportDiagnosticVariantKind Variant,
    SupportDiagnosticAdapterFamily AdapterFamily,
    Guid[] OperationIds,
    Guid[] CorrelationIds,
    SupportDiagnosticSafeCode[] SafeCodes,
    SupportDiagnosticStageTiming[] StageTimings,
    SupportDiagnosticEvent[] Events)
{
    /// <summary>
    /// When serialized with System.Text.Json, a null array is left out of the output rather than
    /// written as null; Logs below follows the same rule.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SupportDiagnosticFailure[]? Failures { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SupportDiagnosticLogAttachment[]? Logs { get; init; }
}

public sealed class SupportDiagnosticReportDecision
{
    /// <summary>
    /// Code outside this assembly can read decisions but cannot create them, and the report may be
    /// null.
    /// </summary>
    internal SupportDiagnosticReportDecision(
        SupportDiagnosticReportDecisionKind kind,
        string safeReasonCode,
        SupportDiagnosticReport? report)
    {
        Kind = kind;
        SafeReasonCode = safeReasonCode;
        Report = report;
    }

    public SupportDiagnosticReportDecisionKind Kind { get; }
    public string SafeReasonCode { get; }
    public SupportDiagnosticReport? Report { get; }
}
