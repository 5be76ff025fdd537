/*
 * Classifies one native receive against a reply surface: read status, protocol, status flags and
 * the extra-data index are checked first, then transfer flags pick receive-start, transmit
 * indication or echo, and only plain received frames are parsed into an identifier and payload.
 * Anything it cannot account for becomes Unsupported with a reason instead of an exception.
 */
using System.Buffers.Binary;

namespace IxraVan.Platform.J2534;

internal static class J2534RawCanDecoder
{
  private const uint TxMessageType = 1;
  private const uint StartOfMessage = 1u << 1;
  private const uint TxIndication = 1u << 3;
  private const uint ExtendedIdentifier = 1u << 8;

  private const uint KnownFlags = TxMessageType | StartOfMessage | TxIndication |
    ExtendedIdentifier;

  internal static J2534CanDecodeResult Decode(
    J2534ReceivedMessage message,
    J2534CanReplySurface surface)
  {
    if (surface is null) throw new ArgumentNullException(nameof(surface));
    if (message.ReadStatus is not (0 or 0x09))
      return Unsupported($"Unexpected native read status {message.ReadStatus}.");
    if (message.ProtocolId != surface.ProtocolId)
      return Unsupported($"Unexpected message ProtocolID 0x{message.ProtocolId:X}.");
    if ((message.RxStatus & ~KnownFlags) != 0)
      return Unsupported($"Unsupported raw CAN RxStatus 0x{message.RxStatus:X}.");
    if (message.ExtraDataIndex > (ulong)message.Data.Length)
      return Unsupported("ExtraDataIndex exceeds native data length.");

    // Precedence is start-of-message, then indication, then echo: RxStatus 0x02 alone is
    // ReceiveStart, 0x0A conflicts, and 0x09 counts as a transmit indication, not an echo.
    uint transfer = message.RxStatus & (StartOfMessage | TxIndication | TxMessageType);
    if ((transfer & StartOfMessage) != 0)
      return transfer == StartOfMessage
        ? new J2534CanDecodeResult(J2534CanReceiveKind.ReceiveStart, default, string.Empty)
        : Unsupported("Conflicting RX-start and TX indication flags.");
    if ((transfer & TxIndication) != 0)
      return new J2534CanDecodeResult(J2534CanReceiveKind.TransmitIndication, default, string.Empty);
    if ((transfer & TxMessageType) != 0)
      return new J2534CanDecodeResult(J2534CanReceiveKind.TransmitEcho, default, string.Empty);

    bool extended = (message.RxStatus & ExtendedIdentifier) != 0;
    if (extended != surface.ExtendedIdentifiers)
      return Unsupported("Native identifier width differs from the selected reply surface.");
    // Four big-endian identifier bytes come first, leaving 0 to 8 payload bytes; 00 00 07 E8 02 10
    // 03 decodes to 0x7E8 with a three-byte payload.
    if (message.Data.Length is < 4 or > 12)
      return Unsupported("ID-prefixed classic CAN requires 4..12 native bytes.");
    // The policy comes from the surface; for a 7-byte message, EndOfMessage needs an index of 7,
    // and an unknown policy value rejects every message.
    bool extraIndexValid = surface.ExtraDataIndexPolicy switch
    {
      J2534CanExtraDataIndexPolicy.Zero => message.ExtraDataIndex == 0,
      J2534CanExtraDataIndexPolicy.EndOfMessage => message.ExtraDataIndex == (ulong)message.Data.Length,
      J2534CanExtraDataIndexPolicy.ZeroOrEndOfMessage =>
        message.ExtraDataIndex == 0 ||
          message.ExtraDataIndex == (ulong)message.Data.Length,
      _ => false
    };
    if (!extraIndexValid)
      return Unsupported("ExtraDataIndex differs from the selected backend format.");

    uint canId = BinaryPrimitives.ReadUInt32BigEndian(message.Data.Span);
    if (canId > (extended ? 0x1FFFFFFFu : 0x7FFu))
      return Unsupported("CAN identifier exceeds the native address width.");
    var frame = new J2534CanFrame(canId, message.Data[4..]);
    // An identifier outside the surface still returns the parsed frame so callers can see what
    // arrived.
    return surface.Accepts(canId)
      ? new J2534CanDecodeResult(J2534CanReceiveKind.Data, frame, string.Empty)
      : new J2534CanDecodeResult(
        J2534CanReceiveKind.UnrelatedIdentifier,
        frame,
        "Identifier is outside the reply surface.");
  }

  private static J2534CanDecodeResult Unsupported(string detail) =>
    new(J2534CanReceiveKind.Unsupported, default, detail);
}
