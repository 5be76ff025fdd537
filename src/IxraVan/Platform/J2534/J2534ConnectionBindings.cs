/*
 * Resolves the five PassThru exports that one owned session needs through a caller-supplied lookup
 * and wraps each address as a managed delegate. BindExports resolves every name before the private
 * constructor runs, so a partially bound instance is never built: the first missing export throws
 * and nothing is marshalled.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace IxraVan.Platform.J2534;

/// <summary>
/// The DLL exports required by one owned session. Every one of them must be present.
/// </summary>
internal sealed class J2534ConnectionBindings
{
    /// <summary>PassThruOpen.</summary>
    internal J2534NativeApi.Open Open { get; }
    /// <summary>PassThruClose.</summary>
    internal J2534NativeApi.Close Close { get; }
    /// <summary>PassThruConnect.</summary>
    internal J2534NativeApi.Connect Connect { get; }
    /// <summary>PassThruDisconnect.</summary>
    internal J2534NativeApi.Disconnect Disconnect { get; }
    /// <summary>PassThruIoctl.</summary>
    internal J2534NativeApi.Ioctl Ioctl { get; }

    private J2534ConnectionBindings(nint open, nint close, nint connect, nint disconnect, nint ioctl)
    {
        // Each address reaching here has passed Require, so it is non-zero. That rules out a null
        // function pointer being wrapped as a delegate.
        Open = Marshal.GetDelegateForFunctionPointer<J2534NativeApi.Open>(open);
        Close = Marshal.GetDelegateForFunctionPointer<J2534NativeApi.Close>(close);
        Connect = Marshal.GetDelegateForFunctionPointer<J2534NativeApi.Connect>(connect);
        Disconnect = Marshal.GetDelegateForFunctionPointer<J2534NativeApi.Disconnect>(disconnect);
        Ioctl = Marshal.GetDelegateForFunctionPointer<J2534NativeApi.Ioctl>(ioctl);
    }

    /// <summary>
    /// Validates the complete module export surface once and binds it.
    /// </summary>
    internal static J2534ConnectionBindings BindExports(Func<string, nint> resolve)
    {
        ArgumentNullException.ThrowIfNull(resolve);
        // The exports are checked in this order, so when several are absent the exception names
        // the first one missing from this sequence.
        var open = Require(resolve, "PassThruOpen");
        var close = Require(resolve, "PassThruClose");
        var connect = Require(resolve, "PassThruConnect");
        var disconnect = Require(resolve, "PassThruDisconnect");
        var ioctl = Require(resolve, "PassThruIoctl");
        return new J2534ConnectionBindings(open, close, connect, disconnect, ioctl);
    }

    /// <summary>
    /// Treats a zero address from the lookup as "not exported" and throws NotSupportedException
    /// naming that export. Any other address is returned unchanged.
    /// </summary>
    internal static nint Require(Func<string, nint> resolve, string name)
    {
        var address = resolve(name);
        if (address == IntPtr.Zero)
        {
            throw new NotSupportedException(
                "The loaded J2534 DLL does not export " + name + ".");
        }
        return address;
    }
}
