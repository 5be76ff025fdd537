/*
 * Writes one DIM setting over raw CAN through a J2534 adapter, owning native I/O through this
 * class's single lock root and ownership for the whole run. WriteAsync validates the setting, then
 * passes the lease-bound connection to Run. Run chooses the bus, opens and confirms a channel,
 * attaches a raw CAN session and runs the settings sequence. A failed cleanup is reported ahead of
 * any primary error, and a primary error is rethrown with its original stack.
 */
using IxraVan.Modules.P3.Dim.Mask1M80F500;
using IxraVan.Platform.J2534;

namespace IxraVan.Execution.Diagnostics;
public static class DimP3SettingsWriter
{
    // At most one DIM settings/reset operation may own native J2534/CAN I/O
    // in the process.
    private static readonly object NativeRoot = new();
    private static readonly J2534OperationOwnership Ownership = new(NativeRoot);
    public static async Task WriteAsync(
        DiagnosticAdapter adapter,
        byte setting,
        Action<int>? progress = null)
    {
        RequireFreeSetting(setting);
        var operation = await J2534OwnedOperationExecutor
            .ExecuteAsync(NativeRoot, Ownership, lease =>
        {
            var connection = J2534OwnedConnection.Load(lease, adapter.Library);
            return Task.FromResult(Run(
                connection,
                adapter,
                setting,
                progress));
        }).ConfigureAwait(false);
        if (!operation.Completion.CleanupSucceeded)
        {
            throw new DiagnosticAdapterCleanupException(
                operation.Completion.PrimaryError);
        }
        if (operation.Completion.PrimaryError is { } completionError)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                .Capture(completionError).Throw();
        }
    }

    /// <summary>
    /// Validation is repeated here because callers can reach Run directly with an existing
    /// connection. Run returns true only after the settings sequence finishes, and every failure
    /// throws. The byte is cast straight to Dim1M80F500Setting, so the accepted numbers must stay
    /// in step with that enum.
    /// </summary>
    internal static bool Run(
        J2534OwnedConnection connection,
        DiagnosticAdapter adapter,
        byte setting,
        Action<int>? progress = null)
    {
        RequireFreeSetting(setting);
        // Setting 5 selects pins 3/11 at 125000 baud, and settings 1 to 3 select pins 6/14 at
        // 500000 baud.
        bool highSpeed = setting == 5;
        connection.OpenDevice();
        var backend = new J2534OwnedRawCanBackend(
            adapter.Library,
            adapter.Vendor,
            adapter.Name,
            adapter.Registration);
        var request = backend.Network(
            highSpeed ? 3 : 6,
            highSpeed ? 11 : 14,
            highSpeed ? 125_000U : 500_000,
            false);
        var physical = J2534OwnedChannelPreparation.OpenFirst(
            connection,
            request.Plan,
            acceptFallbackBaudRate: true)
            ?? throw new IOException("DIM settings CAN preparation failed.");
        connection.ConfirmCanPins(physical, request.Pins, false);
        using var session = connection.AttachRawCan(
            physical.ChannelId,
            new J2534CanReplySurface(
                physical.ProtocolId,
                false,
                new uint[] { 1832u },
                backend.ReceivePolicy),
            128);
        session.PrepareReplies();
        Dim1M80F500Settings.Run(
            new DimDiagnosticRawIo(session),
            (Dim1M80F500Setting)setting,
            progress: progress);
        return true;
    }

    /// <summary>
    /// Values 1, 2, 3 and 5 pass; 0, 4 and 6 to 255 throw ArgumentOutOfRangeException before any
    /// native work.
    /// </summary>
    private static void RequireFreeSetting(byte setting)
    {
        if (!((setting is >= 1 and <= 3) || setting == 5))
        {
            throw new ArgumentOutOfRangeException(nameof(setting));
        }
    }
}
