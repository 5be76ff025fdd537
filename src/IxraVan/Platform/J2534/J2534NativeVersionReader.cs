/*
 * Binds the optional PassThruReadVersion export and calls it with three adjacent 80-byte native
 * buffers for the firmware, DLL and API version text. Strings are decoded only when the call
 * succeeds and each buffer holds a zero terminator within its 80 bytes. IsUsable needs both of
 * these conditions. Binding gives null when the export is absent, so callers can treat version
 * reading as optional.
 */
namespace IxraVan.Platform.J2534;

using System;
using System.Runtime.InteropServices;

/// <summary>Native status and fixed 80-byte string destinations for optional PassThruReadVersion: firmware, DLL/driver, and API identification.</summary>
internal readonly record struct J2534NativeVersionResult(int Status, bool StringsTerminated, string FirmwareVersion, string DllVersion, string ApiVersion)
{
    internal bool IsUsable => Status == (int)J2534NativeCallStatus.NoError && StringsTerminated;
}

internal sealed class J2534NativeVersionReader
{
    internal const int VersionBufferSize = 80;
    /// <summary>
    /// The three destinations sit back to back in one allocation at offsets 0, 80 and 160, 240
    /// bytes in all.
    /// </summary>
    private const int TotalBufferSize = VersionBufferSize * 3;
    private readonly J2534NativeVersionApi.ReadVersion _readVersion;
    private J2534NativeVersionReader(nint export) { _readVersion = Marshal.GetDelegateForFunctionPointer<J2534NativeVersionApi.ReadVersion>(export); }

    internal static J2534NativeVersionReader? TryBindLoadedLibrary(nint libraryHandle)
    {
        if (libraryHandle == nint.Zero)
            throw new ArgumentException("A loaded J2534 DLL handle is required.", nameof(libraryHandle));
        return TryBindExport(name => J2534NativeLoader.GetExport(libraryHandle, name, out _));
    }

    internal static J2534NativeVersionReader? TryBindExport(Func<string, nint> resolve)
    {
        ArgumentNullException.ThrowIfNull(resolve);
        nint readVersion = resolve("PassThruReadVersion");
        // A missing export resolves to zero and is reported as null, not as an exception.
        return readVersion == nint.Zero ? null : new J2534NativeVersionReader(readVersion);
    }

    internal J2534NativeVersionResult Read(uint deviceId)
    {
        // Guarded 80-byte firmware/driver/API destinations and no channel/ioctl/I/O.
        var snapshot = new byte[TotalBufferSize];
        nint bytes = Marshal.AllocHGlobal(TotalBufferSize);
        // The native block is freed in the finally on every path, including the early returns and
        // any exception from the native call.
        try
        {
            // Copying the zeroed managed array clears the whole native block before the call,
            // because AllocHGlobal memory is not initialised.
            Marshal.Copy(snapshot, 0, bytes, snapshot.Length);
            int status = _readVersion(
                deviceId,
                bytes,
                nint.Add(bytes, VersionBufferSize),
                nint.Add(bytes, VersionBufferSize * 2));
            if (status != (int)J2534NativeCallStatus.NoError)
                return new(status, false, string.Empty, string.Empty, string.Empty);
            // The buffers are copied back so terminators can be found in managed memory without
            // reading past any 80-byte buffer.
            Marshal.Copy(bytes, snapshot, 0, snapshot.Length);
            int firmwareLength = FindTerminator(snapshot, 0);
            int driverLength = FindTerminator(snapshot, VersionBufferSize);
            int apiLength = FindTerminator(snapshot, VersionBufferSize * 2);
            // A buffer filled to all 80 bytes with no zero is reported as unterminated, and all
            // three strings are left empty.
            if (firmwareLength < 0 || driverLength < 0 || apiLength < 0)
                return new(status, false, string.Empty, string.Empty, string.Empty);
            return new(status, true,
                Marshal.PtrToStringAnsi(bytes, firmwareLength) ?? string.Empty,
                Marshal.PtrToStringAnsi(nint.Add(bytes, VersionBufferSize), driverLength) ?? string.Empty,
                Marshal.PtrToStringAnsi(nint.Add(bytes, VersionBufferSize * 2), apiLength) ?? string.Empty);
        }
        finally { Marshal.FreeHGlobal(bytes); }
    }

    private static int FindTerminator(byte[] snapshot, int offset)
    {
        // The search stays inside one 80-byte window and returns a length relative to its start.
        // For example, a zero at index 87 with offset 80 gives length 7; no zero gives -1.
        int terminator = Array.IndexOf(snapshot, (byte)0, offset, VersionBufferSize);
        return terminator < 0 ? -1 : terminator - offset;
    }
}
