namespace IxraVan.Platform.J2534;

using System;
using IxraVan.Contracts.Ecu;

/// <summary>Owned J2534 ISO backend.</summary>
internal static class J2534OwnedIsoBackend
{
    /// <summary>Opens a J2534 transport without committing to ignition-dependent start CAN communication.</summary>
    /// <param name="prepared">Observes the native-accepted channel before CAN pin configuration; failures remain failures.</param>
    internal static J2534PreparedNativeChannel Open(
        J2534OwnedConnection connection,
        J2534DriverFamily family,
        int high,
        int low,
        uint baud,
        bool extended,
        Action<J2534PreparedNativeChannel>? prepared = null)
    {
        uint flags = extended
            ? (uint)J2534NativeChannelFlags.Can29BitId : 0;
        // Pins 3/11 select the alternate pin set on DiCE; every other pair uses the default
        // connector pins.
        uint normalModePinSelector = high == 3 && low == 11
            ? (uint)J2534NativeChannelConnectFlags.AlternatePinSet
            : 0;
        // DiCE accepts only the 3/11 and 6/14 pairs; any other pair throws before a channel is
        // opened.
        if (family == J2534DriverFamily.Dice && !(high == 3 && low == 11 || high == 6 && low == 14))
            throw new NotSupportedException("DiCE ISO route is not defined for the requested pins.");
        // Optional driver-local protocol preference, not a cross-driver operation-family claim.
        var plan = family == J2534DriverFamily.Dice
            ? [new J2534NativeChannelRequest((uint)J2534NativeProtocol.Iso15765, normalModePinSelector | flags, baud)]
            : new[]
            {
                new J2534NativeChannelRequest(
                    (uint)J2534NativeProtocol.Iso15765PinSwitched, flags, baud),
                new J2534NativeChannelRequest((uint)J2534NativeProtocol.Iso15765, flags, baud)
            };
        J2534PreparedNativeChannel channel = J2534OwnedChannelPreparation
            .OpenFirst(connection, plan, true)
            ?? throw new System.IO.IOException("ISO15765 channel preparation failed.");
        // Observe only the driver-accepted channel; do not pacify or hide the caller's decision to close it.
        prepared?.Invoke(channel);
        J2534CanPinRoute selector = family == J2534DriverFamily.Dice
            ? J2534CanPinRoute.Fixed(high, low, channel.ProtocolId, channel.Flags, baud, "VIDA VehCom2 physical CAN selector; reviewed DiCE ISO settings in Platform/J2534.")
            : J2534CanPinRoute.ConfigureOrConfirm(high, low);
        // Bus-wide pin envelope; message IDs remain bounded BYTE_ARRAY operations, not publicly configured SET_CONFIG.
        connection.ConfirmCanPins(channel, selector);
        // Only DiCE receives explicit configuration values, and any failing status from that call
        // throws.
        if (family == J2534DriverFamily.Dice)
        {
            // Data rate, no loopback, zero ISO 15765 block size and separation time, 80 % bit sample point.
            J2534NativeCallStatus.RequireSuccess(connection.SetChannelValues(channel.ChannelId,
            [
                new(J2534NativeConfigParameter.DataRate, baud),
                new(J2534NativeConfigParameter.LoopBack, 0),
                new(J2534NativeConfigParameter.Iso15765BlockSize, 0),
                new(J2534NativeConfigParameter.Iso15765MinimumSeparationTime, 0),
                new(J2534NativeConfigParameter.BitSamplePoint, 80)
            ]), "DiCE ISO SET_CONFIG");
        }

        return channel;
    }
}
