/*
 * Installs and releases the pass filters that admit reply identifiers on a raw CAN channel, and
 * owns the receive buffer and once-only lifecycle of one raw CAN operation. J2534RawCanOperation
 * must first be made ready, either by PrepareReplies, which clears the channel's filters and
 * installs one per surface identifier, or by UseHostReplyFilters, which installs nothing; sends,
 * reads and reply windows then pass its ready check, and ClearReplies or Dispose stops the tracked
 * filters once and keeps that outcome. Its lock is taken before the buffer's own lock, and a
 * receive failure stored in the buffer blocks all further use.
 */
using System.Runtime.InteropServices;

namespace IxraVan.Platform.J2534;

internal static class J2534RawCanFilters
{
  /// <summary>
  /// An exact filter compares every identifier bit: for a standard reply 0x7E8 the mask is 0x7FF,
  /// so only 0x7E8 passes.
  /// </summary>
  internal static uint InstallExact(
    uint channelId,
    uint protocolId,
    bool extended,
    uint replyCanId,
    J2534NativeApi.StartMsgFilter startFilter) =>
    InstallMasked(
      channelId,
      protocolId,
      extended,
      replyCanId,
      extended ? 0xFFFFFFFFu : 0x7FFu,
      startFilter);

  internal static uint InstallMasked(
    uint channelId,
    uint protocolId,
    bool extended,
    uint replyCanId,
    uint mask,
    J2534NativeApi.StartMsgFilter startFilter)
  {
    J2534RawCanEncoding.ValidateProtocol(protocolId);
    J2534RawCanEncoding.ValidateFrame(replyCanId, extended, 0);
    if (startFilter is null)
      throw new NotSupportedException("PassThruStartMsgFilter is unavailable.");

    var messages = J2534NativeMessage.Allocate(2);
    J2534RawCanEncoding.WriteHeader(ref messages[0], protocolId, extended, mask);
    J2534RawCanEncoding.WriteHeader(ref messages[1], protocolId, extended, replyCanId);
    // Both messages go into one unmanaged block of two equal 4152-byte slots, mask in the first
    // and pattern in the second; no flow-control message is passed, and the block is freed whether
    // or not the native call succeeds.
    nint native = Marshal.AllocHGlobal(8304);
    try
    {
      nint patternPointer = nint.Add(native, 4152);
      Marshal.StructureToPtr(messages[0], native, false);
      Marshal.StructureToPtr(messages[1], patternPointer, false);
      J2534NativeCallStatus.RequireSuccess(
        startFilter(channelId, 1u,
          native, patternPointer, nint.Zero, out uint filterId),
        "PassThruStartMsgFilter(PASS_FILTER)");
      // The returned filter ID is what the caller must keep to stop this filter later.
      return filterId;
    }
    finally
    {
      Marshal.FreeHGlobal(native);
    }
  }
}

internal static class J2534RawCanReplyPreparation
{
  private const uint ClearMsgFilters = 0x0A;

  internal static void Prepare(
    uint channelId,
    J2534CanReplySurface surface,
    ref bool replyReady,
    List<uint> ownedFilterIds,
    J2534NativeApi.Ioctl ioctl,
    J2534NativeApi.StartMsgFilter startFilter)
  {
    if (surface is null) throw new ArgumentNullException(nameof(surface));
    if (ownedFilterIds is null) throw new ArgumentNullException(nameof(ownedFilterIds));
    if (ioctl is null || startFilter is null)
      throw new NotSupportedException("Required raw CAN reply configuration exports are unavailable.");

    // Capacity is reserved before any native call so that recording each installed filter ID does
    // not need to allocate after the filter exists.
    ownedFilterIds.EnsureCapacity(surface.Identifiers.Length);
    // Readiness is dropped first and set again only after every filter installs; if one install
    // throws, the list keeps the IDs installed so far for later release and readiness stays false.
    replyReady = false;
    // Clearing removes every message filter on the channel, not only ones this code installed.
    J2534NativeCallStatus.RequireSuccess(
      ioctl(channelId, ClearMsgFilters, nint.Zero, nint.Zero),
      "PassThruIoctl(CLEAR_MSG_FILTERS)");
    ownedFilterIds.Clear();
    foreach (uint identifier in surface.Identifiers)
    {
      // A surface mask, when present, is applied to every identifier; otherwise each identifier
      // gets an exact filter.
      uint id = surface.IdentifierMask is { } mask
        ? J2534RawCanFilters.InstallMasked(channelId, surface.ProtocolId,
          surface.ExtendedIdentifiers, identifier, mask, startFilter)
        : J2534RawCanFilters.InstallExact(channelId, surface.ProtocolId,
          surface.ExtendedIdentifiers, identifier, startFilter);
      ownedFilterIds.Add(id);
    }
    replyReady = true;
  }

