namespace IxraVan.SupportDiagnostics;

/// <summary>
/// Unspecified is first, so it is the default that Create replaces with an inferred reason.
/// </summary>
public enum SupportDiagnosticFailureReason
{
    Unspecified,
    NullReference,
    InvalidOperation,
    CleanupFailed
}

public enum SupportDiagnosticFailureRole
{
    Primary,
    Secondary
}

public enum SupportDiagnosticFailureCause
{
    NoResponse,
    ValidationRejected,
    TransportFailure,
    Cancellation,
    InternalFailure,
    ProtocolRejected
}

/// <summary>
/// Named like the Data key families, so a stage stored under ixravan.configuration.stage parses.
/// </summary>
public enum SupportDiagnosticFailureStage
{
    Diagnostic,
    Configuration,
    Cleanup
}

public enum SupportDiagnosticOperationKind
{
    Diagnostic,
    Configuration
}

public enum SupportDiagnosticVariantKind
{
    P2,
    P3
}

public enum SupportDiagnosticNativeApi
{
    Write
}

public enum SupportDiagnosticSafeCode
{
}

public enum SupportDiagnosticReportDecisionKind
{
}

public enum SupportDiagnosticStageKind
{
}

public enum SupportDiagnosticEventKind
{
}

public enum SupportDiagnosticAdapterFamily
{
}

public sealed record SupportDiagnosticLogAttachment;
