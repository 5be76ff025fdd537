/*
 * Turns the frame dictionaries collected by the identification reader, keyed by each frame's first
 * byte, into text. Each number is a fixed run of payload bytes, often spread across two frames,
 * printed as hex. A two-character ASCII suffix is added when a 0x20 separator byte follows the
 * digits. Every key read here must be present, or the dictionary indexer throws.
 */
namespace IxraVan.Modules.P2.Cem.MaskM30855F.Identification;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>Decodes identification subjects delivered by the CEM M30855F diagnostic services.</summary>
internal static class CemM30855FIdentificationDecoder
{
    internal static void Hardware(Dictionary<byte, byte[]> frames, out string hardware, out string diagnostic)
    {
        var first = frames[0x8F];
        var second = frames[0x09];
        var third = frames[0x4C];
        // The lead frame's bytes 4-7 plus byte 1 of frame 0x09 give ten hex digits. Bytes 2-4 are
        // the separator and suffix, so the diagnostic number goes on from byte 5.
        hardware = Number([first[4], first[5], first[6], first[7], second[1]], second[2], second[3], second[4]);
        diagnostic = Number([second[5], second[6], second[7], third[1]], third[2], third[3], third[4]);
    }

    internal static IReadOnlyList<string> Software(Dictionary<byte, byte[]> frames)
    {
        var first = frames[0x8F];
        var second = frames[0x09];
        var third = frames[0x0A];
        var fourth = frames[0x0B];
        var fifth = frames[0x0C];
        return
        [
            Number([first[4], first[5], first[6], first[7], second[1]], second[2], second[3], second[4]),
            Number([third[2], third[3], third[4], third[5], third[6]], third[7], fourth[1], fourth[2]),
            Number([0x00, fifth[1], fifth[2], fifth[3], fifth[4]], fifth[5], fifth[6], fifth[7]),
        ];
    }

    internal static string Serial(Dictionary<byte, byte[]> frames)
    {
        var first = frames[0x8F];
        var second = frames[0x09];
        return ToHex([first[4], first[5], first[6], first[7], second[1], second[2]]);
    }

    private static string Number(byte[] digits, byte separator, byte firstSuffix, byte secondSuffix)
    {
        var hex = ToHex(digits);
        // Only a 0x20 separator turns on the suffix. For example, digits 12 34 56 78 90 with
        // suffix bytes 0x41 and 0x20 give "1234567890 A" after trimming.
        if (separator != 0x20) return hex;
        Span<char> suffix = stackalloc char[2];
        suffix[0] = firstSuffix is >= 0x20 and <= 0x7E ? (char)firstSuffix : '?';
        suffix[1] = secondSuffix is >= 0x20 and <= 0x7E ? (char)secondSuffix : '?';
        var text = suffix.ToString().Trim();
        // A suffix that is blank after trimming, or is two non-printable bytes ("??"), is dropped,
        // leaving only the hex digits.
        return text is { Length: > 0 } and not "??" ? $"{hex} {text}" : hex;
    }

    private static string ToHex(byte[] bytes) => string.Concat(bytes.Select(value => value.ToString("X2", CultureInfo.InvariantCulture)));
}
