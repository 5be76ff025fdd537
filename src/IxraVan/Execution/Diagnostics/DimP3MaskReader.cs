/*
 * Opens a CAN channel on a DIM diagnostic route through the J2534 adapter, runs mask discovery
 * over it and returns the discovered mask. All native work runs inside one executor call under
 * this class's own lock root and ownership, which are separate from those of the settings writer.
 * Inside the lease, the code loads the connection, opens the device, prepares the first workable
 * channel plan, confirms the pins, attaches a raw CAN session and reads. Afterwards, a cleanup
 * failure is reported first, then any primary error is rethrown, and a null result becomes an
 * error.
 */
using IxraVan.Diagnostics;
using IxraVan.Modules.P3.Dim.Discovery;
using IxraVan.Platform.J2534;

namespace IxraVan.Execution.Diagnostics;
public static class DimP3MaskReader
{
    // Bootstrap preflight must not hold or conflict with an independent DIM
    // settings/reset request.  The nested reservations still keep CAN owned
    // by one native loan only while discovery runs.
    private static readonly object NativeRoot = new();
    private static readonly J2534OperationOwnership Ownership = new(NativeRoot);
    public static async Task<DimP3DiscoveredMask> ReadAsync(
        DiagnosticAdapter adapter,
        DiagnosticRoute route)
    {
        // Only routes listed in P3DimDiagnostics.Routes are accepted; any other route throws
        // before any native work starts.
        if (!P3DimDiagnostics.Routes.Contains(route))
        {
            throw new ArgumentException("The locally identified DIM route " +
                "is required.", nameof(route));
        }
        var operation = await J2534OwnedOperationExecutor
            .ExecuteAsync(NativeRoot, Ownership, lease =>
        {
            var connection = J2534OwnedConnection.Load(lease, adapter.Library);
            connection.OpenDevice();
            var backend = new J2534OwnedRawCanBackend(
                adapter.Library,
                adapter.Vendor,
                adapter.Name,
                adapter.Registration);
            var request = backend.Network(
                route.HighPin,
                route.LowPin,
                route.BaudRate,
                false);
            // With fallback baud rates accepted, the channel may open at a rate other than
            // route.BaudRate, yet discovery is still given route.BaudRate; a null result means no
            // plan could be opened.
            var physical = J2534OwnedChannelPreparation.OpenFirst(
                connection,
                request.Plan,
                acceptFallbackBaudRate: true)
                ?? throw new IOException("DIM discovery CAN preparation failed.");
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
            return Task.FromResult(DimP3MaskDiscovery.Read(
                new DimDiagnosticRawIo(session), route.BaudRate));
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
        return operation.Value ?? throw new InvalidDataException(
            "DIM discovery did not return a hardware profile.");
    }
}
