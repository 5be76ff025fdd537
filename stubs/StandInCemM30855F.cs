// Stand-in for the vehicle's CEM M30855F on the K-CAN bus: not the device, only enough of it to
// answer the identification requests of IxraVan's CEM module with the numbers it was given.
using IxraVan.Contracts.Ecu;
using IxraVan.Modules.P2.Cem.MaskM30855F.Identification;

namespace IxraVan.Stubs;

/// <summary>
/// Numbers are given as the module prints them: hex digits, then an optional space and a suffix of
/// up to two characters ("3089472900 AB"). The third software number always starts with "00".
/// </summary>
public sealed class StandInCemM30855F(string hardware, string diagnostic, string[] software, string serial) : ICemM30855FCanIo
{
    private readonly Queue<CanOperationFrame> _replies = new();

    public void SendOnce(CanOperationFrame frame, int timeoutMs)
    {
        var request = frame.Payload.Span;
        if (frame.CanId != CemM30855FIdentification.TxId || request.Length != 8) return;
        if (request[0] == 0xCF && request[2] == 0xA3)
        {
            Reply([0xCB, 0x50, 0xE3, 0x02, 0, 0, 0, 0]);
            return;
        }
        if (request[0] != 0xCB || request[2] != 0xB9) return;
        var command = request[3];
        byte[] lead(byte[] data) => [0x8F, 0x50, 0xF9, command, data[0], data[1], data[2], data[3]];
        switch (command)
        {
            case 0xE0:
                Reply(lead(new byte[4]));
                break;
            case 0xF0:
                var h = Number(hardware, 5);
                var d = Number(diagnostic, 4);
                Reply(lead(h), [0x09, h[4], h[5], h[6], h[7], d[0], d[1], d[2]], [0x4C, d[3], d[4], d[5], d[6], 0, 0, 0]);
                break;
            case 0xF5:
                var first = Number(software[0], 5);
                var second = Number(software[1], 5);
                var third = Number(software[2], 5);
                Reply(lead(first), [0x09, first[4], first[5], first[6], first[7], 0, 0, 0],
                    [0x0A, 0, second[0], second[1], second[2], second[3], second[4], second[5]],
                    [0x0B, second[6], second[7], 0, 0, 0, 0, 0],
                    [0x0C, third[1], third[2], third[3], third[4], third[5], third[6], third[7]]);
                break;
            case 0xF8:
                var s = Convert.FromHexString(serial);
                Reply(lead(s), [0x09, s[4], s[5], 0, 0, 0, 0, 0]);
                break;
        }
    }

    public bool TryReceive(int timeoutMs, out CanOperationFrame frame)
    {
        if (_replies.TryDequeue(out frame)) return true;
        Thread.Sleep(Math.Max(0, timeoutMs));
        return false;
    }

    public void PrepareReplyWindow(bool flush)
    {
        if (flush) _replies.Clear();
    }

    public void Delay(int milliseconds) => Thread.Sleep(milliseconds);

    private void Reply(params byte[][] frames)
    {
        foreach (var payload in frames) _replies.Enqueue(new(CemM30855FIdentification.RxId, payload));
    }

    /// <summary>The digit bytes, then the separator (a space when there is a suffix) and the two suffix characters.</summary>
    private static byte[] Number(string text, int digitBytes)
    {
        var parts = text.Split(' ', 2);
        var suffix = parts.Length > 1 ? parts[1].PadRight(2) : "\0\0";
        return [.. Convert.FromHexString(parts[0].PadLeft(digitBytes * 2, '0')), (byte)(parts.Length > 1 ? 0x20 : 0),
            (byte)suffix[0], (byte)suffix[1]];
    }
}
