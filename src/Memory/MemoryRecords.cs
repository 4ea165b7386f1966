/*
 * Defines the JSON shapes for recording memory data: speaker aliases, AI summaries with
 * per-speaker insights, requirement specs, daily digests, and a combined recording detail
 * response. Every property carries a System.Text.Json name attribute in snake_case, so the wire
 * format follows the attributes and not the C# names. Strings and lists start with non-null
 * defaults, and properties missing from incoming JSON keep those defaults. DailyDigestRecord is
 * the record MemoryFileManager.SaveDailyDigestAsync turns into a Markdown file, filling in its
 * FilePath.
 */
using System.Text.Json;
using ValneRo.Util;

namespace ValneRo.Memory;

/// <summary>
/// 说话人别名表的行记录。
/// </summary>
public sealed class SpeakerAliasRecord
{
    /// <summary>
    /// Links the speaker label Spk, within the recording given by RecordingId, to a real name.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("recording_id")]
    public string RecordingId { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("spk")]
    public string Spk { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("real_name")]
    public string RealName { get; set; } = "";
}

/// <summary>
/// AI 摘要子结构 —— 按发言人归纳的核心观点与原话。
/// </summary>
public sealed class SpeakerInsight
{
    [System.Text.Json.Serialization.JsonPropertyName("speaker")]
    public string Speaker { get; set; } = "";
    /// <summary>
    /// Omitted from output when null, so consumers must treat a missing role as unknown.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("role")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Role { get; set; }
    /// <summary>
    /// Views and Quotes serialize as [] rather than null when nothing was set.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("views")]
    public List<string> Views { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("quotes")]
    public List<string> Quotes { get; set; } = new();
}

/// <summary>
/// 全景式会议摘要记录。
/// </summary>
public sealed class SummaryRecord
{
    [System.Text.Json.Serialization.JsonPropertyName("recording_id")]
    public string RecordingId { get; set; } = "";
    /// <summary>
    /// Stays "meeting" when the incoming JSON has no scene.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("scene")]
    public string Scene { get; set; } = "meeting";
    [System.Text.Json.Serialization.JsonPropertyName("brief")]
    public string Brief { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("background")]
    public string Background { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("sections")]
    public List<ThematicSection> Sections { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("key_points")]
    public List<string> KeyPoints { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("decisions")]
    public List<string> Decisions { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("speaker_insights")]
    public List<SpeakerInsight> SpeakerInsights { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("ai_insights")]
    public List<string> AiInsights { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("todos")]
    public List<TodoItem> Todos { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("open_questions")]
    public List<string> OpenQuestions { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("chapters")]
    public List<MeetingChapter> Chapters { get; set; } = new();
    /// <summary>
    /// For a nullable string the default is null, so this is left out of the JSON until a response
    /// is stored.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("raw_response")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public string? RawResponse { get; set; }
    /// <summary>
    /// There is no initializer, so this stays DateTime.MinValue unless it is set. RequirementSpec
    /// and DailyDigestRecord default to the construction time instead.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// 随身记忆详情回包
/// </summary>
public sealed class RecordingDetail
{
    /// <summary>
    /// May be null, in which case the flattened properties below fall back to "", null, 0, MinValue
    /// or false.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("recording")]
    public RecordingRecord? Recording { get; set; }

    // 根级平铺录音的常用字段，便于客户端直接读取
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id => Recording?.Id ?? "";
    /// <summary>
    /// These get-only properties are written on serialization but ignored on deserialization, so
    /// their values come only from Recording.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("title")]
    public string Title => Recording?.Title ?? "";
    [System.Text.Json.Serialization.JsonPropertyName("location")]
    public string? Location => Recording?.Location;
    [System.Text.Json.Serialization.JsonPropertyName("duration_sec")]
    public double DurationSec => Recording?.DurationSec ?? 0;
    [System.Text.Json.Serialization.JsonPropertyName("created_at")]
    public DateTime CreatedAt => Recording?.CreatedAt ?? DateTime.MinValue;
    [System.Text.Json.Serialization.JsonPropertyName("audio_deleted")]
    public bool AudioDeleted => Recording?.IsAudioDeleted ?? false;