  internal static J2534NativeCleanupResult ReleaseTracked(
    uint channelId,
    ref bool replyReady,
    List<uint> ownedFilterIds,
    J2534NativeFilterApi.StopMsgFilter stopFilter)
  {
    // Readiness is cleared before the release so it stays false even if stopping filters throws.
    replyReady = false;
    return J2534OwnedFilters.Release(channelId, ownedFilterIds, stopFilter);
  }
}

/// <summary>
/// Owns the receive buffer for one channel and turns any stored receive failure into an exception
/// for every later call.
/// </summary>
internal sealed class J2534RawCanIo : IDisposable
{
  internal const int MaximumBatchCapacity = 128;
  internal const int MaximumTransmitCapacity = 512;
  private readonly uint _channelId;
  private readonly uint _protocolId;
  private readonly bool _extended;
  private readonly J2534NativeMessageApi.WriteMsgs _write;
  private readonly J2534NativeMessageReceive _receiver;
  private readonly object _sync = new();
  internal int TransmitCapacity
  {
    get
    {
      lock (_sync)
      {
        EnsureUsable();
        return _transmit.Length;
      }
    }
  }
  private J2534NativeMessage[] _transmit;
  private bool _disposed;

  internal J2534RawCanIo(
    uint channelId,
    uint protocolId,
    bool extended,
    J2534NativeMessageApi.ReadMsgs read,
    J2534NativeMessageApi.WriteMsgs write,
    int receiveCapacity = 128,
    int transmitCapacity = 8)
  {
    J2534RawCanEncoding.ValidateProtocol(protocolId);
    ValidateCapacity(receiveCapacity, MaximumBatchCapacity, nameof(receiveCapacity));
    ValidateCapacity(transmitCapacity, MaximumTransmitCapacity, nameof(transmitCapacity));
    if (read is null || write is null)
      throw new NotSupportedException("Required raw CAN read/write exports are unavailable.");
    _channelId = channelId;
    _protocolId = protocolId;
    _extended = extended;
    _write = write;
    _receiver = new J2534NativeMessageReceive(channelId, read, receiveCapacity, true);
    _transmit = J2534NativeMessage.Allocate(transmitCapacity);
  }

  private static void ValidateCapacity(int capacity, int maximum, string name)
  {
    // Receive capacity must be 1..128 and transmit capacity 1..512; zero or a larger request is
    // rejected before any buffer is allocated.
    if (capacity < 1 || capacity > maximum)
      throw new ArgumentOutOfRangeException(name, $"Native buffer capacity must be 1..{maximum}.");
  }

  private void EnsureUsable()
  {
    if (_disposed) throw new ObjectDisposedException(nameof(J2534RawCanIo));
    // Once the receiver records a failure this buffer stays unusable, so callers need a new
    // operation.
    if (_receiver.Failure is { } failure)
      throw new InvalidOperationException(
        "Raw CAN receive failed; this operation buffer cannot continue.", failure);
  }

  public void Dispose()
  {
    lock (_sync)
    {
      if (_disposed) return;
      _disposed = true;
      _receiver.Dispose();
      _transmit = [];
    }
  }

  internal bool HasPendingMessages
  {
    get
    {
      lock (_sync)
      {
        EnsureUsable();
        return _receiver.HasPendingMessages;
      }
    }
  }

  internal void PrepareReplyWindow(bool flushNativeQueue)
  {
    lock (_sync)
    {
      EnsureUsable();
      _receiver.PrepareReplyWindow(flushNativeQueue);
    }
  }

  internal bool TryReadNext(uint timeoutMs, out J2534ReceivedMessage message)
  {
    lock (_sync)
    {
      EnsureUsable();
      return _receiver.TryReadNext(timeoutMs, out message);
    }
  }
}

internal sealed class J2534RawCanOperation : IDisposable
{
  private readonly uint _channelId;
  private readonly J2534CanReplySurface _surface;
  private readonly J2534RawCanIo _io;
  private readonly J2534NativeApi.Ioctl _ioctl;
  private readonly J2534NativeApi.StartMsgFilter _startFilter;
  private readonly J2534NativeFilterApi.StopMsgFilter _stopFilter;
  private readonly object _sync = new();
  private bool _preparationAttempted;
  private bool _replyReady;
  private bool _cleanupAttempted;
  private bool _disposed;
  private J2534NativeCleanupResult? _cleanupResult;
  private readonly List<uint> _ownedFilterIds = [];
  internal J2534RawCanOperation(
    uint channelId,
    J2534CanReplySurface surface,
    J2534NativeMessageApi.ReadMsgs read,
    J2534NativeMessageApi.WriteMsgs write,
    J2534NativeApi.Ioctl ioctl,
    J2534NativeApi.StartMsgFilter startFilter,
    J2534NativeFilterApi.StopMsgFilter stopFilter,
    int receiveCapacity = 128,
    int transmitCapacity = 8)
  {
    _surface = surface ?? throw new ArgumentNullException(nameof(surface));
    // Missing native exports raise NotSupportedException rather than ArgumentNullException; the
    // I/O buffer is created last, after every delegate has been checked.
    _ioctl = ioctl ?? throw new NotSupportedException("PassThruIoctl is unavailable.");
    _startFilter = startFilter ??
      throw new NotSupportedException("PassThruStartMsgFilter is unavailable.");
    _stopFilter = stopFilter ??
      throw new NotSupportedException("PassThruStopMsgFilter is unavailable.");
    _channelId = channelId;
    _io = new J2534RawCanIo(
      channelId, surface.ProtocolId, surface.ExtendedIdentifiers, read, write,
      receiveCapacity, transmitCapacity);
  }

