/*
 * Carries diagnostic requests to one control unit over a J2534 connection, along one of three
 * paths fixed when the object is built: a K-line D2 connection, an ISO 15765 channel for GGD, or
 * raw CAN frames for D2. Exchange checks the request length and then hands it to the path that was
 * set up. On the raw CAN path, the request is split into 8-byte frames and replies are collected
 * through D2ReplyAssembler. ConfigureTiming sets the route and action used to look up per-request
 * timings. Run wraps one unit of work: it opens a gateway session if needed, runs the work, then
 * closes and disposes everything, so the object serves one Run only.
 */
using System.Diagnostics;

using IxraVan.Contracts.Ecu;
using IxraVan.Diagnostics;
using IxraVan.Platform.J2534;

#nullable enable

namespace IxraVan.Execution.Diagnostics;

/// <summary>
/// Holds the connection-side objects for exactly one route; at most one of _kline, _iso and _raw is
/// set, and that one decides how every request travels.
/// </summary>
internal sealed class DiagnosticNativeExchange : IDiagnosticTimingExchange, IDiagnosticExchange, IDiagnosticGatewaySessionExchange, IDisposable
{
    /// <summary>
    /// Largest ISO-TP message length passed to AttachIso; 4095 is the top of the 12-bit length
    /// range in ISO 15765-2.
    /// </summary>
    private const int MaximumIsoPduLength = 4095;
    private readonly J2534OwnedConnection _connection;
    private readonly DiagnosticRoute _route;
    private readonly J2534PreparedNativeChannel _channel;
    private readonly J2534HostIsoOperation? _iso;
    private readonly J2534HostRawCanOperation? _raw;
    private readonly DiagnosticKLineConnection? _kline;
    private readonly bool _ownsChannel;
    private readonly DiagnosticTimingContext _timings;
    /// <summary>
    /// Starts equal to _route; ConfigureTiming may replace it with a route that has the same Key,
    /// and timing lookups use it.
    /// </summary>
    private DiagnosticRoute _timingRoute;
    private DiagnosticAction _action;
    private J2534HostPeriodicMessages? _keepAlive;
    private bool _disposed;
    private readonly DiagnosticSessionEvidence? _evidence;

    internal DiagnosticNativeExchange(J2534OwnedConnection connection, DiagnosticRoute route,
        string library, string vendor, string name, string registration,
        J2534PreparedNativeChannel? preparedChannel = null, DiagnosticTimingContext? timings = null,
        DiagnosticSessionEvidence? evidence = null)
    {
        _connection = connection;
        _route = route;
        _evidence = evidence;
        // True only when no prepared channel was supplied, because a channel opened here must be
        // closed in Dispose. A prepared channel belongs to the caller.
        _ownsChannel = preparedChannel is null;
        _timings = timings ?? new DiagnosticTimingContext();
        _timingRoute = route;
        // K-line D2 opens no channel of its own, so _channel stays default and _ownsChannel is
        // forced off; Dispose must not close a channel id on this path.
        if (route.Network == "K" && route.Protocol == "D2")
        {
            _ownsChannel = false;
            _kline = new DiagnosticKLineConnection(connection, false, null,
                J2534DriverIdentity.Identify(library, vendor, name, registration)
                    == J2534DriverFamily.Dice, evidence);
            _kline.Select(route);
            return;
        }
        if (route.Network != "CAN")
            throw new NotSupportedException("Для сети блока не подготовлен диагностический маршрут.");
        if (route.TxId == 0)
            throw new NotSupportedException("В каталоге отсутствует адрес диагностического запроса.");
        if (route.Protocol == "GGD")
        {
            if (route.RxId == 0)
                throw new NotSupportedException("В каталоге отсутствует адрес ответа GGD.");
            // Uses the prepared channel if one was given; otherwise it opens an ISO channel with
            // the pins, baud rate and addressing taken from the route.
            _channel = preparedChannel ?? J2534OwnedIsoBackend.Open(connection,
                J2534DriverIdentity.Identify(library, vendor, name, registration),
                route.HighPin, route.LowPin, route.BaudRate, route.Extended, null);
            _iso = connection.AttachIso(_channel.ChannelId, route.TxId,
                route.RxId, MaximumIsoPduLength, route.Extended);
            return;
        }
        if (route.Protocol != "D2")
            throw new NotSupportedException("Диагностический протокол блока пока не поддерживается.");
        // Raw CAN D2 path; OpenFirst may return null, and that is turned into an IOException
        // instead of leaving _channel unset.
        J2534OwnedRawCanBackend backend = new(library, vendor, name, registration);
        J2534OwnedRawCanNetwork network = backend.Network(
            route.HighPin, route.LowPin, route.BaudRate, true);
        _channel = preparedChannel ?? J2534OwnedChannelPreparation.OpenFirst(
            connection, network.Plan, true, null)
            ?? throw new IOException("Не удалось подготовить CAN для опроса D2.");
        // Pins are confirmed only for a channel opened here; a prepared channel is taken as
        // already set up.
        if (preparedChannel is null)
            connection.ConfirmCanPins(_channel, network.Pins, false);
        // The reply surface is a masked filter with id 1 and mask 1 on extended identifiers, and
        // the backend's receive policy decides how frames are taken in.
        _raw = connection.AttachRawCan(_channel.ChannelId, J2534CanReplySurface.Masked(
                _channel.ProtocolId, extended: true, 1u, identifierMask: 1u,
                receivePolicy: backend.ReceivePolicy),
            pduCapacity: 128, replyFilterId: 1);
        _raw.PrepareReplies();
    }