    [System.Text.Json.Serialization.JsonPropertyName("segments")]
    public List<SegmentRecord> Segments { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("speaker_aliases")]
    public Dictionary<string, string> SpeakerAliases { get; set; } = new();

    /// <summary>
    /// Uses Recording.FullText when it is not blank. Otherwise it joins the segment texts with
    /// "\n", so segments "hi" and "ok" give "hi\nok", and with no segments it gives "".
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("full_text")]
    public string FullText => string.IsNullOrWhiteSpace(Recording?.FullText) 
        ? (Segments.Count > 0 ? string.Join("\n", Segments.Select(s => s.Text)) : "") 
        : Recording.FullText;

    [System.Text.Json.Serialization.JsonPropertyName("raw_text")]
    public string? RawText => Recording?.RawText;
    /// <summary>
    /// Returns the same dictionary as SpeakerAliases, so the output carries that map under two
    /// keys.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("aliases")]
    public Dictionary<string, string> Aliases => SpeakerAliases;
    [System.Text.Json.Serialization.JsonPropertyName("project")]
    public string? Project => Recording?.Project;

    /// <summary>
    /// Summary, Requirements and Model are omitted while null, so clients must allow these keys to
    /// be absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("summary")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public SummaryRecord? Summary { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("requirements")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public RequirementSpec? Requirements { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("model")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public string? Model { get; set; }

    /// <summary>
    /// Both flags are always written and are false unless set.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("is_summarizing")]
    public bool IsSummarizing { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("is_extracting_requirements")]
    public bool IsExtractingRequirements { get; set; }

    /// <summary>
    /// The error strings appear only when set, so a missing key means no recorded error.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("summarize_error")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public string? SummarizeError { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("extract_requirements_error")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public string? ExtractRequirementsError { get; set; }
}

/// <summary>
/// 高层需求记录
/// </summary>
public sealed class RequirementSpec
{
    [System.Text.Json.Serialization.JsonPropertyName("recording_id")]
    public string RecordingId { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("business_goal")]
    public string BusinessGoal { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("scope_in")]
    public List<string> ScopeIn { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("scope_out")]
    public List<string> ScopeOut { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("data_contracts")]
    public List<string> DataContracts { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("constraints")]
    public List<string> Constraints { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("open_questions")]
    public List<string> OpenQuestions { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("raw_response")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public string? RawResponse { get; set; }
    /// <summary>
    /// Set when the object is constructed. If the JSON omits created_at, the object keeps the time
    /// it was deserialized.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// 每日日结记录
/// </summary>
public sealed class DailyDigestRecord
{
    /// <summary>
    /// MemoryFileManager uses this as the daily file name and derives the digest id from it, so its
    /// format decides both.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("date")]
    public string Date { get; set; } = "";          // "yyyy-MM-dd"
    /// <summary>
    /// "user_default" is used when no user is given, and it goes into the frontmatter as is.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("user_id")]
    public string UserId { get; set; } = "user_default";
    [System.Text.Json.Serialization.JsonPropertyName("title")]
    public string Title { get; set; } = "";
    /// <summary>
    /// These *_json fields hold JSON text as plain strings, not parsed here. The "[]" defaults keep
    /// them valid empty arrays.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("timeline_json")]
    public string TimelineJson { get; set; } = "[]";
    [System.Text.Json.Serialization.JsonPropertyName("key_facts_json")]
    public string KeyFactsJson { get; set; } = "[]";
    [System.Text.Json.Serialization.JsonPropertyName("todos_json")]
    public string TodosJson { get; set; } = "[]";
    [System.Text.Json.Serialization.JsonPropertyName("content_md")]
    public string ContentMd { get; set; } = "";
    /// <summary>
    /// Stays null until SaveDailyDigestAsync sets it to the path relative to the data folder.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("file_path")]
    public string? FilePath { get; set; }            // e.g. "memory/01_daily/2026-05-23.md"
    [System.Text.Json.Serialization.JsonPropertyName("recording_ids_json")]
    public string RecordingIdsJson { get; set; } = "[]";
    [System.Text.Json.Serialization.JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Written to the digest frontmatter with the local UTC offset.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("updated_at")]
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
