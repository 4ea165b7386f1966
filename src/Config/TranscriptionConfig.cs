/*
 * Keeps transcription presets (language, hotwords, diarization mode, filler and punctuation
 * switches) plus meeting-analysis settings, with the active preset chosen by id. The constructor
 * seeds four presets, and deserialization may replace the list. OnDeserialized calls
 * EnsureDefaultProfiles, so an empty list is refilled and an unknown active id falls back to the
 * first preset. SpeakerTuningConfig.Normalized returns a range-checked copy of the speaker-sample
 * settings.
 */
using System.Text.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValneRo.Config;

public class TranscriptionProfile
{
    /// <summary>
    /// The first 8 hex characters of a new Guid in "n" format, giving a short id.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("n")[..8];
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("description")]
    public string Description { get; set; } = "";
    [JsonPropertyName("language")]
    public string Language { get; set; } = "auto";
    [JsonPropertyName("hotwords")]
    public string Hotwords { get; set; } = "";
    /// <summary>
    /// A mode string; the seeded presets use "auto", "meeting" and "single".
    /// </summary>
    [JsonPropertyName("diarization")]
    public string Diarization { get; set; } = "auto";
    [JsonPropertyName("filter_fillers")]
    public bool FilterFillers { get; set; } = true;
    [JsonPropertyName("punctuation")]
    public bool Punctuation { get; set; } = true;
}

public class MeetingAnalysisConfig
{
    [JsonPropertyName("prefer_slice")]
    public bool PreferSlice { get; set; } = false;

    [JsonPropertyName("speaker_tuning")]
    public SpeakerTuningConfig SpeakerTuning { get; set; } = new();
}

public class SpeakerTuningConfig
{
    [JsonPropertyName("min_sample_seconds")]
    public double MinSampleSeconds { get; set; } = 2.0;

    [JsonPropertyName("max_sample_seconds")]
    public double MaxSampleSeconds { get; set; } = 8.0;

    [JsonPropertyName("sample_gap_seconds")]
    public double SampleGapSeconds { get; set; } = 0.6;

    [JsonPropertyName("text_similarity_threshold")]
    public double TextSimilarityThreshold { get; set; } = 0.85;

    [JsonPropertyName("x_series_enabled")]
    public bool XSeriesEnabled { get; set; } = true;

    /// <summary>
    /// Returns a new object and leaves this one unchanged. Each value is clamped to its own range,
    /// so the minimum and maximum sample lengths are not compared with each other.
    /// </summary>
    public SpeakerTuningConfig Normalized()
    {
        return new SpeakerTuningConfig
        {
            MinSampleSeconds = Clamp(MinSampleSeconds, 0.5, 10.0, 2.0),
            MaxSampleSeconds = Clamp(MaxSampleSeconds, 2.0, 30.0, 8.0),
            SampleGapSeconds = Clamp(SampleGapSeconds, 0.1, 3.0, 0.6),
            TextSimilarityThreshold = Clamp(TextSimilarityThreshold, 0.5, 1.0, 0.85),
            XSeriesEnabled = XSeriesEnabled
        };
    }

    private static double Clamp(double v, double min, double max, double fallback)
    {
        // Non-finite or non-positive input takes the fallback rather than the lower bound, e.g.
        // MinSampleSeconds -1 or NaN gives 2.0, while 0.2 clamps up to 0.5 and a MaxSampleSeconds
        // of 50 clamps down to 30.
        if (!double.IsFinite(v) || v <= 0) return fallback;
        return Math.Clamp(v, min, max);
    }
}

public class TranscriptionConfig : IJsonOnDeserialized
{
    /// <summary>
    /// Points at the preset id "default" that the constructor seeds.
    /// </summary>
    [JsonPropertyName("active_profile_id")]
    public string ActiveProfileId { get; set; } = "default";

    [JsonPropertyName("profiles")]
    public List<TranscriptionProfile> Profiles { get; set; } = new();

    [JsonPropertyName("meeting_analysis")]
    public MeetingAnalysisConfig MeetingAnalysis { get; set; } = new();

    public TranscriptionConfig()
    {
        EnsureDefaultProfiles();
    }

    public TranscriptionProfile GetActiveProfile()
    {
        EnsureDefaultProfiles();
        // Unlike LlmConfig, this lookup does not write the id; EnsureDefaultProfiles has already
        // pointed ActiveProfileId at an existing preset, so Find normally succeeds.
        return Profiles.Find(p => p.Id == ActiveProfileId) ?? Profiles[0];
    }

    public void EnsureDefaultProfiles()
    {
        // A JSON null for meeting_analysis is replaced here with defaults.
        MeetingAnalysis ??= new();
        // An empty list is rebuilt with four presets and the active id is reset to "default";
        // otherwise the list is kept and only a blank or unknown active id moves to the first
        // preset.
        if (Profiles.Count == 0)
        {
            Profiles = new List<TranscriptionProfile>
            {
                new TranscriptionProfile
                {
                    Id = "default",
                    Name = "默认通用方案",
                    Description = "中英文混合自适应，适用于日常随身备忘、通用生活记录与快速语音口述",
                    Language = "auto",
                    Hotwords = "",
                    Diarization = "auto",
                    FilterFillers = true,
                    Punctuation = true
                },
                new TranscriptionProfile
                {
                    Id = "tech",
                    Name = "技术研发 / 代码会议",
                    Description = "中英编程术语优化，高精度识别常用编程库、技术架构名词与英文缩写",
                    Language = "auto",
                    Hotwords = "Git, Docker, Kubernetes, API, SQL, Python, C#, Rust, Backend, Frontend, Linux, Pull Request, Bug, Prompt",
                    Diarization = "meeting",
                    FilterFillers = true,
                    Punctuation = true
                },
                new TranscriptionProfile
                {
                    Id = "business",
                    Name = "商务洽谈 / 客户沟通",
                    Description = "强化商务礼貌用语、交付周期与责任分工讨论，支持双人或多人谈判",
                    Language = "zh",
                    Hotwords = "交付, 预算, 签约, 复盘, 目标, 周期, 需求规格, 风险评估, 客户反馈",
                    Diarization = "meeting",
                    FilterFillers = false,
                    Punctuation = true
                },
                new TranscriptionProfile
                {
                    Id = "daily",
                    Name = "日常闲聊 / 口述自述",
                    Description = "自动滤除语气助词与无意义口头禅，适合单人自述记录或生活闲聊整理",
                    Language = "zh",
                    Hotwords = "",
                    Diarization = "single",
                    FilterFillers = true,
                    Punctuation = true
                }
            };
            ActiveProfileId = "default";
        }
        else
        {
            if (string.IsNullOrWhiteSpace(ActiveProfileId) || Profiles.All(p => p.Id != ActiveProfileId))
            {
                ActiveProfileId = Profiles[0].Id;
            }
        }
    }

    void IJsonOnDeserialized.OnDeserialized()
    {
        // Runs after all JSON properties are set, so a file with "profiles": [] or a dangling
        // active_profile_id is repaired before use.
        EnsureDefaultProfiles();
    }
}
