namespace IxraVan.Platform.J2534;

using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

/// <summary>Owned J2534 diagnostic K-Line backend with a DiCE firmware gate.</summary>
internal static class J2534OwnedDiagnosticKLineBackend
{
    /// <summary>VIDA-specific DiCE DLL firmware gate.</summary>
    private static readonly Version DiceKLineSessionFirmware = new(5, 6, 2);

    /// <summary>Opens the K-Line channel as protocol 3 at 10.4 kbit/s without taking ownership of normalized pin/operation semantics.</summary>
    internal static uint Open(J2534OwnedConnection connection, bool dice)
    {
        // K-Line-only is always set; the extra flag is added only for DiCE firmware at or above
        // the gate.
        var flags = (uint)J2534NativeChannelFlags.Iso9141KLineOnly;
        if (dice)
        {
            var version = connection.ReadVersion();
            // An unusable version read, or a firmware string with no dotted number in it, leaves
            // the gate closed rather than failing the open.
            if (version is { IsUsable: true } usable
                && Version.TryParse(Regex.Match(usable.FirmwareVersion, @"(\d+\.)+(\d)+(?<!-)").Value, out var firmware)
                && firmware >= DiceKLineSessionFirmware)
                flags |= (uint)J2534NativeChannelFlags.CantInit;
        }

        return connection.OpenChannel(3, flags, 10_400, _ => { });
    }
}
