/*
 * Wraps one leased J2534 channel for K-line work: installing reply filters, running a five-baud
 * init, starting periodic packets, sending single packets and reading replies. Every public entry
 * enters a lease call and refuses to run once cleanup has begun. Filter and periodic IDs returned
 * by the native calls are kept in lists so that CompleteCleanup, registered with the lease at
 * construction and also reached through Dispose, can stop each of them. If a native start call
 * throws instead of returning, the resource may exist without a known ID, so cleanup is then
 * reported as failed.
 */
using IxraVan.PublicContracts.Vehicle;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using static IxraVan.Platform.J2534.J2534NativeCallStatus;

namespace IxraVan.Platform.J2534;

internal sealed class J2534HostKLineOperation : IDisposable
{
    private readonly J2534HostOperationLease _lease;
    private readonly uint _channel, _protocol;
    private readonly J2534NativeApi.Ioctl _ioctl;
    private readonly J2534NativeMessageApi.WriteMsgs _write;
    private readonly J2534NativeApi.StartMsgFilter _startFilter;
    private readonly J2534NativeFilterApi.StopMsgFilter _stopFilter;
    private readonly J2534NativePeriodicApi.StartMsg _startPeriodic;
    private readonly J2534NativeApi.StopPeriodicMsg _stopPeriodic;
    private readonly J2534NativeMessageReceive _receive;
    private readonly List<uint> _filters = [], _periodics = [];
    /// <summary>
    /// _unknownResource is set when a native start call threw, so a filter or periodic may exist
    /// without a tracked ID.
    /// </summary>
    private bool _released, _unknownResource;
    private Exception? _cleanupError;

    internal bool CleanupSucceeded { get; private set; }
    internal bool HasPendingMessages => _receive.HasPendingMessages;

    internal J2534HostKLineOperation(J2534HostOperationLease lease, uint channel, uint protocol,
        J2534NativeApi.Ioctl ioctl, J2534NativeMessageApi.ReadMsgs read,
        J2534NativeMessageApi.WriteMsgs write, J2534NativeApi.StartMsgFilter startFilter,
        J2534NativeFilterApi.StopMsgFilter stopFilter,
        J2534NativePeriodicApi.StartMsg startPeriodic, J2534NativeApi.StopPeriodicMsg stopPeriodic)
    {
        (_lease, _channel, _protocol, _ioctl, _write, _startFilter, _stopFilter, _startPeriodic, _stopPeriodic) =
            (lease, channel, protocol, ioctl, write, startFilter, stopFilter, startPeriodic, stopPeriodic);
        _receive = new(channel, read, 128, true);
        // The lease invokes CompleteCleanup itself, so owned filters and periodics are released
        // even if Dispose is never called.
        lease.RegisterCleanup("owned K-line filters/periodics/buffers", CompleteCleanup);
    }

    internal void PrepareReplies(byte[] mask, byte[] pattern, bool block = false)
    {
        using var call = _lease.EnterCall(); EnsureActive();
        // Mask and pattern must have the same non-zero length because they become the paired
        // filter messages.
        if (mask.Length != pattern.Length || mask.Length == 0) throw new ArgumentException("Invalid K-line receive filter.");
        var filters = J2534NativeMessage.Allocate(2);
        J2534KLineEncoding.WritePacket(ref filters[0], _protocol, 4096, mask);
        J2534KLineEncoding.WritePacket(ref filters[1], _protocol, 4096, pattern);
        // Both messages share one block: the first at offset 0 and the second at 4152, which is
        // half of the 8304 bytes allocated.
        var first = Marshal.AllocHGlobal(8304);
        // Capacity is reserved before the native call, so adding the returned ID after success
        // never needs to grow the list.
        _filters.EnsureCapacity(_filters.Count + 1);
        try {
            Marshal.StructureToPtr(filters[0], first, false);
            var second = IntPtr.Add(first, 4152);
            Marshal.StructureToPtr(filters[1], second, false);
            int status; uint id;
            // Filter type 2 is used for a block filter and 1 for a pass filter, matching the error
            // text below.
            try { status = _startFilter(_channel, block ? 2u : 1u, first, second, IntPtr.Zero, out id); }
            catch { _unknownResource = true; throw; }
            RequireSuccess(status, block ? "K-line BLOCK_FILTER" : "K-line reply PASS_FILTER"); _filters.Add(id);
        } finally { Marshal.FreeHGlobal(first); }
    }

