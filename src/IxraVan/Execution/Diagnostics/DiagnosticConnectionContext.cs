/*
 * Owns one J2534 connection for a diagnostic run and hands out per-route exchanges on it.
 * DiagnosticConnectionContext resolves each route through the gateway session. A K route goes to a
 * single shared K-line connection, and any other route goes to a native CAN network cached per
 * network key. Native read failures and invalid-operation errors are recorded as a sticky
 * lost-connection error that every later guarded call rethrows. DiagnosticConnectionExchange is a
 * light handle per route: each request re-selects its route through the context, reapplies timing,
 * and reacts to certain replies by starting the session keeper or checking the CEM session. Close
 * disposes the gateway, K-line and networks and defers their failures to the host lease.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxraVan.Diagnostics;
using IxraVan.Platform.J2534;

namespace IxraVan.Execution.Diagnostics;

public sealed record DiagnosticAdapter(string Library, string? Vendor, string? Name, string? Registration);

/// <summary>
/// Raised when the gateway cannot close its previous selection; Execute stores it as the terminal
/// failure.
/// </summary>
public sealed class DiagnosticAdapterCleanupException : IOException
{
    public DiagnosticAdapterCleanupException(Exception inner)
        : base("Освобождение адаптера после диагностики не подтверждено. Новые операции не начаты.", inner)
    {
    }
}

public sealed class DiagnosticConnectionLostException : IOException
{
    public DiagnosticConnectionLostException(Exception inner)
        : base("Диагностический обмен с адаптером прерван. Подключите адаптер заново.", inner)
    {
    }
}

internal sealed class DiagnosticNetworkPreparationException : IOException
{
    public DiagnosticNetworkPreparationException()
        : base("Не удалось подготовить CAN для диагностики.")
    {
    }
}

internal sealed partial class DiagnosticConnectionContext
{
    private readonly J2534OwnedConnection _connection;
    private readonly string _library;
    private readonly string? _vendor;
    private readonly string? _name;
    private readonly string? _registration;
    /// <summary>
    /// True when the driver identity resolves to the Dice family; passed to every K-line connection
    /// the context creates.
    /// </summary>
    private readonly bool _dice;
    private readonly DiagnosticSessionEvidence? _evidence;
    private readonly DiagnosticGatewaySession _gateway = new();
    private readonly DiagnosticTimingContext _timings = new();
    /// <summary>
    /// Routes that share a network key reuse one network; every cached network is paused during
    /// K-line initialization and disposed on Close.
    /// </summary>
    private readonly Dictionary<string, DiagnosticNativeNetwork> _networks = [];
    /// <summary>
    /// Latest CEM route per protocol; only "GGD" and "D2" are stored.
    /// </summary>
    private readonly Dictionary<string, DiagnosticRoute> _cemRoutes = [];
    private DiagnosticKLineConnection? _kline;
    /// <summary>
    /// Key of the route the K-line is currently selected for; stays null until the first K
    /// selection, even when the relay constructor created the connection.
    /// </summary>
    private string? _klineRoute;
    private bool _closed;
    private DiagnosticRoute? _cem;
    /// <summary>
    /// Once set, every guarded entry point rethrows this same instance, so the context stays
    /// unusable after a lost connection or an unconfirmed cleanup.
    /// </summary>
    private Exception? _terminalFailure;

    internal DiagnosticConnectionContext(
        J2534OwnedConnection connection, string library, string? vendor, string? name, string? registration,
        bool useRelay = false, DiagnosticSessionEvidence? evidence = null)
    {
        _connection = connection;
        _evidence = evidence;
        _library = library;
        _vendor = vendor;
        _name = name;
        _registration = registration;
        _dice = J2534DriverIdentity.Identify(library, vendor, name, registration) == J2534DriverFamily.Dice;
        // With the relay, the K-line is created up front with its flag set to true; otherwise it
        // is created lazily on the first K route with the flag false.
        if (useRelay) _kline = new DiagnosticKLineConnection(connection, true, QuietKLineInitialization, _dice, evidence);
    }

    internal T Execute<T>(DiagnosticRoute route, Func<IDiagnosticExchange, T> body)
    {
        return Execute(() =>
        {
            SelectExchange(route);
            return body(new DiagnosticConnectionExchange(this, route));
        });
    }

    /// <summary>
    /// An InvalidOperationException from body also counts as a lost connection, for example one
    /// raised by the exchange's IAM route checks, so it poisons the context.
    /// </summary>
    internal T Execute<T>(Func<T> body)
    {
        if (_closed) throw new ObjectDisposedException(nameof(DiagnosticConnectionContext));
        if (_terminalFailure is not null) throw _terminalFailure;
        try
        {
            return body();
        }
        catch (J2534NativeReadException failure)
        {
            _terminalFailure = new DiagnosticConnectionLostException(failure);
            throw _terminalFailure;
        }
        catch (InvalidOperationException failure)
        {
            _terminalFailure = new DiagnosticConnectionLostException(failure);
            throw _terminalFailure;
        }
        catch (DiagnosticAdapterCleanupException failure)
        {
            _terminalFailure = failure;
            // Rethrown unchanged because it already describes the cleanup failure.
            throw;
        }
    }

    internal IDiagnosticExchange SelectExchange(DiagnosticRoute route)
    {
        if (_closed) throw new ObjectDisposedException(nameof(DiagnosticConnectionContext));
        if (_terminalFailure is not null) throw _terminalFailure;
        // Assigned inside the selection delegate and read by the keeper delegate; it stays null
        // for K routes.
        DiagnosticNativeNetwork? network = null;
        try
        {
            return _gateway.Select(route, () =>
            {
                if (route.Network == "K")
                {
                    // The same key means the K-line is already set up for this route, so
                    // re-selection is skipped; the key is only set after the connection exists.
                    if (_klineRoute == route.Key) return _kline!;
                    _kline ??= new DiagnosticKLineConnection(_connection, false, QuietKLineInitialization, _dice, _evidence);
                    _kline.Select(route);
                    _klineRoute = route.Key;
                    return _kline;
                }
                var networkKey = DiagnosticNativeNetwork.Key(route);
                if (!_networks.TryGetValue(networkKey, out network))
                {
                    // Recorded only when a network is first created for its key.
                    _evidence?.Record("network.prepare", route.Key, null, null);
                    network = new DiagnosticNativeNetwork(_connection, route, _library,
                        _vendor, _name, _registration, _timings, _evidence);
                    _networks.Add(networkKey, network);
                }
                return network.ExchangeFor(route);
            }, () => network!.KeepExtendedSession());
        }
        catch (DiagnosticGatewayCloseException failure)
        {
            throw new DiagnosticAdapterCleanupException(failure);
        }
    }

    /// <summary>
    /// An explicit choice replaces both the current CEM route and its per-protocol entry; a null
    /// route or another protocol is ignored.
    /// </summary>
    internal void SetCemRoute(DiagnosticRoute route)
    {
        if (route?.Protocol is "GGD" or "D2")
        {
            _cem = route;
            _cemRoutes[route.Protocol] = route;
        }
    }

    internal DiagnosticRoute? CemRoute => _cem;

    internal void KeepExtendedSession(DiagnosticRoute route)
    {
        // A K-line route has no native network, so there is no keeper to start for it.
        if (_networks.TryGetValue(DiagnosticNativeNetwork.Key(route), out var network)) network.KeepExtendedSession();
    }

    /// <summary>
    /// The default only fills gaps: it keeps an existing entry for the protocol and an existing
    /// current CEM route.
    /// </summary>
    internal void SetDefaultCemRoute(DiagnosticRoute route)
    {
        if (route?.Protocol is not ("GGD" or "D2")) return;
        _cemRoutes.TryAdd(route.Protocol, route);
        _cem ??= route;
    }

    /// <summary>
    /// Probes the CEM over GGD with request 22 D1 00 and a 1200 ms timeout; negative, malformed and
    /// timed-out replies are ignored, so only failures of other types propagate.
    /// </summary>
    internal void ReadCemSessionStatus()
    {
        if (_cem?.Protocol != "GGD")
        {
            throw new InvalidDataException("Для проверки сеанса IAM отсутствует подтверждённый маршрут CEM GGD.");
        }

        var exchange = new DiagnosticConnectionExchange(this, _cem);
        (exchange as IDiagnosticTimingExchange)?.ConfigureTiming(_cem, default);
        try { exchange.Exchange([0x22, 0xD1, 0x00], 1_200); }
        catch (Exception failure) when (failure is NegativeDiagnosticResponseException
            or InvalidDataException or TimeoutException) { }
    }

    /// <summary>
    /// Passed to K-line connections: pauses every native network's session keeper while initialize
    /// runs and resumes them in finally, even when initialization throws.
    /// </summary>
    private void QuietKLineInitialization(Action initialize)
    {
        foreach (var network in _networks.Values) network.PauseSessionKeeper();
        try
        {
            initialize();
        }
        finally
        {
            foreach (var network in _networks.Values) network.ResumeSessionKeeper();
        }
    }

    internal uint ReadBatteryMillivolts()
    {
        if (_closed) throw new ObjectDisposedException(nameof(DiagnosticConnectionContext));
        if (_terminalFailure is not null) throw _terminalFailure;
        return _connection.ReadBatteryMillivolts();
    }

    /// <summary>
    /// Idempotent, and it marks the context closed first so later calls fail. The gateway, the
    /// K-line and each network are closed independently; a failure is logged and registered on the
    /// lease as a deferred rethrow, and the remaining steps still run.
    /// </summary>
    internal void Close(J2534HostOperationLease lease)
    {
        if (_closed) return;
        _closed = true;
        try
        {
            _gateway.Close();
        }
        catch (Exception error)
        {
            _evidence?.Failure("cleanup.gateway.failure", null, error);
            lease.RegisterCleanup("diagnostic gateway close", () => throw error);
        }

        try
        {
            _kline?.Dispose();
        }
        catch (Exception error)
        {
            _evidence?.Failure("cleanup.kline.failure", null, error);
            lease.RegisterCleanup("diagnostic K-line close", () => throw error);
        }

        foreach (var network in _networks.Values)
        {
            try
            {
                network.Dispose();
            }
            catch (Exception error)
            {
                _evidence?.Failure("cleanup.network.failure", null, error);
                lease.RegisterCleanup("diagnostic network close", () => throw error);
            }
        }
    }
}

/// <summary>
/// Handle bound to one route key; it holds no connection state and goes through the context for
/// every request.
/// </summary>
internal sealed class DiagnosticConnectionExchange : IDiagnosticTimingExchange, IDiagnosticExchange,
    IDiagnosticIdentificationExchange, IDiagnosticReferenceExchange
{
    private readonly DiagnosticConnectionContext _context;
    private DiagnosticRoute _route;
    private DiagnosticAction _action;

    public DiagnosticConnectionExchange(DiagnosticConnectionContext context, DiagnosticRoute route)
    {
        _context = context;
        _route = route;
    }

    /// <summary>
    /// Accepts only a route with the same key, then adopts that route instance and the action for
    /// later Prepare calls.
    /// </summary>
    public void ConfigureTiming(DiagnosticRoute selected, DiagnosticAction action)
    {
        if (selected.Key != _route.Key) throw new ArgumentException("A different diagnostic route was selected.");
        _route = selected;
        _action = action;
    }

    public IReadOnlyList<byte[]> Exchange(byte[] request, int responseTimeoutMs)
    {
        // Prepare runs inside the policy's delegate, so each invocation re-selects the route and
        // reapplies timing.
        var responses = DiagnosticReadBusyPolicy.Execute(request, () => Prepare()
            .Exchange(request, responseTimeoutMs));
        // A positive reply 50 03 to session request 10 03 starts the keeper of this route's native
        // network; a K-line route has none.
        if (request is [0x10, 0x03] && responses.Any(response =>
            response is [0x50, 0x03, ..]))
        {
            _context.KeepExtendedSession(_route);
        }
        return responses;
    }

    public DiagnosticReferenceResponse ReadCemReference(ushort identifier) =>
        _context.ReadCemReference(identifier, _action);

    public IReadOnlyList<byte[]> ReadIamDiagnosticIdentifier()
    {
        if (Prepare() is not DiagnosticNativeExchange native)
        {
            throw new InvalidOperationException("IAM ISO transport is not prepared.");
        }

        var responses = DiagnosticReadBusyPolicy.Execute([0x22, 0xF1, 0xA2],
            () => native.ReadIamIdentifier(0xF1A2));
        // The reply echoes the identifier in bytes 1 and 2: a reply starting 62 F1 90 gives
        // 0xF190, which differs from 0xF1A2, so the CEM session is checked, but the reply is still
        // returned.
        if (responses is [{ Length: >= 3 } response] && response[..2] is [0x62, _, ..]
            && ((response[1] << 8) | response[2]) != 0xF1A2)
        {
            _context.ReadCemSessionStatus();
        }
        return responses;
    }

    public IReadOnlyList<byte[]> ReadIamIdentifier(ushort identifier)
    {
        // Only a GGD route with gateway address 0x80 qualifies.
        if (_route.Protocol != "GGD" || _route.GatewayAddress != 0x80)
        {
            throw new InvalidOperationException("IAM identification route is not selected.");
        }

        // Up to three attempts. A single reply with a different echoed identifier causes a retry,
        // while a matching identifier or any other reply shape returns at once.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (Prepare() is not DiagnosticNativeExchange native)
            {
                throw new InvalidOperationException("IAM ISO transport is not prepared.");
            }

            // For identifier 0xF190 the request is 22 F1 90.
            var responses = DiagnosticReadBusyPolicy.Execute([
                0x22, (byte)(identifier >> 8), (byte)identifier], () => native.ReadIamIdentifier(identifier));
            if (responses is not [{ Length: >= 3 } response] || response[..2] is not [0x62, _] ||
                ((response[1] << 8) | response[2]) == identifier)
            {
                return responses;
            }

            // The IAM may answer with another identification field; check the
            // CEM session before retrying.
            if (attempt < 2) _context.ReadCemSessionStatus();
        }
        throw new InvalidDataException("IAM трижды вернул идентификатор другого поля.");
    }

    /// <summary>
    /// Selecting on every call lets the gateway switch to this route and applies the context's
    /// guards; timing is set only when the selected exchange supports it.
    /// </summary>
    private IDiagnosticExchange Prepare()
    {
        var exchange = _context.SelectExchange(_route);
        if (exchange is IDiagnosticTimingExchange timed) timed.ConfigureTiming(_route, _action);
        return exchange;
    }
}
