/*
 * Turns an exception into a structured failure detail and, if a sink is given, writes its encoded
 * form to that sink. Report first writes the primary failure. It then writes up to seven secondary
 * Cleanup entries from a cleanup-error array in the exception's Data, and up to seven from the
 * inner exceptions of an AggregateException after the first. Create unwraps reflection and
 * aggregate wrappers, then maps the exception type to a cause. It also reads the stage, the
 * service id and negative response code, and the native measurements from fixed Data keys.
 * Anything thrown while capturing is swallowed.
 */
using System.Reflection;

namespace IxraVan.SupportDiagnostics;

public static class SupportDiagnosticFailureCapture
{
    public static void Report(Action<string>? sink, SupportDiagnosticOperationKind operation, SupportDiagnosticFailureStage stage,
        Exception error, SupportDiagnosticFailureReason reason = SupportDiagnosticFailureReason.Unspecified,
        SupportDiagnosticFailureRole role = SupportDiagnosticFailureRole.Primary)
    {
        // With no sink, nothing is created or encoded.
        if (sink is null)
        {
            return;
        }
        try
        {
            // Peels reflection wrappers here too, so the Data lookup and the AggregateException
            // check below see the real exception and not the wrapper.
            while (error is TargetInvocationException wrapper && wrapper.InnerException is not null)
            {
                error = wrapper.InnerException;
            }
            sink(SupportDiagnosticFailureDetailCodec.Encode(Create(operation, stage, error, reason, role)));
            // Exception.Data returns null for a missing key, so this pattern fails unless an
            // Exception[] was stored. Any items past the seventh are dropped.
            if (error?.Data["ixravan.configuration.cleanupErrors"] is Exception[] primaryCleanupErrors)
            {
                foreach (Exception cleanupError in primaryCleanupErrors.Take(7))
                {
                    sink(SupportDiagnosticFailureDetailCodec.Encode(Create(operation,
                        SupportDiagnosticFailureStage.Cleanup, cleanupError,
                        SupportDiagnosticFailureReason.CleanupFailed,
                        SupportDiagnosticFailureRole.Secondary)));
                }
            }
            // With ten inner exceptions, the items at indexes 1 to 7 are written and the last two
            // are dropped.
            if (error is AggregateException aggregate)
            {
                // This is a cleanup-dispose aggregate whose first item was reported above.
                foreach (Exception cleanupError in aggregate.InnerExceptions.Skip(1).Take(7))
                {
                    sink(SupportDiagnosticFailureDetailCodec.Encode(Create(operation,
                        SupportDiagnosticFailureStage.Cleanup, cleanupError,
                        SupportDiagnosticFailureReason.CleanupFailed,
                        SupportDiagnosticFailureRole.Secondary)));
                }
            }
        }
        catch (Exception)
        {
            // Capture never becomes a second failure.
        }
    }

