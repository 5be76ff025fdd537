/*
 * Wraps a raw CAN operation so that every filter, send, receive and cleanup call runs under a lock
 * object supplied by the owner, which serialises native access with anything else holding that
 * lock. Sends record their result, timeout and rounded-up elapsed time for LastSendDiagnostic and
 * an optional completion callback, and successful reads feed an optional receive callback.
 * AttachToLease builds one of these for a lease, forwards send diagnostics to it and registers
 * cleanup that disposes the handle and fails if native cleanup did not succeed.
 */
namespace IxraVan.Platform.J2534;

/// <summary>
/// The caller-owned handle returned by the host raw CAN API.  Filter admission,
/// send, receive and cleanup all enter the host native owner boundary.
/// </summary>
internal sealed class J2534HostRawCanOperation : IDisposable
{
  private readonly object _ownerSync;
  private readonly J2534RawCanOperation _operation;
  private readonly Action<J2534HostRawCanOperation> _release;
  private readonly Action<J2534ReceivedMessage>? _received;
  private readonly Action<J2534NativeSendResult?, uint, long>? _sendCompleted;
  private bool _released;
  private J2534NativeSendResult? _lastSendResult;
  private uint _lastSendTimeoutMs;
  private long _lastSendElapsedMs;

  /// <summary>
  /// Null until a send returns a result; a send that throws leaves it null because the stored
  /// result is cleared before each call.
  /// </summary>
  internal (J2534NativeSendResult Result, uint TimeoutMs, long ElapsedMs)?
    LastSendDiagnostic
  {
    get
    {
      lock (_ownerSync)
        return _lastSendResult is { } result
          ? (result, _lastSendTimeoutMs, _lastSendElapsedMs)
          : null;
    }
  }

  internal J2534HostRawCanOperation(
    object ownerSync,
    J2534RawCanOperation operation,
    Action<J2534HostRawCanOperation> release,
    Action<J2534ReceivedMessage>? received = null,
    Action<J2534NativeSendResult?, uint, long>? sendCompleted = null)
  {
    _ownerSync = ownerSync ?? throw new ArgumentNullException(nameof(ownerSync));
    _operation = operation ?? throw new ArgumentNullException(nameof(operation));
    _release = release ?? throw new ArgumentNullException(nameof(release));
    _received = received;
    _sendCompleted = sendCompleted;
  }

  /// <summary>
  /// Unlike the members below, this reports false instead of throwing once the handle is released.
  /// </summary>
  internal bool ReplyReady
  {
    get
    {
      lock (_ownerSync)
        return !_released && _operation.ReplyReady;
    }
  }

  internal bool HasPendingMessages
  {
    get
    {
      lock (_ownerSync)
      {
        EnsureActive();
        return _operation.HasPendingMessages;
      }
    }
  }

  /// <summary>
  /// This and TrackedFilterIds stay readable after release, which CompleteRawCleanup relies on to
  /// inspect the outcome of Dispose.
  /// </summary>
  internal J2534NativeCleanupResult? CleanupResult
  {
    get { lock (_ownerSync) return _operation.CleanupResult; }
  }

  internal J2534CanReplySurface ReplySurface
  {
    get
    {
      lock (_ownerSync)
      {
        EnsureActive();
        return _operation.ReplySurface;
      }
    }
  }

  internal int TransmitCapacity
  {
    get
    {
      lock (_ownerSync)
      {
        EnsureActive();
        return _operation.TransmitCapacity;
      }
    }
  }

  internal uint[] TrackedFilterIds
  {
    get { lock (_ownerSync) return _operation.TrackedFilterIds; }
  }

  /// <summary>
  /// Synchronous single-frame CAN adapter.
  /// </summary>
  internal J2534CanOperationTransport CreateUnacknowledgedTransport()
  {
    lock (_ownerSync)
    {
      EnsureActive();
      // The send delegate wraps the single frame in a one-element span; the transport keeps the
      // reply surface read here, and both delegates go back through this handle's locked methods.
      return new J2534CanOperationTransport(
        _operation.ReplySurface,
        (frame, timeout) => { var local = frame; return SendOnce(new(in local), timeout); },
        TryReadNext);
    }
  }

