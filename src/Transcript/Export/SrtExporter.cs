/*
 * Renders recognized sentences as SRT subtitle text. Each sentence becomes a numbered cue with a
 * "start --> end" line and its text, optionally prefixed by its speaker tag. Times are millisecond
 * values formatted by the helper class below, which also offers the shorter clock form used for
 * plain-text export.
 */
using System.Collections.Generic;
using System.Text;
using ValneRo.Backend;

namespace ValneRo.Transcript.Export;

/// <summary>
/// SRT 字幕生成 (支持说话人标记), 对齐 transcription_builder.to_srt
/// </summary>
public static class SrtExporter
{
    public static string ToSrt(IReadOnlyList<Sentence> sentences, bool showSpeaker = true)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < sentences.Count; i++)
        {
            var s = sentences[i];
            // Cue numbers start at 1. The blank line appended after each text separates cues, so
            // the output ends with two newlines, and an empty list yields an empty string.
            sb.Append(i + 1).Append('\n');
            sb.Append(TimeFormat.FmtSrtTime(s.Start)).Append(" --> ")
              .Append(TimeFormat.FmtSrtTime(s.End)).Append('\n');
            // Adds a prefix such as "[S01] " only when enabled and a speaker is present. Sentences
            // without speaker separation keep bare text.
            if (showSpeaker && !string.IsNullOrEmpty(s.Spk))
                sb.Append('[').Append(s.Spk).Append("] ");
            sb.Append(s.Text).Append("\n\n");
        }
        return sb.ToString();
    }
}

/// <summary>
/// 时间码格式化, 对齐 transcription_builder.fmt_srt_time / _fmt_clock
/// </summary>
public static class TimeFormat
{
    public static string FmtSrtTime(long msec)
    {
        // Negative times clamp to zero, and hours are not wrapped. For example, 3723004 ms becomes
        // 01:02:03,004.
        if (msec < 0) msec = 0;
        var h = msec / 3600000;
        var m = (msec / 60000) % 60;
        var s = (msec / 1000) % 60;
        var ms = msec % 1000;
        return $"{h:00}:{m:00}:{s:00},{ms:000}";
    }

    public static string FmtClock(long msec)
    {
        if (msec < 0) msec = 0;
        var h = msec / 3600000;
        var m = (msec / 60000) % 60;
        var s = (msec / 1000) % 60;
        // Hours appear only when nonzero: 3723000 ms gives 01:02:03, while 83000 ms gives 01:23.
        return h > 0 ? $"{h:00}:{m:00}:{s:00}" : $"{m:00}:{s:00}";
    }
}
