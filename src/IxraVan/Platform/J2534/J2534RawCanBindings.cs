/*
 * Turns exports of a loaded J2534 library into managed delegates. The read, write, ioctl and both
 * filter exports are required when binding and are converted once. The periodic-message exports
 * are looked up later through the stored resolver, only when AttachPeriodicMessages is called.
 * CreateOperation gives these delegates to a raw CAN operation and can wrap the read delegate so
 * that each native read is timed and reported to an observer.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace IxraVan.Platform.J2534;

internal sealed class J2534RawCanBindings
{
    private readonly J2534NativeMessageApi.ReadMsgs _read;
    private readonly J2534NativeMessageApi.WriteMsgs _write;
    private readonly J2534NativeApi.Ioctl _ioctl;
    private readonly J2534NativeApi.StartMsgFilter _startFilter;
    private readonly J2534NativeFilterApi.StopMsgFilter _stopFilter;
    /// <summary>
    /// The resolver is kept so that optional exports can be looked up after binding.
    /// </summary>
    private readonly Func<string, nint> _resolve;

    internal J2534HostPeriodicMessages AttachPeriodicMessages(
        J2534HostOperationLease lease,
        uint channelId, J2534CanReplySurface surface)
    {
        // Resolution runs under the lease's call lock, so a finished lease throws before any
        // lookup. A missing export throws NotSupportedException before anything is attached.
        using var _ = lease.EnterCall();
        var start = Marshal.GetDelegateForFunctionPointer<J2534NativePeriodicApi.StartMsg>(
            RequireExport(_resolve, "PassThruStartPeriodicMsg"));
        var stop = Marshal.GetDelegateForFunctionPointer<J2534NativeApi.StopPeriodicMsg>(
            RequireExport(_resolve, "PassThruStopPeriodicMsg"));
        return J2534HostPeriodicMessages.AttachToLease(
            lease, channelId, surface.ProtocolId, surface.ExtendedIdentifiers, start, stop);
    }

    internal void ClearPeriodicAndTx(uint channelId)
    {
        // Both ioctls run before either status is checked, so a failed periodic clear does not
        // skip the transmit-buffer clear.
        var clearPeriodic = _ioctl(channelId, 0x09, 0, 0);
        var clearTx = _ioctl(channelId, 0x07, 0, 0);
        J2534NativeCallStatus.RequireSuccess(clearPeriodic, "CLEAR_PERIODIC_MSGS");
        J2534NativeCallStatus.RequireSuccess(clearTx, "CLEAR_TX_BUFFER");
    }

    private J2534RawCanBindings(
        nint read, nint write, nint ioctl, nint startFilter, nint stopFilter,
        Func<string, nint> resolve)
    {
        // The delegates are created once here and shared by every operation this instance creates.
        _read = Marshal.GetDelegateForFunctionPointer<J2534NativeMessageApi.ReadMsgs>(read);
        _write = Marshal.GetDelegateForFunctionPointer<J2534NativeMessageApi.WriteMsgs>(write);
        _ioctl = Marshal.GetDelegateForFunctionPointer<J2534NativeApi.Ioctl>(ioctl);
        _startFilter = Marshal.GetDelegateForFunctionPointer<J2534NativeApi.StartMsgFilter>(startFilter);
        _stopFilter = Marshal.GetDelegateForFunctionPointer<J2534NativeFilterApi.StopMsgFilter>(stopFilter);
        _resolve = resolve;
    }

    internal static J2534RawCanBindings BindLoadedLibrary(nint libraryHandle)
    {
        // A zero handle is rejected here, before any export is looked up.
        if (libraryHandle == 0)
        {
            throw new ArgumentException(
                "A loaded J2534 DLL handle is required.", nameof(libraryHandle));
        }
        // The extra out value is discarded. A missing export gives 0, which RequireExport turns
        // into NotSupportedException.
        return BindExports(name => J2534NativeLoader.GetExport(libraryHandle, name, out _));
    }

    internal static J2534RawCanBindings BindExports(Func<string, nint> resolve)
    {
        ArgumentNullException.ThrowIfNull(resolve);
        // All five exports are resolved before construction, so one missing export makes the whole
        // bind fail.
        var read = RequireExport(resolve, "PassThruReadMsgs");
        var write = RequireExport(resolve, "PassThruWriteMsgs");
        var ioctl = RequireExport(resolve, "PassThruIoctl");
        var startFilter = RequireExport(resolve, "PassThruStartMsgFilter");
        var stopFilter = RequireExport(resolve, "PassThruStopMsgFilter");
        return new J2534RawCanBindings(read, write, ioctl, startFilter, stopFilter, resolve);
    }

    private static nint RequireExport(Func<string, nint> resolve, string name)
    {
        var address = resolve(name);
        if (address == 0)
            throw new NotSupportedException($"The loaded J2534 DLL does not export {name}.");
        return address;
    }

    internal J2534RawCanOperation CreateOperation(
        uint channelId, J2534CanReplySurface surface, int receiveCapacity = 128,
        int transmitCapacity = 8, J2534NativeMessageApi.ReadObserver? readObserver = null)
        => new(
            channelId, surface,
            readObserver is null ? _read : ObserveRead(readObserver), _write, _ioctl,
            _startFilter, _stopFilter, receiveCapacity, transmitCapacity);

    private J2534NativeMessageApi.ReadMsgs ObserveRead(
        J2534NativeMessageApi.ReadObserver observer)
        => (channel, messages, ref count, timeout) =>
        {
            // The native read overwrites the ref count with the number of messages returned, so
            // the requested size is captured first. For example, if 16 are requested and 3 arrive,
            // the observer sees 16 requested and a count of 3.
            var requested = count;
            var started = Stopwatch.GetTimestamp();
            var status = _read(channel, messages, ref count, timeout);
            // Stopwatch ticks are converted, since their frequency differs between platforms.
            var elapsedNs = (long)Stopwatch.GetElapsedTime(started).TotalNanoseconds;
            // The observer receives the same message buffer right after the native call has filled
            // it.
            try
            {
                observer(new J2534NativeMessageApi.ReadResult(
                    channel, status, requested, count, timeout, elapsedNs), messages);
            }
            catch (Exception)
            {
                // Observation is advisory and must never alter a native result.
            }
            // The native status is returned unchanged, and the updated count reaches the caller
            // through the ref parameter.
            return status;
        };
}
