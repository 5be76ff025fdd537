/*
 * Immutable records for support diagnostics: four-part versions, per-stage durations and
 * timestamped events, compared by value.
 */
namespace IxraVan.SupportDiagnostics;

public sealed record SupportDiagnosticVersion(int Major, int Minor, int Patch, int Revision);

/// <summary>
/// Only Package may be null; the other three versions are required.
/// </summary>
public sealed record SupportDiagnosticProductVersions(
    SupportDiagnosticVersion Application,
    SupportDiagnosticVersion Updater,
    SupportDiagnosticVersion Server,
    SupportDiagnosticVersion? Package);

public sealed record SupportDiagnosticStageTiming(
    SupportDiagnosticStageKind Stage,
    long DurationMilliseconds);

/// <summary>
/// SafeCode may be null when an event has no code.
/// </summary>
public sealed record SupportDiagnosticEvent(
    DateTimeOffset OccurredAtUtc,
    SupportDiagnosticEventKind Kind,
    SupportDiagnosticSafeCode? SafeCode);
