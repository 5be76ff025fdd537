using System.Buffers;
using System.Diagnostics.CodeAnalysis;

namespace IxraVan.Platform.J2534;

/// <summary>One service-owned CAN companion bound to a prepared lease.</summary>
internal sealed class J2534BorrowedCanOperation
{
    /// <summary>
    /// The lease is shared with every companion attached through AttachCompanion; this class never
    /// releases it.
    /// </summary>
    private readonly J2534HostOperationLease _lease;
    private readonly Action<J2534HostOperationLease> _flushNativeQueue;
    private readonly Action<J2534HostOperationLease> _ensureHostReplies;
    private readonly Func<J2534HostPeriodicMessages> _attachPeriodics;
    private readonly Action _clearPeriodicAndTx;

    internal J2534HostRawCanOperation Raw { get; }
    internal J2534HostOperationLease Lease => _lease;

    internal J2534BorrowedCanOperation(
        J2534HostOperationLease lease,
        J2534HostRawCanOperation raw,
        Action<J2534HostOperationLease> flushNativeQueue,
        Action<J2534HostOperationLease> ensureHostReplies,
        Func<J2534HostPeriodicMessages> attachPeriodics,
        Action clearPeriodicAndTx)
    {
        _lease = lease;
        Raw = raw;
        _flushNativeQueue = flushNativeQueue;
        _ensureHostReplies = ensureHostReplies;
        _attachPeriodics = attachPeriodics;
        _clearPeriodicAndTx = clearPeriodicAndTx;
    }

    /// <summary>
    /// Retires stale raw CAN receives within a native call on the prepared channel.
    /// </summary>
    internal void FlushNativeQueue()
    {
        // The native-call scope is held for the whole delegate, so the flush runs entirely inside
        // one native call on the lease.
        using var native = _lease.EnterCall();
        _flushNativeQueue(_lease);
    }

    /// <summary>
    /// Ensures the host reply filters within a native call.
    /// </summary>
    internal void EnsureHostReplies()
    {
        using var native = _lease.EnterCall();
        _ensureHostReplies(_lease);
    }

    /// <summary>
    /// Borrows the companion's current scoped periodic-message owner without releasing it.
    /// </summary>
    internal J2534HostPeriodicMessages AttachPeriodicMessages() => _attachPeriodics();

    /// <summary>
    /// Stops scheduled raw CAN sends and clears the raw transmit queue within a native call.
    /// </summary>
    internal void ClearPeriodicAndTx()
    {
        using var native = _lease.EnterCall();
        // This delegate takes no lease argument; the lease only supplies the native-call scope
        // around it.
        _clearPeriodicAndTx();
    }

    /// <summary>
    /// Attaches an independent companion CAN filter scope on the same native lease.
    /// </summary>
    internal J2534BorrowedCanOperation AttachCompanion(
        J2534BorrowedCanContext context,
        int receiveCapacity = 1,
        int transmitCapacity = 1)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The companion gets the same lease instance, so its calls and cleanups share this
        // operation's native session.
        return context.AttachToLease(_lease, receiveCapacity, transmitCapacity);
    }
}
