namespace IxraVan.Modules.P2.Cem.MaskM30855F.Identification;

using System;
using IxraVan.Contracts.Ecu;

/// <summary>
/// The caller-owned CAN channel the identification runs on; the caller sets up ISO 15765 at 500
/// kbit/s and keeps the adapter, so this module never opens or closes it.
/// </summary>
public interface ICemM30855FCanIo
{
    void SendOnce(CanOperationFrame frame, int timeoutMs);

    /// <summary>False when no frame arrived within the timeout.</summary>
    bool TryReceive(int timeoutMs, out CanOperationFrame frame);

    /// <summary>Readies the adapter for the replies to the next request, flushing its queue when asked.</summary>
    void PrepareReplyWindow(bool flush);

    void Delay(int milliseconds);
}

/// <summary>Hands stage percentages to the caller's optional progress callback.</summary>
internal static class CemM30855FFeedback
{
    internal static void Report(Action<int>? progress, int percent) => progress?.Invoke(percent);
}
