using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace IxraVan.Platform.J2534;

/// <summary>
/// An immutable recipe for opening one native channel.
/// </summary>
internal readonly record struct J2534NativeChannelRequest(uint ProtocolId, uint Flags, uint BaudRate);

/// <summary>Passive facts read from an already-open native channel.</summary>
internal readonly record struct J2534PreparedNativeChannel(uint ChannelId, uint ProtocolId, uint Flags, uint BaudRate);

/// <summary>
/// Opens the first workable channel of an immutable native plan on an owned connection.
/// </summary>
internal static class J2534OwnedChannelPreparation
{
    /// <summary>
    /// Validates and freezes a native plan. It performs no IO.
    /// </summary>
    internal static J2534NativeChannelRequest[] FreezePlan(
        IReadOnlyList<J2534NativeChannelRequest> plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // An empty plan could never open a channel, and the 32-entry cap bounds how many native
        // opens one preparation can try.
        if (plan.Count is < 1 or > 32)
        {
            throw new ArgumentException("A native preparation plan requires 1..32 entries.", nameof(plan));
        }

        var result = new J2534NativeChannelRequest[plan.Count];
        for (var index = 0; index < result.Length; index++)
        {
            var entry = plan[index];
            // Flags may be zero, but a zero protocol or baud rate is rejected before any IO
            // happens.
            if (entry.ProtocolId == 0 || entry.BaudRate == 0)
            {
                throw new ArgumentException("Native protocol and baud are required.", nameof(plan));
            }

            // The duplicate check is quadratic, which the 32-entry cap keeps small; entries are
            // equal only when protocol, flags and baud all match.
            for (var previous = 0; previous < index; previous++)
            {
                if (result[previous] == entry)
                {
                    throw new ArgumentException("Native preparation entries must be distinct.", nameof(plan));
                }
            }

            result[index] = entry;
        }

        return result;
    }

    /// <summary>
    /// Entries are tried in plan order and the first successful open wins; null means every entry
    /// failed without a stop condition.
    /// </summary>
    internal static J2534PreparedNativeChannel? OpenFirst(
        J2534OwnedConnection connection,
        IReadOnlyList<J2534NativeChannelRequest> plan,
        bool stopOnDeviceUnavailable,
        Action<J2534NativeChannelRequest, int>? attempted = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // FreezePlan runs before the first open, so an invalid plan throws without touching the
        // device.
        foreach (var entry in FreezePlan(plan))
        {
            var opened = connection.TryOpenChannel(
                entry.ProtocolId,
                entry.Flags,
                entry.BaudRate,
                _ => { },
                out var id,
                out var status);
            try
            {
                // The callback sees every attempt with its native status, including the one that
                // succeeds.
                attempted?.Invoke(entry, status);
            }
            catch
            {
                // Diagnostic facts never decide trial control flow.
            }
            if (opened)
            {
                return new J2534PreparedNativeChannel(id, entry.ProtocolId, entry.Flags, entry.BaudRate);
            }

            // Only statuses 8 and 26 end the trial early, and only when the caller asks; any other
            // failure moves on to the next entry.
            if (stopOnDeviceUnavailable && status is 8 or 26)
            {
                throw new IOException(
                    $"J2534 device unavailable during native preparation (status={status}).");
            }
        }

        return null;
    }
}

/// <summary>
/// Passive protocol/flag/baud/pin facts read from an open native channel.
/// </summary>
internal readonly record struct J2534BorrowedCanChannelFacts(
    uint ProtocolId,
    uint ConnectFlags,
    uint? BaudRate,
    bool PinsWereConfigured,
    uint? KnownPins);

/// <summary>
/// A prepared native channel together with the facts needed to run raw traffic on it.
/// </summary>
internal readonly record struct J2534BorrowedPreparedChannel(
    J2534PreparedNativeChannel Channel,
    J2534BorrowedCanChannelFacts Facts);
