/*
 * Runs a D2 diagnostic session over a J2534 K-line channel. The constructor opens the channel,
 * attaches a packet operation (and a relay when asked), and starts a repeating sender. Select
 * checks the route, ends any earlier session and does a five-baud init for the new address;
 * address 0x7A first rebuilds the packets, optionally inside the quiet-initialization callback.
 * Exchange may swap the channel timing for the request, calls Read to send one frame and collect
 * replies, then restores the timing. Dispose ends the session, then closes the relay or packets
 * and the channel, gathering errors so every step is tried.
 */
using IxraVan.Diagnostics;
using IxraVan.Platform.J2534;

namespace IxraVan.Execution.Diagnostics;

internal sealed class DiagnosticKLineConnection : IDiagnosticTimingExchange
{
    private readonly J2534OwnedConnection _connection;
    private readonly uint _channel;
    /// <summary>
    /// Replaced whenever Initialize rebuilds the packets, so it is not readonly.
    /// </summary>
    private J2534HostKLineOperation _packets;
    private readonly Action<Action>? _quietInitialization;
    private readonly bool _useRelay;
    private readonly bool _dice;
    private DiagnosticRoute? _route;
    private DiagnosticAction _action;
    /// <summary>
    /// When present, this relay is built on the current packets and is closed in their place.
    /// </summary>
    private VehicleControlRelay? _relay;
    /// <summary>
    /// Target used to frame each request and to match replies; EndSession sets it to 0x2D in dice
    /// mode.
    /// </summary>
    private byte _address;
    /// <summary>
    /// True from a finished init until EndSession, which clears it before sending its closing
    /// request.
    /// </summary>
    private bool _initialized;
    private bool _closed;
    private readonly DiagnosticSessionEvidence? _evidence;
    private readonly DiagnosticTimingContext _timings = new();

    internal DiagnosticKLineConnection(
        J2534OwnedConnection connection,
        bool useRelay = false,
        Action<Action>? quietInitialization = null,
        bool dice = false,
        DiagnosticSessionEvidence? evidence = null)
    {
        _connection = connection;
        _evidence = evidence;
        _useRelay = useRelay;
        _dice = dice;
        _quietInitialization = quietInitialization;
        // The channel must exist before PreparePackets, which attaches to _channel.
        _channel = J2534OwnedDiagnosticKLineBackend.Open(connection, dice);
        _packets = PreparePackets();
        StartSenders(initial: true);
    }

    private J2534HostKLineOperation PreparePackets()
    {
        var packets = _connection.AttachKLine(_channel);
        packets.PrepareReplies([0x00, 0xFF], [0x00, 0x13], promiscuous: false);
        if (_useRelay) _relay = new VehicleControlRelay(_connection, _channel, packets);
        return packets;
    }

    /// <summary>
    /// Called after every packet preparation so the repeating packet and relay run again on the new
    /// packets object.
    /// </summary>
    private void StartSenders(bool initial)
    {
        _packets.StartPacket(
            [0x82, 0x33, 0x13, 0xD0],
            3000u);
        // The relay waits 500 only on the first start and 0 after a reinit; the call blocks until
        // the start task completes.
        _relay?.StartAsync(initial ? 500 : 0).GetAwaiter().GetResult();
    }

    internal void Select(DiagnosticRoute route)
    {
        if (_closed) throw new ObjectDisposedException(nameof(DiagnosticKLineConnection));
        if (route.Protocol != "D2" || route.Network != "K")
            throw new ArgumentException("A D2 K-line route is required.");
        _route = route;
        // Closes the old relay or packets, builds new ones, waits two seconds, then inits; the
        // finally block restarts the senders even if the init throws.
        void Initialize()
        {
            // A relay holds the packets, so it is closed with them before a new one is prepared.
            if (_relay is not null) _relay.Close();
            else _packets.Dispose();
            _packets = PreparePackets();
            Thread.Sleep(2000);
            try { _packets.FiveBaudInit(_dice ? (byte)0x2D : _address); }
            finally { StartSenders(initial: false); }
        }
        // No new init when already initialized and either in dice mode, which always inits 0x2D,
        // or on the same address; the route address is still stored for framing.
        if (_initialized && (_dice || _address == route.Address))
        {
            _address = route.Address;
            return;
        }
        // Must run before _address changes, because its closing request is framed with the old
        // address.
        EndSession();
        _address = route.Address;
        if (_address == 0x7A)
        {
            if (_quietInitialization is not null) _quietInitialization(Initialize);
            else Initialize();
        }
        else _packets.FiveBaudInit(_dice ? (byte)0x2D : _address);
        // Reached only if the init did not throw; otherwise the flag stays false and the next
        // Select inits again.
        _initialized = true;
    }

