using IxraVan.Contracts.Ecu;
using IxraVan.Modules.P2.Cem.MaskM30855F.Identification;
using IxraVan.Stubs;

namespace IxraVan.Tests;

public class CemIdentificationTests
{
    /// <summary>
    /// The hardware number "3089472900 AB" is expected to yield the part number "3089472900".
    /// </summary>
    private static StandInCemM30855F Cem() =>
        new("3089472900 AB", "30728411", ["3089560300 A", "3089560400", "0030895605 C"], "0123456789AB");

    [Fact]
    public void ReadGivesAllFourSubjectsWithProgressFromZeroToHundred()
    {
        var progress = new List<int>();

        var result = CemM30855FIdentification.Read(Cem(), progress.Add);

        // A full read reports exactly these six steps, in order.
        Assert.Equal([0, 10, 25, 50, 75, 100], progress);
        Assert.True(result.SawAnyResponse);
        Assert.Equal(("3089472900 AB", "3089472900", "30728411", "0123456789AB"),
            (result.HardwareNumber, result.PartNumber, result.DiagnosticNumber, result.SerialNumber));
        Assert.Equal(["3089560300 A", "3089560400", "0030895605 C"], result.SoftwareNumbers);
    }

    [Fact]
    public void ReadHardwareStopsAfterTheHardwareNumbers()
    {
        var result = CemM30855FIdentification.ReadHardware(Cem());

        // A hardware-only read leaves the serial number empty and reads no software numbers.
        Assert.Equal(("3089472900 AB", "30728411", ""), (result.HardwareNumber, result.DiagnosticNumber, result.SerialNumber));
        Assert.Empty(result.SoftwareNumbers);
    }

    [Fact]
    public void AFrameOfTheWrongLengthIsRefused()
    {
        // Seven bytes are refused. The other scripts answer with eight-byte frames.
        var io = new ScriptedCanIo(request => [[0xCB, 0x50, 0xE3, 0x02, 0, 0, 0]]);

        Assert.Throws<InvalidDataException>(() => CemM30855FIdentification.Read(io, clock: io.Clock));
    }

    [Fact]
    public void ALeadFrameForAnotherCommandIsRefused()
    {
        var io = new ScriptedCanIo(request => request[0] == 0xCF
            ? [[0xCB, 0x50, 0xE3, 0x02, 0, 0, 0, 0]]
            : [[0x8F, 0x50, 0xF9, 0xF0, 0, 0, 0, 0]]);

        var error = Assert.Throws<InvalidDataException>(() => CemM30855FIdentification.Read(io, clock: io.Clock));

        Assert.Contains("command 0xE0", error.Message);
    }

    [Fact]
    public void NoRoutingResponseEndsAtTheBoundWithoutNumbers()
    {
        // With no replies, each receive costs its full timeout on the manual clock, so the read
        // ends on time rather than hanging.
        var io = new ScriptedCanIo(_ => []);
        var progress = new List<int>();

        var result = CemM30855FIdentification.Read(io, progress.Add, io.Clock);

        Assert.Equal((false, false), (result.SawAnyResponse, result.HasNumbers));
        Assert.Equal([0, 100], progress);
        // One tick is one millisecond, so the read must stop between 5000 and 5050 ms.
        Assert.InRange(io.Clock.GetTimestamp(), 5_000, 5_050);
    }

    /// <summary>Answers each request with scripted frames; waiting only moves its own clock.</summary>
    private sealed class ScriptedCanIo(Func<byte[], byte[][]> answer) : ICemM30855FCanIo
    {
        /// <summary>
        /// Replies are queued when a request is sent. PrepareReplyWindow discards unread replies
        /// whatever its flag.
        /// </summary>
        private readonly Queue<byte[]> _replies = new();
        public ManualClock Clock { get; } = new();

        public void SendOnce(CanOperationFrame frame, int timeoutMs)
        {
            foreach (var reply in answer(frame.Payload.ToArray())) _replies.Enqueue(reply);
        }

        public bool TryReceive(int timeoutMs, out CanOperationFrame frame)
        {
            frame = _replies.TryDequeue(out var payload) ? new(CemM30855FIdentification.RxId, payload) : default;
            // Only an empty queue advances the clock; a delivered reply costs no time.
            if (payload is null) Clock.Ticks += timeoutMs;
            return payload is not null;
        }

        public void PrepareReplyWindow(bool flush) => _replies.Clear();

        public void Delay(int milliseconds) => Clock.Ticks += milliseconds;
    }

    /// <summary>
    /// A frequency of 1000 makes one tick one millisecond.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public long Ticks { get; set; }
        public override long TimestampFrequency => 1000;
        public override long GetTimestamp() => Ticks;
    }
}
