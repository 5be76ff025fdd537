/*
 * Provides one-shot diagnostic reads over a J2534 adapter, plus entry points that open longer
 * control and diagnostic sessions. Every call shares the same NativeRoot and Ownership, so all
 * native work goes through one owner. Execute is the common path: it takes a lease, loads and
 * opens the device, runs a body over a route-specific exchange and turns the executor's completion
 * into a value or an exception. The identification and VIN readers try several routes in turn and
 * keep the first usable answer. IdentifyCoreAsync also folds failed attempts into a result that
 * says why no route connected.
 */
using IxraVan.Diagnostics;
using IxraVan.Platform.J2534;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace IxraVan.Execution.Diagnostics;

public static class VehicleDiagnosticReader
{
    // J2534 supports one active application device handle per process.
    private static readonly object NativeRoot = new();
    /// <summary>
    /// Passed to every session and one-shot call here, so they all compete for the same native
    /// owner.
    /// </summary>
    private static readonly J2534OperationOwnership Ownership = new(NativeRoot);

    public static Task<VehicleControlSession> OpenControlAsync(
        DiagnosticAdapter adapter,
        IReadOnlyList<VehicleControlNetwork> networks)
        => VehicleControlSession.OpenAsync(adapter, networks, NativeRoot, Ownership);

    public static Task<VehicleDiagnosticConnection> OpenDiagnosticsAsync(
        DiagnosticAdapter adapter,
        DiagnosticVehicle vehicle,
        DiagnosticSessionEvidence? evidence = null)
        => VehicleDiagnosticConnection.OpenAsync(
            adapter,
            NativeRoot,
            Ownership,
            VehicleControlProfile.RequiresDiagnosticRelay(vehicle),
            evidence);

    public static async Task<(EcuIdentification Identification, DiagnosticRoute Route)> IdentifyDimAsync(
        DiagnosticAdapter adapter)
    {
        // Each route opens its own device connection through Execute, and an exception on a route
        // ends the search instead of moving to the next route.
        foreach (var route in P3DimDiagnostics.Routes)
        {
            var identity = await Execute(
                adapter,
                route,
                P3DimDiagnostics.Identify)
                .ConfigureAwait(false);
            // A blank diagnostic string counts as no reply and moves the search to the next route.
            if (!string.IsNullOrWhiteSpace(identity.Diagnostic))
                return (identity, route);
        }

        throw new TimeoutException(
            "DIM did not respond to local identification on either P3 route.");
    }

    public static Task<DimFuelMeasurement> MeasureDimFuelAsync(
        DiagnosticAdapter adapter,
        DiagnosticRoute route,
        Action<DimFuelReading, int>? sample = null,
        DimFuelReadMode mode = DimFuelReadMode.Combined,
        Action<DimFuelSenderSumReading, int>? sumSample = null)
    {
        // Only a route from the P3 DIM list is accepted, such as the one returned by
        // IdentifyDimAsync.
        if (!P3DimDiagnostics.Routes.Contains(route))
            throw new ArgumentException("The identified P3 DIM route is required.", nameof(route));
        return Execute(
            adapter,
            route,
            io => P3DimDiagnostics.MeasureFuel(io, sample, mode: mode, progress: null, sumSample: sumSample));
    }

    public static async Task<string?> ReadVinAsync(DiagnosticAdapter adapter, string? preferredPlatform = null)
    {
        // When preferredPlatform is P2, the GGD route sorts last; OrderBy is stable, so the D2
        // routes keep their listed order. For any other value, including null, the routes are
        // tried as written, with GGD first.
        var routes = new[]
        {
            new DiagnosticRoute("GGD", "CAN", 6, 14, 500_000, 0x0726, 0x072E, 0),
            new DiagnosticRoute("D2", "CAN", 3, 11, 125_000, 0xFFFFE, 0, 0x40,
                requiresWakeup: true),
            new DiagnosticRoute("D2", "CAN", 6, 14, 500_000, 0xFFFFE, 0, 0x50,
                requiresWakeup: true),
            new DiagnosticRoute("D2", "CAN", 6, 14, 250_000, 0xFFFFE, 0, 0x50,
                requiresWakeup: true)
        }.OrderBy(r => preferredPlatform == "P2" && r.Protocol == "GGD" ? 1 : 0);
        foreach (var route in routes)
        {
            // A negative response skips to the next route, while any other exception escapes the
            // loop.
            try
            {
                // D2 routes send a two-byte request and the others send a UDS read-by-identifier
                // request; the first reply that decodes to a VIN wins.
                var vin = await Execute(adapter, route, io =>
                    io.Exchange(route.Protocol == "D2" ? [0xB9, 0xFB] : [0x22, 0xF1, 0x14],
                        2600)
                        .Select(pdu => DiagnosticVin.FromReply(pdu, route.Protocol == "D2"))
                        .FirstOrDefault(v => v is not null));
                if (vin is not null) return vin;
            }
            catch (NegativeDiagnosticResponseException) { }
        }
        // Null means no route produced a VIN.
        return null;
    }

    public static async Task<DiagnosticEcuResult> IdentifyAsync(
        DiagnosticAdapter adapter,
        DiagnosticCatalog catalog,
        DiagnosticEcuPlan plan)
        => await IdentifyCoreAsync(
            catalog,
            plan,
            (route, body) => Execute(adapter, route, body));

