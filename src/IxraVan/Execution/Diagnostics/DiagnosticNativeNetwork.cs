/*
 * Owns one J2534 CAN channel for a single physical diagnostic route, hands out a cached exchange
 * over it and runs a periodic keep-alive frame, called the keeper, on that channel. The
 * constructor opens the channel through the ISO backend for protocol GGD or through a raw CAN plan
 * for protocol D2. ExchangeFor builds or reuses a DiagnosticNativeExchange and, for D2, starts the
 * keeper on first use; GGD keepers start only through KeepExtendedSession. Pause and resume stop
 * and restart the keeper, and Dispose tears down the keeper, the exchange and the channel in that
 * order. A keeper start failure is kept and blocks later exchanges and keepers.
 */
using IxraVan.Diagnostics;
using IxraVan.Platform.J2534;

namespace IxraVan.Execution.Diagnostics;

internal sealed class DiagnosticNativeNetwork : IDisposable
{
    private readonly J2534OwnedConnection _connection;
    private readonly J2534PreparedNativeChannel _channel;
    private readonly string _library;
    private readonly string _vendor;
    private readonly string _name;
    private readonly string _registration;
    private readonly DiagnosticRoute _network;
    private readonly DiagnosticTimingContext _timings;
    /// <summary>
    /// The cached exchange is reused while requests carry the same route.Key that is stored in
    /// _exchangeKey.
    /// </summary>
    private DiagnosticNativeExchange? _exchange;
    private string? _exchangeKey;
    private J2534HostPeriodicMessages? _periodic;
    private bool _closed;
    /// <summary>
    /// Set only by PauseSessionKeeper; while it is true, ExchangeFor does not start a D2 keeper, so
    /// ResumeSessionKeeper has to restart it.
    /// </summary>
    private bool _resumeKeeper;
    /// <summary>
    /// Sticky: once set by StartKeeper it is never cleared, so ExchangeFor and StartKeeper reject
    /// every later call with it as the inner exception.
    /// </summary>
    private Exception? _keeperFailure;
    private readonly DiagnosticSessionEvidence? _evidence;

    /// <summary>
    /// Identifies the physical network by protocol, network, pins, baud rate and the Extended flag.
    /// Two routes with equal keys can still differ in route.Key and then get separate exchanges on
    /// the same channel.
    /// </summary>
    internal static string Key(DiagnosticRoute route) => $"{route.Protocol}/{route.Network}/{route.HighPin}/{route.LowPin}/{route.BaudRate}/{route.Extended}";

    internal DiagnosticNativeNetwork(J2534OwnedConnection connection, DiagnosticRoute route, string library, string vendor, string name, string registration, DiagnosticTimingContext timings, DiagnosticSessionEvidence? evidence = null)
    {
        if (route.Network != "CAN")
        {
            throw new ArgumentException("A CAN network is required.", nameof(route));
        }

        _connection = connection;
        _network = route;
        _timings = timings;
        _evidence = evidence;
        _library = library;
        _vendor = vendor;
        _name = name;
        _registration = registration;
        if (route.Protocol == "GGD")
        {
            // The driver family is identified from the four registration strings and passed to the
            // ISO backend along with the pins, baud rate and Extended flag.
            _channel = J2534OwnedIsoBackend.Open(
                connection,
                J2534DriverIdentity.Identify(library, vendor, name, registration),
                route.HighPin,
                route.LowPin,
                route.BaudRate,
                route.Extended);
        }
        else if (route.Protocol == "D2")
        {
            var raw = new J2534OwnedRawCanBackend(library, vendor, name, registration);
            var plan = raw.Network(route.HighPin, route.LowPin, route.BaudRate, true);
            // Tries the plan's channel requests in turn and traces each attempt with its protocol,
            // flags, baud rate and status. A null result means no request opened a channel.
            var channel = J2534OwnedChannelPreparation.OpenFirst(
                connection,
                plan.Plan,
                requireFastSendComplete: true,
                trace: (request, status) => _evidence?.Record("native.channel.prepare", route.Key, $"protocol={request.ProtocolId:X}; flags={request.Flags:X}; baud={request.BaudRate}; status={status}"));
            if (channel is null)
            {
                throw new DiagnosticNetworkPreparationException();
            }
            _channel = channel.Value;
            // The pins from the plan are confirmed only after the channel is open, because the
            // call needs the channel.
            connection.ConfirmCanPins(_channel, plan.Pins);
        }
        else
        {
            throw new NotSupportedException("Диагностический протокол сети не поддерживается.");
        }
    }

