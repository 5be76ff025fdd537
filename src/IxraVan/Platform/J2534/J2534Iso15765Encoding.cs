using System.Diagnostics;
using IxraVan.Contracts.Ecu;

namespace IxraVan.Platform.J2534;

/// <summary>ISO15765/ISO15765_PS message encoding. These protocols share the native message format.</summary>
internal static class J2534Iso15765Encoding
{
    /// <summary>
    /// The transmit buffer must hold exactly this many PDU bytes plus the 4-byte identifier prefix,
    /// so WritePdu requires a data array of 4128 bytes, and both WritePdu and the reply surface cap
    /// their PDU limit at this value.
    /// </summary>
    internal const int MaximumBufferedPduLength = 4124;
    private const uint FramePaddingFlag = 0x40;
    private const uint Can29BitFlag = 0x100;

    /// <summary>
    /// Only the two ISO 15765 protocol IDs pass; any other ID throws NotSupportedException. The PDU
    /// writer, the reply-surface constructor and the flow-control filter installer all call this
    /// first.
    /// </summary>
    internal static void ValidateProtocol(uint protocolId)
    {
        if (protocolId is IxraVan.J2534.Constants.Protocol.ISO15765 or
            IxraVan.J2534.Constants.Protocol.ISO15765_PS)
            return;
        throw new NotSupportedException("This backend requires ISO15765/ISO15765_PS, with normal addressing.");
    }

    /// <summary>
    /// Fills a caller-owned native message for one ISO transmit: identifier header first, then the
    /// PDU at data offset 4. It validates every input before the buffer is touched, so a rejected
    /// call leaves the message unchanged.
    /// </summary>
    internal static void WritePdu(
        ref J2534NativeMessage message,
        uint protocolId,
        bool extendedCanIdentifiers,
        uint testerTxCanId,
        bool framePadding,
        int maximumPduLength,
        ReadOnlySpan<byte> pdu)
    {
        ValidateProtocol(protocolId);
        J2534CanMessageEncoding.ValidateIdentifier(testerTxCanId, extendedCanIdentifiers);
        // The per-operation limit must lie in 1..4124. A PDU is then checked against this narrower
        // limit, not against the buffer capacity.
        if (maximumPduLength < 1 || maximumPduLength > MaximumBufferedPduLength)
            throw new ArgumentOutOfRangeException(nameof(maximumPduLength));
        // Empty PDUs are rejected as well as oversized ones. For example, with a limit of 7, PDUs
        // of 1 to 7 bytes pass and an 8-byte PDU throws.
        if (pdu.Length is < 1 || pdu.Length > maximumPduLength)
            throw new ArgumentOutOfRangeException(nameof(pdu), "PDU exceeds the selected operation's request limit.");
        // The buffer is reused between sends, so its size is checked against the fixed capacity
        // rather than against the PDU length.
        if (message.Data is null || message.Data.Length != MaximumBufferedPduLength + 4)
            throw new ArgumentException("ISO transmit buffer must match the native message capacity.", nameof(message));

        // Zeroing the whole array keeps bytes from an earlier, longer PDU from staying in the
        // buffer past the new DataSize.
        Array.Clear(message.Data);
        WriteHeader(ref message, protocolId, extendedCanIdentifiers, framePadding, testerTxCanId);
        pdu.CopyTo(message.Data.AsSpan(4));
        // DataSize and ExtraDataIndex both point just past the PDU. For example, a 3-byte PDU
        // gives 4 + 3 = 7 for both.
        message.DataSize = message.ExtraDataIndex = (uint)(4 + pdu.Length);
    }

    /// <summary>
    /// Turns the two booleans into the transmit flag word passed to the shared CAN header writer.
    /// Padding on with 11-bit IDs gives 0x40, and padding on with 29-bit IDs gives 0x140. The
    /// header argument is the identifier value written, which the filter installer also uses for
    /// masks and patterns.
    /// </summary>
    internal static void WriteHeader(
        ref J2534NativeMessage message,
        uint protocolId,
        bool extendedCanIdentifiers,
        bool framePadding,
        uint header) =>
        J2534CanMessageEncoding.WriteHeader(
            ref message,
            protocolId,
            (framePadding ? FramePaddingFlag : 0) | (extendedCanIdentifiers ? Can29BitFlag : 0),
            header);
}

