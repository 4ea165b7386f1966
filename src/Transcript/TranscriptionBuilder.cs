/*
 * Turns a backend result plus task metadata into a finished transcription. Sentences come from the
 * result's own sentence list when present, otherwise from parsing its raw tagged text. If parsing
 * finds nothing, the raw text stripped of tags becomes one sentence spanning the audio. The chosen
 * sentences then supply the [start, end] pairs and a duration, and model, backend and timing
 * figures are copied alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ValneRo.App;
using ValneRo.Backend;

namespace ValneRo.Transcript;

/// <summary>统一元数据 (对齐 Python TranscriptionMeta)</summary>
public sealed record TranscriptionMeta(
    string TaskID,
    string Model,
    string Backend,
    string Language,
    double AudioSeconds
);

/// <summary>
/// 组装成品 (Transcript 包): 对齐 Python transcription_builder.TranscriptionBuilder.build
/// </summary>
public static class TranscriptionBuilder
{
    public static Transcription Build(BackendResult res, TranscriptionMeta meta)
    {
        List<Sentence>? sinfo = null;
        var text = "";
        // A non-empty sentence list takes priority, and the raw text is then not parsed.
        if (res.SentenceInfo is { Count: > 0 })
        {
            sinfo = res.SentenceInfo;
            text = TextUtil.JoinTexts(sinfo.Select(s => s.Text).ToList());
        }
        else if (!string.IsNullOrEmpty(res.RawText))
        {
            var segments = TranscriptParser.Parse(res.RawText);
            sinfo = new List<Sentence>(segments.Count);
            var texts = new List<string>(segments.Count);
            foreach (var r in segments)
            {
                // Segment times are converted by TextUtil.Ms into the long Start/End values that
                // the rest of this method treats as milliseconds.
                sinfo.Add(new Sentence
                {
                    Start = TextUtil.Ms(r.Start),
                    End = TextUtil.Ms(r.End),
                    Text = r.Text,
                    Spk = r.Speaker,
                });
                texts.Add(r.Text);
            }
            text = TextUtil.JoinTexts(texts);

            // 兜底处理: sherpa 模型有时输出无方括号的纯文本或其他未识别格式
            if (sinfo.Count == 0 && !string.IsNullOrWhiteSpace(res.RawText))
            {
                // Reached only when the parser produced no segment. The whole cleaned text becomes
                // one sentence from 0 to the metadata audio length, with speaker S01.
                var cleanRaw = CleanRawFallbackText(res.RawText);
                if (!string.IsNullOrWhiteSpace(cleanRaw))
                {
                    text = cleanRaw;
                    sinfo.Add(new Sentence
                    {
                        Start = 0,
                        End = TextUtil.Ms(meta.AudioSeconds),
                        Text = text,
                        Spk = "S01",
                    });
                    AppLog.Log($"[TranscriptionBuilder] 原始输出未能按标准标签切分，启用兜底平铺文本 (长 {text.Length} 字符)");
                }
            }
        }
        else
        {
            // With neither sentences nor raw text, returns a bare result with empty text and no
            // task ID, timestamps or duration.
            return new Transcription
            {
                Text = "",
                RawText = res.RawText,
                Model = meta.Model,
                Backend = meta.Backend,
            };
        }

        var timestamp = new List<List<long>>(sinfo.Count);
        // Defaults to the latest sentence end in seconds, so ends of 1700 and 3300 give 3.3.
        double durationSec = 0;
        foreach (var s in sinfo)
        {
            timestamp.Add(new List<long> { s.Start, s.End });
            var endSec = s.End / 1000.0;
            if (endSec > durationSec) durationSec = endSec;
        }

        var t = new Transcription
        {
            TaskID = meta.TaskID,
            Object = "audio.transcription",
            Text = text,
            RawText = res.RawText,
            Timestamp = timestamp,
            SentenceInfo = sinfo,
            Duration = durationSec,
            Model = meta.Model,
            Backend = meta.Backend,
            RTF = res.Rtf,
            DecodeSeconds = res.DecodeSeconds,
        };
        // Language is set only when given; otherwise the property is left untouched.
        if (!string.IsNullOrEmpty(meta.Language)) t.Language = meta.Language;
        // A positive audio length from the metadata overrides the sentence-derived duration.
        if (meta.AudioSeconds > 0) t.Duration = meta.AudioSeconds;
        return t;
    }

    /// <summary>
    /// Matches only tags like [1.7] or [S01], with an uppercase S and no sign. Other bracketed
    /// content is kept.
    /// </summary>
    private static readonly Regex TagRe = new(
        @"\[(?:[0-9]+(?:\.[0-9]+)?|S[0-9]+)\]",
        RegexOptions.Compiled);

    public static string CleanRawFallbackText(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Tags become spaces and whitespace runs collapse, so "[0.4] hi  [1.7] there" gives "hi
        // there".
        var text = TagRe.Replace(raw, " ").Trim();
        text = Regex.Replace(text, @"\s+", " ").Trim();
        // 如果清洗后竟然是空，退回原始文本清洗
        if (string.IsNullOrWhiteSpace(text))
        {
            // If nothing but tags was present, returns the trimmed raw text with its tags.
            return raw.Trim();
        }
        return text;
    }
}
