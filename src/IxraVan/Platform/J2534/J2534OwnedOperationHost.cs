/*
 * Runs one owned J2534 operation inside a host lease and hands the lease's completion back with
 * the value. The executor starts the lease, runs the caller's work and passes any exception to
 * lease completion. The host allows only one operation at a time, locking on the native root. If
 * the completion reports unconfirmed cleanup, it keeps the connection and completion as a retained
 * context.
 */
using IxraVan.Diagnostics;
using IxraVan.PublicContracts.Diagnostics;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxraVan.Platform.J2534;

internal sealed record J2534OwnedHostResult<T>(T Value, J2534OwnedConnection Connection, J2534HostOperationCompletion Completion);
internal sealed record J2534RetainedOwnedContext(J2534OwnedConnection Connection, J2534HostOperationCompletion Completion);

internal sealed record J2534OwnedOperationResult<T>(T Value, J2534HostOperationCompletion Completion);

internal static class J2534OwnedOperationExecutor
{
    internal static async Task<J2534OwnedOperationResult<T>> ExecuteAsync<T>(
        object nativeRoot, J2534OperationOwnership ownership,
        Func<J2534HostOperationLease, Task<T>> execute,
        CancellationToken beforeIo = default)
    {
        ArgumentNullException.ThrowIfNull(execute); beforeIo.ThrowIfCancellationRequested();
        using var lease = J2534HostOperationLease.Begin(nativeRoot, ownership, true); T? value = default; Exception? primary = null;
        // Exceptions from the work are not rethrown here; they are handed to lease.Complete, whose
        // completion is returned.
        try { beforeIo.ThrowIfCancellationRequested(); value = await execute(lease).ConfigureAwait(false); }
        catch (Exception error) { primary = error; }
        // When execute failed, value is still default.
        return new(value!, lease.Complete(primary));
    }
}

internal sealed class J2534OwnedOperationHost(object root, J2534OperationOwnership ownership)
{
    private readonly object _root = root ?? throw new ArgumentNullException(nameof(root));
    private readonly J2534OperationOwnership _ownership = ownership ?? throw new ArgumentNullException(nameof(ownership));
    private bool _running;
    private J2534RetainedOwnedContext? _retained;

    internal J2534RetainedOwnedContext? RetainedContext { get { lock (_root) return _retained; } }

    internal async Task<J2534OwnedHostResult<T>> ExecuteAsync<T>(
        Func<J2534HostOperationLease, J2534OwnedConnection> load,
        Func<J2534OwnedConnection, Task<T>> execute,
        CancellationToken beforeIo = default)
    {
        ArgumentNullException.ThrowIfNull(load); ArgumentNullException.ThrowIfNull(execute); beforeIo.ThrowIfCancellationRequested();
        // The running check, the ownership's RejectNewOperation call and setting _running happen
        // under one lock, so two callers cannot both start.
        lock (_root) { if (_running) throw new InvalidOperationException("The owned host is already running an operation."); _ownership.RejectNewOperation(); _running = true; }
        J2534OwnedConnection? connection = null; J2534OwnedOperationResult<T>? result = null;
        try
        {
            result = await J2534OwnedOperationExecutor.ExecuteAsync(_root, _ownership, lease =>
            {
                // The connection is created inside the lease, so it is captured before execute
                // runs and is available for retention.
                connection = load(lease) ?? throw new InvalidOperationException("No owned connection was created.");
                return execute(connection);
            }, beforeIo).ConfigureAwait(false);
            return new(result.Value, connection!, result.Completion);
        }
        finally
        {
            lock (_root)
            {
                // Retention happens only when the executor returned a completion whose cleanup did
                // not succeed. An exception before that leaves result null and retains nothing.
                if (result is { Completion.CleanupSucceeded: false }) _retained = new(connection!, result.Completion);
                _running = false;
            }
        }
    }
}