  /// <summary>
  /// Client-echo CAN adapter.
  /// </summary>
  internal J2534AcknowledgedCanTransport CreateAcknowledgedTransport(
    Action<J2534NativeSendResult>? sent = null)
  {
    lock (_ownerSync)
    {
      EnsureActive();
      return new J2534AcknowledgedCanTransport(this, sent);
    }
  }

  internal void PrepareReplies()
  {
    lock (_ownerSync)
    {
      EnsureActive();
      _operation.PrepareReplies();
    }
  }

  internal void UseHostReplyFilters()
  {
    lock (_ownerSync)
    {
      EnsureActive();
      _operation.UseHostReplyFilters();
    }
  }

  internal J2534NativeSendResult SendOnce(
    ReadOnlySpan<J2534CanFrame> frames,
    uint timeoutMs)
  {
    lock (_ownerSync)
    {
      EnsureActive();
      // Clearing first means a throwing send reports a null result to the callback, with timeout
      // and elapsed time still current; elapsed time is rounded up, so a 0.3 ms send records 1.
      _lastSendResult = null;
      _lastSendTimeoutMs = timeoutMs;
      var start = System.Diagnostics.Stopwatch.GetTimestamp();
      try
      {
        var result = _operation.SendOnce(frames, timeoutMs);
        _lastSendResult = result;
        return result;
      }
      finally
      {
        _lastSendElapsedMs =
          (long)Math.Ceiling(System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        try
        {
          // Callback failures are swallowed so diagnostics cannot replace the send's own result or
          // exception.
          _sendCompleted?.Invoke(_lastSendResult, timeoutMs, _lastSendElapsedMs);
        }
        catch (Exception)
        {
        }
      }
    }
  }

  internal bool TryReadNext(uint timeoutMs, out J2534ReceivedMessage message)
  {
    bool success;
    lock (_ownerSync)
    {
      EnsureActive();
      success = _operation.TryReadNext(timeoutMs, out message);
    }
    // The receive callback runs after the owner lock is released, so a slow handler does not hold
    // up other native callers.
    if (success)
    {
      try
      {
        _received?.Invoke(message);
      }
      catch (Exception)
      {
      }
    }
    return success;
  }

  internal void PrepareReplyWindow(bool flushNativeQueue)
  {
    lock (_ownerSync)
    {
      EnsureActive();
      _operation.PrepareReplyWindow(flushNativeQueue);
    }
  }

  internal J2534NativeCleanupResult ClearReplies()
  {
    lock (_ownerSync)
    {
      EnsureActive();
      return _operation.ClearReplies();
    }
  }

  private void EnsureActive()
  {
    if (_released) throw new ObjectDisposedException(nameof(J2534HostRawCanOperation));
  }

  public void Dispose()
  {
    lock (_ownerSync)
    {
      if (_released) return;
      // _released is set and the release callback runs even when the operation's dispose throws,
      // so a second Dispose returns at once.
      try { _operation.Dispose(); }
      finally
      {
        _released = true;
        _release(this);
      }
    }
  }

  internal static J2534HostRawCanOperation AttachToLease(
    J2534HostOperationLease lease,
    J2534RawCanOperation operation,
    Action<J2534ReceivedMessage>? received = null)
  {
    ArgumentNullException.ThrowIfNull(lease);
    ArgumentNullException.ThrowIfNull(operation);
    // The native call scope is held while the handle is built and registered; if registration
    // throws, the handle is disposed so its native cleanup runs before the exception propagates.
    using var nativeCall = lease.EnterCall();
    var handle = new J2534HostRawCanOperation(lease.NativeRoot, operation, _ => { },
      received,
      (result, timeout, elapsed) => lease.RecordNativeSend(
        result?.Status, result?.RequestedMessageCount ?? 0, result?.ReportedMessageCount ?? 0,
        timeout, elapsed));
    try
    {
      lease.RegisterCleanup("raw CAN replies and buffers", handle.CompleteRawCleanup);
      return handle;
    }
    catch
    {
      handle.Dispose();
      throw;
    }
  }

  private void CompleteRawCleanup()
  {
    Dispose();
    // A null result after Dispose, or one that did not succeed, becomes an IOException carrying
    // the native status and error.
    var result = CleanupResult;
    if (result is null || !result.Value.Succeeded)
      throw new IOException(
        $"Raw CAN cleanup failed (native status={result?.NativeStatus}).",
        result?.Error);
  }
}
