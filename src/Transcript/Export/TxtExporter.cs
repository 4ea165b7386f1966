/*
 * Produces plain text grouped by speaker. A bracketed speaker header opens each run of consecutive
 * sentences with the same speaker, and each sentence line carries its clock start time and text.
 */
using System.Collections.Generic;
using System.Text;
using ValneRo.Backend;

namespace ValneRo.Transcript.Export;

/// <summary>
/// 按说话人分段的纯文本导出
/// </summary>
public static class TxtExporter
{
    public static string ToSpeakerLines(IReadOnlyList<Sentence> sentences)
    {
        var sb = new StringBuilder();
        string cur = "";
        foreach (var s in sentences)
        {
            // Since cur starts empty, leading sentences with an empty speaker get no header. After
            // earlier output an extra newline is added, leaving a blank line between speaker
            // blocks.
            if (s.Spk != cur)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append("\n[").Append(s.Spk).Append("]\n");
                cur = s.Spk;
            }
            sb.Append(TimeFormat.FmtClock(s.Start)).Append("  ").Append(s.Text).Append('\n');
        }
        return sb.ToString();
    }
}