    public static SupportDiagnosticFailureDetail Create(SupportDiagnosticOperationKind operation, SupportDiagnosticFailureStage stage,
        Exception error, SupportDiagnosticFailureReason reason = SupportDiagnosticFailureReason.Unspecified,
        SupportDiagnosticFailureRole role = SupportDiagnosticFailureRole.Primary)
    {
        // Each pass peels one TargetInvocationException or takes the first item of a non-empty
        // AggregateException, with at most eight passes. An empty aggregate or any other type
        // stops the loop and stays as the error.
        for (int depth = 0; depth < 8; depth++)
        {
            if (error is TargetInvocationException wrapper && wrapper.InnerException is not null)
            {
                error = wrapper.InnerException;
                continue;
            }
            if (error is not AggregateException aggregate || aggregate.InnerExceptions is not
                { Count: > 0 })
            {
                break;
            }
            // Protocol/configuration wrappers report their phase in Data. Otherwise native UDS
            // clients often put a more specific timeout or I/O exception first.
            error = aggregate.InnerExceptions[0];
        }
        // The stage in Data overrides the caller's stage only when it parses to a defined member.
        // A numeric string like "99" parses but fails IsDefined, so it is ignored.
        string? explicitStage = Text(error, "ixravan.configuration.stage");
        if (explicitStage is not null
            && Enum.TryParse(explicitStage, out SupportDiagnosticFailureStage parsedStage)
            && Enum.IsDefined(parsedStage))
        {
            stage = parsedStage;
        }
        // A reason is inferred only when the caller passed the zero value. Other exception types
        // leave it at zero.
        if (reason == default)
        {
            reason = error is NullReferenceException ? SupportDiagnosticFailureReason.NullReference
                : error is InvalidOperationException ? SupportDiagnosticFailureReason.InvalidOperation
                : reason;
        }
        // Type patterns never match null. A null error counts as ValidationRejected only when a
        // nonzero reason is in hand, and otherwise as InternalFailure.
        SupportDiagnosticFailureCause cause = error switch
        {
            TimeoutException => SupportDiagnosticFailureCause.NoResponse,
            InvalidDataException => SupportDiagnosticFailureCause.ValidationRejected,
            IOException => SupportDiagnosticFailureCause.TransportFailure,
            OperationCanceledException => SupportDiagnosticFailureCause.Cancellation,
            ArgumentException => SupportDiagnosticFailureCause.ValidationRejected,
            null when reason != default => SupportDiagnosticFailureCause.ValidationRejected,
            _ => SupportDiagnosticFailureCause.InternalFailure,
        };
        // Data values must be boxed as exactly this type, so an int stored under these keys reads
        // as null. For example, service 0x22 with NRC 0x31 gives ProtocolRejected. Service 0x7F or
        // a missing NRC clears both values and keeps the type-based cause.
        byte? serviceId = Value<byte>(error, "ixravan.diagnostic.service");
        byte? negativeResponseCode = Value<byte>(error, "ixravan.diagnostic.nrc");
        if (serviceId is > 0 and < 0x7f && negativeResponseCode is > 0)
        {
            cause = SupportDiagnosticFailureCause.ProtocolRejected;
        }
        else
        {
            serviceId = null;
            negativeResponseCode = null;
        }
        // Each native measurement prefers the diagnostic key and falls back to the configuration
        // TX key.
        int? nativeStatus = Value<int>(error, "ixravan.diagnostic.nativeStatus")
            ?? Value<int>(error, "ixravan.configuration.txStatus");
        uint? nativeRequested = Value<uint>(error, "ixravan.diagnostic.requested")
            ?? Value<uint>(error, "ixravan.configuration.txRequested");
        uint? nativeReported = Value<uint>(error, "ixravan.diagnostic.reported")
            ?? Value<uint>(error, "ixravan.configuration.txReported");
        uint? nativeTimeout = Value<uint>(error, "ixravan.diagnostic.timeoutMs")
            ?? Value<uint>(error, "ixravan.configuration.txTimeoutMs");
        long? nativeElapsed = Value<long>(error, "ixravan.diagnostic.elapsedMs")
            ?? Value<long>(error, "ixravan.configuration.txElapsedMs");
        SupportDiagnosticNativeApi? nativeApi = Value<SupportDiagnosticNativeApi>(error, "ixravan.diagnostic.nativeApi");
        if (!nativeApi.HasValue && Value<int>(error, "ixravan.configuration.txStatus") is not null)
        {
            // Current TX faults expose only the status. Report the phase and measurements
            // without burdening every caller with an unrelated existing wrapper signature.
            nativeApi = SupportDiagnosticNativeApi.Write;
        }
        // NativeApi is kept only if it is a defined member, and a negative elapsed value such as
        // -1 becomes null. Status and counts pass through unchecked.
        return new SupportDiagnosticFailureDetail(operation, stage, cause, role, reason, serviceId,
            negativeResponseCode)
        {
            NativeApi = nativeApi is { } known && Enum.IsDefined(known) ? known : null,
            NativeStatus = nativeStatus,
            NativeRequestedCount = nativeRequested,
            NativeReportedCount = nativeReported,
            NativeTimeoutMs = nativeTimeout,
            NativeElapsedMs = nativeElapsed is >= 0 ? nativeElapsed : null,
        };
    }

    /// <summary>
    /// Returns null for a null error, a missing key, a non-string value, or a lookup that throws.
    /// </summary>
    private static string? Text(Exception error, string key)
    {
        try
        {
            return error?.Data[key] as string;
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>
    /// Same guard as Text, but it yields a value only when the stored object is a boxed T.
    /// </summary>
    private static T? Value<T>(Exception error, string key) where T : struct
    {
        try
        {
            return error?.Data[key] is T value ? value : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