    /// <summary>
    /// Logs the start, the reply count or the failure to evidence around ExchangeCore. The
    /// exception is rethrown unchanged, so callers still see negative responses and timeouts.
    /// </summary>
    public IReadOnlyList<byte[]> Exchange(byte[] request, int responseTimeoutMs)
    {
        _evidence?.Packet("exchange.begin", _route, request,
            $"action={_action}; timeoutMs={responseTimeoutMs}");
        try
        {
            IReadOnlyList<byte[]> replies = ExchangeCore(request, responseTimeoutMs);
            _evidence?.Record("exchange.end", _route.Key, $"replies={replies.Count}", null);
            return replies;
        }
        catch (Exception error)
        {
            _evidence?.Failure("exchange.failure", _route.Key, error);
            throw;
        }
    }

    private IReadOnlyList<byte[]> ExchangeCore(byte[] request, int responseTimeoutMs)
    {
        // One fixed 9-byte D2 request is exempt from the length limit below; every other request
        // must be 1..limit bytes long.
        bool dsc = _route.Protocol == "D2" &&
            request is [0xB8, 0xE0, 0, 0, 0, 0, 0, 0, 0];
        int limit = _route.Protocol == "GGD" ? 8 : 6;
        // && binds tighter than ||, so the test reads as "empty, or too long and not the exempt
        // request". GGD allows 8 bytes, every other protocol allows 6.
        if (request.Length == 0 || request.Length > limit && !dsc)
            throw new ArgumentOutOfRangeException(nameof(request));
        if (_kline is not null)
            return _kline.Exchange(request, responseTimeoutMs);
        if (_iso is not null)
            return Iso(request, responseTimeoutMs);
        // A null timing selects the fixed-delay fallback. The code below picks its inter-frame
        // sleeps, wait lengths and end-of-reply rules from whether timing is present.
        DiagnosticRequestTiming? timing = _timings.For(_timingRoute, request, _action);
        // Passes the assembler bytes 1..2 of requests that start with 0xA6, or bytes 1..3 of those
        // that start with 0xA7, for matching replies. The second byte is passed unless the first
        // byte is 0xAC.
        byte[]? qualifier = request.Length >= 3 && request[0] == 0xA6
            ? request[1..3] : request.Length >= 4 && request[0] == 0xA7
            ? request[1..4] : null;
        D2ReplyAssembler assembler = new(_route.Address, request[0],
            request.Length > 1 && request[0] != 0xAC
                ? request[1] : null, qualifier);
        // Opens a fresh reply window before sending, so frames left over from an earlier request
        // are not matched to this one.
        _raw!.PrepareReplyWindow(true);
        J2534AcknowledgedCanTransport transport = _raw.CreateAcknowledgedTransport(sent =>
            _evidence?.Record("native.send", _route.Key,
                $"status={sent.Status}; requested={sent.RequestedMessageCount}; reported={sent.ReportedMessageCount}", null));
        NegativeDiagnosticResponseException? negative = null;
        // The unit address goes in front of the request, and the payload is cut into 7-byte
        // chunks. For example, a 6-byte request gives a 7-byte payload and one frame with header
        // 0xC8|7 = 0xCF, while the 9-byte exempt request gives 10 bytes and two frames.
        byte[] payload = [_route.Address, .. request];
        int frames = (payload.Length + 6) / 7;
        for (int i = 0; i < frames; i++)
        {
            int count = Math.Min(7, payload.Length - i * 7);
            byte[] frame = new byte[8];
            // The header byte depends on position. A lone frame gets 0xC8|count, a first frame
            // 0x8F, and a last frame 0x48|count; middle frames carry 0x08 with the low three bits
            // of the index, so the index wraps every 8 frames. In the 10-byte case, frame 0 is
            // 0x8F with 7 bytes and frame 1 is 0x4B with 3 bytes.
            frame[0] = frames == 1 ? (byte)(0xC8 | count) :
                i == 0 ? (byte)0x8F : i == frames - 1 ? (byte)(0x48 | count) :
                (byte)(0x08 | (i & 0x07));
            payload.AsSpan(i * 7, count).CopyTo(frame.AsSpan(1));
            _evidence?.Packet("can.tx", _route, frame,
                $"id={_route.TxId:X}; writeMs={timing?.WriteMs ?? 100}");
            transport.SendOnce(new CanOperationFrame(_route.TxId, frame),
                timing?.WriteMs ?? 100);
            if (i < frames - 1)
                Thread.Sleep(timing?.InterFrameMs ?? (_route.BaudRate == 125000u ? 40 : 20));
        }
        // Without timing data, a fixed settle delay (40 ms at 125 kbit/s, otherwise 20 ms) runs
        // before listening starts.
        if (timing is null)
            Thread.Sleep(_route.BaudRate == 125000u ? 40 : 20);
        long started = Stopwatch.GetTimestamp();
        int nativeSilences = 0;
        while (true)
        {
            int acceptedBefore = assembler.AcceptedFrames;
            // Once the unit has sent general responses, each wait grows to 1000 ms. Otherwise the
            // wait is the timing's initial value, or 40 ms.
            int waitMs = assembler.GeneralResponses > 0 ? 1000 : timing?.InitialMs ?? 40;
            bool found = transport.TryReceive(
                assembler.Complete || negative != null ? 0 : waitMs, out CanOperationFrame received);
            if (found)
                _evidence?.Packet("can.rx", _route, received.Payload.Span,
                    $"id={received.CanId:X}; waitMs={waitMs}");
            // After the first negative reply, later frames are still read to empty the queue but
            // are not given to the assembler, so the first negative is the one thrown.
            if (found && negative == null)
            {
                try { assembler.Accept(received.CanId, received.Payload.Span); }
                catch (NegativeDiagnosticResponseException error) { negative = error; }
            }
            // A result is returned or thrown only when the driver reports nothing pending, which
            // leaves no stale frames for the next request.
            if (negative != null && !_raw.HasPendingMessages) throw negative;
            if (assembler.Complete && !_raw.HasPendingMessages) return assembler.Replies;
            if (timing is not null)
            {
                // With timing data there is no wall-clock limit. The exchange ends after 1000
                // general responses, after a receive that finds nothing while the assembler is not
                // mid-reply, or after 10 loop passes in a row that accept no new frame.
                if (assembler.GeneralResponses >= 1000 && !_raw.HasPendingMessages)
                    throw new TimeoutException("Блок D2 не завершил обработку запроса.");
                if (assembler.AcceptedFrames == acceptedBefore)
                    nativeSilences++;
                else
                    nativeSilences = 0;
                if (!_raw.HasPendingMessages && (!found && !assembler.ReceivingFrames || nativeSilences >= 10))
                    break;
            }
            else
            {
                // Without timing data, the only exit is responseTimeoutMs of elapsed time with
                // nothing pending.
                if (!_raw.HasPendingMessages && Stopwatch.GetElapsedTime(started).TotalMilliseconds >= responseTimeoutMs)
                    break;
            }
        }
        // Leaving the loop with a partly built reply is an error; leaving it with nothing received
        // means the unit was silent, and an empty list is returned.
        if (assembler.Started)
            throw new InvalidDataException("Не получен полный ответ D2.");
        return Array.Empty<byte[]>();
    }

