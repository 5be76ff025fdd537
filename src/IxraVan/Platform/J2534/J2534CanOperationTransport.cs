/*
 * Adapts one raw CAN operation to the single-frame transport contract: sends go through the
 * injected send delegate after identifier and payload checks, and receives are decoded against the
 * reply surface so only admitted data frames reach the caller.
 */
using IxraVan.Contracts.Ecu;

namespace IxraVan.Platform.J2534;

internal sealed class J2534CanOperationTransport : ICanOperationTransport
{
  private readonly J2534CanReplySurface _surface;
  private readonly Func<J2534CanFrame, uint, J2534NativeSendResult> _send;
  private readonly Receive _receive;

  internal delegate bool Receive(uint timeoutMs, out J2534ReceivedMessage message);

  internal J2534CanOperationTransport(
    J2534CanReplySurface surface,
    Func<J2534CanFrame, uint, J2534NativeSendResult> send,
    Receive receive)
  {
    _surface = surface ?? throw new ArgumentNullException(nameof(surface));
    _send = send ?? throw new ArgumentNullException(nameof(send));
    _receive = receive ?? throw new ArgumentNullException(nameof(receive));
  }

  public void SendOnce(CanOperationFrame frame, int timeoutMs)
  {
    ArgumentOutOfRangeException.ThrowIfNegative(timeoutMs);
    J2534RawCanEncoding.ValidateFrame(
      frame.CanId, _surface.ExtendedIdentifiers, frame.Payload.Length);
    // The non-negative check above makes the uint cast exact; the native result must then confirm
    // the frame was accepted, or RequireSendAccepted throws.
    var result = _send(
      new J2534CanFrame(frame.CanId, frame.Payload), (uint)timeoutMs);
    J2534NativeCallStatus.RequireSendAccepted(
      result.Status, result.RequestedMessageCount, result.ReportedMessageCount);
  }

  public bool TryReceive(int timeoutMs, out CanOperationFrame frame)
  {
    ArgumentOutOfRangeException.ThrowIfNegative(timeoutMs);
    frame = default;
    if (!_receive((uint)timeoutMs, out var message)) return false;
    var decoded = J2534RawCanDecoder.Decode(message, _surface);
    if (decoded.Kind == J2534CanReceiveKind.Unsupported)
      throw new InvalidDataException("Unsupported CAN receive format: " + decoded.Detail);
    // Receive starts, transmit indications, echoes and identifiers outside the surface all return
    // false with frame left default, so a caller polling for a reply simply reads again.
    if (decoded.Kind != J2534CanReceiveKind.Data) return false;
    frame = new CanOperationFrame(decoded.Frame.CanId, decoded.Frame.Payload);
    return true;
  }
}
