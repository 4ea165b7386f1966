/*
 * Holds one recognition outcome (text, sentences, timings and device) and derives the real-time
 * factor from its two timing fields.
 */
using System.Collections.Generic;

namespace ValneRo.Backend;

// BackendResult 统一的识别结果。
public class BackendResult
{
    public string? RawText { get; set; }
    public List<Sentence>? SentenceInfo { get; set; }
    public double DecodeSeconds { get; set; }
    public double AudioSeconds { get; set; }
    public string? EngineNote { get; set; }
    public string? Device { get; set; }

    public double Rtf
    {
        get
        {
            // Rtf is decode time over audio time, e.g. 30 s of decoding for 120 s of audio gives
            // 0.25; a zero, negative or NaN operand returns 0, because NaN fails the > 0 test.
            if (!(AudioSeconds > 0) || !(DecodeSeconds > 0)) return 0;
            return DecodeSeconds / AudioSeconds;
        }
    }

    public EngineResourceMetrics? ResourceMetrics { get; set; }
}
