/*
 * Parses a RIFF/WAVE stream up to the start of its data chunk and returns the format, the data
 * offset and the declared data size. The stream is left positioned at the first sample.
 */
using System.Buffers.Binary;
using System.Text;

namespace ValneRo.Audio;

public sealed class WavHeader
{
    public int SampleRate { get; set; }
    public int Channels { get; set; }
    public int Bits { get; set; }
    public bool IsFloat { get; set; }
    public long DataOffset { get; set; }
    public long DataSize { get; set; }
}

public static class WavReader
{
    // 遍历块：解析 fmt，遇到 data 即返回；支持浮点（format=3）；其余 chunk 按偶数对齐跳过。
    public static WavHeader ReadHeader(Stream f)
    {
        var riff = new byte[12];
        // ReadExactly throws EndOfStreamException on truncated input, including a file that ends
        // before any data chunk.
        f.ReadExactly(riff);
        if (Encoding.ASCII.GetString(riff, 0, 4) != "RIFF" || Encoding.ASCII.GetString(riff, 8, 4) != "WAVE")
            throw new InvalidDataException("不是 RIFF/WAVE 文件");

        var h = new WavHeader();
        var head = new byte[8];
        while (true)
        {
            f.ReadExactly(head);
            string chunkId = Encoding.ASCII.GetString(head, 0, 4);
            uint chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4));
            switch (chunkId)
            {
                case "fmt ":
                {
                    // Rejects oversized fmt chunks before allocating their body.
                    if (chunkSize > 65536) throw new InvalidDataException($"fmt chunk 大小异常: {chunkSize}");
                    var body = new byte[chunkSize];
                    f.ReadExactly(body);
                    if (body.Length < 16) throw new InvalidDataException("fmt chunk 过短");
                    ushort tag = BinaryPrimitives.ReadUInt16LittleEndian(body);
                    h.Channels   = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(2));
                    h.SampleRate = (int)BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(4));
                    // Fields are read at the standard WAVEFORMAT offsets: channels at 2, sample
                    // rate at 4 and bits per sample at 14.
                    h.Bits       = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(14));
                    // format: 1=整数PCM, 3=浮点PCM, 65534=扩展(尝试从 sub-format GUID 读)
                    h.IsFloat = tag switch
                    {
                        1 => false,
                        3 => true,
                        65534 => body.Length >= 26 && BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(24)) == 3,
                        _ => throw new InvalidDataException($"不支持的 WAV 编码 format={tag}"),
                    };
                    break;
                }
                case "data":
                {
                    // Fields stay zero if data appears before fmt. DataSize is taken from the
                    // header as written, so a zero placeholder stays zero.
                    h.DataOffset = f.Position;
                    h.DataSize = chunkSize;
                    return h;
                }
                default:
                {
                    // Skipping relies on Seek, so the stream must be seekable.
                    long skip = chunkSize;
                    if (skip % 2 == 1) skip += 1; // RIFF 规约：chunk size 按偶数对齐
                    f.Seek(skip, SeekOrigin.Current);
                    break;
                }
            }
        }
    }
}
