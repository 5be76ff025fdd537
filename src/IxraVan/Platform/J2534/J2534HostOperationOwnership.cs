/*
 * Gives one host operation at a time exclusive use of a native adapter context. A lease registers
 * as the tracker's single active operation under a root lock. EnterCall holds that same lock for
 * each native call and refuses calls once the lease is finishing. Cleanups registered on the lease
 * run in reverse order during Complete, and their exceptions are collected into a completion
 * record instead of being thrown. Completion then either releases ownership or, when the lease was
 * created to do so and cleanup failed, retains the context so that the tracker refuses every later
 * operation. Every tracker member except its constructor checks that its sync object is already
 * held, so that object must be the lease's root.
 */
namespace IxraVan.Platform.J2534;

internal readonly record struct J2534HostCleanupError(string Resource, Exception Error);

internal sealed class J2534HostOperationCompletion
{
    internal J2534HostOperationCompletion(
        Exception? primaryError, J2534HostCleanupError[] cleanupErrors)
    {
        PrimaryError = primaryError;
        // Array.AsReadOnly wraps the array, so callers cannot change the error list through this
        // property.
        CleanupErrors = Array.AsReadOnly(cleanupErrors);
    }
    internal Exception? PrimaryError { get; }
    internal IReadOnlyList<J2534HostCleanupError> CleanupErrors { get; }
    internal bool CleanupSucceeded => CleanupErrors.Count == 0;
}

internal sealed class J2534HostOperationLease : IDisposable
{
    private readonly object _root;
    private readonly J2534OperationOwnership _ownership;
    private readonly bool _retainOnCleanupFailure;
    /// <summary>
    /// Monitor is reentrant, so a cleanup that calls back into the lease on the same thread would
    /// pass the lock. This flag makes EnsureActive reject such calls while cleanups run.
    /// </summary>
    private bool _completing;
    private J2534HostOperationCompletion? _completion;
    /// <summary>
    /// Holds the most recent native send so that Complete can attach its figures to a primary
    /// error.
    /// </summary>
    private (int Status, uint Requested, uint Reported, uint Timeout, long ElapsedMs)? _lastNativeSend;

    /// <summary>
    /// The returned ref struct keeps the root monitor entered until it is disposed. If EnsureActive
    /// throws, the monitor is exited before the exception propagates.
    /// </summary>
    internal NativeCall EnterCall()
    {
        Monitor.Enter(_root);
        try { EnsureActive(); return new(_root); }
        catch { Monitor.Exit(_root); throw; }
    }

    private void EnsureActive()
    {
        if (_completion is not null || _completing || !_ownership.IsOwner(this))
            throw new ObjectDisposedException(nameof(J2534HostOperationLease));
    }

    /// <summary>
    /// Cleanups are stored in a stack, so they run in reverse order of registration.
    /// </summary>
    private readonly Stack<(string Name, Action Cleanup)> _cleanup = new();

    private J2534HostOperationLease(object root, J2534OperationOwnership ownership,
        bool retainOnCleanupFailure)
    {
        _root = root; _ownership = ownership; _retainOnCleanupFailure = retainOnCleanupFailure;
        // Register needs the owner lock and throws when another operation is active, a failed
        // cleanup is retained, or a lifecycle waiter exists. In any of those cases the constructor
        // fails and no lease is created.
        lock (_root)
        {
            _ownership.Register(this);
        }
    }

