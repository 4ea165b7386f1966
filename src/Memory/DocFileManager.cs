/*
 * Writes knowledge documents as Markdown files with a quoted front-matter header under a base
 * directory, one subdirectory per category segment, and deletes them again while pruning folders
 * left empty. SaveDocAsync builds a cleaned file name from the title, or from a timestamp when the
 * title cleans to nothing. When the name clashes with a file this document does not own, it adds a
 * six-digit time suffix. It then stores the path relative to resolved "data" in doc.FilePath.
 * IsSameFile and DeleteDocFile resolve that stored path back under "data", so saving must happen
 * before either can match or remove the file.
 */
using System.Text;
using System.Text.RegularExpressions;
using ValneRo.Util;

namespace ValneRo.Memory;

/// <summary>
/// 将 KnowledgeDoc 保存为 .md 文件（Markdown + YAML front matter）
/// 目录结构：data/docs/{category_first_segment}/{category_second_segment}/.../{title}.md
/// category_path 示例："工作事项/XX项目" 或单层 "会议记录"
/// </summary>
public sealed class DocFileManager
{
    private string _baseDir;

    public DocFileManager(string? baseDir = null)
    {
        // A blank argument falls back to "data/docs", and the directory is created up front.
        _baseDir = !string.IsNullOrWhiteSpace(baseDir)
            ? PathResolver.Resolve(baseDir)
            : PathResolver.Resolve("data/docs");

        if (!Directory.Exists(_baseDir))
        {
            Directory.CreateDirectory(_baseDir);
        }
    }

    public string BaseDirectory => _baseDir;

    public void UpdateBaseDirectory(string newDir)
    {
        if (!string.IsNullOrWhiteSpace(newDir))
        {
            // Blank input leaves the current base unchanged.
            _baseDir = PathResolver.Resolve(newDir);
            if (!Directory.Exists(_baseDir))
            {
                Directory.CreateDirectory(_baseDir);
            }
        }
    }

    /// <summary>
    /// 保存文档到文件，返回相对于 data/ 的路径（如 "docs/工作事项/XX项目/标题.md"）
    /// </summary>
    public async Task<string> SaveDocAsync(KnowledgeDoc doc)
    {
        // 按 "/" 分割 category_path 为多级目录，每级独立清洗
        var segments = (doc.CategoryPath ?? "未分类")
            .Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
            .Select(SanitizePathSegment)
            .ToArray();

        // Example: "工作事项//XX项目" splits to two segments, while a path of only separators yields
        // none and falls back to "未分类".
        var category = segments.Length > 0 ? Path.Combine(segments) : "未分类";
        var subDir = Path.Combine(_baseDir, category);
        if (!Directory.Exists(subDir))
        {
            Directory.CreateDirectory(subDir);
        }

        var safeName = SanitizeFileName(doc.Title);
        if (string.IsNullOrWhiteSpace(safeName))
        {
            // The stamp has second precision, so two untitled saves in the same second pick the
            // same name and the second one goes through the clash handling below.
            safeName = "doc_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
        }

        var fullPath = Path.Combine(subDir, safeName + ".md");
        // A file at the target path that this document itself wrote earlier is overwritten in
        // place; only a file owned by something else triggers renaming.
        if (File.Exists(fullPath) && !IsSameFile(fullPath, doc.FilePath))
        {
            // 该文档此前已以带时间后缀的同名文件保存在同一目录时，沿用该文件
            var ownName = Path.GetFileName(doc.FilePath ?? "");
            // Example: title "周报" clashes, and doc.FilePath ends in "周报_093015.md" in this same
            // directory, so that name is reused with ".md" stripped by [..^3]. Otherwise a fresh
            // "周报_HHmmss" is built.
            safeName = Regex.IsMatch(ownName, "^" + Regex.Escape(safeName) + @"_\d{6}\.md$") && IsSameFile(Path.Combine(subDir, ownName), doc.FilePath)
                ? ownName[..^3]
                : $"{safeName}_{DateTime.Now:HHmmss}";
            fullPath = Path.Combine(subDir, safeName + ".md");
        }

        var markdown = BuildMarkdownWithFrontMatter(doc);
        await File.WriteAllTextAsync(fullPath, markdown, new UTF8Encoding(false));

        // 相对路径（相对于 data/）
        var relative = Path.GetRelativePath(PathResolver.Resolve("data"), fullPath)
            .Replace('\\', '/');
        // Storing the path on the document lets the next save recognise its own file through
        // IsSameFile.
        doc.FilePath = relative;
        return relative;
    }

