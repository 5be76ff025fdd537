/*
 * Describes how the J1962 pin pair of a CAN channel is set or checked, and confirms it against an
 * open native channel. A route is built by one of four factories. Confirm then tries these paths
 * in order: a tracked earlier configuration, a fixed protocol/flags/baud match, a SET_CONFIG of
 * the pin parameter, and a GET_CONFIG read-back. It returns which path confirmed the pins.
 */
using System;

namespace IxraVan.Platform.J2534;

internal enum J2534CanPinConfirmationKind
{
    TrackedConfiguration = 3,
    FixedRoute = 2,
    SetConfiguration = 0,
    ReadConfiguration = 1
}

/// <summary>
/// Pins plus the path that confirmed them; the status values are the raw native SET and GET results
/// when those calls ran, otherwise null.
/// </summary>
internal readonly record struct J2534CanPinConfirmation(
    uint Pins,
    J2534CanPinConfirmationKind Kind,
    int? SetStatus,
    int? ReadStatus,
    string? Evidence);

internal sealed class J2534CanPinRoute
{
    private const uint J1962PinsParameter = 0x8001;

    private readonly uint? _fixedProtocol;
    private readonly uint? _fixedFlags;
    private readonly uint? _fixedBaud;
    private readonly string? _evidence;
    /// <summary>
    /// Set only by TrackedConfiguration; such a route never calls the channel in Confirm.
    /// </summary>
    private readonly bool _requiresTrackedConfiguration;

    internal uint Pins { get; }
    internal bool CanConfigure { get; }

    private J2534CanPinRoute(
        int high,
        int low,
        bool canConfigure,
        uint? fixedProtocol = null,
        uint? fixedFlags = null,
        uint? fixedBaud = null,
        string? evidence = null,
        bool requiresTrackedConfiguration = false)
    {
        // Both pins must lie in 1..16 and differ, so a pair such as 6 and 6 is rejected.
        if (high is < 1 or > 16 || low is < 1 or > 16 || high == low)
        {
            throw new ArgumentException("Two distinct J1962 CAN pins in 1..16 are required.");
        }

        // The high pin goes in the upper byte: pins 6 and 14 give 0x060E. With both pins in 1..16
        // the value is at most 0x1010, so the checked conversion cannot overflow.
        Pins = checked((uint)((high << 8) | low));
        CanConfigure = canConfigure;
        _fixedProtocol = fixedProtocol;
        _fixedFlags = fixedFlags;
        _fixedBaud = fixedBaud;
        _evidence = evidence;
        _requiresTrackedConfiguration = requiresTrackedConfiguration;
    }

    internal static J2534CanPinRoute ConfigureOrConfirm(int high, int low) => new(high, low, true);
    internal static J2534CanPinRoute ReadExisting(int high, int low) => new(high, low, false);
    internal static J2534CanPinRoute TrackedConfiguration(int high, int low) => new(high, low, false, requiresTrackedConfiguration: true);

    /// <summary>
    /// Requires a nonzero protocol and baud and non-blank evidence text; flags may be zero.
    /// </summary>
    internal static J2534CanPinRoute Fixed(
        int high, int low, uint protocol, uint flags, uint baud, string evidence)
    {
        if (protocol == 0 || baud == 0 || string.IsNullOrWhiteSpace(evidence))
        {
            throw new ArgumentException("A fixed route requires protocol, baud and its evidence source.");
        }
        return new J2534CanPinRoute(high, low, false, protocol, flags, baud, evidence);
    }

    /// <summary>
    /// Compares the same high&lt;&lt;8|low encoding without a range check, so out-of-range pins
    /// simply fail to match.
    /// </summary>
    internal void RequirePins(int high, int low)
    {
        if (Pins != ((uint)high << 8 | (uint)low))
        {
            throw new ArgumentException("The pin policy does not match the required CAN network.");
        }
    }

    /// <summary>
    /// A tracked route needs a recorded configuration of exactly these pins. A fixed route fails
    /// only when a later configuration set different pins, and it accepts no configuration at all.
    /// </summary>
    internal void RequireExistingConfiguration(bool pinsWereConfigured, uint? knownPins)
    {
        if (_requiresTrackedConfiguration &&
            (!pinsWereConfigured || knownPins != Pins))
        {
            throw new InvalidOperationException(
                "The native channel has no confirmed tracked configuration for the required pins.");
        }

        if (_fixedProtocol.HasValue && pinsWereConfigured && knownPins != Pins)
        {
            throw new InvalidOperationException(
                "The fixed routing evidence was invalidated by a later pin configuration.");
        }
    }

    internal J2534CanPinConfirmation Confirm(
        uint channel, uint actualProtocol, uint actualFlags, uint actualBaud, J2534NativeApi.Ioctl ioctl,
        bool pinsWereConfigured = false, uint? knownPins = null)
    {
        if (_requiresTrackedConfiguration)
        {
            RequireExistingConfiguration(pinsWereConfigured, knownPins);
            return new(Pins, J2534CanPinConfirmationKind.TrackedConfiguration, null, null,
                "Successful native SET tracked in the current borrowed channel lifetime.");
        }

        if (_fixedProtocol.HasValue)
        {
            // All three values must match exactly, or the fixed evidence does not describe this
            // channel.
            if (_fixedProtocol != actualProtocol ||
                _fixedFlags != actualFlags || _fixedBaud != actualBaud)
            {
                throw new NotSupportedException(
                    "Fixed CAN routing evidence does not match the opened protocol/flags/baud.");
            }
            return new(Pins, J2534CanPinConfirmationKind.FixedRoute, null, null, _evidence);
        }

        int? configureStatus = null;
        if (CanConfigure)
        {
            var value = new J2534NativeConfigValue(
                J1962PinsParameter, Pins);
            configureStatus = J2534NativeConfiguration.SetValues(channel, ioctl, [value]);
            // Status 0 is accepted without a read-back.
            if (configureStatus == 0) return new(
                Pins, J2534CanPinConfirmationKind.SetConfiguration, 0, null, null);
            // Statuses 1 and 20 fall through to the read-back; any other nonzero status goes to
            // RequireSuccess.
            if (configureStatus is not (1 or 20))
            {
                J2534NativeCallStatus.RequireSuccess(configureStatus.Value, "SET_CONFIG/J1962_PINS");
            }
        }

        // Reached for read-only routes and after the tolerated SET statuses. The read must succeed
        // and return exactly Pins, and the error text includes the SET status, which is empty when
        // no SET ran.
        int readStatus = J2534NativeConfigurationRead.ReadValues(
            channel, ioctl, [J1962PinsParameter], out var values);
        J2534NativeCallStatus.RequireSuccess(readStatus, "GET_CONFIG/J1962_PINS");
        if (values[0].Value != Pins)
        {
            throw new InvalidOperationException(
                $"GET_CONFIG/J1962_PINS returned 0x{values[0].Value:X}, expected 0x{Pins:X}; " +
                $"SET status={configureStatus}.");
        }
        return new(Pins, J2534CanPinConfirmationKind.ReadConfiguration, configureStatus, readStatus, null);
    }
}
