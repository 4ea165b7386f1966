/*
 * On the first lookup, copies every embedded resource whose name starts with the web UI prefix
 * into an in-memory table keyed case-insensitively. Lookups are then served from that table with a
 * content type chosen from the file extension.
 */
namespace ValneRo.Http;

/// <summary>
/// 内嵌网页资源表：src/WebUi/ 下的文件以 EmbeddedResource 编入程序集，逻辑名为
/// "webui/&lt;相对路径&gt;"（见 ValneRo.csproj），按相对路径（如 "index.html"、"css/app.css"）取用。
/// </summary>
public static class WebUiResources
{
    private const string Prefix = "webui/";

    /// <summary>
    /// Lazy built from a factory is thread-safe by default, so concurrent first requests load the
    /// table only once.
    /// </summary>
    private static readonly Lazy<Dictionary<string, byte[]>> _table = new(Load);

    /// <summary>按相对路径取内嵌资源；不存在时返回 false。</summary>
    public static bool TryGetAsset(string name, out byte[] bytes, out string mimeType)
    {
        var key = Normalize(name);
        // An empty key, as from "/" or "", is never looked up, so the root path reports not found.
        if (key.Length > 0 && _table.Value.TryGetValue(key, out var b))
        {
            bytes = b;
            mimeType = MimeOf(key);
            return true;
        }
        // On success, bytes refers to the cached array itself, not a copy.
        bytes = [];
        mimeType = "application/octet-stream";
        return false;
    }

    private static string Normalize(string name) => (name ?? "").Replace('\\', '/').Trim('/');

    private static Dictionary<string, byte[]> Load()
    {
        var asm = typeof(WebUiResources).Assembly;
        var table = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var res in asm.GetManifestResourceNames())
        {
            // Backslashes become slashes before matching, so both separators map to the same key:
            // "webui\css\app.css" is stored as "css/app.css".
            var n = res.Replace('\\', '/');
            if (!n.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) continue;
            using var s = asm.GetManifestResourceStream(res);
            if (s == null) continue;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            table[Normalize(n[Prefix.Length..])] = ms.ToArray();
        }
        return table;
    }

    private static string MimeOf(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".ico" => "image/x-icon",
        _ => "application/octet-stream"
    };
}
