/*
 * Wraps two vehicle-control transports on a J2534 connection that the caller already holds.
 * VehicleControlNativeBus opens a CAN channel for one network, sends single frames that must be
 * confirmed, and keeps at most one periodic set attached at a time. VehicleControlRelay opens a
 * K-Line channel, starts a repeating packet and, on Close, sends one closing packet if it was
 * started. Failed confirmations and failed cleanups surface as exceptions and are never retried.
 */
using IxraVan.Diagnostics;
using IxraVan.Platform.J2534;

namespace IxraVan.Execution.Diagnostics;

internal sealed class VehicleControlNativeBus : IVehicleControlBus
{
    private readonly J2534OwnedConnection _connection;
    private readonly J2534PreparedNativeChannel _channel;
    /// <summary>
    /// This field is attached in the constructor and replaced by StartPeriodic. It is set to null
    /// only after a cleanup that reports success.
    /// </summary>
    private J2534HostPeriodicMessages? _periodic;
    public VehicleControlNetwork Network { get; }

    internal VehicleControlNativeBus(J2534OwnedConnection connection, string library, string vendor, string name, string registration, VehicleControlNetwork network)
    {
        _connection = connection; Network = network;
        var backend = new J2534OwnedRawCanBackend(library, vendor, name, registration);
        var request = backend.Network(network.HighPin, network.LowPin, network.BaudRate, network.Extended);
        _channel = J2534OwnedChannelPreparation.OpenFirst(connection, request.Plan, true)
            ?? throw new IOException($"Не удалось подготовить CAN на контактах {network.HighPin}/{network.LowPin}.");
        connection.ConfirmCanPins(_channel, request.Pins, false);
        _periodic = connection.AttachPeriodicMessages(_channel.ChannelId, network.Extended);
    }

    public void SendOnce(byte[] frame)
    {
        var result = _connection.SendControlFrameOnce(_channel.ChannelId, Network.Extended, new J2534CanFrame(Network.CanId, frame));
        // Any status flag, or a reported count other than one, throws, and the frame is not
        // resent.
        if (result.Status != J2534MessageFlags.None || result.ReportedMessageCount != 1) throw new IOException("Адаптер не подтвердил отправку команды. Автоматический повтор не выполняется.");
    }

    public void StartPeriodic(byte[] frame, uint intervalMs)
    {
        // The old periodic set is disposed first. If its cleanup fails, the exception leaves
        // _periodic set and no new frame is started.
        StopPeriodic(); _periodic = _connection.AttachPeriodicMessages(_channel.ChannelId, Network.Extended);
        _periodic.StartFrame(new J2534CanFrame(Network.CanId, frame), intervalMs);
    }
    public void StopPeriodic()
    {
        if (_periodic is null) return;
        _periodic.Dispose();
        if (_periodic.CleanupResult is not { Succeeded: true }) throw new DiagnosticAdapterCleanupException(_periodic.CleanupResult?.Error);
        _periodic = null;
    }
}

internal sealed class VehicleControlRelay
{
    private readonly J2534OwnedConnection _connection; private readonly J2534HostKLineOperation _packets; private readonly uint _channel; private bool _started;
    internal VehicleControlRelay(J2534OwnedConnection connection) : this(connection, OpenTransport(connection)) { }
    private VehicleControlRelay(J2534OwnedConnection connection, (uint channel, J2534HostKLineOperation packets) transport) : this(connection, transport.channel, transport.packets) { }
    internal VehicleControlRelay(J2534OwnedConnection connection, uint channel, J2534HostKLineOperation packets)
    {
        _connection = connection; _channel = channel; _packets = packets;
        // Reply handling is prepared at construction, so it is in place before StartAsync starts
        // the packet.
        _packets.PrepareReplies(new byte[] { 0x00, 0x00, 0x00, 0xFF, 0xFF }, new byte[] { 0x00, 0x00, 0x00, 0xF2, 0xF0 }, true);
    }
    private static (uint channel, J2534HostKLineOperation packets) OpenTransport(J2534OwnedConnection connection)
    {
        var channel = connection.OpenChannel(3, 0, 10400, _ => { }); return (channel, connection.AttachKLine(channel));
    }
    internal async Task StartAsync(int initialDelayMs = 500)
    {
        _packets.StartPacket(new byte[] { 0x84, 0x40, 0x13, 0xB2, 0xF0, 0x03 });
        // _started is set before the delay, so a Close called during the wait still sends the
        // closing packet.
        _started = true; if (initialDelayMs > 0) await Task.Delay(initialDelayMs).ConfigureAwait(false);
    }
    internal void Close()
    {
        // The packet operation is released even when it was never started. Clearing _started
        // before the send means a repeated Close sends nothing more.
        _packets.Dispose(); if (!_started) return; _started = false;
        var result = _connection.SendKLinePacketOnce(_channel, stackalloc byte[] { 0x84, 0x40, 0x13, 0xB2, 0xF0, 0x00 });
        if (result.Status != J2534MessageFlags.None || result.ReportedMessageCount != 1) throw new DiagnosticAdapterCleanupException(new IOException("Отправка команды закрытия диагностического реле не подтверждена."));
    }
}