  internal bool ReplyReady
  {
    get { lock (_sync) return _replyReady && !_disposed; }
  }

  internal J2534CanReplySurface ReplySurface => _surface;

  internal bool HasPendingMessages
  {
    get
    {
      lock (_sync)
      {
        EnsureReady();
        return _io.HasPendingMessages;
      }
    }
  }

  /// <summary>
  /// This needs only an undisposed operation, not prepared filters.
  /// </summary>
  internal int TransmitCapacity
  {
    get
    {
      lock (_sync)
      {
        EnsureNotDisposed();
        return _io.TransmitCapacity;
      }
    }
  }

  internal J2534NativeCleanupResult? CleanupResult
  {
    get { lock (_sync) return _cleanupResult; }
  }

  internal uint[] TrackedFilterIds
  {
    get { lock (_sync) return _ownedFilterIds.ToArray(); }
  }

  internal void PrepareReplies()
  {
    lock (_sync)
    {
      EnsureNotDisposed();
      // Preparation and host-filter admission share one flag, so only one of them can ever run,
      // and never after cleanup has started.
      if (_preparationAttempted || _cleanupAttempted)
        throw new InvalidOperationException(
          "Raw CAN reply preparation is allowed once per operation.");
      // The flag is set before filters are installed so a failed Prepare cannot be retried and
      // cleanup still releases whatever it installed.
      _preparationAttempted = true;
      J2534RawCanReplyPreparation.Prepare(
        _channelId, _surface, ref _replyReady, _ownedFilterIds, _ioctl,
        _startFilter);
    }
  }

  internal void UseHostReplyFilters()
  {
    lock (_sync)
    {
      EnsureNotDisposed();
      if (_preparationAttempted || _cleanupAttempted)
        throw new InvalidOperationException(
          "Raw CAN reply admission is allowed once per operation.");
      _preparationAttempted = true;
      // Readiness is granted without installing or tracking any filter, so cleanup has none of its
      // own to stop.
      _replyReady = true;
    }
  }

  internal J2534NativeSendResult SendOnce(
    ReadOnlySpan<J2534CanFrame> frames,
    uint timeoutMs)
  {
    lock (_sync)
    {
      EnsureReady();
      return _io.SendOnce(frames, timeoutMs);
    }
  }

  internal bool TryReadNext(uint timeoutMs, out J2534ReceivedMessage message)
  {
    lock (_sync)
    {
      EnsureReady();
      return _io.TryReadNext(timeoutMs, out message);
    }
  }

  internal void PrepareReplyWindow(bool flushNativeQueue)
  {
    lock (_sync)
    {
      EnsureReady();
      _io.PrepareReplyWindow(flushNativeQueue);
    }
  }

  internal J2534NativeCleanupResult ClearReplies()
  {
    lock (_sync)
    {
      EnsureNotDisposed();
      return ClearRepliesCore();
    }
  }

  private J2534NativeCleanupResult ClearRepliesCore()
  {
    // Repeat cleanup returns the stored outcome instead of stopping filters again.
    if (_cleanupAttempted)
    {
#pragma warning disable CS8629
      return _cleanupResult.Value;
#pragma warning restore CS8629
    }
    _cleanupAttempted = true;
    // An operation that was never prepared records a zero-status result without any native call.
    if (!_preparationAttempted)
    {
      _cleanupResult = new J2534NativeCleanupResult(0, null);
      return _cleanupResult.Value;
    }
    _cleanupResult = J2534RawCanReplyPreparation.ReleaseTracked(
      _channelId, ref _replyReady, _ownedFilterIds, _stopFilter);
    return _cleanupResult.Value;
  }

  private void EnsureNotDisposed()
  {
    if (_disposed) throw new ObjectDisposedException(nameof(J2534RawCanOperation));
  }

  private void EnsureReady()
  {
    EnsureNotDisposed();
    // Readiness ends at the first cleanup attempt, even if the filters were not all stopped.
    if (!_replyReady || _cleanupAttempted)
      throw new InvalidOperationException(
        "Raw CAN reply filters are not prepared for this operation.");
  }

  public void Dispose()
  {
    lock (_sync)
    {
      if (_disposed) return;
      // Filters are released before the I/O buffer is disposed, and _disposed is set last.
      ClearRepliesCore();
      _io.Dispose();
      _disposed = true;
    }
  }
}