/// <summary>
/// Classifies one received native message against a reply surface. It returns a result kind instead
/// of throwing, so the caller decides which kinds are errors.
/// </summary>
internal static class J2534Iso15765Decoder
{
    /// <summary>
    /// Only these two native read statuses are decoded further; any other status yields
    /// Unsupported.
    /// </summary>
    private const int ReadSucceeded = 0;
    private const int ReadTimedOut = 9;
    private const uint TxMessageType = 0x00000001;
    private const uint StartOfMessage = 0x00000002;
    private const uint TxIndication = 0x00000008;
    private const uint PaddingError = 0x00000010;
    private const uint ExtendedIdentifier = 0x00000100;
    /// <summary>
    /// The union of the recognised RxStatus bits (0x11B). A message with any other bit set is
    /// rejected before the bits are interpreted.
    /// </summary>
    private const uint KnownFlags = TxMessageType | StartOfMessage | TxIndication | PaddingError | ExtendedIdentifier;

    /// <summary>
    /// The checks run in a fixed order: read status, protocol, unknown flags, the ExtraDataIndex
    /// bound, padding error, then the indication kinds. Identifier width, length and ExtraDataIndex
    /// policy are only checked for ordinary data messages. Only a null surface throws.
    /// </summary>
    internal static J2534Iso15765DecodeResult Decode(J2534ReceivedMessage message, J2534Iso15765ReplySurface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        if (message.ReadStatus is not (ReadSucceeded or ReadTimedOut))
            return Unsupported($"Unexpected native read status {message.ReadStatus}.");
        if (message.ProtocolId != surface.ProtocolId)
            return Unsupported($"Unexpected ISO message ProtocolID 0x{message.ProtocolId:X}.");
        if ((message.RxStatus & ~KnownFlags) != 0)
            return Unsupported($"Unsupported ISO RxStatus 0x{message.RxStatus:X}.");
        // This bound is checked before the padding or indication kinds are returned, so even those
        // messages must have a consistent index.
        if (message.ExtraDataIndex > (ulong)message.Data.Length)
            return Unsupported("ExtraDataIndex exceeds native data length.");
        // ISO15765 frame padding errors are reported using RxStatus bit 4.
        if ((message.RxStatus & PaddingError) != 0)
            return new(J2534Iso15765ReceiveKind.PaddingError, default, "ISO15765 padding error.");

        // Start-of-message takes priority, then TX indication, then echo. A message carrying any
        // of these returns before its data or identifier is inspected.
        var classification = message.RxStatus & (TxMessageType | StartOfMessage | TxIndication);
        if ((classification & StartOfMessage) != 0)
        {
            // A start-of-message bit must appear alone among the three classification bits. For
            // example, RxStatus 0x0A (start plus TX indication) is reported as Unsupported.
            if (classification != StartOfMessage) return Unsupported("Conflicting RX-start and TX indication flags.");
            return new(J2534Iso15765ReceiveKind.StartOfMessage, default);
        }
        if ((classification & TxIndication) != 0)
            return new(J2534Iso15765ReceiveKind.TxIndication, default);
        if ((classification & TxMessageType) != 0)
            return new(J2534Iso15765ReceiveKind.Echo, default);
        // Empty data with no classification bits is reported as a notification, not a PDU, and it
        // reaches the caller before any width or length rule applies.
        if (message.Data.IsEmpty)
            return new(J2534Iso15765ReceiveKind.EmptyNotification, default);

        // The 29-bit flag reported by the device must match the surface's configured width; a
        // mismatch is Unsupported rather than unrelated.
        var hardwareExtended = (message.RxStatus & ExtendedIdentifier) != 0;
        if (hardwareExtended != surface.ExtendedCanIdentifiers)
            return Unsupported("Native identifier width differs from the selected ISO reply surface.");
        // The data must hold the 4-byte identifier plus 1..MaximumPduLength payload bytes. With a
        // limit of 7, data lengths 5 to 11 pass.
        if (message.Data.Length < 5 || message.Data.Length > 4 + surface.MaximumPduLength)
            return Unsupported("ISO PDU length differs from the selected response contract.");
        // The Zero policy expects 0, and the other two policies expect the data length.
        // ZeroOrEndOfMessage also accepts 0. For example, with 12 data bytes, DataLength accepts
        // only 12, while ZeroOrEndOfMessage accepts 12 or 0.
        var expectedExtraDataIndex = surface.ExtraDataIndexPolicy == J2534CanExtraDataIndexPolicy.Zero
            ? 0u
            : (uint)message.Data.Length;
        if (message.ExtraDataIndex != expectedExtraDataIndex &&
            (surface.ExtraDataIndexPolicy != J2534CanExtraDataIndexPolicy.ZeroOrEndOfMessage ||
             message.ExtraDataIndex != 0))
            return Unsupported("ExtraDataIndex differs from the selected backend format.");
        // The identifier is the first four data bytes read big-endian. For example, bytes 00 00 07
        // E8 give 0x7E8.
        var identifier = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(message.Data.Span);
        // An identifier above the width limit (0x7FF for 11-bit, 0x1FFFFFFF for 29-bit) is
        // rejected even when the flags were consistent.
        var maximum = hardwareExtended ? 0x1FFFFFFFu : 0x7FFu;
        if (identifier > maximum)
            return Unsupported("CAN identifier exceeds the native address width.");

        // The payload is a slice of the received memory and is not copied, so it stays valid only
        // as long as the caller keeps that buffer intact.
        var pdu = new J2534Iso15765Pdu(identifier, message.Data.Slice(4));
        // A well-formed frame from an identifier outside the surface still carries its PDU, but
        // with the UnrelatedIdentifier kind, so callers can skip it without treating it as an
        // error.
        return surface.Accepts(identifier)
            ? new(J2534Iso15765ReceiveKind.Pdu, pdu)
            : new(J2534Iso15765ReceiveKind.UnrelatedIdentifier, pdu, "Identifier is outside the reply surface.");
    }

