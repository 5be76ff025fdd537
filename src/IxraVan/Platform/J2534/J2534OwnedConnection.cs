/*
 * Manages one PassThru connection for a host operation lease, covering library loading or
 * borrowing, device and channel opening, and per-channel I/O scopes. Load or AttachToLease
 * register library cleanup first; OpenDevice then attaches a device scope and registers channel
 * cleanup. BorrowDevice instead adopts channels on a device the connection does not open. Every
 * public entry point runs inside lease.EnterCall and, except where noted, calls EnsurePrepared, so
 * any setup failure leaves only diagnostics usable. ISO, K-line, periodic and raw CAN scopes are
 * tracked per channel, and a channel cannot be closed or handed back until the cleanup of each of
 * its scopes is confirmed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Linq;

namespace IxraVan.Platform.J2534;

/// <summary>
/// Owns an optionally loaded native library, a PassThru device scope, and its channel scope.
/// Lease cleanup forms one ordered lifetime-confirmation path: channels/handles are completed first,
/// then the native device is closed or explicitly retained, and finally an owned library may be unloaded.
/// </summary>
internal sealed class J2534OwnedConnection
{
    /// <summary>
    /// Protocol, flags and baud recorded when a channel is opened or adopted. Attach and send
    /// methods read the protocol from here, and ConfirmCanPins compares a caller's channel
    /// description against it. An entry is removed only by CloseOwnedChannel or
    /// RetainChannelByHost.
    /// </summary>
    private readonly Dictionary<uint, (uint Protocol, uint Flags, uint Baud)> _channelConfiguration = new();
    /// <summary>
    /// Entries are never removed, so the Ensure*Released checks look at every scope ever attached
    /// to a channel, including ones already cleaned up.
    /// </summary>
    private readonly List<(uint Channel, J2534HostIsoOperation Iso)> _isoOperations = new();
    private readonly List<(uint Channel, J2534HostKLineOperation Operation)> _klineOperations = new();
    private readonly List<(uint Channel, J2534HostPeriodicMessages Periodic)> _periodics = new();
    private readonly List<(uint Channel, J2534HostRawCanOperation Raw)> _rawOperations = new();
    /// <summary>
    /// Stays null until exports are bound, which makes EnsurePrepared fail before OpenDevice or
    /// when BindExports throws.
    /// </summary>
    private J2534ConnectionBindings? _bindings;
    /// <summary>
    /// Null on a borrowed connection, so DeviceIoctl and ReadVersion throw there and
    /// CompleteLibraryCleanup does the unload itself when no device scope exists.
    /// </summary>
    private J2534OwnedDeviceScope? _device;
    private J2534NativeChannelScope? _channels;
    private bool _libraryOwned;
    /// <summary>
    /// Set before the Open attempt runs, so even a failed attempt blocks any retry.
    /// </summary>
    private bool _openAttempted;
    private bool _setupFailed;
    /// <summary>
    /// Set when native Connect throws. Once set, ChannelsReleased reports false and
    /// CompleteChannelCleanup throws after disposing.
    /// </summary>
    private bool _unknownChannelState;
    /// <summary>
    /// Tri-state: null means unload not yet attempted; false means it failed or threw; true means
    /// it succeeded. UnloadOnce never calls the unload delegate twice.
    /// </summary>
    private bool? _unloadResult;
    private System.Action<int, uint, uint, uint, uint, uint>? _observeConnect;
    private System.Action<int, uint>? _observeDisconnect;
    private System.Action<uint, uint>? _observePins;
    private bool _borrowedDevice;
    private System.Action<uint>? _invalidateHostFilters;
    /// <summary>
    /// Bound lazily on first use and shared by SendControlFrameOnce and SendKLinePacketOnce.
    /// </summary>
    private J2534NativeMessageApi.WriteMsgs? _controlWrite;
    private readonly J2534HostOperationLease _lease;
    private readonly System.Func<string, nint> _resolve;
    private readonly System.Func<bool> _unload;

    /// <summary>
    /// Wraps a single optional channel. Null becomes an empty list, so no channel is adopted.
    /// </summary>
    internal static J2534OwnedConnection BorrowDevice(J2534HostOperationLease lease, System.Func<string, nint> resolve,
        uint deviceId, J2534PreparedNativeChannel? existing,
        System.Action<int, uint, uint, uint, uint, uint> connected,
        System.Action<int, uint> disconnected, System.Action<uint, uint> pins,
        System.Action<uint>? invalidateHostFilters = null) =>
        BorrowDevice(lease, resolve, deviceId,
            existing is null ? System.Array.Empty<J2534PreparedNativeChannel>()
                : new[] { existing.Value }, connected, disconnected, pins, invalidateHostFilters);

    /// <summary>
    /// Builds a connection on a device it does not open. Open is marked as already attempted, the
    /// unload delegate is a no-op that returns true, and no device scope is created.
    /// </summary>
    internal static J2534OwnedConnection BorrowDevice(J2534HostOperationLease lease, System.Func<string, nint> resolve,
        uint deviceId, System.Collections.Generic.IReadOnlyList<J2534PreparedNativeChannel> existing,
        System.Action<int, uint, uint, uint, uint, uint> connected,
        System.Action<int, uint> disconnected, System.Action<uint, uint> pins, System.Action<uint>? invalidateHostFilters)
    {
        using var _ = lease.EnterCall();
        var connection = new J2534OwnedConnection(lease, resolve, () => true, libraryOwned: false)
        {
            _bindings = J2534ConnectionBindings.BindExports(resolve),
            _borrowedDevice = true,
            _openAttempted = true,
            _observeConnect = connected,
            _observeDisconnect = disconnected,
            _observePins = pins,
            _invalidateHostFilters = invalidateHostFilters,
        };
        // The scope uses the caller's device id but routes Connect and Disconnect through the
        // tracking wrappers, so observers see every native call.
        connection._channels = new J2534NativeChannelScope(deviceId, connection.ConnectTracked, connection.DisconnectTracked);
        foreach (var channel in existing)
        {
            // An adopted channel gets a configuration entry like an opened one, so attach methods
            // can read its protocol. A repeated channel id makes Dictionary.Add throw.
            connection._channels.Adopt(channel.ChannelId);
            connection._channelConfiguration.Add(channel.ChannelId,
                (channel.ProtocolId, channel.Flags, channel.BaudRate));
        }
        // Only channel cleanup is registered here. No device scope or library cleanup exists, so
        // this connection never closes the device or unloads the library.
        lease.RegisterCleanup("borrowed device temporary channels", connection.CompleteChannelCleanup);
        return connection;
    }

    /// <summary>
    /// Hands a borrowed channel back to the host: raw, ISO, periodic and K-line scopes on it must
    /// have confirmed cleanup first, and its configuration is dropped so later attaches reject it.
    /// </summary>
    internal void RetainChannelByHost(uint channel)
    {
        using var _ = _lease.EnterCall();
        // The host-retain path follows the same ordering as CloseOwnedChannel: every scope on the
        // channel must report confirmed cleanup before the channel scope releases it.
        EnsurePrepared();
        if (!_borrowedDevice)
        {
            throw new System.InvalidOperationException("Only a borrowed device may retain a host channel.");
        }
        EnsureRawReleased(channel);
        EnsureIsoReleased(channel);
        EnsurePeriodicsReleased(channel);
        EnsureKLineReleased(channel);
        _channels!.RetainByHost(channel);
        _channelConfiguration.Remove(channel);
    }

    /// <summary>
    /// Opens the native device and registers its device scope and channel cleanup with the lease.
    /// Any setup exception leaves the connection unprepared; only one Open attempt is permitted.
    /// </summary>
    internal uint OpenDevice()
    {
        using var _ = _lease.EnterCall();
        if (_openAttempted)
        {
            throw new InvalidOperationException("This connection permits only one device Open attempt.");
        }
        _openAttempted = true;
        try
        {
            // Exports are bound inside the try so that a missing export also marks setup as
            // failed.
            _bindings = J2534ConnectionBindings.BindExports(_resolve);
            // The device scope receives ChannelsReleased and UnloadOnce. From then on it decides
            // whether the device may be closed and the library unloaded, and
            // CompleteLibraryCleanup returns early because _device is set.
            _device = J2534OwnedDeviceScope.AttachToLease(_lease, _bindings.Open, _bindings.Close,
                ChannelsReleased, UnloadOnce);
            uint device = _device.Open();
            _channels = new J2534NativeChannelScope(device, ConnectTracked, DisconnectTracked);
            // Registered after the device scope, so channel completion comes later in the lease's
            // registration order than the device and library steps.
            _lease.RegisterCleanup("owned J2534 native channels", CompleteChannelCleanup);
            return device;
        }
        catch
        {
            // Any failure, including one after Open returned a device id, makes every later call
            // that uses EnsurePrepared throw.
            _setupFailed = true;
            throw;
        }
    }

    internal uint OpenChannel(uint protocolId, uint flags, uint baudRate, Action<uint> prepare)
    {
        using var _ = _lease.EnterCall();
        EnsurePrepared();
        try
        {
            uint channel = _channels!.Open(protocolId, flags, baudRate, prepare);
            // If the native layer returns an id that is already recorded, Add throws, and the
            // catch marks setup as failed.
            _channelConfiguration.Add(channel, (protocolId, flags, baudRate));
            return channel;
        }
        catch
        {
            _setupFailed = true;
            throw;
        }
    }

    internal void CloseOwnedChannel(uint channelId)
    {
        using var _ = _lease.EnterCall();
        EnsurePrepared();
        EnsureRawReleased(channelId);
        EnsureIsoReleased(channelId);
        EnsurePeriodicsReleased(channelId);
        EnsureKLineReleased(channelId);
        // The configuration entry is removed only after CloseOwned returns, so a failed close
        // keeps the entry and marks setup as failed.
        try { _channels!.CloseOwned(channelId); _channelConfiguration.Remove(channelId); }
        catch
        {
            _setupFailed = true;
            throw;
        }
    }

    internal bool TryOpenChannel(uint protocolId, uint flags, uint baudRate,
        Action<uint> prepare, out uint channelId, out int status)
    {
        using var _ = _lease.EnterCall();
        EnsurePrepared();
        try
        {
            // A false result, together with its native status, is passed back without marking
            // setup as failed; only an exception does that.
            bool opened = _channels!.TryOpen(protocolId, flags, baudRate, prepare, out channelId, out status);
            if (opened)
            {
                _channelConfiguration.Add(channelId, (protocolId, flags, baudRate));
            }
            return opened;
        }
        catch
        {
            _setupFailed = true;
            throw;
        }
    }

    internal int ChannelIoctl(uint channelId, uint ioctlId, nint input, nint output)
    {
        using var _ = _lease.EnterCall();
        EnsurePrepared();
        RequireOwnedChannel(channelId);
        return _bindings!.Ioctl(channelId, ioctlId, input, output);
    }

    internal int DeviceIoctl(uint ioctlId, nint input, nint output)
    {
        using var _ = _lease.EnterCall();
        EnsurePrepared();
        // Only a device opened by this connection is addressed. A borrowed connection has no
        // device scope and throws here.
        return _bindings!.Ioctl(_device?.OwnedDeviceId ?? throw new InvalidOperationException("The connection has no opened device."), ioctlId, input, output);
    }

    private int ConnectTracked(uint deviceId, uint protocol, uint flags, uint baud, out uint channelId)
    {
        // The observer gets the status even for a failed Connect, together with whatever channel
        // id the native call wrote.
        try
        {
            int status = _bindings!.Connect(deviceId, protocol, flags, baud, out channelId);
            _observeConnect?.Invoke(status, channelId, deviceId, protocol, flags, baud);
            return status;
        }
        catch
        {
            // If Connect throws, it is unknown whether a native channel exists, so the flag keeps
            // the device and library from being treated as released.
            _unknownChannelState = true;
            throw;
        }
    }

    private int DisconnectTracked(uint channelId)
    {
        // No catch here, so a throwing Disconnect does not set the unknown-state flag.
        int status = _bindings!.Disconnect(channelId);
        _observeDisconnect?.Invoke(status, channelId);
        return status;
    }

    private void RequireOwnedChannel(uint channelId)
    {
        if (_channels is null || !_channels.OwnedChannelIds.Contains(channelId))
        {
            throw new ArgumentException("The channel is not owned by this connection.", nameof(channelId));
        }
    }

    /// <summary>
    /// True only when no Connect threw and no owned channels remain. A missing channel scope counts
    /// as zero channels.
    /// </summary>
    private bool ChannelsReleased() => !_unknownChannelState && (_channels?.OwnedChannelIds.Count ?? 0) == 0;

    private void CompleteChannelCleanup()
    {
        // Iterates over a snapshot of the ids. If any ISO scope has unconfirmed cleanup, this
        // throws before the channel scope is disposed, so native channels stay open.
        foreach (uint channel in _channels!.OwnedChannelIds.ToArray())
        {
            EnsureIsoReleased(channel);
        }
        _channels!.Dispose();
        J2534NativeCleanupResult? cleanupResult = _channels.CleanupResult;
        // A null cleanup result counts as failure, just like an explicit unsuccessful result.
        if (cleanupResult is not { Succeeded: true })
        {
            throw new IOException($"Owned channel cleanup failed (native status={cleanupResult?.NativeStatus}).", cleanupResult?.Error);
        }
        // Checked after disposal, so known channels are still closed before the unknown-state
        // error is raised.
        if (_unknownChannelState)
        {
            throw new IOException("Native Connect did not return; channel lifetime is unknown. Device and DLL retained.");
        }
    }

    private void CompleteLibraryCleanup()
    {
        // Returns early once a device scope exists, because that scope then owns the unload, or
        // when there is no library to release. The second case includes Load failing before
        // _libraryOwned was set.
        if (_device is not null || !_libraryOwned)
        {
            return;
        }
        if (!UnloadOnce())
        {
            throw new IOException("FreeLibrary failed before device Open; DLL reference retained.");
        }
    }

    private bool UnloadOnce()
    {
        if (_unloadResult.HasValue)
        {
            return _unloadResult.Value;
        }
        // Recording false before the call means that if _unload throws, later calls report failure
        // without trying again.
        _unloadResult = false;
        bool result = _unload();
        _unloadResult = result;
        if (result)
        {
            // Clearing ownership after a successful unload makes CompleteLibraryCleanup a no-op
            // afterwards.
            _libraryOwned = false;
        }
        return result;
    }

    internal J2534NativeVersionResult? ReadVersion()
    {
        using var _ = _lease.EnterCall();
        EnsurePrepared();
        uint device = DeviceId ?? throw new InvalidOperationException("The owned device is not open.");
        // The version export is optional. When it cannot be bound, this returns null instead of
        // throwing.
        J2534NativeVersionReader? reader = J2534NativeVersionReader.TryBindExport(_resolve);
        return reader?.Read(device);
    }
    internal int SetChannelValues(uint channelId, System.ReadOnlySpan<J2534NativeConfigValue> values)
    {
        using var _ = _lease.EnterCall();
        EnsurePrepared();
        RequireOwnedChannel(channelId);
        return J2534NativeConfiguration.SetValues(channelId, _bindings!.Ioctl, values);
    }

    internal uint ReadBatteryMillivolts()
    {
        using var _ = _lease.EnterCall();
        // A four-byte unmanaged buffer is zeroed before the ioctl and freed in finally whether or
        // not the call succeeds.
        nint buffer = Marshal.AllocHGlobal(4);
        try
        {
            Marshal.WriteInt32(buffer, 0);
            // The ioctl is issued through DeviceIoctl, so this method needs an opened device and a
            // prepared connection.
            J2534NativeCallStatus.RequireSuccess(DeviceIoctl(3, nint.Zero, buffer), "PassThruIoctl(READ_VBATT)");
            // The signed int32 is reinterpreted as uint without an overflow check. For example, a
            // raw value of -1 reads as 4294967295.
            return unchecked((uint)Marshal.ReadInt32(buffer));
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    internal J2534NativeSendResult SendControlFrameOnce(uint channelId, bool extendedIdentifiers,
        J2534CanFrame frame, uint timeoutMs)
    {
        using var _ = _lease.EnterCall();
        EnsurePrepared();
        RequireOwnedChannel(channelId);
        // The protocol comes from the recorded channel configuration, and it and the frame are
        // validated before any export is bound or message allocated.
        uint protocol = _channelConfiguration[channelId].Protocol;
        J2534RawCanEncoding.ValidateProtocol(protocol);
        J2534RawCanEncoding.ValidateFrame(frame.CanId, extendedIdentifiers, frame.Payload.Length);
        _controlWrite ??= Marshal.GetDelegateForFunctionPointer<J2534NativeMessageApi.WriteMsgs>(
            J2534ConnectionBindings.Require(_resolve, "PassThruWriteMsgs"));
        var messages = J2534NativeMessage.Allocate(1);
        J2534RawCanEncoding.WriteFrame(ref messages[0], protocol, extendedIdentifiers, frame.CanId, frame.Payload.Span);
        // A single message is sent once with a count of 1. This is separate from any raw CAN scope
        // attached to the channel.
        return J2534NativeMessageSend.SendOnce(channelId, messages, 1, timeoutMs, _controlWrite);
    }

    private J2534OwnedConnection(J2534HostOperationLease lease, System.Func<string, nint> resolve, System.Func<bool> unload, bool libraryOwned)
    {
        // Only stores the dependencies. Whether the library is owned is decided by the factory
        // that calls this.
        _lease = lease; _resolve = resolve; _unload = unload; _libraryOwned = libraryOwned;
    }

    internal static J2534OwnedConnection AttachToLease(J2534HostOperationLease lease,
        System.Func<string, nint> resolve, System.Func<bool> unload)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(resolve);
        ArgumentNullException.ThrowIfNull(unload);
        using var _ = lease.EnterCall();
        // Constructed as owning the library, so completion calls the unload delegate unless a
        // device scope takes over that duty.
        var connection = new J2534OwnedConnection(lease, resolve, unload, libraryOwned: true);
        lease.RegisterCleanup("owned J2534 connection library", connection.CompleteLibraryCleanup);
        return connection;
    }

    /// <summary>
    /// These diagnostic properties take the lease's native lock instead of entering a call, so they
    /// stay readable after setup has failed.
    /// </summary>
    internal uint? DeviceId { get { lock (_lease.NativeRoot) return _device?.OwnedDeviceId; } }
    internal IReadOnlyList<uint> OwnedChannelIds { get { lock (_lease.NativeRoot) return _channels?.OwnedChannelIds ?? Array.Empty<uint>(); } }
    internal bool LibraryOwned { get { lock (_lease.NativeRoot) return _libraryOwned; } }
    internal bool UnknownChannelState { get { lock (_lease.NativeRoot) return _unknownChannelState; } }
    internal J2534OwnedDeviceCleanup? DeviceCleanup { get { lock (_lease.NativeRoot) return _device?.CleanupResult; } }
    internal J2534NativeCleanupResult? ChannelCleanup { get { lock (_lease.NativeRoot) return _channels?.CleanupResult; } }

    private void EnsurePrepared()
    {
        // Requires bound exports and a channel scope. Before OpenDevice, or after any setup
        // failure, only the properties and cleanup remain usable.
        if (_setupFailed || _bindings is null || _channels is null)
        {
            throw new InvalidOperationException("This connection is not prepared; only completion/diagnostics remain available.");
        }
    }
    internal J2534HostIsoOperation AttachIso(uint channel, uint txId, uint rxId, int maximumPduLength, bool extended = false)
    {
        using var _ = _lease.EnterCall();
        EnsurePrepared();
        RequireOwnedChannel(channel);
        // At most one ISO scope per channel may be active: attaching again throws unless all
        // earlier scopes on that channel have confirmed cleanup.
        EnsureIsoReleased(channel);
        uint protocol = _channelConfiguration[channel].Protocol;
        var surface = new J2534Iso15765ReplySurface(protocol, extended, new[] { rxId }, maximumPduLength,
            J2534CanExtraDataIndexPolicy.ZeroOrEndOfMessage);
        // Capacity is reserved before the operation exists, so the Add below does not need to grow
        // the list after construction.
        _isoOperations.EnsureCapacity(_isoOperations.Count + 1);
        var iso = new J2534HostIsoOperation(_lease, channel, txId, rxId, surface,
            BindExport<J2534NativeMessageApi.ReadMsgs>("PassThruReadMsgs"),
            BindExport<J2534NativeMessageApi.WriteMsgs>("PassThruWriteMsgs"),
            BindExport<J2534NativeApi.StartMsgFilter>("PassThruStartMsgFilter"),
            BindExport<J2534NativeFilterApi.StopMsgFilter>("PassThruStopMsgFilter"));
        _isoOperations.Add((channel, iso));
        return iso;
    }

    private void EnsureIsoReleased(uint channel)
    {
        foreach (var entry in _isoOperations)
        {
            if (entry.Channel == channel && !entry.Iso.CleanupSucceeded)
            {
                throw new InvalidOperationException("ISO filter cleanup has not completed.");
            }
        }
    }

    /// <summary>Creates K-line host-operation I/O on an owned channel.</summary>
    internal J2534HostKLineOperation AttachKLine(uint channel)
    {
        using var _ = _lease.EnterCall();
        EnsurePrepared();
        RequireOwnedChannel(channel);
        // Same single-active-scope rule as ISO, and the protocol must pass K-line validation
        // before any export is bound.
        EnsureKLineReleased(channel);
        uint protocol = _channelConfiguration[channel].Protocol;
        J2534KLineEncoding.ValidateProtocol(protocol);
        var operation = new J2534HostKLineOperation(_lease, channel, protocol, _bindings!.Ioctl,
            BindExport<J2534NativeMessageApi.ReadMsgs>("PassThruReadMsgs"),
            BindExport<J2534NativeMessageApi.WriteMsgs>("PassThruWriteMsgs"),
            BindExport<J2534NativeApi.StartMsgFilter>("PassThruStartMsgFilter"),
            BindExport<J2534NativeFilterApi.StopMsgFilter>("PassThruStopMsgFilter"),
            BindExport<J2534NativePeriodicApi.StartMsg>("PassThruStartPeriodicMsg"),
            BindExport<J2534NativeApi.StopPeriodicMsg>("PassThruStopPeriodicMsg"));
        _klineOperations.Add((channel, operation));
        return operation;
    }

    private void EnsureKLineReleased(uint channel)
    {
        foreach (var entry in _klineOperations)
        {
            if (entry.Channel == channel && !entry.Operation.CleanupSucceeded)
            {
                throw new InvalidOperationException("K-line native resources are still owned or their cleanup is unconfirmed.");
            }
        }
    }
    internal J2534NativeSendResult SendKLinePacketOnce(uint channelId, ReadOnlySpan<byte> packet, uint timeoutMs)
    {
        using var _ = _lease.EnterCall();
        EnsurePrepared();
        RequireOwnedChannel(channelId);
        uint protocol = _channelConfiguration[channelId].Protocol;
        J2534KLineEncoding.ValidateProtocol(protocol);
        var messages = J2534NativeMessage.Allocate(1);
        // Only one packet is encoded per call, and the shared control write delegate is reused
        // across calls.
        J2534KLineEncoding.WritePacket(ref messages[0], protocol, 4128, packet);
        _controlWrite ??= Marshal.GetDelegateForFunctionPointer<J2534NativeMessageApi.WriteMsgs>(
            J2534ConnectionBindings.Require(_resolve, "PassThruWriteMsgs"));
        return J2534NativeMessageSend.SendOnce(channelId, messages, 1, timeoutMs, _controlWrite);
    }

    internal static J2534OwnedConnection Load(J2534HostOperationLease lease, string dllPath)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentException.ThrowIfNullOrWhiteSpace(dllPath);
        using var _ = lease.EnterCall();
        nint library = nint.Zero;
        // The lambdas capture the library variable, not its current value, so they use the handle
        // assigned below once Load returns.
        var connection = new J2534OwnedConnection(lease, name => J2534NativeLoader.GetExport(library, name, out int _),
            () => J2534NativeLoader.Free(library), libraryOwned: false);
        // Cleanup is registered before the load, so the lease tracks the library as soon as a
        // handle exists.
        lease.RegisterCleanup("owned J2534 connection library", connection.CompleteLibraryCleanup);
        library = J2534NativeLoader.Load(dllPath, out int error);
        if (library == nint.Zero)
        {
            throw new Win32Exception(error, "Unable to load the selected J2534 DLL.");
        }
        // Ownership is set only after a non-zero handle is returned.
        connection._libraryOwned = true;
        return connection;
    }

    /// <summary>Attaches a periodic message scope to an owned channel.</summary>
    internal J2534HostPeriodicMessages AttachPeriodicMessages(uint channelId, bool? extendedIdentifiers = null)
    {
        using var _ = _lease.EnterCall();
        EnsurePrepared();
        RequireOwnedChannel(channelId);
        EnsurePeriodicsReleased(channelId);
        var channel = _channelConfiguration[channelId];
        // The 29-bit identifier flag marks an extended-only channel; when no choice is given the periodic
        // identifier width follows that bit.
        bool extended = extendedIdentifiers ?? (channel.Flags & (uint)J2534NativeChannelFlags.Can29BitId) != 0;
        if ((channel.Flags & (uint)J2534NativeChannelFlags.Can29BitId) != 0 && !extended)
        {
            throw new ArgumentException("An extended-only channel cannot send standard periodic frames.", nameof(extendedIdentifiers));
        }
        // The checked add throws on overflow instead of wrapping, and reserving capacity lets the
        // later Add proceed without growing the list.
        _periodics.EnsureCapacity(checked(_periodics.Count + 1));
        nint start = J2534ConnectionBindings.Require(_resolve, "PassThruStartPeriodicMsg");
        nint stop = J2534ConnectionBindings.Require(_resolve, "PassThruStopPeriodicMsg");
        var startPeriodic = Marshal.GetDelegateForFunctionPointer<J2534NativePeriodicApi.StartMsg>(start);
        var stopPeriodic = Marshal.GetDelegateForFunctionPointer<J2534NativeApi.StopPeriodicMsg>(stop);
        // Exports are resolved before the scope is attached, so a missing export throws before
        // anything is registered with the lease.
        J2534HostPeriodicMessages periodic = J2534HostPeriodicMessages.AttachToLease(_lease, channelId, channel.Protocol, extended, startPeriodic, stopPeriodic);
        _periodics.Add((channelId, periodic));
        return periodic;
    }

    private void EnsurePeriodicsReleased(uint channelId)
    {
        foreach (var entry in _periodics)
        {
            // A scope with no cleanup result yet counts as active, not as released.
            if (entry.Channel == channelId && (entry.Periodic.CleanupResult is null || !entry.Periodic.CleanupResult.Value.Succeeded))
            {
                throw new InvalidOperationException("The channel still has an active or unconfirmed periodic scope.");
            }
        }
    }

    /// <summary>Reads configuration values of an owned channel.</summary>
    internal int ReadChannelValues(uint channelId, ReadOnlySpan<uint> parameters, out J2534NativeConfigValue[] values)
    {
        using var _ = _lease.EnterCall();
        EnsurePrepared();
        RequireOwnedChannel(channelId);
        return J2534NativeConfigurationRead.ReadValues(channelId, _bindings!.Ioctl, parameters, out values);
    }

    /// <summary>
    /// Confirms the CAN pin route through the owned native channel and reports confirmed pins.
    /// </summary>
    internal J2534CanPinConfirmation ConfirmCanPins(J2534PreparedNativeChannel channel, J2534CanPinRoute route,
        bool pinsWereConfigured = false, uint? knownPins = null)
    {
        ArgumentNullException.ThrowIfNull(route);
        using var _ = _lease.EnterCall();

        EnsurePrepared();
        RequireOwnedChannel(channel.ChannelId);
        // The caller's channel description must match the recorded protocol, flags and baud
        // exactly. A channel without a configuration entry is rejected too.
        if (!_channelConfiguration.TryGetValue(channel.ChannelId, out var configuration)
            || configuration.Protocol != channel.ProtocolId
            || configuration.Flags != channel.Flags
            || configuration.Baud != channel.BaudRate)
        {
            throw new InvalidOperationException("The pin request does not describe the owned native channel.");
        }
        // Runs before any native call, so an inconsistent description of prior pin configuration
        // fails without touching the device.
        route.RequireExistingConfiguration(pinsWereConfigured, knownPins);
        J2534CanPinConfirmation confirmation = route.Confirm(channel.ChannelId, channel.ProtocolId, channel.Flags,
            channel.BaudRate, _bindings!.Ioctl, pinsWereConfigured, knownPins);
        // The pins observer is notified only for a confirmed result, not for other confirmation
        // kinds.
        if (confirmation.Kind == J2534CanPinConfirmationKind.Confirmed)
        {
            _observePins?.Invoke(channel.ChannelId, confirmation.Pins);
        }
        return confirmation;
    }

    /// <summary>Creates a raw CAN operation scope on an already-owned channel.</summary>
    internal J2534HostRawCanOperation AttachRawCan(uint channelId, J2534CanReplySurface surface,
        int receiveCapacity = 128, int transmitCapacity = 8, Action<J2534ReceivedMessage>? received = null,
        J2534NativeMessageApi.ReadObserver? nativeRead = null)
    {
        using var _ = _lease.EnterCall();
        EnsurePrepared();
        RequireOwnedChannel(channelId);
        // On a borrowed device the host's own filters on the channel must be invalidated, so
        // attaching without that callback is refused.
        if (_borrowedDevice && _invalidateHostFilters is null)
        {
            throw new InvalidOperationException("Raw takeover requires host filter invalidation.");
        }
        ArgumentNullException.ThrowIfNull(surface);
        EnsureRawReleased(channelId);
        var channel = _channelConfiguration[channelId];
        // The surface's protocol must equal the channel's. An extended-only channel needs an
        // extended surface, while a standard channel accepts either width.
        if (surface.ProtocolId != channel.Protocol
            || ((channel.Flags & (uint)J2534NativeChannelFlags.Can29BitId) != 0 && !surface.ExtendedIdentifiers))
        {
            throw new ArgumentException("Raw CAN reply surface does not match the opened channel.", nameof(surface));
        }
        // Host filters are invalidated only once the surface matches, so a rejected attach leaves
        // host reception alone.
        _invalidateHostFilters?.Invoke(channelId);
        _rawOperations.EnsureCapacity(checked(_rawOperations.Count + 1));
        // Exports are bound and the operation created only after the host filters are invalidated,
        // so a binding failure here leaves those filters already invalidated.
        var operation = J2534RawCanBindings.BindExports(_resolve)
            .CreateOperation(channelId, surface, receiveCapacity, transmitCapacity, nativeRead);
        J2534HostRawCanOperation raw = J2534HostRawCanOperation.AttachToLease(_lease, operation, received);
        _rawOperations.Add((channelId, raw));
        return raw;
    }

    private void EnsureRawReleased(uint channelId)
    {
        foreach (var entry in _rawOperations)
        {
            if (entry.Channel == channelId && (entry.Raw.CleanupResult is null || !entry.Raw.CleanupResult.Value.Succeeded))
            {
                throw new InvalidOperationException("The channel still has an active or unconfirmed raw CAN scope.");
            }
        }
    }

    /// <summary>
    /// Resolves a required export and wraps it as a delegate of the requested type. Require is used
    /// for this, so a missing export surfaces there.
    /// </summary>
    private T BindExport<T>(string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(J2534ConnectionBindings.Require(_resolve, name));
}
