/*
 * Keeps one J2534 device open for a whole diagnostic session. A background task holds a single
 * owned vendor operation, opens the device inside it, publishes a connection context through a
 * ready signal and then waits for a close signal. Public commands share a one-slot semaphore, so
 * only one runs at a time; each waits for the ready context and does its blocking work on a
 * thread-pool thread. CloseAsync takes the same semaphore, sets the close signal and waits for the
 * background task, so the context is closed inside the operation before CloseAsync returns. A
 * startup failure comes out of OpenAsync.
 */
using System.Runtime.ExceptionServices;
using IxraVan.Diagnostics;
using IxraVan.Platform.J2534;

namespace IxraVan.Execution.Diagnostics;

/// <summary>
/// Owns one vendor library and one open device for a complete diagnostic session.
/// Commands run one at a time and the device is closed once the session is closed.
/// </summary>
public sealed class VehicleDiagnosticConnection
{
    /// <summary>
    /// One slot shared by every command and by CloseAsync, so a close waits for any command already
    /// running and a command can never start while a close is in progress.
    /// </summary>
    private readonly SemaphoreSlim _commands = new(1, 1);
    /// <summary>
    /// Set only by CloseAsync and awaited by the owned operation to keep the device open.
    /// Asynchronous continuations keep the context close from running inline inside the
    /// TrySetResult call.
    /// </summary>
    private readonly TaskCompletionSource _close = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completes with the open context or faults with the startup error; because only Try methods
    /// set it, whichever outcome comes first stays.
    /// </summary>
    private readonly TaskCompletionSource<DiagnosticConnectionContext> _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Replaced by the RunAsync task in OpenAsync; CloseAsync and a failed open both await it to
    /// see the session end.
    /// </summary>
    private Task _lifetime = Task.CompletedTask;
    /// <summary>
    /// Written by CloseAsync and read by CommandAsync, both while holding the semaphore, so no
    /// other locking is needed.
    /// </summary>
    private bool _closed;
    private DiagnosticSessionEvidence? _evidence;

    /// <summary>
    /// Starts the session task and returns only after the context is ready. If the ready signal
    /// faults, the lifetime task is awaited before the failure leaves, so the caller regains
    /// control only after the background work has ended; since RunAsync rethrows, that await
    /// normally raises the failure itself.
    /// </summary>
    internal static async Task<VehicleDiagnosticConnection> OpenAsync(
        DiagnosticAdapter adapter,
        object nativeRoot,
        J2534OperationOwnership ownership,
        bool useRelay,
        DiagnosticSessionEvidence? evidence = null)
    {
        // The evidence sink is set before the background task starts, so RunAsync and the context
        // both see it.
        var session = new VehicleDiagnosticConnection { _evidence = evidence };
        evidence?.Record("connection.open", null, $"{adapter.Vendor}; {adapter.Name}; relay={useRelay}");
        session._lifetime = Task.Run(() => session.RunAsync(adapter, nativeRoot, ownership, useRelay));
        try
        {
            await session._ready.Task.ConfigureAwait(false);
            return session;
        }
        catch
        {
            await session._lifetime.ConfigureAwait(false);
            throw;
        }
    }

