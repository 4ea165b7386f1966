/*
 * Indented is built from Compact with the copy constructor, so both share naming, case and
 * encoding rules and differ only in indentation.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace ValneRo.Http;

// JsonOptions 是全服务共用的序列化选项：snake_case、中文不转义、读取时不区分大小写。
public static class JsonOptions
{
    public static readonly JsonSerializerOptions Compact = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    public static readonly JsonSerializerOptions Indented = new(Compact) { WriteIndented = true };
}