    private static J2534Iso15765DecodeResult Unsupported(string detail) => new(J2534Iso15765ReceiveKind.Unsupported, default, detail);
}

internal readonly record struct J2534Iso15765Pdu(uint CanId, ReadOnlyMemory<byte> Payload);
/// <summary>
/// Detail defaults to an empty string for the normal kinds and carries a reason for Unsupported,
/// PaddingError and UnrelatedIdentifier.
/// </summary>
internal readonly record struct J2534Iso15765DecodeResult(J2534Iso15765ReceiveKind Kind, J2534Iso15765Pdu Pdu, string Detail = "");

/// <summary>
/// An immutable description of which replies a decode may accept: protocol, identifier width, PDU
/// limit, ExtraDataIndex policy and a non-empty set of distinct identifiers. All of it is checked
/// once in the constructor.
/// </summary>
internal sealed class J2534Iso15765ReplySurface
{
    private readonly uint[] _identifiers;
    internal uint ProtocolId { get; }
    internal bool ExtendedCanIdentifiers { get; }
    internal int MaximumPduLength { get; }
    internal J2534CanExtraDataIndexPolicy ExtraDataIndexPolicy { get; }

    internal J2534Iso15765ReplySurface(
        uint protocolId,
        bool extendedCanIdentifiers,
        ReadOnlySpan<uint> identifiers,
        int maximumPduLength,
        J2534CanExtraDataIndexPolicy extraDataIndexPolicy)
    {
        J2534Iso15765Encoding.ValidateProtocol(protocolId);
        if (maximumPduLength is < 1 or > J2534Iso15765Encoding.MaximumBufferedPduLength)
            throw new ArgumentOutOfRangeException(nameof(maximumPduLength));
        // Only these three policy values are allowed, and the decoder's ExtraDataIndex check
        // depends on them.
        if (extraDataIndexPolicy is not (J2534CanExtraDataIndexPolicy.Zero or
            J2534CanExtraDataIndexPolicy.DataLength or
            J2534CanExtraDataIndexPolicy.ZeroOrEndOfMessage))
            throw new ArgumentOutOfRangeException(nameof(extraDataIndexPolicy));
        if (identifiers.IsEmpty)
            throw new ArgumentException("ISO reply identifiers are required.", nameof(identifiers));
        // Each identifier is validated for the chosen width and compared with the ones before it.
        // For example, [0x7E8, 0x7E8] throws when i is 1.
        for (var i = 0; i < identifiers.Length; i++)
        {
            J2534CanMessageEncoding.ValidateIdentifier(identifiers[i], extendedCanIdentifiers);
            if (identifiers[..i].Contains(identifiers[i]))
                throw new ArgumentException("Reply identifiers must be distinct.", nameof(identifiers));
        }
        ProtocolId = protocolId;
        ExtendedCanIdentifiers = extendedCanIdentifiers;
        MaximumPduLength = maximumPduLength;
        ExtraDataIndexPolicy = extraDataIndexPolicy;
        // The span is copied into an array, so later changes to the caller's memory cannot change
        // what Accepts matches.
        _identifiers = identifiers.ToArray();
    }