    private async Task RunAsync(
        DiagnosticAdapter adapter,
        object nativeRoot,
        J2534OperationOwnership ownership,
        bool useRelay)
    {
        try
        {
            // The whole session owns one vendor operation. CloseAsync waits here until the
            // context has been closed.
            J2534OwnedOperationResult<bool> result = await J2534OwnedOperationExecutor
                .ExecuteAsync(nativeRoot, ownership, async lease =>
                {
                    // If loading the library or opening the device throws, the ready signal is
                    // never set here, and the failure reaches it through the catch in RunAsync.
                    var connection = J2534OwnedConnection.Load(lease, adapter.Library);
                    connection.OpenDevice();

                    var context = new DiagnosticConnectionContext(
                        connection,
                        adapter.Library,
                        adapter.Vendor,
                        adapter.Name,
                        adapter.Registration,
                        useRelay,
                        _evidence);
                    try
                    {
                        // Publishing the context unblocks OpenAsync and any waiting command; the
                        // delegate then stays parked until CloseAsync sets the close signal.
                        _ready.TrySetResult(context);
                        await _close.Task.ConfigureAwait(false);
                    }
                    finally
                    {
                        // Closes the context with the same lease while the owned operation is
                        // still active, so this close finishes before the operation result is
                        // returned.
                        context.Close(lease);
                    }
                    return true;
                })
                .ConfigureAwait(false);
            // A primary error with successful cleanup is rethrown with its original stack trace.
            // Failed cleanup is always raised as DiagnosticAdapterCleanupException, carrying the
            // primary error, which may be null.
            if (result.Completion.CleanupSucceeded)
            {
                if (result.Completion.PrimaryError is { } primary)
                {
                    ExceptionDispatchInfo.Capture(primary).Throw();
                }
            }
            else
            {
                throw new DiagnosticAdapterCleanupException(result.Completion.PrimaryError);
            }
        }
        catch (Exception exception)
        {
            // Every failure is recorded, offered to the ready signal so a pending OpenAsync or
            // command sees it, and rethrown so the lifetime task faults too.
            _evidence?.Failure("connection.failure", null, exception);
            _ready.TrySetException(exception);
            throw;
        }
    }

    /// <summary>
    /// Identify runs each request through the context; when the identified unit is the CEM, its
    /// route becomes the context CEM route used by the presence, power and normal-mode commands.
    /// Other actions need a route and Connected state from an earlier identify in this connection.
    /// </summary>
    public Task<DiagnosticEcuResult> ExecuteAsync(
        DiagnosticCatalog catalog,
        DiagnosticVehicle vehicle,
        DiagnosticEcuResult ecu,
        DiagnosticAction action) =>
        CommandAsync(async context =>
        {
            if (action == DiagnosticAction.Identify)
            {
                DiagnosticEcuResult identified = await VehicleDiagnosticReader.IdentifyCoreAsync(
                    catalog,
                    ecu.Plan,
                    (route, body) => Task.FromResult(context.Execute(route, body)),
                    vehicle).ConfigureAwait(false);
                if (identified.Plan.Ecu == "CEM")
                {
                    context.SetCemRoute(identified.Route);
                }
                return identified;
            }

            if (ecu.Route is null || ecu.Connection != EcuConnection.Connected)
            {
                throw new InvalidOperationException("Блок не был успешно опрошен в текущем подключении.");
            }
            // A new DiagnosticSession is built per call; an unsupported action throws inside the
            // exchange callback.
            return context.Execute(ecu.Route, io => action switch
            {
                DiagnosticAction.ReadFaults => new DiagnosticSession(catalog)
                    .ReadFaults(vehicle, ecu, io, true),
                DiagnosticAction.ClearFaults => new DiagnosticSession(catalog)
                    .ClearFaults(vehicle, ecu, io, false),
                _ => throw new ArgumentOutOfRangeException(nameof(action)),
            });
        });

    /// <summary>
    /// Each unit gets its own exchange bound to its route; CEM references are read through the
    /// context as ReadFaults requests.
    /// </summary>
    public Task<IReadOnlyList<DiagnosticEcuResult>> CompleteNetworkReadoutAsync(
        DiagnosticCatalog catalog,
        DiagnosticVehicle vehicle,
        IReadOnlyList<DiagnosticEcuResult> ecus) =>
        CommandAsync(context => Task.FromResult(context.Execute(() =>
            DiagnosticNetworkReadout.Complete(
                catalog,
                vehicle,
                ecus,
                identifier => context.ReadCemReference(identifier, DiagnosticAction.ReadFaults),
                ecu => new DiagnosticConnectionExchange(context, ecu.Route!)))));

