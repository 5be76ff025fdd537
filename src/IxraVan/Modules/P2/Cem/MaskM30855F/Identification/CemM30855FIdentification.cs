namespace IxraVan.Modules.P2.Cem.MaskM30855F.Identification;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using IxraVan.Contracts.Ecu;

/// <summary>
/// Reads the CEM M30855F identification subjects used by the legacy ECU diagnostics tool:
/// supplier hardware number, software number, diagnostic number, and serial. Callers configure ISO 15765 at 500 kbit/s
/// before invoking this contract; this class owns only the bounded module request and response protocol.
/// </summary>
public static class CemM30855FIdentification
{
    /// <summary>29-bit legacy CEM request CAN identifier.</summary>
    public const uint TxId = 0x000F_FFFE;

    /// <summary>29-bit legacy CEM response CAN identifier.</summary>
    public const uint RxId = 0x0120_0003;

    /// <summary>Normal vehicle K-CAN high pin selected by the VIDA connection recipe.</summary>
    public const byte CanHighPin = 6;

    /// <summary>Normal vehicle K-CAN low pin selected by the VIDA connection recipe.</summary>
    public const byte CanLowPin = 14;

    /// <summary>Normal vehicle K-CAN baud rate.</summary>
    public const uint BaudRate = 500_000;

    /// <summary>Performs the bounded module request sequence on a caller-owned ISO 15765 500 kbit/s channel.</summary>
    /// <param name="io">Caller-owned CAN operation boundary.</param>
    /// <param name="progress">Optional stage progress callback.</param>
    /// <param name="clock">Optional shared timeout clock.</param>
    /// <param name="beforeIo">Cancellation observed before CAN I/O.</param>
    /// <returns>Decoded identification subjects plus whether any valid module response was seen.</returns>
    public static CemM30855FIdentificationResult Read(
        ICemM30855FCanIo io,
        Action<int>? progress = null,
        TimeProvider? clock = null,
        CancellationToken beforeIo = default)
    {
        // Reports progress from 0 to 100 and reads all four subjects when the module answers the
        // routing check.
        return ReadCore(io, progress, clock, beforeIo, hardwareOnly: false);
    }

    /// <summary>
    /// Performs only the reset and hardware-number request for diagnostic module probing.
    /// </summary>
    /// <param name="io">Caller-owned CAN operation boundary.</param>
    /// <param name="clock">Optional shared timeout clock.</param>
    /// <param name="beforeIo">Cancellation observed before CAN I/O.</param>
    /// <returns>Decoded hardware and diagnostic subjects plus response presence.</returns>
    public static CemM30855FIdentificationResult ReadHardware(
        ICemM30855FCanIo io,
        TimeProvider? clock = null,
        CancellationToken beforeIo = default)
    {
        // Stops after the hardware collection, so serial and software stay empty and no progress
        // is reported.
        return ReadCore(io, null, clock, beforeIo, hardwareOnly: true);
    }

    /// <summary>
    /// Each subject is returned only when every required frame index arrived; otherwise it keeps
    /// its empty default, so callers see partial results rather than an exception.
    /// </summary>
    private static CemM30855FIdentificationResult ReadCore(
        ICemM30855FCanIo io,
        Action<int>? progress,
        TimeProvider? clock,
        CancellationToken beforeIo,
        bool hardwareOnly)
    {
        ArgumentNullException.ThrowIfNull(io);
        beforeIo.ThrowIfCancellationRequested();
        clock ??= TimeProvider.System;
        var sawResponse = false;
        var hardware = string.Empty;
        var diagnostic = string.Empty;
        var serial = string.Empty;
        IReadOnlyList<string> software = Array.Empty<string>();

        // Protocol progress reporting; bounded percentages only.
        CemM30855FFeedback.Report(progress, 0);
        // Flush the adapter once before write; no receive drain.
        io.PrepareReplyWindow(flush: true);
        // Module reset and catalog number.
        WriteFrame([0xCF, 0x50, 0xA3, 0x02, 0x03, 0xA5, 0xA5, 0x00], io, clock);
        // Finite routing response check.
        if (!WaitForRoutingResponse(io, clock, ref sawResponse)) { CemM30855FFeedback.Report(progress, 100); return new(sawResponse, hardware, diagnostic, serial, software); }
        // The routing check succeeded; every later stage issues its own request and has its own 5
        // s bound.
        CemM30855FFeedback.Report(progress, 10);
        // Diagnostic identifier; the older legacy request byte is preserved.
        var identifierFrames = StartCollection(0xE0, [0x8F], clock, io, ref sawResponse);
        CemM30855FFeedback.Report(progress, 25);
        // An empty first collection means the module never answered the identifier query, so the
        // remaining requests are skipped and only the 100 report follows.
        if (identifierFrames.Count > 0) {
            // Hardware and diagnostic module numbers.
            var hardwareFrames = StartCollection(0xF0, [0x8F, 0x09, 0x4C], clock, io, ref sawResponse);
            if (HasAll(hardwareFrames, [0x8F, 0x09, 0x4C])) {
                CemM30855FIdentificationDecoder.Hardware(hardwareFrames, out hardware, out diagnostic);
            }

            // The hardware probe returns here without the final 100 report, since it never
            // reported progress.
            if (hardwareOnly) {
                return new(sawResponse, hardware, diagnostic, serial, software);
            }

            CemM30855FFeedback.Report(progress, 50);
            // Software/spare-part numbers on the response tail.
            var softwareFrames = StartCollection(0xF5, [0x8F, 0x09, 0x0A, 0x0B, 0x0C], clock, io, ref sawResponse, true);
            if (HasAll(softwareFrames, [0x8F, 0x09, 0x0A, 0x0B, 0x0C])) {
                software = CemM30855FIdentificationDecoder.Software(softwareFrames);
            }

            CemM30855FFeedback.Report(progress, 75);
            // Serial number.
            var serialFrames = StartCollection(0xF8, [0x8F, 0x09], clock, io, ref sawResponse);
            if (HasAll(serialFrames, [0x8F, 0x09])) {
                serial = CemM30855FIdentificationDecoder.Serial(serialFrames);
            }
        }

        CemM30855FFeedback.Report(progress, 100);
        return new(sawResponse, hardware, diagnostic, serial, software);
    }

