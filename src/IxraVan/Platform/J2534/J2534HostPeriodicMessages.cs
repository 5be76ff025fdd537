/*
 * Owns the periodic messages started on one native channel through a lease and, on cleanup, stops
 * only the ids it recorded. AttachToLease checks the protocol and registers
 * CompletePeriodicCleanup with the lease. StartFrame serves raw CAN and StartIsoPdu serves ISO
 * 15765; each re-checks the protocol, so a scope can use only one of them. Any failed start makes
 * the scope terminal. StopCore stores its first result, so Dispose and the lease's cleanup stop
 * the ids at most once, and the stored result is read under the lease's native root lock.
 */
using System.Buffers;
using IxraVan.PublicContracts;

namespace IxraVan.Platform.J2534;

/// <summary>
/// A host-owned periodic-message scope for one native session. <see cref="Dispose"/> stops only
/// recorded ids and keeps the cleanup result.
/// </summary>
internal sealed class J2534HostPeriodicMessages : IDisposable
{
    /// <summary>
    /// This list is passed to J2534PeriodicMessages both when starting and when releasing messages.
    /// TrackedMessageIds exposes a snapshot of it.
    /// </summary>
    private readonly List<uint> _ownedIds = new();
    private readonly J2534HostOperationLease _lease;
    private readonly uint _channel;
    private readonly uint _protocol;
    private readonly bool _extended;
    private readonly J2534NativePeriodicApi.StartMsg _start;
    private readonly J2534NativeApi.StopPeriodicMsg _stop;
    /// <summary>
    /// Set when a start call throws. After that, further starts are refused.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// Set only when the native start delegate itself throws, which leaves it unknown whether a
    /// message is running.
    /// </summary>
    private bool _unknownStart;
    private J2534NativeCleanupResult? _cleanup;

    private J2534NativeCleanupResult StopCore()
    {
        // Once a result exists it is returned as is, so the native stop calls run at most once.
        if (_cleanup is not null)
        {
            return _cleanup.Value;
        }

        var result = J2534PeriodicMessages.ReleaseTracked(_channel, _ownedIds, _stop);
        // A release that reported no error still becomes a failure if a start was ambiguous; the
        // native status is kept. An error already reported by the release takes precedence.
        if (_unknownStart && result.Error is null)
        {
            result = new J2534NativeCleanupResult(
                result.NativeStatus,
                new IOException(
                    "Native periodic Start did not return; message lifetime is unknown."));
        }
        _cleanup = result;
        return result;
    }

    private void CompletePeriodicCleanup()
    {
        var result = StopCore();
        // This is the lease's cleanup callback, so unlike Dispose it turns a failed result into an
        // IOException carrying the native status and the inner error.
        if (!result.Succeeded)
        {
            var status = result.NativeStatus;
            throw new IOException(
                $"Periodic cleanup failed (native status={status}).", result.Error);
        }
    }

    /// <summary>
    /// Idempotently stops recorded ids under the native root lock within a native call.
    /// The cleanup result is retained once.
    /// </summary>
    public void Dispose()
    {
        lock (_lease.NativeRoot)
        {
            // The check is made inside the lock, so two concurrent Dispose calls stop the ids only
            // once. Dispose never throws for a failed cleanup; the result stays readable through
            // CleanupResult.
            if (_cleanup is not null)
            {
                return;
            }

            using var native = _lease.EnterCall();
            StopCore();
        }
    }

    private J2534HostPeriodicMessages(
        J2534HostOperationLease lease,
        uint channel,
        uint protocol,
        bool extended,
        J2534NativePeriodicApi.StartMsg start,
        J2534NativeApi.StopPeriodicMsg stop)
    {
        _lease = lease;
        _channel = channel;
        _protocol = protocol;
        _extended = extended;
        _start = start;
        _stop = stop;
    }

