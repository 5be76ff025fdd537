/*
 * Opens a K-line channel and sends a startup packet twice, 700 ms after opening and again 4000 ms
 * later. It can then keep resending the same packet every 4000 ms on a background task until
 * disposed. Disposal stops that task, waits for it and closes the channel it opened.
 */
using IxraVan.PublicContracts.Vehicle;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using static IxraVan.Platform.J2534.J2534NativeCallStatus;

namespace IxraVan.Platform.J2534;

internal sealed class J2534P2KLineScope : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly J2534OwnedConnection _connection;
    private readonly J2534P2KLineStartupProfile _profile;
    private readonly uint _channel;
    private readonly Task _worker;
    private int _disposed;

    private J2534P2KLineScope(J2534OwnedConnection connection, J2534P2KLineStartupProfile profile,
        uint channel, bool keepAlive)
    { _connection = connection; _profile = profile; _channel = channel;
        _worker = keepAlive ? Task.Run(KeepAliveAsync) : Task.CompletedTask; }

    internal static J2534P2KLineScope Open(J2534OwnedConnection connection,
        J2534P2KLineStartupProfile profile, bool keepAlive, Action<int>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(connection); ArgumentNullException.ThrowIfNull(profile);
        J2534KLineEncoding.ValidateProtocol(profile.Protocol);
        // Only startup packets of 6 or 7 bytes are accepted.
        if (profile.Packet.Length is not (6 or 7))
            throw new ArgumentException("Invalid P2 startup packet.", nameof(profile));
        // Waits go through the optional delay callback, falling back to Thread.Sleep.
        var wait = delay ?? Thread.Sleep;
        var ownedChannel = connection.OpenChannel(profile.Protocol, profile.Flags, 10_800, _ => { });
        try { wait(700); Send(connection, ownedChannel, profile.Packet); wait(4000);
            Send(connection, ownedChannel, profile.Packet); return new(connection, profile, ownedChannel, keepAlive); }
        catch { connection.CloseOwnedChannel(ownedChannel); throw; }
    }

    private async Task KeepAliveAsync()
    {
        while (true)
        {
            await Task.Delay(4000, _stop.Token).ConfigureAwait(false);
            // After cancellation the loop ends by throwing, which Dispose expects. A failed send
            // also ends the loop, faulting the worker.
            _stop.Token.ThrowIfCancellationRequested();
            Send(_connection, _channel, _profile.Packet);
        }
    }

    private static void Send(J2534OwnedConnection connection, uint channel, byte[] packet)
    {
        var result = connection.SendKLinePacketOnce(channel, packet, 100u);
        // A send counts only with status 0 and exactly one message requested and reported.
        if (result.Status != 0 || result.RequestedMessageCount != 1 || result.ReportedMessageCount != 1)
            throw new IOException($"K-line startup send failed: status={result.Status}, count={result.ReportedMessageCount}/1.");
    }

    public void Dispose()
    {
        // Only the first Dispose call does any work.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.Cancel();
        // A send fault from the worker is rethrown here, but the channel is still closed and the
        // token source disposed in the finally.
        try { _worker.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        finally { try { _connection.CloseOwnedChannel(_channel); } finally { _stop.Dispose(); } }
    }
}