    internal IReadOnlyList<byte[]> ReadIamIdentifier(ushort identifier)
    {
        // Only a GGD route behind gateway address 0x80 may use this. The identifier is sent
        // big-endian after service 0x22, and replies whose identifier differs from the request are
        // still accepted.
        if (_route.Protocol != "GGD" || _route.GatewayAddress != 0x80)
            throw new InvalidOperationException("IAM identification route is not prepared.");
        return Iso([0x22, (byte)(identifier >> 8), (byte)identifier], 1200,
            allowUnexpectedIdentifier: true);
    }

    public IReadOnlyList<byte[]> EnterGatewayExtendedSession()
    {
        return Iso([0x10, 0x03], 1200, gatewaySession: true);
    }

    /// <summary>
    /// Sends one ISO request and waits for a single matching reply. A timing window, when there is
    /// one, controls how long to wait; otherwise timeoutMs does.
    /// </summary>
    private IReadOnlyList<byte[]> Iso(byte[] request, int timeoutMs,
        bool allowUnexpectedIdentifier = false, bool gatewaySession = false)
    {
        _evidence?.Packet("iso.tx", _route, request,
            $"action={_action}; timeoutMs={timeoutMs}; gatewaySession={gatewaySession}");
        DiagnosticRequestTiming? timing = _timings.For(_timingRoute, request, _action,
            gatewaySession: gatewaySession);
        var window = timing is null ? null : new DiagnosticResponseWindow(timing);
        bool pending = false;
        NegativeDiagnosticResponseException? negative = null;
        byte[]? positive = null;
        long started = 0;
        void accept(ReadOnlyMemory<byte> memory)
        {
            _evidence?.Packet("iso.rx", _route, memory.Span, null);
            ReadOnlySpan<byte> span = memory.Span;
            // A 0x7F reply for this service with code 0x78 means "response pending": it extends
            // the wait instead of failing. Any other code records only the first negative reply.
            if (span.Length >= 3 && span[0] == 0x7F && span[1] == request[0])
            {
                if (span[2] == 0x78)
                {
                    pending = true;
                    window?.ReceivePending(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                    return;
                }
                negative ??= new NegativeDiagnosticResponseException(request[0], span[2]);
                return;
            }
            // A positive reply must carry the service id plus 0x40, and for the listed services it
            // must echo the request's sub-function or identifier bytes. Replies that do not match
            // are dropped without a word, so a late reply to another request cannot satisfy this
            // one.
            if (span.Length == 0 || span[0] != (byte)(request[0] + 0x40)) return;
            if (request[0] == 0x19 && (span.Length < 2 || span[1] != request[1])) return;
            if (request[0] == 0x22 && request.Length >= 3
                && (span.Length < 3 || !allowUnexpectedIdentifier && !span.Slice(1, 2).SequenceEqual(request.AsSpan(1, 2)))) return;
            if (request[0] == 0x2E && (span.Length < 3 || !span.Slice(1, 2).SequenceEqual(request.AsSpan(1, 2)))) return;
            if (request[0] == 0x27 && (span.Length < 2 || span[1] != request[1])) return;
            if (request[0] == 0x31 && (span.Length < 4 || !span.Slice(1, 3).SequenceEqual(request.AsSpan(1, 3)))) return;
            if (request[0] == 0x10 && (span.Length < 2 || span[1] != request[1])) return;
            positive = span.ToArray();
        }
        _iso!.PrepareReplyWindow(true);
        J2534NativeSendResult sent = _iso.SendOnce(request, timing?.WriteMs ?? 100);
        _evidence?.Record("native.send", _route.Key,
            $"status={sent.Status}; requested={sent.RequestedMessageCount}; reported={sent.ReportedMessageCount}", null);
        // Tester-present with suppressed reply expects no answer, so it returns right after
        // sending.
        if (request is [0x3E, 0x80]) return Array.Empty<byte[]>();
        // The reset with suppressed reply gets no answer to confirm it, so the driver's send
        // report is the only proof it went out. It is never resent automatically.
        if (request is [0x11, 0x81])
        {
            if (sent.Status != 0 || sent.ReportedMessageCount != 1)
                throw new InvalidOperationException(
                    "Отправка запроса сброса без ответа не подтверждена драйвером. Автоматический повтор не выполняется.");
            return Array.Empty<byte[]>();
        }
        started = Stopwatch.GetTimestamp();
        do
        {
            // Without a window, each pass waits 40 ms and the do-while condition below decides
            // when to stop. With a window, a remaining time of zero ends the wait at once.
            int remaining = window?.Remaining(Stopwatch.GetElapsedTime(started).TotalMilliseconds) ?? 40;
            if (remaining == 0) break;
            if (_iso.TryReceive(Math.Min(40, remaining), out ReadOnlyMemory<byte> memory,
                    out J2534Iso15765ReceiveKind kind))
                accept(memory);
            else if (kind == J2534Iso15765ReceiveKind.ReceiveStart)
                window?.ReceiveStart(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            // Before returning or throwing, queued replies are drained through accept. A negative
            // reply found while draining after a positive one still wins.
            if (negative is not null) { _iso.DrainPendingReplies(accept); throw negative; }
            if (positive is not null)
            {
                _iso.DrainPendingReplies(accept);
                if (negative is not null) throw negative;
                // A successful extended-session reply is recorded in the timing context, so later
                // timings for this route can use it.
                if (request is [0x10, 0x03])
                    _timings.RecordExtendedSession(_timingRoute, positive);
                return [positive];
            }
        }
        // Without a window, a pending reply stretches the limit to at least 15000 ms; for example,
        // timeoutMs 1200 becomes 15000 once a 0x78 arrives.
        while (window is null ? Stopwatch.GetElapsedTime(started).TotalMilliseconds <
            (pending ? Math.Max(timeoutMs, 15000) : timeoutMs) : window.Remaining(Stopwatch.GetElapsedTime(started).TotalMilliseconds) > 0);
        // Timing out after a pending reply, or in the middle of a multi-frame message, is an
        // error; silence alone gives an empty list.
        if (pending || window?.ReceivingMessage == true) throw new TimeoutException("Блок не завершил обработку диагностического запроса.");
        return Array.Empty<byte[]>();
    }

    public void ConfigureTiming(DiagnosticRoute route, DiagnosticAction action)
    {
        // Only routes with the same Key are accepted, so the channel and addresses stay those set
        // up in the constructor, while timing lookups use the new route.
        if (route.Key != _route.Key)
            throw new InvalidOperationException("Тайминги относятся к другому диагностическому маршруту.");
        _timingRoute = route;
        _action = action;
        _kline?.ConfigureTiming(route, action);
    }

    public void Dispose()
    {
        // The flag is set before any cleanup runs, so a second call does nothing even if the first
        // one threw.
        if (_disposed)
            return;
        _disposed = true;
        // Each resource is released in its own try, in order: keep-alive first, then the
        // transports, then the owned channel. One failure does not stop the rest, and all failures
        // are raised together at the end.
        List<Exception> failures = [];
        try { _keepAlive?.Dispose(); } catch (Exception error) { failures.Add(error); }
        try { _kline?.Dispose(); } catch (Exception error) { failures.Add(error); }
        try { _iso?.Dispose(); } catch (Exception error) { failures.Add(error); }
        try { _raw?.Dispose(); } catch (Exception error) { failures.Add(error); }
        try { if (_ownsChannel) _connection.CloseOwnedChannel(_channel.ChannelId); }
        catch (Exception error) { failures.Add(error); }
        if (failures.Count != 0)
            throw new AggregateException("Диагностический обмен не завершил очистку ресурсов.", failures);
    }

    /// <summary>
    /// The finally block closes the gateway and then disposes this object, so the instance cannot
    /// be used after Run. Close failures are registered as lease cleanups instead of being thrown,
    /// so they cannot hide an exception from body.
    /// </summary>
    internal T Run<T>(J2534HostOperationLease lease, Func<IDiagnosticExchange, T> body)
    {
        DiagnosticGatewayAccess? gateway = _route.GatewayAddress is { } gatewayAddress
            ? new DiagnosticGatewayAccess(this, gatewayAddress, KeepGatewaySession)
            : null;
        try
        {
            gateway?.Open();
            return body(this);
        }
        finally
        {
            try { gateway?.Close(); }
            catch (Exception error) { lease.RegisterCleanup("diagnostic gateway close", () => throw error); }
            try { Dispose(); }
            catch (Exception error) { lease.RegisterCleanup("diagnostic exchange close", () => throw error); }
        }
    }

    /// <summary>
    /// Called by the gateway access and allowed only once per exchange on a GGD route with a
    /// gateway. It starts a periodic tester-present to the functional address (0x18DB33F1 for
    /// extended ids, 0x7DF otherwise) with 2000 as the interval argument, and Dispose stops it.
    /// </summary>
    private void KeepGatewaySession()
    {
        if (_iso is null || _route.GatewayAddress is null || _keepAlive is not null)
            throw new InvalidOperationException("Диагностический сеанс шлюза не подготовлен.");
        _keepAlive = _connection.AttachPeriodicMessages(_channel.ChannelId, _route.Extended);
        _keepAlive.StartIsoPdu(_route.Extended ? 0x18DB33F1U : 0x7DFU, [0x3E, 0x80],
            2000);
    }
}