    internal byte[] FiveBaudInit(byte address)
    {
        using var call = _lease.EnterCall(); EnsureActive();
        // One 17-byte buffer holds the address in byte 0 and a 16-byte output area starting at
        // byte 1.
        var buffer = Marshal.AllocHGlobal(17);
        var inputBytes = Marshal.AllocHGlobal(Marshal.SizeOf<ByteArray>());
        var outputBytes = Marshal.AllocHGlobal(Marshal.SizeOf<ByteArray>());
        try
        {
            Marshal.WriteByte(buffer, address);
            Marshal.StructureToPtr(new ByteArray { Count = 1, Bytes = buffer }, inputBytes, false);
            Marshal.StructureToPtr(new ByteArray { Count = 16,
                Bytes = IntPtr.Add(buffer, 1) }, outputBytes, false);
            RequireSuccess(_ioctl(_channel, 4u, inputBytes, outputBytes), "ISO9141 FIVE_BAUD_INIT");
            var output = Marshal.PtrToStructure<ByteArray>(outputBytes);
            // The result is accepted only if the driver reports exactly 2 bytes and left the
            // output pointer at buffer+1. It then returns those two bytes.
            if (output.Count != 2 ||
                output.Bytes != IntPtr.Add(buffer, 1)) throw new IOException("Invalid FIVE_BAUD_INIT keyword count or output bounds.");
            var result = new byte[checked((int)output.Count)]; Marshal.Copy(output.Bytes, result, 0, result.Length); return result;
        }
        finally { Marshal.FreeHGlobal(outputBytes); Marshal.FreeHGlobal(inputBytes); Marshal.FreeHGlobal(buffer); }
    }

    internal void StartPacket(byte[] packet, uint interval)
    {
        using var call = _lease.EnterCall(); EnsureActive();
        var message = J2534NativeMessage.Allocate(1)[0];
        J2534KLineEncoding.WritePacket(ref message, _protocol, 4096, packet);
        // StartPeriodicOnce is passed instead of the raw delegate, so a throwing native start is
        // flagged for cleanup.
        J2534PeriodicMessages.StartTracked(_channel, message, 4096, interval,
            _periodics, StartPeriodicOnce, _stopPeriodic);
    }

    internal J2534NativeSendResult SendOnce(byte[] packet, uint timeout)
    {
        using var call = _lease.EnterCall(); EnsureActive();
        var messages = J2534NativeMessage.Allocate(1);
        J2534KLineEncoding.WritePacket(ref messages[0], _protocol, 4096, packet);
        return J2534NativeMessageSend.SendOnce(_channel, messages, 1, timeout, _write);
    }

    internal void PrepareReplyWindow()
    {
        using var call = _lease.EnterCall(); EnsureActive();
        _receive.PrepareReplyWindow(throwIfPending: true);
    }

    internal bool TryReceive(uint timeout, out ReadOnlyMemory<byte> packet)
    {
        using var call = _lease.EnterCall(); EnsureActive();
        packet = default;
        if (!_receive.TryReadNext(timeout, out var message)) return false;
        if (message.ProtocolId != _protocol) throw new IOException("Unexpected K-line native ProtocolID.");
        // Only RxStatus bits 0x1, 0x2 and 0x8 are tolerated, and ExtraDataIndex may not exceed the
        // data length.
        if ((message.RxStatus & 0xFFFFFFF4u) != 0 || message.ExtraDataIndex > (ulong)message.Data.Length)
            throw new NotSupportedException("Unsupported K-line receive flags or bounds.");
        // Examples: RxStatus 0x2, 0x1 or 0x9 drops the message and returns false. 0x3 or 0xA
        // throws, because bit 0x2 appears with another bit.
        var failures = message.RxStatus & 0xBu;
        if ((failures & 0x2u) != 0 && failures != 0x2u)
            throw new NotSupportedException("Conflicting K-line receive indications.");
        if (failures != 0) return false;
        // A kept message needs ExtraDataIndex of either 0 or exactly the data length.
        if (message.RxStatus != 0 || (message.ExtraDataIndex != 0 && message.ExtraDataIndex != (ulong)message.Data.Length))
            throw new NotSupportedException("Unsupported K-line receive metadata.");
        packet = message.Data; return true;
    }

    private void EnsureActive() { if (_released) throw new ObjectDisposedException(nameof(J2534HostKLineOperation)); }
    private int StartPeriodicOnce(uint channel, IntPtr packet, out uint id, uint interval)
    { try { return _startPeriodic(channel, packet, out id, interval); } catch { _unknownResource = true; throw; } }
    private void CompleteCleanup()
    {
        // A repeated call is a no-op after success. After a failed first attempt, it keeps
        // throwing, wrapping the first error.
        if (_released) { if (_cleanupError is not null) throw new IOException("K-line cleanup remains unconfirmed.", _cleanupError); return; }
        _released = true;
        try
        {
            // Periodics are released before filters. Both results are collected before either is
            // checked, so a failed release does not skip the other.
            var periodics = J2534PeriodicMessages.ReleaseTracked(_channel, _periodics, _stopPeriodic);
            var filters = J2534OwnedFilters.Release(_channel, _filters, _stopFilter);
            if (!periodics.Succeeded || !filters.Succeeded || _unknownResource)
                throw new IOException("K-line periodic/filter cleanup failed or native creation did not return.");
            CleanupSucceeded = true;
        }
        catch (Exception error) { _cleanupError = error; throw; }
        finally { _receive.Dispose(); }
    }
    public void Dispose() { using var call = _lease.EnterCall(); CompleteCleanup(); }
    /// <summary>
    /// Count-plus-pointer layout passed by address to the five-baud ioctl for both input and
    /// output.
    /// </summary>
    private struct ByteArray { public uint Count; public IntPtr Bytes; }
}
