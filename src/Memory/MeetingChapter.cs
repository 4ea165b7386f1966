/*
 * Describes one meeting chapter: a start in seconds, a display time string, a title and a summary.
 */
using System.Text.Json.Serialization;

namespace ValneRo.Memory;

public sealed class MeetingChapter
{
    [JsonPropertyName("start_sec")]
    public double StartSec { get; set; }

    [JsonPropertyName("time_str")]
    public string TimeStr { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("summary")]
    public string Summary { get; set; } = "";
}