    internal IDiagnosticExchange ExchangeFor(DiagnosticRoute route)
    {
        if (_closed)
        {
            throw new ObjectDisposedException(nameof(DiagnosticNativeNetwork));
        }
        if (_keeperFailure is not null)
        {
            throw new NotSupportedException("Поддержание диагностического сеанса этой сети не подготовлено.", _keeperFailure);
        }
        // Comparing physical keys instead of route.Key lets different logical routes share this
        // channel, while a request for another physical network is rejected.
        if (Key(route) != Key(_network))
        {
            throw new ArgumentException("A different physical network was requested.");
        }
        if (_exchangeKey == route.Key)
        {
            return _exchange!;
        }
        try
        {
            // A failure while disposing the old exchange is wrapped and rethrown. The old exchange
            // and key stay in place, so the next call with the same route.Key still returns it.
            _exchange?.Dispose();
        }
        catch (Exception cleanup)
        {
            throw new DiagnosticAdapterCleanupException(cleanup);
        }
        // Cleared so a failed build below never hands out the disposed exchange again.
        _exchangeKey = null;
        _exchange = new DiagnosticNativeExchange(_connection, route, _library, _vendor, _name, _registration, _channel, _timings, _evidence);
        _exchangeKey = route.Key;
        // The D2 keeper starts once, with the first exchange, and keeps running for later
        // exchanges; while it is paused, ResumeSessionKeeper starts it again.
        if (route.Protocol == "D2" && _periodic == null && !_resumeKeeper)
        {
            StartKeeper(() =>
            {
                _periodic = _connection.AttachPeriodicMessages(_channel.ChannelId, true);
                _periodic.StartFrame(new J2534CanFrame(0x000FFFFE, new byte[] { 0xD8, 0, 0, 0, 0, 0, 0, 0 }), 4000);
            });
            if (J2534DriverIdentity.Identify(_library, _vendor, _name, _registration) != J2534DriverFamily.Dice)
            {
                // Every driver family except Dice gets a 500 ms pause after the keeper starts and
                // before the exchange is returned.
                Thread.Sleep(500);
            }
        }
        return _exchange!;
    }

    internal void KeepExtendedSession()
    {
        if (_closed)
        {
            throw new ObjectDisposedException(nameof(DiagnosticNativeNetwork));
        }
        if (_network.Protocol != "GGD")
        {
            throw new InvalidOperationException("An ISO diagnostic network is required.");
        }
        // An attached keeper means one is already running, so repeated calls add no second
        // periodic message.
        if (_periodic is not null)
        {
            return;
        }
        StartKeeper(() =>
        {
            _periodic = _connection.AttachPeriodicMessages(_channel.ChannelId, _network.Extended);
            // The PDU address depends on the Extended flag, which is also passed when attaching,
            // and the PDU repeats every 2000 ms.
            _periodic.StartIsoPdu(_network.Extended ? 0x18DB33F1u : 0x7DFu, [0x3E, 0x80], 2_000);
        });
    }

    private void StartKeeper(Action start)
    {
        if (_keeperFailure is not null)
        {
            throw new NotSupportedException("Поддержание диагностического сеанса этой сети не подготовлено.", _keeperFailure);
        }
        try
        {
            // The start delegate assigns _periodic itself, so on failure _periodic may hold a
            // partly started keeper that is disposed below.
            start();
            _evidence?.Record("keeper.started", _network.Key, _network.Protocol == "D2" ? "D8; interval=4000ms" : "3E80; interval=2000ms");
        }
        catch (Exception exc)
        {
            _evidence?.Failure("keeper.failure", _network.Key, exc);
            _keeperFailure = exc;
            _periodic?.Dispose();
            // If disposing the partial keeper is not confirmed, _periodic is left set and a
            // cleanup exception is thrown instead of NotSupportedException.
            if (_periodic is not null && _periodic.CleanupResult?.Succeeded != true)
            {
                throw new DiagnosticAdapterCleanupException(exc);
            }

            _periodic = null;
            throw new NotSupportedException("Адаптер не подготовил поддержание диагностического сеанса.", exc);
        }
    }

    internal void PauseSessionKeeper()
    {
        if (_periodic is null)
        {
            return;
        }

        _periodic.Dispose();
        // If the stop is not confirmed, _periodic stays set and _resumeKeeper stays false, so a
        // later resume does nothing.
        if (_periodic.CleanupResult?.Succeeded != true)
        {
            throw new DiagnosticAdapterCleanupException(_periodic.CleanupResult?.Error);
        }

        _periodic = null;
        _resumeKeeper = true;
        _evidence?.Record("keeper.paused", _network.Key);
    }

    internal void ResumeSessionKeeper()
    {
        if (!_resumeKeeper)
        {
            return;
        }

        _resumeKeeper = false;
        if (_network.Protocol == "GGD")
        {
            // GGD restarts through KeepExtendedSession, which also checks the close state and
            // skips the start if a keeper is still attached.
            KeepExtendedSession();
            return;
        }

        StartKeeper(() =>
        {
            _periodic = _connection.AttachPeriodicMessages(_channel.ChannelId, true);
            _periodic.StartFrame(new J2534CanFrame(0x000FFFFE, new byte[] { 0xD8, 0, 0, 0, 0, 0, 0, 0 }), 4000);
        });
    }

    public void Dispose()
    {
        if (_closed)
        {
            return;
        }
        // Set before any cleanup, so a second Dispose returns at once even if the first one threw.
        _closed = true;
        _evidence?.Record("network.close", _network.Key);
        // Each teardown step runs in its own try block, so the channel is still closed when
        // stopping the keeper or the exchange fails. All errors are reported together at the end.
        var failures = new List<Exception>();
        try
        {
            _periodic?.Dispose();
            if (_periodic is not null && _periodic.CleanupResult?.Succeeded != true)
            {
                throw new IOException("Остановка поддержания диагностической сессии не подтверждена.", _periodic.CleanupResult?.Error);
            }
        }
        catch (Exception exc)
        {
            failures.Add(exc);
        }
        try
        {
            _exchange?.Dispose();
        }
        catch (Exception exc)
        {
            failures.Add(exc);
        }
        try
        {
            _connection.CloseOwnedChannel(_channel.ChannelId);
        }
        catch (Exception exc)
        {
            failures.Add(exc);
        }
        if (failures.Count > 0)
        {
            throw new AggregateException("Завершение диагностической сети не подтверждено.", failures);
        }
    }
}