    /// <summary>删除文档文件</summary>
    public void DeleteDocFile(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return;
        var fullPath = PathResolver.Resolve(Path.Combine("data", relativePath));
        if (File.Exists(fullPath))
        {
            try
            {
                File.Delete(fullPath);
                // 尝试清理空目录（从文件所在目录向上清理到 baseDir）
                var dir = Path.GetDirectoryName(fullPath);
                // Walks upward and deletes each directory left empty. It stops at the first
                // non-empty one, at _baseDir, or at the root.
                while (dir != null && !dir.Equals(_baseDir, StringComparison.OrdinalIgnoreCase) && Directory.Exists(dir))
                {
                    if (Directory.EnumerateFileSystemEntries(dir).Any())
                    {
                        break;
                    }
                    Directory.Delete(dir);
                    dir = Path.GetDirectoryName(dir);
                }
            }
            catch
            {
                // 删除失败时静默忽略
            }
        }
    }

    /// <summary>生成带 YAML front matter 的 Markdown 内容</summary>
    public static string BuildMarkdownWithFrontMatter(KnowledgeDoc doc)
    {
        var sb = new StringBuilder();
        sb.AppendLine("---");
        // Values are double-quoted and escaped so quotes, backslashes and newlines in a title
        // cannot break the header line.
        sb.AppendLine($"title: \"{EscapeYaml(doc.Title)}\"");
        sb.AppendLine($"category: \"{EscapeYaml(doc.CategoryPath)}\"");
        // Example: tags a and b become tags: ["a", "b"]. Null or empty tags write tags: [].
        if (doc.Tags is { Count: > 0 })
        {
            sb.AppendLine($"tags: [{string.Join(", ", doc.Tags.Select(t => "\"" + EscapeYaml(t) + "\""))}]");
        }
        else
        {
            sb.AppendLine("tags: []");
        }
        // Optional keys are left out entirely when blank.
        if (!string.IsNullOrWhiteSpace(doc.SourceRecordingId))
        {
            sb.AppendLine($"source_recording_id: \"{EscapeYaml(doc.SourceRecordingId)}\"");
        }
        if (!string.IsNullOrWhiteSpace(doc.RuleId))
        {
            sb.AppendLine($"rule_id: \"{EscapeYaml(doc.RuleId)}\"");
        }
        sb.AppendLine($"created_at: \"{doc.CreatedAt:yyyy-MM-dd HH:mm:ss}\"");
        sb.AppendLine($"updated_at: \"{doc.UpdatedAt:yyyy-MM-dd HH:mm:ss}\"");
        sb.AppendLine("---");
        sb.AppendLine();
        // The body is trimmed, so the file ends with exactly one newline after the content.
        sb.Append(doc.ContentMd?.Trim() ?? "");
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>检查目标路径指向的文件是否即为当前文档对应的文件</summary>
    private bool IsSameFile(string fullPath, string? docFilePath)
    {
        if (string.IsNullOrWhiteSpace(docFilePath)) return false;
        // The stored path is relative to "data", so it is resolved the same way SaveDocAsync built
        // it, then compared ignoring case.
        var existingFull = PathResolver.Resolve(Path.Combine("data", docFilePath));
        return string.Equals(fullPath, existingFull, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>清洗文件名（去掉非法字符 + 截断）</summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder();
        foreach (var c in name)
        {
            // The explicit checks cover characters rejected on Windows that
            // GetInvalidFileNameChars does not list on other platforms.
            sb.Append(invalid.Contains(c) || c == ':' || c == '*' || c == '?'
                || c == '"' || c == '<' || c == '>' || c == '|' || c == '/' || c == '\\'
                ? '_'
                : c);
        }
        var safe = sb.ToString().Trim().Trim('.', ' ');
        // Example: a 100-character title keeps only its first 80 characters.
        return safe.Length > 80 ? safe[..80] : safe;
    }

    /// <summary>清洗目录层级名称（单个分类段）</summary>
    private static string SanitizePathSegment(string segment)
    {
        var invalid = Path.GetInvalidPathChars()
            .Concat(Path.GetInvalidFileNameChars())
            .Distinct()
            .ToArray();
        var sb = new StringBuilder();
        foreach (var c in segment)
        {
            // Separators are not replaced here because segments were already split on them.
            sb.Append(invalid.Contains(c) || c == ':' || c == '*' || c == '?'
                || c == '"' || c == '<' || c == '>' || c == '|'
                ? '_'
                : c);
        }
        var safe = sb.ToString().Trim();
        // A segment made only of dots, such as "..", becomes "未分类", so it cannot name a parent
        // directory.
        return string.IsNullOrEmpty(safe) || safe.Trim('.').Length == 0 ? "未分类" : safe;
    }

    /// <summary>转义 YAML 字符串中的特殊字符</summary>
    private static string EscapeYaml(string? s)
    {
        // Newlines become spaces so each value stays on a single header line.
        return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ");
    }
}
