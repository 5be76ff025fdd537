/*
 * Runs a long-lived vehicle control session in which one background task holds the J2534 device,
 * the per-network buses and an optional relay from opening until closing. OpenAsync starts that
 * task and returns once the task publishes the protocol through _ready, or rethrows its startup
 * failure. Public actions go through CommandAsync, which runs them one at a time against that
 * protocol. A closing or failing command signals _close, and the command waits while the
 * background task stops programming unless aborted, releases the native objects and ends.
 */
using IxraVan.Diagnostics;
using IxraVan.Platform.J2534;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace IxraVan.Execution.Diagnostics;

// Keeps the native bus instances for the whole session. Each public action
// queues one command and waits, so concurrent calls have a single owner.
public sealed class VehicleControlSession
{
    internal static async Task<VehicleControlSession> OpenAsync(
        DiagnosticAdapter adapter,
        IReadOnlyList<VehicleControlNetwork> networks,
        object nativeRoot,
        J2534OperationOwnership ownership)
    {
        // Checked before any native work starts, so an empty list never opens the device.
        if (networks.Count == 0)
            throw new ArgumentException("Не заданы сети автомобиля.", nameof(networks));

        var session = new VehicleControlSession();
        // _lifetime is assigned right after the task starts, and no command can reach it earlier
        // because the session is only returned once _ready completes.
        session._lifetime = Task.Run(() => session.RunAsync(
            adapter,
            networks,
            nativeRoot,
            ownership));
        try
        {
            // Completes when RunAsync publishes the protocol, or faults with the same exception
            // that RunAsync rethrows if opening fails.
            await session._ready.Task.ConfigureAwait(false);
            return session;
        }
        catch
        {
            // Waiting for the background task lets its cleanup finish before the caller sees the
            // error; because RunAsync rethrows that exception, it normally surfaces from this
            // await.
            await session._lifetime.ConfigureAwait(false);
            throw;
        }
    }

    public async Task StartProgrammingAsync()
        => await CommandAsync(p =>
        {
            p.StartProgramming();
            return Task.CompletedTask;
        }).ConfigureAwait(false);

    public async Task StopProgrammingAsync()
        => await CommandAsync(p =>
        {
            return p.StopProgrammingAsync();
        }).ConfigureAwait(false);

    /// <summary>
    /// Closes the session after the reset; because the command succeeded, RunAsync still calls
    /// StopProgrammingAsync before releasing the protocol.
    /// </summary>
    public async Task ResetAsync()
        => await CommandAsync(p =>
        {
            p.Reset();
            return Task.CompletedTask;
        }, close: true).ConfigureAwait(false);

    /// <summary>
    /// Runs no action; it only marks the session closed and waits for the background task,
    /// including its final StopProgrammingAsync.
    /// </summary>
    public async Task CloseAsync()
        => await CommandAsync(_ => Task.CompletedTask, close: true)
            .ConfigureAwait(false);

    /// <summary>
    /// Admits one command at a time, so _closed and _abort are written by only one caller at once.
    /// </summary>
    private readonly SemaphoreSlim _commands = new(1, 1);
    private readonly TaskCompletionSource _close = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<VehicleControlProtocol> _ready = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _closed;
    /// <summary>
    /// Set when a command throws, and read by RunAsync after _close is signalled to skip the
    /// orderly stop of programming.
    /// </summary>
    private bool _abort;
    /// <summary>
    /// Starts as a completed task, so the field is never null before OpenAsync assigns the running
    /// task.
    /// </summary>
    private Task _lifetime = Task.CompletedTask;

    // One task owns every native transition. Its close waiter cannot finish
    // until a closing command has been recorded.
    private async Task RunAsync(
        DiagnosticAdapter adapter,
        IReadOnlyList<VehicleControlNetwork> networks,
        object nativeRoot,
        J2534OperationOwnership ownership)
    {
        try
        {
        var operation = await J2534OwnedOperationExecutor.ExecuteAsync(
            nativeRoot,
            ownership,
            async lease =>
            {
                var connection = J2534OwnedConnection.Load(lease, adapter.Library);
                connection.OpenDevice();
                var buses = networks
                    .Select(n => new VehicleControlNativeBus(
                        connection,
                        adapter.Library,
                        adapter.Vendor,
                        adapter.Name,
                        adapter.Registration,
                        n))
                    .ToArray();
                var protocol = new VehicleControlProtocol(
                    buses,
                    milliseconds => Task.Delay(milliseconds));
                var relay = networks.Any(n => n.Relay)
                    ? new VehicleControlRelay(connection)
                    : null;
                try
                {
                    // The relay is started before _ready is set, so a relay start failure reaches
                    // OpenAsync instead of a command.
                    if (relay is not null)
                        await relay.StartAsync(500).ConfigureAwait(false);
                    _ready.TrySetResult(protocol);
                    // Parks the owning task for the whole session; it resumes only after
                    // CommandAsync records a closing command.
                    await _close.Task.ConfigureAwait(false);
                    try
                    {
                        if (!_abort)
                            await protocol.StopProgrammingAsync().ConfigureAwait(false);
                    }
                    finally
                    {
                        // Runs even if stopping programming throws, and before the outer finally
                        // closes the relay.
                        protocol.Close();
                    }
                }
                finally
                {
                    relay?.Close();
                }

                return true;
            })
            .ConfigureAwait(false);
        // A failed cleanup takes precedence over the ordinary error, which is carried inside the
        // cleanup exception.
        if (!operation.Completion.CleanupSucceeded)
            throw new DiagnosticAdapterCleanupException(operation.Completion.PrimaryError);
        var lifetimeError = operation.Completion.PrimaryError;
        if (lifetimeError is not null) ExceptionDispatchInfo.Capture(lifetimeError).Throw();
        }
        catch (Exception ex)
        {
            // Faults _ready on a failure at any stage; once the protocol has been published this
            // call has no effect, and the error reaches commands through _lifetime.
            _ready.TrySetException(ex);
            throw;
        }
    }

    // Serializes commands; after a closing command every later call only
    // waits for the session lifetime to end.
    private async Task CommandAsync(
        Func<VehicleControlProtocol, Task> action,
        bool close = false)
    {
        await _commands.WaitAsync().ConfigureAwait(false);
        try
        {
            // After a close, later calls run no action and only wait for the lifetime, so they
            // also surface its error.
            if (_closed)
            {
                await _lifetime.ConfigureAwait(false);
                return;
            }
            Exception? primaryError = null;
            try
            {
                // The protocol is awaited and the action run on a thread-pool thread, not on the
                // caller's context.
                await Task.Run(async () =>
                    await action(await _ready.Task.ConfigureAwait(false)).ConfigureAwait(false))
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                primaryError = ex;
                // Any failure ends the session: the abort flag makes RunAsync skip
                // StopProgrammingAsync and go straight to closing.
                _abort = true;
                close = true;
            }
            if (close)
            {
                _closed = true;
                _close.TrySetResult();
                // If the lifetime task faults, that exception is thrown here in place of the
                // action's error.
                await _lifetime.ConfigureAwait(false);
            }
            // Rethrown only after the session has finished closing, with the original stack trace
            // preserved.
            if (primaryError is not null)
                ExceptionDispatchInfo.Capture(primaryError).Throw();
        }
        finally
        {
            _commands.Release();
        }
    }
}