    /// <summary>
    /// A linear search over the stored identifiers, which the decoder uses as its last step.
    /// </summary>
    internal bool Accepts(uint canId) => _identifiers.AsSpan().Contains(canId);
}
/// <summary>
/// Installs an ISO FLOW_CONTROL_FILTER through the native filter API.
/// </summary>
internal static class J2534Iso15765Filters
{
    private const uint FlowControlFilter = 0x00000003;
    /// <summary>
    /// Each of the three messages is marshalled into its own slot of this many bytes within one
    /// unmanaged block.
    /// </summary>
    private const int NativeMessageBytes = 4152;

    /// <summary>
    /// Builds the mask, pattern and flow-control messages, marshals them, starts a flow-control
    /// filter on the channel and returns the native filter ID. The caller owns that ID and must
    /// stop the filter itself.
    /// </summary>
    internal static uint InstallFlowControl(
        uint channelId,
        uint protocolId,
        bool extendedCanIdentifiers,
        uint testerTxCanId,
        uint ecuRxCanId,
        bool framePadding,
        J2534NativeApi.StartMsgFilter startFilter)
    {
        J2534Iso15765Encoding.ValidateProtocol(protocolId);
        J2534CanMessageEncoding.ValidateIdentifier(testerTxCanId, extendedCanIdentifiers);
        J2534CanMessageEncoding.ValidateIdentifier(ecuRxCanId, extendedCanIdentifiers);
        if (startFilter is null) throw new NotSupportedException("PassThruStartMsgFilter is unavailable.");

        var masks = J2534NativeMessage.Allocate(3);
        // The mask header is all ones, so every identifier bit takes part in matching the pattern
        // message.
        J2534Iso15765Encoding.WriteHeader(ref masks[0], protocolId, extendedCanIdentifiers, framePadding, 0xFFFFFFFF);
        // The pattern is the identifier replies arrive on, and the third message carries the
        // identifier that flow-control frames are sent with.
        J2534Iso15765Encoding.WriteHeader(ref masks[1], protocolId, extendedCanIdentifiers, framePadding, ecuRxCanId);
        J2534Iso15765Encoding.WriteHeader(ref masks[2], protocolId, extendedCanIdentifiers, framePadding, testerTxCanId);

        // One allocation holds all three slots. The finally block frees it whether marshalling,
        // the native call or the status check fails.
        var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(NativeMessageBytes * 3);
        try
        {
            var second = IntPtr.Add(buffer, NativeMessageBytes);
            var third = IntPtr.Add(buffer, NativeMessageBytes * 2);
            System.Runtime.InteropServices.Marshal.StructureToPtr(masks[0], buffer, false);
            System.Runtime.InteropServices.Marshal.StructureToPtr(masks[1], second, false);
            System.Runtime.InteropServices.Marshal.StructureToPtr(masks[2], third, false);
            // The filter ID is returned only after the status check on the native result.
            J2534NativeCallStatus.RequireSuccess(
                startFilter(channelId, FlowControlFilter, buffer, second, third, out var filterId),
                "PassThruStartMsgFilter(FLOW_CONTROL_FILTER)");
            return filterId;
        }
        finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
    }
}

/// <summary>Runtime-validated ISO operation state used by ECU requests and periodic services.</summary>
internal sealed class J2534HostIsoOperation : IDisposable
{
    private readonly J2534HostOperationLease _lease;
    private readonly uint _channel, _txId;
    private readonly J2534Iso15765ReplySurface _surface;
    private readonly J2534NativeMessageApi.WriteMsgs _write;
    private readonly J2534NativeFilterApi.StopMsgFilter _stop;
    private readonly J2534NativeMessageReceive _receiver;
    /// <summary>
    /// A single one-message transmit buffer is reused by every SendOnce, and WritePdu clears it
    /// each time.
    /// </summary>
    private readonly J2534NativeMessage[] _tx = J2534NativeMessage.Allocate(1);
    /// <summary>
    /// This stays null if filter installation throws, so cleanup then skips the native stop call.
    /// </summary>
    private uint? _filter;
    private bool _released;
    /// <summary>
    /// Holds the first cleanup failure, so a later cleanup call reports that the filter was never
    /// confirmed stopped instead of returning silently.
    /// </summary>
    private Exception? _cleanupError;
    internal bool CleanupSucceeded { get; private set; }