    public IReadOnlyList<byte[]> Exchange(byte[] request, int responseTimeoutMs)
    {
        _evidence?.Record("kline.begin", _route?.Key, $"action={_action}; timeoutMs={responseTimeoutMs}", request);
        if (_closed) throw new ObjectDisposedException(nameof(DiagnosticKLineConnection));
        var dice = _dice
            ? DiagnosticDiceKLineTiming.For(_route?.VariantId ?? 0, request)
            : null;
        J2534NativeConfigValue[]? originalTiming = null;
        // Timing is swapped, and later restored, only when both the read of the three values and
        // the write of P1, P3 and P4 return 0.
        if (dice is not null && _connection.ReadChannelValues(
            _channel, stackalloc uint[] { 7u, 10u, 12u },
            out var originalValues) == 0 &&
            _connection.SetChannelValues(_channel, new[]
            {
                new J2534NativeConfigValue(7u, dice.P1),
                new J2534NativeConfigValue(10u, dice.P3),
                new J2534NativeConfigValue(12u, dice.P4)
            }) == 0)
            originalTiming = originalValues;
        // Kept so a restore failure can be reported together with the original error.
        Exception? failure = null;
        try
        {
            var readReplies = Read(request);
            _evidence?.Record("kline.end", _route?.Key, $"replies={readReplies.Count}", null);
            return readReplies;
        }
        catch (Exception error)
        {
            _evidence?.Failure("kline.failure", _route?.Key, error);
            failure = error;
            throw;
        }
        finally
        {
            // A failed restore throws a cleanup exception that replaces both a normal return and
            // an in-flight exception, wrapping the latter in an AggregateException.
            if (originalTiming is not null &&
                _connection.SetChannelValues(_channel, originalTiming) != 0)
            {
                var restore = new IOException("Не восстановлены тайминги K-line.");
                throw new DiagnosticAdapterCleanupException(
                    failure is null ? restore : new AggregateException(failure, restore));
            }
        }
    }

    /// <summary>
    /// Only stores the route and action; Exchange logs the action and Read uses both for the dice
    /// timeout.
    /// </summary>
    public void ConfigureTiming(DiagnosticRoute route, DiagnosticAction action)
    {
        _route = route;
        _action = action;
    }

    private IReadOnlyList<byte[]> Read(byte[] request)
    {
        var replies = new List<byte[]>();
        _packets.PrepareReplyWindow();
        var outbound = D2KLineCodec.Request(_address, request);
        _evidence?.Record("kline.tx", _route?.Key, null, outbound);
        var sent = _packets.SendOnce(outbound, (uint)(_dice ? 1000 : 2000));
        _evidence?.Record(
            "native.send",
            _route?.Key,
            $"status={sent.Status}; requested={sent.RequestedMessageCount}; reported={sent.ReportedMessageCount}");
        var blankPolls = 0;
        var pendingResponses = 0;
        NegativeDiagnosticResponseException? pendingFailure = null;
        // Non-dice reads wait 5000 per poll; dice reads derive it from the variant, the request
        // and the stored initial timing, defaulting to 100.
        var receiveTimeout = (uint)(_dice
            ? DiagnosticDiceKLineTiming.ReadTimeout(
                _route?.VariantId ?? 0,
                request,
                _route is null ? 100 : _timings.For(_route, request, _action, false)?.InitialMs ?? 100)
            : 5000);
        while (true)
        {
            if (_packets.TryReceive(
                pendingResponses > 0 ? 1000u : receiveTimeout,
                out var frame))
            {
                _evidence?.Record("kline.rx", _route?.Key, null, frame.ToArray());
                // In dice mode a first byte whose low six bits are zero moves the payload to
                // offset 4: 0x80 & 0x3F = 0 gives 4, while 0x83 gives 3.
                var diceNodeResponses = _dice && frame.Length > 0 && (frame.Span[0] & 0x3F) == 0;
                var payloadOffset = diceNodeResponses ? 4 : 3;
                // Frames echoing request[0] after 0x7E are skipped and switch polling to 1000; the
                // thousandth one raises TimeoutException.
                if (frame.Length >= payloadOffset + 2 && frame.Span[1] == 0x13 &&
                    frame.Span[2] == _address && frame.Span[payloadOffset] == 0x7E &&
                    frame.Span[payloadOffset + 1] == request[0])
                {
                    if (++pendingResponses < 1000) continue;
                    throw new TimeoutException("Блок K-line не завершил обработку запроса.");
                }
                byte[]? response = null;
                // The request's second byte is passed only when there is one and the first byte is
                // not 0xAC.
                try { response = D2KLineCodec.Reply(_address, request[0], request.Length > 1 && request[0] != 0xAC ? request[1] : null, frame.Span, _dice); }
                catch (NegativeDiagnosticResponseException error) { pendingFailure ??= error; }
                if (pendingFailure is not null && !_packets.HasPendingMessages)
                    throw pendingFailure;
                if (response is not null)
                {
                    replies.Add(response);
                    if (!_packets.HasPendingMessages) return replies;
                    blankPolls = 0;
                    continue;
                }
            }
            // After a timeout or an undecoded frame, stop if replies exist and none are pending,
            // or after ten such polls in a row.
            if (pendingFailure is not null && !_packets.HasPendingMessages)
                throw pendingFailure;
            if (replies.Count > 0 && !_packets.HasPendingMessages) break;
            if (++blankPolls >= 10) break;
        }
        return replies;
    }

    private void EndSession()
    {
        // The flag is cleared before sending, so even a failed end leaves the session needing a
        // new init.
        if (!_initialized) return;
        _initialized = false;
        if (_dice) _address = 0x2D;
        try { Exchange([0xA0], 1000); }
        catch (Exception error) { throw new DiagnosticAdapterCleanupException(error); }
    }

    public void Dispose()
    {
        if (_closed) return;
        var errors = new List<Exception>();
        // Runs before _closed is set, since Exchange refuses to run once closed.
        try { EndSession(); }
        catch (Exception error) { errors.Add(error); }
        _closed = true;
        try
        {
            if (_relay is not null) _relay.Close();
            else _packets.Dispose();
        }
        catch (Exception error) { errors.Add(error); }
        try { _connection.CloseOwnedChannel(_channel); }
        catch (Exception error) { errors.Add(error); }
        // Each cleanup step is tried even after an earlier one fails, and all errors are then
        // thrown together.
        if (errors.Count > 0)
            throw new AggregateException("Сеанс K-line не завершил очистку ресурсов.", errors);
    }
}