    /// <summary>
    /// Presence of keys is all that is checked; the decoder indexes fixed byte positions in each
    /// frame, which is valid because every stored frame was verified to be 8 bytes.
    /// </summary>
    private static bool HasAll(Dictionary<byte, byte[]> frames, params byte[] keys) => keys.All(frames.ContainsKey);

    private static void WriteFrame(byte[] payload, ICemM30855FCanIo io, TimeProvider clock)
    {
        // Single shared ISO 15765 operation boundary.
        io.SendOnce(new CanOperationFrame(TxId, payload), 20);
        // Fixed 12 ms gap after each send, before any receive starts.
        io.Delay(12);
    }

    private static bool WaitForRoutingResponse(ICemM30855FCanIo io, TimeProvider clock, ref bool sawResponse)
    {
        // 5 s finite routing-response wait.
        var started = clock.GetTimestamp();
        ReadOnlySpan<byte> expected = [0xCB, 0x50, 0xE3, 0x02];
        // Frames from other CAN identifiers do not end the wait; only the 5 s budget does. A
        // wrong-length frame from the module throws at once.
        while (clock.GetElapsedTime(started).TotalMilliseconds < 5_000) {
            // Ceiling keeps the timeout at least 1 ms while time remains, e.g. 4999.2 ms elapsed
            // gives 1.
            var remaining = (int)Math.Ceiling(5_000 - clock.GetElapsedTime(started).TotalMilliseconds);
            if (!io.TryReceive(Math.Min(50, remaining), out var frame) || frame.CanId != RxId) continue;
            if (frame.Payload.Length != 8) throw new InvalidDataException("CEM M30855F identification: invalid CAN payload length.");
            // Set before the prefix check, so a module that answers with anything still counts as
            // present even when this returns false.
            sawResponse = true;
            if (frame.Payload.Span[..4].SequenceEqual(expected)) return true;
        }

        return false;
    }

    private static Dictionary<byte, byte[]> StartCollection(byte command, byte[] required, TimeProvider clock, ICemM30855FCanIo io, ref bool sawResponse, bool collectTail = false)
    {
        // Module query; bounded eight-frame pages.
        WriteFrame([0xCB, 0x50, 0xB9, command, 0, 0, 0, 0], io, clock);
        var started = clock.GetTimestamp();
        var lastFrame = started;
        var collectingTail = false;
        var frames = new Dictionary<byte, byte[]>();
        // Without tail collection the loop returns as soon as every required index is present,
        // e.g. the set 0x8F, 0x09 for the serial.
        while (clock.GetElapsedTime(started).TotalMilliseconds < 5_000) {
            var timeoutMilliseconds = (int)Math.Ceiling(5_000 - clock.GetElapsedTime(started).TotalMilliseconds);
            if (collectingTail) {
                // In tail mode the wait ends 120 ms after the last frame or at the 5 s limit,
                // whichever is sooner, polling in 20 ms slices.
                timeoutMilliseconds = Math.Min(timeoutMilliseconds, (int)Math.Ceiling(120 - clock.GetElapsedTime(lastFrame).TotalMilliseconds));
                if (timeoutMilliseconds <= 0) break;
            }

            if (!io.TryReceive(Math.Min(collectingTail ? 20 : 50, timeoutMilliseconds), out var frame) || frame.CanId != RxId) continue;
            if (frame.Payload.Length != 8) throw new InvalidDataException("CEM M30855F identification: invalid CAN payload length.");
            var copy = frame.Payload.ToArray();
            // A 0x8F frame must echo this command in byte 3; a lead frame for another command is
            // treated as a protocol error, not skipped.
            if (copy[0] == 0x8F && (copy[1] != 0x50 || copy[2] != 0xF9 || copy[3] != command)) throw new InvalidDataException($"CEM M30855F identification: unexpected lead frame for command 0x{command:X2}.");
            sawResponse = true;
            // Before all required frames arrive, the first copy of each index is kept; once in the
            // tail, later duplicates replace earlier ones.
            if (collectingTail) frames[copy[0]] = copy;
            else frames.TryAdd(copy[0], copy);
            lastFrame = clock.GetTimestamp();
            if (!required.All(frames.ContainsKey)) continue;
            if (!collectTail) return frames;
            collectingTail = true;
        }

        return frames;
    }
}
