/*
 * Ties one natively opened J2534 device and its loaded library to a host operation lease.
 * AttachToLease registers CompleteCleanup on the lease, and Open performs at most one native open
 * while holding the lease's call lock. When the lease completes, cleanup closes the device and
 * then unloads the library, stopping at the first step it cannot confirm. The outcome is stored as
 * a cleanup record, so a later call rethrows the same failure instead of repeating native calls.
 */
namespace IxraVan.Platform.J2534;

internal sealed class J2534OwnedDeviceScope
{
    private readonly J2534HostOperationLease _lease;
    private readonly J2534NativeApi.Open _open;
    private readonly J2534NativeApi.Close _close;
    private readonly Func<bool> _channelsReleased;
    private readonly Func<bool> _unloadLibrary;
    private uint? _deviceId;
    private bool _openAttempted;
    private bool _openUncertain;
    private J2534OwnedDeviceCleanup? _cleanup;

    private void CompleteCleanup()
    {
        // A stored result short-circuits the method: a recorded error is rethrown and a success
        // returns.
        if (_cleanup is { } done)
        {
            if (done.Error is not null) throw done.Error;
            return;
        }
        int? closeStatus = null;
        var closeAttempted = false;
        var unloaded = false;
        Exception? failure = null;
        try
        {
            // If Open threw, it is unknown whether a device exists, so neither close nor unload is
            // attempted.
            if (_openUncertain)
                throw new IOException(
                    "Native Open did not return; device lifetime is unknown. DLL retained.");
            if (!_channelsReleased())
                throw new IOException("Owned native channels remain open. Device and DLL retained.");
            if (_deviceId is { } device)
            {
                closeAttempted = true;
                closeStatus = _close(device);
                if (closeStatus != 0)
                    throw new IOException(
                        $"PassThruClose failed (native status={closeStatus}). Device and DLL retained.");
                // The ID is cleared only after close returns 0. After a failed close, the record's
                // RemainingDeviceId still holds it.
                _deviceId = null;
            }
            // The library is unloaded only after the device is closed or when none was opened.
            unloaded = _unloadLibrary();
            if (!unloaded) throw new IOException("FreeLibrary failed. The library reference remains owned.");
        }
        catch (Exception error) { failure = error; }
        // The record is built on every path. For example, if close returns 5, the record holds
        // CloseAttempted true, CloseStatus 5, LibraryUnloaded false, the device ID, and an
        // IOException.
        _cleanup = new(closeAttempted, closeStatus, unloaded, _deviceId, failure);
        if (failure is not null) throw failure;
    }

    private J2534OwnedDeviceScope(
        J2534HostOperationLease lease, J2534NativeApi.Open open,
        J2534NativeApi.Close close, Func<bool> channelsReleased, Func<bool> unloadLibrary)
    {
        _lease = lease; _open = open; _close = close;
        _channelsReleased = channelsReleased; _unloadLibrary = unloadLibrary;
    }

    internal static J2534OwnedDeviceScope AttachToLease(
        J2534HostOperationLease lease, J2534NativeApi.Open open,
        J2534NativeApi.Close close, Func<bool> channelsReleased, Func<bool> unloadLibrary)
    {
        ArgumentNullException.ThrowIfNull(lease); ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(close);
        ArgumentNullException.ThrowIfNull(channelsReleased); ArgumentNullException.ThrowIfNull(unloadLibrary);
        var scope = new J2534OwnedDeviceScope(lease, open, close, channelsReleased, unloadLibrary);
        // Cleanup is registered at attach time, so it runs even if Open is never called; in that
        // case it only unloads the library.
        lease.RegisterCleanup("owned J2534 device and library", scope.CompleteCleanup);
        return scope;
    }

    /// <summary>
    /// Uses the same lock that EnterCall holds, so the value is never read while a native call is
    /// changing it.
    /// </summary>
    internal uint? OwnedDeviceId { get { lock (_lease.NativeRoot) return _deviceId; } }
    internal J2534OwnedDeviceCleanup? CleanupResult { get { lock (_lease.NativeRoot) return _cleanup; } }

    internal uint Open()
    {
        using var _ = _lease.EnterCall();
        // The flag is set before the call, so even a failed or throwing open uses up the one
        // attempt.
        if (_openAttempted)
            throw new InvalidOperationException("This device scope permits only one native Open attempt.");
        _openAttempted = true;
        int status;
        uint deviceId;
        // An exception from the native open leaves the device state unknown, and cleanup then
        // retains the device and the library.
        try { status = _open(0, out deviceId); }
        catch { _openUncertain = true; throw; }
        J2534NativeCallStatus.RequireSuccess(status, "PassThruOpen for owned device");
        // The ID is stored only after the status check returns, so a rejected open leaves no
        // device to close.
        _deviceId = deviceId;
        return deviceId;
    }
}

internal sealed record J2534OwnedDeviceCleanup(
    bool CloseAttempted, int? CloseStatus, bool LibraryUnloaded, uint? RemainingDeviceId,
    Exception? Error)
{
    /// <summary>
    /// Success requires no error, an unloaded library and no remaining device ID.
    /// </summary>
    internal bool Succeeded
        => Error is null && LibraryUnloaded && RemainingDeviceId is null;
}

internal sealed record J2534OwnedRawCanNetwork(
    J2534NativeChannelRequest[] Plan, J2534CanPinRoute Pins);