    /// <summary>
    /// Cleanup is registered with the lease before the filter is installed. If installation throws,
    /// the registered cleanup still disposes the receiver, and no filter stop is attempted.
    /// </summary>
    internal J2534HostIsoOperation(
        J2534HostOperationLease lease,
        uint channel,
        uint txId,
        uint rxId,
        J2534Iso15765ReplySurface surface,
        J2534NativeMessageApi.ReadMsgs read,
        J2534NativeMessageApi.WriteMsgs write,
        J2534NativeApi.StartMsgFilter start,
        J2534NativeFilterApi.StopMsgFilter stop)
    {
        _lease = lease; _channel = channel; _txId = txId; _surface = surface; _write = write; _stop = stop;
        _receiver = new J2534NativeMessageReceive(channel, read, 128, true);
        lease.RegisterCleanup("owned ISO flow filter/buffers", CompleteCleanup);
        _filter = J2534Iso15765Filters.InstallFlowControl(channel, surface.ProtocolId, surface.ExtendedCanIdentifiers, txId, rxId, true, start);
    }

    internal void PrepareReplyWindow(bool flush = true)
    {
        using var _ = _lease.EnterCall();
        EnsureActive();
        _receiver.PrepareReplyWindow(flush);
    }
    /// <summary>
    /// Sends one PDU with frame padding always on and records the attempt on the lease. A negative
    /// timeout fails the checked cast with OverflowException before any native call.
    /// </summary>
    internal J2534NativeSendResult SendOnce(ReadOnlySpan<byte> pdu, int timeoutMs)
    {
        using var _ = _lease.EnterCall();
        EnsureActive();
        J2534Iso15765Encoding.WritePdu(
            ref _tx[0],
            _surface.ProtocolId,
            _surface.ExtendedCanIdentifiers,
            _txId,
            true,
            _surface.MaximumPduLength,
            pdu);
        var nativeTimeout = checked((uint)timeoutMs);
        J2534NativeSendResult? result = null;
        var start = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            result = J2534NativeMessageSend.SendOnce(_channel, _tx, 1, nativeTimeout, _write);
            return result.Value;
        }
        finally
        {
            // The record runs even when the send throws: the status is then null and both counts
            // are 0. Elapsed time is rounded up, so 2.1 ms is recorded as 3.
            _lease.RecordNativeSend(
                result?.Status,
                result?.RequestedMessageCount ?? 0,
                result?.ReportedMessageCount ?? 0,
                nativeTimeout,
                (long)Math.Ceiling(System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds));
        }
    }
    internal bool TryReceive(int timeoutMs, out ReadOnlyMemory<byte> pdu) =>
        TryReceive(timeoutMs, out pdu, out _);

    /// <summary>
    /// Returns true only for an accepted PDU. No message, a start or TX indication, an echo, an
    /// empty notification and an unrelated identifier all return false, with kind telling them
    /// apart. When nothing was read, kind stays EmptyNotification.
    /// </summary>
    internal bool TryReceive(int timeoutMs, out ReadOnlyMemory<byte> pdu, out J2534Iso15765ReceiveKind kind)
    {
        using var _ = _lease.EnterCall();
        EnsureActive(); pdu = default; kind = J2534Iso15765ReceiveKind.EmptyNotification;
        if (!_receiver.TryReadNext(checked((uint)timeoutMs), out var message)) return false;
        var decoded = J2534Iso15765Decoder.Decode(message, _surface);
        kind = decoded.Kind;
        // Malformed messages and padding errors are raised as IOException with the decoder's
        // detail text, not silently skipped.
        if (decoded.Kind is J2534Iso15765ReceiveKind.Unsupported or J2534Iso15765ReceiveKind.PaddingError)
            throw new IOException(decoded.Detail);
        if (decoded.Kind != J2534Iso15765ReceiveKind.Pdu) return false;
        pdu = decoded.Pdu.Payload;
        return true;
    }

    /// <summary>
    /// Reads with a zero timeout until the receiver reports nothing pending, passing each accepted
    /// PDU to the callback. Failures from reading or from the callback do not stop the drain. The
    /// first one is rethrown with its original stack trace afterwards, and later ones are dropped.
    /// </summary>
    internal void DrainPendingReplies(Action<ReadOnlyMemory<byte>> received)
    {
        using var _ = _lease.EnterCall();
        EnsureActive();
        Exception? failure = null;
        while (_receiver.HasPendingMessages)
        {
            try
            {
                if (TryReceive(0, out var pdu)) received(pdu);
            }
            catch (Exception ex)
            {
                failure ??= ex;
            }
        }
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private void EnsureActive()
    {
        if (_released) throw new ObjectDisposedException(nameof(J2534HostIsoOperation));
    }

    /// <summary>
    /// Runs the same cleanup the lease registered, inside a lease call, so either path stops the
    /// filter only once.
    /// </summary>
    public void Dispose()
    {
        using var _ = _lease.EnterCall();
        CompleteCleanup();
    }
    /// <summary>
    /// The first call marks the operation released, stops the filter if one was installed and
    /// always disposes the receiver. Later calls do nothing, or throw IOException again if the
    /// first stop failed.
    /// </summary>
    private void CompleteCleanup()
    {
        if (_released)
        {
            if (_cleanupError is not null) throw new IOException("ISO filter cleanup remains unconfirmed.", _cleanupError);
            return;
        }
        _released = true;
        try
        {
            if (_filter is not null)
                J2534NativeCallStatus.RequireSuccess(
                    _stop(_channel, _filter.Value),
                    "Stop ISO flow filter");
            CleanupSucceeded = true;
        }
        catch (Exception ex) when ((_cleanupError = ex) is not null) { throw; }
        finally { _receiver.Dispose(); }
    }
}
/// <summary>Transmits raw CAN only after TX_DONE and accepts only surface-matching reply frames.</summary>