    internal static J2534HostOperationLease Begin(
        object root, J2534OperationOwnership ownership, bool retainOnCleanupFailure = false)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(ownership);
        return new J2534HostOperationLease(root, ownership, retainOnCleanupFailure);
    }

    internal object NativeRoot => _root;

    internal void RegisterCleanup(string name, Action cleanup)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(cleanup);
        using var _ = EnterCall();
        _cleanup.Push((name, cleanup));
    }

    internal J2534HostOperationCompletion? Completion { get { lock (_root) return _completion; } }

    internal J2534HostOperationCompletion Complete(Exception? primaryError = null)
    {
        lock (_root)
        {
            // A repeated Complete or Dispose returns the first result, so cleanups never run
            // twice.
            if (_completion is not null) return _completion;
            EnsureActive(); _completing = true;
            // Diagnostics are attached to the primary error before any cleanup runs.
            AddSendDiagnostics(primaryError);
            var errors = new List<J2534HostCleanupError>();
            try
            {
                // Every cleanup runs even when an earlier one throws. For example, if A and then B
                // were registered, B runs first; if B throws, A still runs and the errors list
                // holds only B.
                while (_cleanup.TryPop(out var cleanup))
                    try { cleanup.Cleanup(); } catch (Exception error) { errors.Add(new(cleanup.Name, error)); }
                _completion = new(primaryError, errors.ToArray());
                return _completion;
            }
            finally
            {
                // The context is retained only when this lease was created to retain it and at
                // least one cleanup failed. Otherwise ownership is released, including when
                // building the completion threw and _completion is still null.
                if (_retainOnCleanupFailure && _completion is { CleanupSucceeded: false })
                    _ownership.RetainFailedCleanup(this, _completion);
                else _ownership.Release(this);
            }
        }
    }

    /// <summary>
    /// Dispose discards the completion, so cleanup errors surface only through Complete's return
    /// value or the Completion property.
    /// </summary>
    public void Dispose() => _ = Complete();

    internal void RecordNativeSend(
        int? status, uint requested, uint reported, uint timeoutMs, long elapsedMs)
    {
        lock (_root)
        {
            // A null status clears any earlier record, so no stale send figures are attached to a
            // later error.
            _lastNativeSend = status is { } value
                ? (value, requested, reported, timeoutMs, elapsedMs)
                : null;
        }
    }

    private void AddSendDiagnostics(Exception? failure)
    {
        if (failure is null || _lastNativeSend is not { } send) return;
        void Add(string name, object value)
        {
            var key = "ixravan.configuration." + name;
            // Keys the error already has are left unchanged.
            if (!failure.Data.Contains(key)) failure.Data[key] = value;
        }
        try
        {
            // Errors already marked as verification failures get no send figures. The catch stops
            // a failing Data dictionary from replacing the primary error.
            if (failure.Data["ixravan.configuration.verificationFailure"] is true) return;
            Add("txStatus", send.Status);
            Add("txRequested", send.Requested);
            Add("txReported", send.Reported);
            Add("txTimeoutMs", send.Timeout);
            Add("txElapsedMs", send.ElapsedMs);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// As a ref struct, this value cannot be boxed or kept across an await. This helps Monitor.Exit
    /// run on the thread that entered the monitor.
    /// </summary>
    internal readonly ref struct NativeCall
    {
        private readonly object _root;
        internal NativeCall(object root) => _root = root;
        public void Dispose() => Monitor.Exit(_root);
    }
}

internal sealed class J2534OperationOwnership
{
    private readonly object _ownerSync;
    private IDisposable? _activeOperation;
    private (IDisposable Operation, J2534HostOperationCompletion Completion)? _retainedCleanup;
    /// <summary>
    /// Counts threads blocked in WaitForCompletion. While it is nonzero, new operations are
    /// refused, so a waiter is not starved by a stream of new leases.
    /// </summary>
    private int _lifecycleWaiters;
    internal J2534OperationOwnership(object ownerSync) =>
        _ownerSync = ownerSync ?? throw new ArgumentNullException(nameof(ownerSync));
    internal bool HasActiveOperation { get { RequireOwnerLock(); return _activeOperation is not null; } }
    internal bool HasLifecycleWaiters { get { RequireOwnerLock(); return _lifecycleWaiters != 0; } }
    internal bool HasRetainedCleanup { get { RequireOwnerLock(); return _retainedCleanup is not null; } }
    internal void RejectNewOperation()
    {
        RequireOwnerLock();
        // Checks run in this order, so a retained failed cleanup is reported ahead of waiters or
        // an active owner.
        if (_retainedCleanup is not null)
            throw new InvalidOperationException(
                "Native cleanup was not confirmed; the retained adapter context cannot be reused.");
        if (_lifecycleWaiters != 0)
            throw new InvalidOperationException(
                "The adapter owner is waiting to close or replace its connection.");
        if (_activeOperation is not null)
            throw new InvalidOperationException(
                "A host-owned native operation already owns this adapter.");
    }
    internal void Register(IDisposable operation)
    {
        if (operation is null) throw new ArgumentNullException(nameof(operation));
        RejectNewOperation();
        _activeOperation = operation;
    }
    internal bool IsOwner(IDisposable operation)
    { RequireOwnerLock(); return ReferenceEquals(_activeOperation, operation); }
    internal void Release(IDisposable operation)
    {
        if (!IsOwner(operation)) return;
        _activeOperation = null;
        // Wakes every thread in WaitForCompletion, which then checks the state again.
        Monitor.PulseAll(_ownerSync);
    }
    internal void RetainFailedCleanup(
        IDisposable operation, J2534HostOperationCompletion completion)
    {
        RequireOwnerLock();
        if (!IsOwner(operation) || completion.CleanupSucceeded)
            throw new InvalidOperationException(
                "Only the owner with failed cleanup can retain this context.");
        _retainedCleanup = (operation, completion);
        _activeOperation = null;
        Monitor.PulseAll(_ownerSync);
    }
    internal void WaitForCompletion()
    {
        // Monitor.Wait releases the owner lock while blocked and retakes it before the loop checks
        // again.
        RequireOwnerLock(); _lifecycleWaiters++;
        try
        {
            while (_activeOperation is not null) Monitor.Wait(_ownerSync);
            // If the operation finished by retaining a failed cleanup, the waiter gets an error
            // instead of a reusable context.
            if (_retainedCleanup is not null)
                throw new InvalidOperationException(
                    "The operation completed, but native cleanup remains unconfirmed.");
        }
        finally { _lifecycleWaiters--; }
    }
    private void RequireOwnerLock()
    {
        if (!Monitor.IsEntered(_ownerSync))
            throw new SynchronizationLockException(
                "Operation ownership requires the host's native lifetime lock.");
    }
}
