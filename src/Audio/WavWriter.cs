/*
 * Builds the whole file in a MemoryStream and writes it with one File.WriteAllBytes call, which
 * replaces any existing file at path.
 */
using System.Buffers.Binary;
using System.Text;

namespace ValneRo.Audio;

// 拼 44 字节 RIFF/WAVE/fmt/data 头 + Int16 LE 样本。
// 输入 clamp(-1,1)，写 -32767~32767。
public static class WavWriter
{
    public static void WritePcm16(string path, IReadOnlyList<double> samples, int rate)
    {
        int dataSize = samples.Count * 2;
        var riffSize = 36 + dataSize; // 44 - 8

        using var ms = new MemoryStream();
        ms.Write(Encoding.ASCII.GetBytes("RIFF"));
        WriteU32(ms, (uint)riffSize);
        ms.Write(Encoding.ASCII.GetBytes("WAVE"));
        ms.Write(Encoding.ASCII.GetBytes("fmt "));
        WriteU32(ms, 16);
        WriteU16(ms, 1);               // PCM
        WriteU16(ms, 1);               // 单声道
        WriteU32(ms, (uint)rate);
        WriteU32(ms, (uint)(rate * 2)); // byteRate
        WriteU16(ms, 2);               // blockAlign (1ch * 2byte)
        WriteU16(ms, 16);              // bits
        ms.Write(Encoding.ASCII.GetBytes("data"));
        WriteU32(ms, (uint)dataSize);

        Span<byte> buf = stackalloc byte[2];
        foreach (var s in samples)
        {
            var v = Math.Clamp(s, -1.0, 1.0);
            // Scaled by 32767 and truncated by the short cast, so 0.5 gives 16383 and -1.0 gives
            // -32767; the ushort cast only reinterprets the bits for the unsigned writer.
            BinaryPrimitives.WriteUInt16LittleEndian(buf, (ushort)(short)(v * 32767));
            ms.Write(buf);
        }
        File.WriteAllBytes(path, ms.ToArray());
    }

    private static void WriteU16(Stream s, ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); s.Write(b); }
    private static void WriteU32(Stream s, uint v)   { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); s.Write(b); }
}