internal sealed partial class J2534AcknowledgedCanTransport : ICanOperationTransport
{
    private readonly J2534HostRawCanOperation _raw;
    private readonly J2534CanReplySurface _surface;
    private readonly Action<J2534NativeSendResult>? _sent;
    internal J2534AcknowledgedCanTransport(
        J2534HostRawCanOperation raw,
        Action<J2534NativeSendResult>? sent = null)
    {
        _raw = raw ?? throw new ArgumentNullException(nameof(raw));
        _surface = raw.ReplySurface;
        _sent = sent;
    }

    /// <summary>
    /// A single frame is wrapped in a one-element array, so it goes through the same ordered send
    /// path as multi-frame sends.
    /// </summary>
    public void SendOnce(CanOperationFrame frame, int timeoutMs)
    {
        var frames = new[] { frame };
        SendOrderedOnce(frames, timeoutMs);
    }

    /// <summary>
    /// Passes the send status and both message counts to the shared check. The optional callback
    /// receives the whole send result; the value handed to the lambda is ignored.
    /// </summary>
    private void Observe(J2534NativeSendResult result)
    {
        J2534NativeCallStatus.ObserveSendForReply(
            result.Status,
            result.RequestedMessageCount,
            result.ReportedMessageCount,
            _ => _sent?.Invoke(result));
    }

    /// <summary>
    /// Busy-waits with spin loops instead of sleeping, and checks elapsed time after each spin.
    /// Zero or negative gaps return at once.
    /// </summary>
    private static void WaitGap(int milliseconds)
    {
        var started = Stopwatch.GetTimestamp();
        while (Stopwatch.GetElapsedTime(started).TotalMilliseconds < milliseconds)
            Thread.SpinWait(64);
    }

    /// <summary>
    /// Returns true only for a data frame matching the raw surface. Other well-formed kinds return
    /// false, and an Unsupported decode throws InvalidDataException. A negative timeout throws
    /// before anything is read.
    /// </summary>
    public bool TryReceive(int timeoutMs, out CanOperationFrame frame)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(timeoutMs);
        frame = default;
        if (!_raw.TryReadNext(checked((uint)timeoutMs), out var message)) return false;
        var decoded = J2534RawCanDecoder.Decode(message, _surface);
        if (decoded.Kind is J2534CanReceiveKind.Unsupported)
            throw new InvalidDataException("Unsupported CAN receive format: " + decoded.Detail);
        if (decoded.Kind is not J2534CanReceiveKind.Data) return false;
        frame = new CanOperationFrame(decoded.Frame.CanId, decoded.Frame.Payload);
        return true;
    }

    internal void PrepareReplyWindow(bool flushNativeQueue)
    {
        _raw.PrepareReplyWindow(flushNativeQueue);
    }
}
/// <summary>Executes an operation on an already-open channel without opening or disconnecting it.</summary>