    public Task<IReadOnlyList<DiagnosticEcuResult>> CompleteD2StatusReadoutAsync(
        DiagnosticCatalog catalog,
        DiagnosticVehicle vehicle,
        IReadOnlyList<DiagnosticEcuResult> ecus) =>
        CommandAsync(context => Task.FromResult(context.Execute(() =>
            DiagnosticD2StatusReadout.Complete(
                catalog,
                vehicle,
                ecus,
                ecu => new DiagnosticConnectionExchange(context, ecu.Route!)))));

    /// <summary>
    /// Without a CEM route the input list is returned unchanged. Otherwise reference responses read
    /// through the CEM are applied to the plans, which are paired back with the input by position;
    /// the CEM entry keeps those responses as its configuration readout, and each DIM entry with a
    /// route then gets its mileage read.
    /// </summary>
    public Task<IReadOnlyList<DiagnosticEcuResult>> ReadPresenceAsync(
        DiagnosticVehicle vehicle,
        IReadOnlyList<DiagnosticEcuResult> ecus) =>
        CommandAsync(context => Task.FromResult(context.Execute(() =>
        {
            DiagnosticRoute? route = context.CemRoute;
            if (route is null)
            {
                return ecus;
            }
            var references = new DiagnosticConnectionExchange(context, route);
            // The reference exchange uses Identify timing for the CEM route.
            references.ConfigureTiming(route, DiagnosticAction.Identify);
            IReadOnlyDictionary<ushort, DiagnosticReferenceResponse> responses =
                DiagnosticPresence.ReadReferences(vehicle, references, d => Thread.Sleep(d));
            IReadOnlyList<DiagnosticEcuPlan> plans = DiagnosticPresence.ApplyReference(
                vehicle,
                ecus.Select(e => e.Plan).ToArray(),
                responses);
            DiagnosticEcuResult[] correlated = ecus.Select((ecu, index) => ecu with
            {
                Plan = plans[index],
                ConfigurationReadout = ecu.Plan.Ecu == "CEM" ? responses : ecu.ConfigurationReadout,
            }).ToArray();
            for (var index = 0; index < correlated.Length; index++)
            {
                if (correlated[index].Plan.Ecu == "DIM" && correlated[index].Route is not null)
                {
                    correlated[index] = DiagnosticVehicleInformation.ReadMileage(
                        vehicle,
                        correlated[index],
                        new DiagnosticConnectionExchange(context, correlated[index].Route!));
                }
            }
            return correlated;
        })));

    public Task<IReadOnlyList<DiagnosticEcuResult>> ReadReplacementParametersAsync(
        DiagnosticVehicle vehicle,
        IReadOnlyList<DiagnosticEcuResult> ecus) =>
        CommandAsync(context => Task.FromResult(context.Execute(() =>
            DiagnosticVehicleInformation.ReadReplacementParameters(
                vehicle,
                ecus,
                ecu => new DiagnosticConnectionExchange(context, ecu.Route!)))));

    public Task<DiagnosticDroReadoutResult> ReadAdditionalDataAsync(
        DiagnosticVehicle vehicle,
        IReadOnlyList<DiagnosticEcuResult> ecus) =>
        CommandAsync(context => Task.FromResult(context.Execute(() =>
            DiagnosticDroReadout.Read(
                vehicle,
                ecus,
                ecu => new DiagnosticConnectionExchange(context, ecu.Route!),
                d => Thread.Sleep(d)))));

    public Task<IReadOnlyList<DiagnosticEcuResult>> CompleteIdentificationAsync(
        DiagnosticVehicle vehicle,
        IReadOnlyList<DiagnosticEcuResult> ecus) =>
        CommandAsync(context => Task.FromResult(context.Execute(() =>
            DiagnosticIdentificationSupplement.Complete(
                vehicle,
                ecus,
                ecu => new DiagnosticConnectionExchange(context, ecu.Route!)))));

    /// <summary>
    /// Reads battery voltage through the context, serialized like every other command.
    /// </summary>
    public Task<uint> ReadBatteryMillivoltsAsync() =>
        CommandAsync(context => Task.FromResult(context.ReadBatteryMillivolts()));

