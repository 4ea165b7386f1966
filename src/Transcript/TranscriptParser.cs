/*
 * Splits tagged recognizer output such as "[0.4] [S01] text [1.7]" into timed segments with
 * optional speakers. Parse walks the string one character at a time with a small state machine. A
 * bracketed number opens a segment, an optional bracketed speaker follows, and text accumulates
 * until the next bracketed number closes and emits it. A speaker tag with no start time of its own
 * reuses the previous segment's end. If the scan yields nothing, a regular expression over whole
 * tag groups is tried instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ValneRo.Transcript;

/// <summary>单条识别结果: spk 是可选项, 为空表示无说话人分离</summary>
public sealed record RawSegment(double Start, double End, string Speaker, string Text);

/// <summary>
/// 解析 sherpa-onnx 的带标签原始输出。
/// 对齐 Python TranscriptionBuilder._TRANSCRIPT_TAG_RE / _transcript_sentences。
///
/// 原始输出: "[0.4] [S01] 你好 [1.7] [S01] 世界 [3.3]" 或 "[0.4] 你好 [1.7]"。
/// 标签: [开始时间] [可选说话人] 文本 [结束时间]
/// </summary>
public static class TranscriptParser
{
    /// <summary>
    /// Groups are 1 start time, 2 optional speaker, 3 lazily matched text and 4 end time. Only the
    /// regex path uses it.
    /// </summary>
    private static readonly Regex TagRe = new(
        @"\[(\d+(?:\.\d+)?)\]\s*(?:\[([^\]]+)\])?\s*(.*?)\s*\[(\d+(?:\.\d+)?)\]",
        RegexOptions.Compiled);

    public static List<RawSegment> Parse(string s)
    {
        var result = new List<RawSegment>();
        // Per-segment fields, reset by Emit after each segment is added.
        double start = 0, end = 0;
        string speaker = "";
        bool hasStart = false;

        const int StSeekStart = 0;
        const int StReadStart = 1;
        const int StExpectSpeakerOpen = 2;
        const int StReadSpeaker = 3;
        const int StReadText = 4;
        const int StAfterEnd = 5;

        int st = StSeekStart;
        var buf = new System.Text.StringBuilder();
        var text = new System.Text.StringBuilder();
        // Remembers the last emitted end, so a later segment that opens with only a speaker tag
        // can start there.
        double lastEnd = 0;
        bool hasEnd = false;

        // Adds a segment only if the trimmed text is non-empty and a start was seen. An end
        // earlier than the start is raised to it, so "[2.0] x [1.0]" gives start 2 and end 2. When
        // the text is empty, start and speaker are left as they were.
        void Emit()
        {
            var t = text.ToString().Trim();
            text.Clear();
            if (t.Length == 0 || !hasStart) return;
            if (end < start) end = start;
            result.Add(new RawSegment(start, end, speaker, t));
            lastEnd = end;
            hasEnd = true;
            start = 0; end = 0; speaker = ""; hasStart = false;
        }

        for (int i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            switch (st)
            {
                case StSeekStart:
                    // Anything before the first '[' is ignored.
                    if (ch == '[') { buf.Clear(); st = StReadStart; }
                    break;

                case StReadStart:
                    if (ch == ']')
                    {
                        var tok = buf.ToString();
                        // A bracketed number such as "[0.4]" sets both start and end to 0.4, then
                        // waits for an optional speaker tag.
                        if (IsNumberToken(tok))
                        {
                            var t = double.Parse(tok, CultureInfo.InvariantCulture);
                            start = t; end = t; hasStart = true;
                            st = StExpectSpeakerOpen;
                        }
                        else if (hasEnd && IsSpeakerToken(tok))
                        {
                            // A tag like "[S01]" with no time before it continues from the
                            // previous end, and is only accepted once a segment has been emitted.
                            // In "[0.4] [S01] a [1.7] [S01] b [3.3]" the second segment gets start
                            // 1.7.
                            start = lastEnd; end = lastEnd;
                            speaker = tok; hasStart = true;
                            st = StReadText;
                        }
                        else { st = StSeekStart; }
                    }
                    else buf.Append(ch);
                    break;

                // Whitespace is skipped. Any other non-bracket character means there is no speaker
                // tag and becomes the first text character.
                case StExpectSpeakerOpen:
                    if (ch == '[') { buf.Clear(); st = StReadSpeaker; }
                    else if (char.IsWhiteSpace(ch)) { }
                    else
                    {
                        st = StReadText;
                        text.Append(ch);
                    }
                    break;

                case StReadSpeaker:
                    // The speaker is taken verbatim, without trimming.
                    if (ch == ']') { speaker = buf.ToString(); st = StReadText; }
                    else buf.Append(ch);
                    break;

                case StReadText:
                    if (ch == '[')
                    {
                        // Looks ahead for the next ']'. Only a bracketed number ends the segment;
                        // any other '[' stays in the text.
                        var rest = s.Substring(i + 1);
                        int endBk = rest.IndexOf(']');
                        if (endBk >= 0 && IsNumberToken(rest[..endBk]))
                        {
                            end = double.Parse(rest[..endBk], CultureInfo.InvariantCulture);
                            Emit();
                            st = StAfterEnd;
                            // Skips past the number and ']'. The end number is not reused as a
                            // start, so the next segment needs its own time tag or a speaker tag.
                            i += endBk + 1;
                        }
                        else { text.Append(ch); }
                    }
                    else text.Append(ch);
                    break;

                case StAfterEnd:
                    if (ch == '[') { buf.Clear(); st = StReadStart; }
                    break;
            }
        }
        // Flushes a segment still open at the end of input. Without an end tag, its end equals its
        // start.
        Emit();

        // 兜底: 状态机无法匹配 (如等号或空格干扰) 时使用回退正则匹配
        if (result.Count == 0 && !string.IsNullOrWhiteSpace(s))
        {
            // Runs only when the scan found no segment in non-blank input. Its result is used only
            // if it found something.
            var regexList = ParseWithRegex(s);
            if (regexList.Count > 0) return regexList;
        }

        return result;
    }

    private static bool IsSpeakerToken(string s)
    {
        // Accepts tokens that start with S or s followed by a digit, such as "S01" or "s1x". The
        // rest of the token is not checked.
        if (string.IsNullOrWhiteSpace(s) || s.Length < 2) return false;
        var c = s[0];
        return (c == 'S' || c == 's') && char.IsDigit(s[1]);
    }

    /// <summary>
    /// 传统正则备份解析: 当 sherpa 输出不规范时自动切换
    /// </summary>
    private static List<RawSegment> ParseWithRegex(string s)
    {
        var list = new List<RawSegment>();
        foreach (Match m in TagRe.Matches(s))
        {
            // Matches whose numbers fail to parse, or whose trimmed text is empty, are skipped.
            if (double.TryParse(m.Groups[1].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var start) &&
                double.TryParse(m.Groups[4].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var end))
            {
                var spk = m.Groups[2].Success ? m.Groups[2].Value.Trim() : "";
                var txt = m.Groups[3].Value.Trim();
                if (!string.IsNullOrEmpty(txt))
                    list.Add(new RawSegment(start, end, spk, txt));
            }
        }
        return list;
    }

    /// <summary>
    /// Accepts digits with at most one dot, and never a leading dot. "12", "1.5" and "3." pass,
    /// while ".5", "1.2.3", "-1" and "" fail.
    /// </summary>
    private static bool IsNumberToken(string s)
    {
        if (s.Length == 0) return false;
        int dot = 0;
        for (int i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c < '0' || c > '9')
            {
                if (c == '.' && dot == 0 && i > 0) dot = 1;
                else return false;
            }
        }
        return true;
    }
}