internal sealed class J2534BorrowedCanContext
{
    private readonly object _root;
    private readonly J2534OperationOwnership _ownership;
    private readonly uint _channel;
    private readonly J2534CanReplySurface _surface;
    private readonly Func<uint, bool> _isChannelOpen;
    private readonly Func<J2534HostOperationLease, J2534RawCanBindings> _bind;
    private readonly Action<J2534HostOperationLease> _flushNativeQueue;
    private readonly Action<J2534HostOperationLease> _ensureHostReplies;
    internal uint ChannelId => _channel; internal J2534CanReplySurface Surface => _surface;

    internal J2534BorrowedCanContext(object root, J2534OperationOwnership ownership, uint channelId, J2534CanReplySurface surface, Func<uint, bool> isChannelOpen, Func<J2534HostOperationLease, J2534RawCanBindings> bind, Action<J2534HostOperationLease> flushNativeQueue, Action<J2534HostOperationLease> ensureHostReplies)
    { _root = root ?? throw new ArgumentNullException(nameof(root)); _ownership = ownership ?? throw new ArgumentNullException(nameof(ownership)); _channel = channelId; _surface = surface ?? throw new ArgumentNullException(nameof(surface)); _isChannelOpen = isChannelOpen ?? throw new ArgumentNullException(nameof(isChannelOpen)); _bind = bind ?? throw new ArgumentNullException(nameof(bind)); _flushNativeQueue = flushNativeQueue ?? throw new ArgumentNullException(nameof(flushNativeQueue)); _ensureHostReplies = ensureHostReplies ?? throw new ArgumentNullException(nameof(ensureHostReplies)); }

    /// <summary>
    /// The lease comes from the owned-operation executor. The borrowed operation is attached inside
    /// that lease before the caller's delegate runs, so every check in AttachToLease applies to
    /// each execution.
    /// </summary>
    internal Task<J2534OwnedOperationResult<T>> ExecuteAsync<T>(int receiveCapacity, int transmitCapacity, Func<J2534BorrowedCanOperation, Task<T>> execute, CancellationToken beforeIo = default)
    {
        ArgumentNullException.ThrowIfNull(execute);
        return J2534OwnedOperationExecutor.ExecuteAsync(_root, _ownership, lease =>
        {
            var operation = AttachToLease(
                lease,
                receiveCapacity,
                transmitCapacity);
            return execute(operation);
        }, beforeIo);
    }

    /// <summary>
    /// Checks, in order, that the lease has the same native root (by reference), the same owner and
    /// a still-open channel; the last two run inside a lease call. It then builds a raw CAN
    /// operation with no source address, switches it to host reply filters and wraps it.
    /// </summary>
    internal J2534BorrowedCanOperation AttachToLease(
        J2534HostOperationLease lease,
        int receiveCapacity,
        int transmitCapacity)
    {
        ArgumentNullException.ThrowIfNull(lease);
        if (!ReferenceEquals(_root, lease.NativeRoot))
            throw new InvalidOperationException("The borrowed channel belongs to another native context.");
        using var _ = lease.EnterCall();
        if (!_ownership.IsOwner(lease))
            throw new InvalidOperationException("The borrowed channel does not share the operation owner.");
        if (!_isChannelOpen(ChannelId))
            throw new InvalidOperationException("The borrowed native channel is no longer open.");

        var bindings = _bind(lease);
        var rawOperation = J2534HostRawCanOperation.AttachToLease(
            lease,
            bindings.CreateOperation(
                ChannelId,
                Surface,
                receiveCapacity,
                transmitCapacity,
                sourceAddress: null),
            sourceAddress: null);
        rawOperation.UseHostReplyFilters();
        return new J2534BorrowedCanOperation(
            lease,
            rawOperation,
            _flushNativeQueue,
            _ensureHostReplies,
            () => bindings.AttachPeriodicMessages(lease, ChannelId, Surface),
            () => bindings.ClearPeriodicAndTx(ChannelId));
    }
}
