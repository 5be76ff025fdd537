using System.Text.Json;
using IxraVan.SupportDiagnostics;

namespace IxraVan.Tests;

public class SupportDiagnosticsTests
{
    [Fact]
    public void ReportSendsThePrimaryRecordThenAtMostSevenCleanupRecords()
    {
        var error = new TimeoutException("no answer");
        // Nine cleanup errors are attached, but only seven are reported after the primary record.
        error.Data["ixravan.configuration.cleanupErrors"] =
            Enumerable.Range(0, 9).Select(index => (Exception)new IOException("close " + index)).ToArray();
        var records = new List<string>();

        SupportDiagnosticFailureCapture.Report(records.Add, SupportDiagnosticOperationKind.Configuration,
            SupportDiagnosticFailureStage.Configuration, error);

        Assert.Equal(8, records.Count);
        using var primary = JsonDocument.Parse(records[0]);
        Assert.Equal((int)SupportDiagnosticFailureRole.Primary, primary.RootElement.GetProperty("Role").GetInt32());
        // A timeout maps to the cause NoResponse.
        Assert.Equal((int)SupportDiagnosticFailureCause.NoResponse, primary.RootElement.GetProperty("Cause").GetInt32());
        // NativeApi is left out when there is no native status.
        Assert.False(primary.RootElement.TryGetProperty("NativeApi", out _));
        // All cleanup records encode the same way, so the exception messages do not appear in
        // them.
        Assert.All(records.Skip(1), record => Assert.Equal(SupportDiagnosticFailureDetailCodec.Encode(
            new(SupportDiagnosticOperationKind.Configuration, SupportDiagnosticFailureStage.Cleanup,
                SupportDiagnosticFailureCause.TransportFailure, SupportDiagnosticFailureRole.Secondary,
                SupportDiagnosticFailureReason.CleanupFailed)), record));
    }

    [Fact]
    public void StageFromDataIsTakenOnlyWhenDefined()
    {
        var defined = new Exception();
        defined.Data["ixravan.configuration.stage"] = "Cleanup";
        var undefined = new Exception();
        // "99" is not a defined stage, so the stage passed in is used.
        undefined.Data["ixravan.configuration.stage"] = "99";

        Assert.Equal(SupportDiagnosticFailureStage.Cleanup, Create(defined).Stage);
        Assert.Equal(SupportDiagnosticFailureStage.Diagnostic, Create(undefined).Stage);
    }

    [Fact]
    public void ReasonIsInferredOnlyWhenUnspecified()
    {
        var error = new InvalidOperationException();

        Assert.Equal(SupportDiagnosticFailureReason.InvalidOperation, Create(error).Reason);
        // An explicit reason overrides the one inferred from the exception type.
        Assert.Equal(SupportDiagnosticFailureReason.CleanupFailed, SupportDiagnosticFailureCapture.Create(
            SupportDiagnosticOperationKind.Diagnostic, SupportDiagnosticFailureStage.Diagnostic, error,
            SupportDiagnosticFailureReason.CleanupFailed).Reason);
    }

    [Fact]
    public void ServiceAndNegativeResponseAreKeptOnlyAsAValidPair()
    {
        var valid = new IOException();
        valid.Data["ixravan.diagnostic.service"] = (byte)0x22;
        valid.Data["ixravan.diagnostic.nrc"] = (byte)0x31;
        var invalid = new IOException();
        // 0x7F is refused as a service id, so both codes are dropped and the cause falls back to
        // TransportFailure.
        invalid.Data["ixravan.diagnostic.service"] = (byte)0x7F;
        invalid.Data["ixravan.diagnostic.nrc"] = (byte)0x31;

        var kept = Create(valid);
        var cleared = Create(invalid);

        Assert.Equal((SupportDiagnosticFailureCause.ProtocolRejected, (byte?)0x22, (byte?)0x31),
            (kept.Cause, kept.ServiceId, kept.NegativeResponseCode));
        Assert.Equal((SupportDiagnosticFailureCause.TransportFailure, (byte?)null, (byte?)null),
            (cleared.Cause, cleared.ServiceId, cleared.NegativeResponseCode));
    }

    [Fact]
    public void TxStatusAloneIsReportedAsWrite()
    {
        var error = new IOException();
        error.Data["ixravan.configuration.txStatus"] = 9;
        // A negative elapsed time is dropped, leaving NativeElapsedMs null.
        error.Data["ixravan.configuration.txElapsedMs"] = -1L;

        var detail = Create(error);

        Assert.Equal((SupportDiagnosticNativeApi?)SupportDiagnosticNativeApi.Write, detail.NativeApi);
        Assert.Equal(9, detail.NativeStatus);
        Assert.Null(detail.NativeElapsedMs);
    }

    [Fact]
    public void ReportJsonOmitsNullFailuresAndLogsAndNullNativeFields()
    {
        var version = new SupportDiagnosticVersion(1, 0, 0, 0);
        var failure = new SupportDiagnosticFailure(Guid.Empty, DateTimeOffset.UnixEpoch, SupportDiagnosticVariantKind.P3,
            SupportDiagnosticOperationKind.Configuration, SupportDiagnosticFailureStage.Configuration,
            SupportDiagnosticFailureCause.NoResponse, SupportDiagnosticFailureRole.Primary,
            SupportDiagnosticFailureReason.Unspecified) { NativeStatus = 7 };
        var report = new SupportDiagnosticReport(1, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch,
            DateTimeOffset.UnixEpoch, new(version, version, version, null), Guid.Empty, "S-1", "", default,
            default, [], [], [], [], []);

        using var bare = JsonDocument.Parse(JsonSerializer.Serialize(report));
        // A null list is omitted from the JSON, but an empty Logs list is still written as an
        // array.
        using var full = JsonDocument.Parse(JsonSerializer.Serialize(report with { Failures = [failure], Logs = [] }));

        Assert.False(bare.RootElement.TryGetProperty("Failures", out _));
        Assert.False(bare.RootElement.TryGetProperty("Logs", out _));
        Assert.Equal(0, full.RootElement.GetProperty("Logs").GetArrayLength());
        var written = full.RootElement.GetProperty("Failures")[0];
        Assert.Equal(7, written.GetProperty("NativeStatus").GetInt32());
        Assert.False(written.TryGetProperty("NativeApi", out _));
        // Only the native fields are omitted when null. ServiceId is written even when it is null.
        Assert.True(written.TryGetProperty("ServiceId", out _));
    }

    private static SupportDiagnosticFailureDetail Create(Exception error) => SupportDiagnosticFailureCapture.Create(
        SupportDiagnosticOperationKind.Diagnostic, SupportDiagnosticFailureStage.Diagnostic, error);
}