    public Task<DiagnosticClearPreparation> PrepareClearAsync(
        DiagnosticCatalog catalog,
        DiagnosticVehicle vehicle,
        IReadOnlyList<DiagnosticEcuResult> selected) =>
        CommandAsync(context => Task.FromResult(context.Execute(() =>
            DiagnosticPhevClear.Prepare(
                catalog,
                vehicle,
                selected,
                ecu => new DiagnosticConnectionExchange(context, ecu.Route!),
                d => Thread.Sleep(d)))));

    /// <summary>
    /// Returns Unavailable when no CEM route is known after the defaults are set; the check needs
    /// the exchange to implement IDiagnosticReferenceExchange, or the cast throws.
    /// </summary>
    public Task<DiagnosticPowerState> PrepareReadoutAsync(
        DiagnosticCatalog catalog,
        DiagnosticVehicle vehicle) =>
        CommandAsync(context =>
        {
            // Power mode is checked on the context route after the defaults have been set.
            SetDefaultCemRoutes(catalog, vehicle, context);
            DiagnosticRoute? route = context.CemRoute;
            return Task.FromResult(route is null
                ? DiagnosticPowerState.Unavailable
                : context.Execute(route, io => DiagnosticPowerMode.Check(
                    vehicle,
                    (IDiagnosticReferenceExchange)io,
                    d => Thread.Sleep(d))));
        });

    /// <summary>
    /// Picks the first direct CEM route, one without a gateway, whose protocol is D2 on a P2
    /// platform and GGD otherwise. For example, Platform "P2" takes the first D2 route in catalog
    /// order and ignores GGD ones; null when none matches.
    /// </summary>
    private static DiagnosticRoute? SelectCemRoute(
        DiagnosticCatalog catalog,
        DiagnosticVehicle vehicle) =>
        catalog.Plan(vehicle)
            .Where(p => p.Ecu == "CEM")
            .SelectMany(p => p.Variants)
            .SelectMany(v => v.Routes)
            .FirstOrDefault(r => r.Protocol == (vehicle.Platform == "P2" ? "D2" : "GGD") &&
                                 r.GatewayAddress is null);

    private static void SetDefaultCemRoutes(
        DiagnosticCatalog catalog,
        DiagnosticVehicle vehicle,
        DiagnosticConnectionContext context)
    {
        // The preferred route, possibly null, is offered first, then every direct D2 or GGD CEM
        // route in catalog order.
        context.SetDefaultCemRoute(SelectCemRoute(catalog, vehicle));
        foreach (DiagnosticRoute route in catalog.Plan(vehicle)
            .Where(p => p.Ecu == "CEM")
            .SelectMany(p => p.Variants)
            .SelectMany(v => v.Routes)
            .Where(r => r.Protocol is "D2" or "GGD" && r.GatewayAddress is null))
        {
            context.SetDefaultCemRoute(route);
        }
    }

    /// <summary>
    /// Returns a result with a message instead of throwing when no CEM route is known.
    /// </summary>
    public Task<DiagnosticModeResult> PrepareNormalModeAsync(
        DiagnosticCatalog catalog,
        DiagnosticVehicle vehicle) =>
        CommandAsync(context =>
        {
            SetDefaultCemRoutes(catalog, vehicle, context);
            DiagnosticRoute? route = context.CemRoute;
            return Task.FromResult(route is null
                ? new DiagnosticModeResult(null, false, "Маршрут CEM не определён.")
                : context.Execute(route, io =>
                {
                    (io as IDiagnosticTimingExchange)?.ConfigureTiming(
                        route, DiagnosticAction.Identify);
                    return DiagnosticNormalMode.Enter(vehicle, (IDiagnosticReferenceExchange)io, () =>
                        {
                            // The reset callback uses the first direct GGD route of any variant
                            // with EcuType 393901 and sends a two-byte request with a 1200
                            // timeout; with no such route it does nothing.
                            DiagnosticRoute? gateway = catalog.Plan(vehicle)
                                .SelectMany(p => p.Variants)
                                .Where(v => v.EcuType == 393901)
                                .SelectMany(v => v.Routes)
                                .FirstOrDefault(r => r.Protocol == "GGD" &&
                                                     r.GatewayAddress is null);
                            if (gateway is not null)
                            {
                                context.Execute(gateway, reset => reset.Exchange([0x11, 0x81], 1200));
                            }
                        }, d => Thread.Sleep(d));
                }));
        });