    internal static J2534HostPeriodicMessages AttachToLease(
        J2534HostOperationLease lease,
        uint channel,
        uint protocol,
        bool extended,
        J2534NativePeriodicApi.StartMsg start,
        J2534NativeApi.StopPeriodicMsg stop)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(stop);
        // ISO 15765 and its pin-switched variant.
        if (protocol is IxraVan.J2534.Constants.Protocol.ISO15765 or IxraVan.J2534.Constants.Protocol.ISO15765_PS)
        {
            // ISO 15765 and its pin-switched variant are checked by the ISO encoder; every other
            // protocol goes to raw CAN validation.
            J2534Iso15765Encoding.ValidateProtocol(protocol);
        }
        else
        {
            J2534RawCanEncoding.ValidateProtocol(protocol);
        }
        using var native = lease.EnterCall();
        var scope = new J2534HostPeriodicMessages(lease, channel, protocol, extended, start, stop);
        // If Dispose has already run, the lease's later call reuses the stored result instead of
        // stopping again.
        lease.RegisterCleanup("owned periodic messages", scope.CompletePeriodicCleanup);
        return scope;
    }

    internal J2534NativeCleanupResult? CleanupResult
    {
        get
        {
            lock (_lease.NativeRoot)
            {
                return _cleanup;
            }
        }
    }

    internal uint[] TrackedMessageIds
    {
        get
        {
            lock (_lease.NativeRoot)
            {
                // Copying under the lock means callers never hold the live list.
                return _ownedIds.ToArray();
            }
        }
    }

    internal uint StartFrame(J2534CanFrame frame, uint intervalMs)
    {
        using var native = _lease.EnterCall();
        // Even after attaching with an ISO protocol, this path accepts only raw CAN.
        J2534RawCanEncoding.ValidateProtocol(_protocol);
        if (_failed || _cleanup is not null)
        {
            throw new InvalidOperationException(
                "This periodic scope is terminal; only completion/diagnostics remain available.");
        }
        J2534RawCanEncoding.ValidateFrame(frame.CanId, _extended, frame.Payload.Length);
        var messages = J2534NativeMessage.Allocate(1);
        ref var message = ref messages[0];
        J2534RawCanEncoding.WriteFrame(ref message, _protocol, _extended, frame.CanId, frame.Payload.Span);
        try
        {
            return J2534PeriodicMessages.StartTracked(
                _channel, message, 12,
                intervalMs, _ownedIds, StartTracked, _stop);
        }
        catch
        {
            // Only failures from the tracked start reach here. Protocol and frame validation throw
            // earlier and leave the scope usable.
            _failed = true;
            throw;
        }
    }

    internal uint StartIsoPdu(uint txId, ReadOnlySpan<byte> pdu, uint intervalMs)
    {
        using var native = _lease.EnterCall();
        J2534Iso15765Encoding.ValidateProtocol(_protocol);
        if (_failed || _cleanup is not null)
        {
            throw new InvalidOperationException(
                "This periodic scope is terminal; only completion/diagnostics remain available.");
        }
        var messages = J2534NativeMessage.Allocate(1);
        ref var message = ref messages[0];
        J2534Iso15765Encoding.WritePdu(
            ref message,
            _protocol,
            _extended,
            txId,
            physical: true,
            4095,
            pdu);
        try
        {
            // The checked cast throws OverflowException when DataSize exceeds int.MaxValue.
            // Because the cast sits inside the try, that also marks the scope failed.
            return J2534PeriodicMessages.StartTracked(
                _channel, message, checked((int)message.DataSize),
                intervalMs, _ownedIds, StartTracked, _stop);
        }
        catch
        {
            _failed = true;
            throw;
        }
    }

    // If native Start throws, whether a periodic message was started is unknown. That ambiguity
    // is reported once at cleanup; no PassThru message id is fabricated.
    private int StartTracked(uint channel, nint message, out uint id, uint interval)
    {
        try
        {
            return _start(channel, message, out id, interval);
        }
        catch
        {
            // The flag is set before rethrowing, so the caller's catch then marks the scope failed
            // as well.
            _unknownStart = true;
            throw;
        }
    }
}