    /// <summary>
    /// The route executor is a parameter; IdentifyAsync passes the native Execute.
    /// </summary>
    internal static async Task<DiagnosticEcuResult> IdentifyCoreAsync(
        DiagnosticCatalog catalog,
        DiagnosticEcuPlan plan,
        Func<DiagnosticRoute, Func<IDiagnosticExchange, DiagnosticEcuResult>,
            Task<DiagnosticEcuResult>> execute,
        DiagnosticVehicle? vehicle = null)
    {
        string? failure = null;
        string? preparationFailure = null;
        var attempted = false;
        var prepared = false;
        DiagnosticEcuResult? observed = null;
        // Routes from all variants are merged and de-duplicated by Key, keeping the first
        // occurrence, so a shared route is tried once.
        foreach (var route in plan.Variants.SelectMany(v => v.Routes).DistinctBy(r => r.Key))
        {
            // Routes on other networks are never executed and leave attempted unchanged.
            if (route.Network is not ("CAN" or "K"))
            {
                failure = "Маршрут сети блока пока не подготовлен.";
                continue;
            }
            attempted = true;
            DiagnosticEcuResult result;
            // Each recognised failure is recorded and the next route is tried, and a later message
            // overwrites an earlier one. A negative response is tolerated only for gateway routes
            // and otherwise propagates, as do all other exceptions.
            try
            {
                result = await execute(
                        route,
                        io => new DiagnosticSession(catalog).Identify(plan, route, io, vehicle))
                    .ConfigureAwait(false);
            }
            catch (DiagnosticNetworkPreparationException ex)
            {
                preparationFailure = ex.Message;
                continue;
            }
            catch (NotSupportedException ex)
            {
                failure = ex.Message;
                continue;
            }
            catch (DiagnosticGatewayUnavailableException ex)
            {
                failure = ex.Message;
                continue;
            }
            catch (NegativeDiagnosticResponseException ex) when (route.GatewayAddress is not null)
            {
                failure = $"Шлюз не предоставил доступ к блоку (NRC {ex.Code:X2}).";
                continue;
            }

            // Reaching here means the route ran to a result, even if the unit was not connected.
            prepared = true;
            if (result.Connection == EcuConnection.Connected) return result;
            // Keeps the latest route that returned identification data, used only if no route
            // connects.
            if (result.IdentificationReadout is { Count: > 0 }) observed = result;
        }

        // Example: a single CAN route whose preparation throws leaves attempted true and prepared
        // false, which gives NotFound with the preparation message. A route that ran but returned
        // no readout gives NotReady, with failure as its message, which stays null unless another
        // route recorded one. With no CAN or K route, nothing is attempted and the result is
        // NotFound.
        return observed ?? new DiagnosticEcuResult(plan,
            preparationFailure is not null && !prepared ? EcuConnection.NotFound
            : attempted ? EcuConnection.NotReady : EcuConnection.NotFound,
            EcuIdentification.Empty, null, null, null, failure ?? (!prepared ? preparationFailure : null),
            DateTimeOffset.UtcNow);
    }

    public static Task<DiagnosticEcuResult> ExecuteAsync(
        DiagnosticAdapter adapter,
        DiagnosticCatalog catalog,
        DiagnosticVehicle vehicle,
        DiagnosticEcuResult ecu,
        DiagnosticAction action)
    {
        // Identify repeats the whole plan instead of reusing ecu.Route, so it also works for units
        // that did not connect.
        if (action == DiagnosticAction.Identify) return IdentifyAsync(adapter, catalog, ecu.Plan);
        if (ecu.Route is null || ecu.Connection != EcuConnection.Connected)
            throw new InvalidOperationException("Блок не был успешно опрошен в текущем подключении.");
        // The action switch runs inside the exchange, so an unsupported action is rejected only
        // after the device has been opened.
        return Execute(adapter, ecu.Route, io => action switch
        {
            DiagnosticAction.Faults => new DiagnosticSession(catalog).ReadFaults(vehicle, ecu, io),
            DiagnosticAction.ClearFaults => new DiagnosticSession(catalog).ClearFaults(vehicle, ecu, io),
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        });
    }

    private static async Task<T> Execute<T>(DiagnosticAdapter adapter, DiagnosticRoute route, Func<IDiagnosticExchange, T> body)
    {
        // Each call opens the device afresh under the shared ownership, and io.Run receives the
        // lease along with the body.
        var operation = await J2534OwnedOperationExecutor.ExecuteAsync(NativeRoot, Ownership, lease =>
        {
            var connection = J2534OwnedConnection.Load(lease, adapter.Library);
            connection.OpenDevice();
            var io = new DiagnosticNativeExchange(connection, route, adapter.Library, adapter.Vendor,
                adapter.Name, adapter.Registration);
            return Task.FromResult(io.Run(lease, body));
        }).ConfigureAwait(false);
        // A cleanup failure is reported first and wraps any primary error; otherwise the body's
        // error is rethrown with its stack trace.
        if (!operation.Completion.CleanupSucceeded)
            throw new DiagnosticAdapterCleanupException(operation.Completion.PrimaryError);
        var error = operation.Completion.PrimaryError;
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
        return operation.Value;
    }
}