    /// <summary>
    /// Each preparation step of the Identify workflows is mapped to a fixed request by its Request,
    /// EcuType and Count. For example, ("3E80", 372302, 5) sends 3E 80 five times. Any other
    /// combination throws and ends the command.
    /// </summary>
    public Task PrepareIdentificationAsync(DiagnosticCatalog catalog, DiagnosticVehicle vehicle) =>
        CommandAsync(context =>
        {
            IReadOnlyList<DiagnosticEcuPlan> plans = catalog.Plan(vehicle);
            SetDefaultCemRoutes(catalog, vehicle, context);
            foreach (DiagnosticPreparation step in DiagnosticWorkflows.Select(
                vehicle, DiagnosticAction.Identify).SelectMany(w => w.Preparation))
            {
                byte[] request = (step.Request, step.EcuType, step.Count) switch
                {
                    ("3E80", 372302, 5) => [0x3E, 0x80],
                    ("22CFA0", 831701, 1) or ("22CFA0", 831703, 1) => [0x22, 0xCF, 0xA0],
                    _ => throw new InvalidDataException("Неподдерживаемый шаг подготовки диагностики."),
                };
                DiagnosticRoute? route = plans.SelectMany(p => p.Variants)
                    .Where(v => v.EcuType == step.EcuType)
                    .SelectMany(v => v.Routes)
                    .FirstOrDefault(r => r.Protocol == "GGD" && r.GatewayAddress is null);
                // Steps whose unit has no direct GGD route in this vehicle's plan are skipped.
                if (route is null)
                {
                    continue;
                }

                context.Execute(route, io =>
                {
                    (io as IDiagnosticTimingExchange)?.ConfigureTiming(route, DiagnosticAction.Identify);
                    for (var count = 0; count < step.Count; count++)
                    {
                        // Negative responses, invalid data and timeouts are swallowed so the
                        // remaining repeats still run; any other exception ends the command.
                        try
                        {
                            io.Exchange(request, 1200);
                        }
                        catch (Exception exception) when (
                            exception is NegativeDiagnosticResponseException or
                            InvalidDataException or TimeoutException)
                        {
                        }
                    }
                    return true;
                });
            }
            // The bool result is only there to fit CommandAsync; callers see a plain Task.
            return Task.FromResult(true);
        });

    /// <summary>
    /// After the semaphore is taken, a closed session fails with ObjectDisposedException. The ready
    /// context is awaited inside Task.Run, so a failed startup is rethrown here and blocking work
    /// stays off the caller. Failures are recorded and rethrown, and the slot is released in every
    /// case.
    /// </summary>
    private async Task<T> CommandAsync<T>(Func<DiagnosticConnectionContext, Task<T>> action)
    {
        await _commands.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_closed)
            {
                throw new ObjectDisposedException(nameof(VehicleDiagnosticConnection));
            }
            return await Task.Run(async () =>
                await action(await _ready.Task.ConfigureAwait(false)).ConfigureAwait(false))
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _evidence?.Failure("command.failure", null, exception);
            throw;
        }
        finally
        {
            _commands.Release();
        }
    }

    /// <summary>
    /// Waits for any running command, marks the session closed, releases the parked operation and
    /// awaits its end. If the lifetime task faulted, that exception leaves here and
    /// "connection.closed" is not recorded. A second call finds the close signal already set and
    /// awaits the finished task again.
    /// </summary>
    public async Task CloseAsync()
    {
        await _commands.WaitAsync().ConfigureAwait(false);
        try
        {
            _closed = true;
            _close.TrySetResult();
            await _lifetime.ConfigureAwait(false);
            _evidence?.Record("connection.closed");
        }
        finally
        {
            _commands.Release();
        }
    }
}
