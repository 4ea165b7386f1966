/*
 * Writes memory records as Markdown files with YAML frontmatter under one memory root, and
 * regenerates an INDEX.md that links to them. The constructor resolves the root and creates the
 * four section folders, and every public writer calls EnsureDirectories again so that folders
 * removed at runtime come back. Daily digests become one file per date, and each project becomes a
 * folder of three files named through SanitizeFileName. Changelog entries are appended into that
 * same folder, and the index builds its links with the same sanitizer and folder names, so all of
 * these must stay in step. Saved records get their path relative to the data folder written back,
 * for the caller to persist.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValneRo.Util;

namespace ValneRo.Memory;

/// <summary>
/// 负责将抽取好的记忆、任务、决议等沉淀为结构化 Markdown 画像，
/// 并构建全局导航索引，供外部智能体（Dify/WorkBuddy/Codex）读取。
/// </summary>
public sealed class MemoryFileManager
{
    /// <summary>
    /// Assigned only in the constructor, and every folder and file path below is derived from it.
    /// </summary>
    private string _memoryDir;

    /// <summary>
    /// A null or blank argument falls back to "data/memory", and both cases go through
    /// PathResolver.Resolve. Folders are created right away, so constructing the manager touches
    /// the disk and can throw on I/O errors.
    /// </summary>
    public MemoryFileManager(string? memoryDir = null)
    {
        _memoryDir = !string.IsNullOrWhiteSpace(memoryDir) ? PathResolver.Resolve(memoryDir) : PathResolver.Resolve("data/memory");
        EnsureDirectories();
    }

    public string MemoryDirectory => _memoryDir;

    // 4 大核心区 (存储在记忆根目录下)
    public string DailyDirectory => Path.Combine(_memoryDir, "01_daily");
    public string MeetingsDirectory => Path.Combine(_memoryDir, "02_meetings");
    public string ProjectsDirectory => Path.Combine(_memoryDir, "03_projects");
    public string DocsDirectory => Path.Combine(_memoryDir, "04_docs");
    public string IndexPath => Path.Combine(_memoryDir, "INDEX.md");

    /// <summary>
    /// 确保 4 大核心目录已创建
    /// </summary>
    public void EnsureDirectories()
    {
        // Directory.CreateDirectory does nothing for a folder that already exists, so this can be
        // called before every write.
        Directory.CreateDirectory(_memoryDir);
        Directory.CreateDirectory(DailyDirectory);
        Directory.CreateDirectory(MeetingsDirectory);
        Directory.CreateDirectory(ProjectsDirectory);
        Directory.CreateDirectory(DocsDirectory);
    }

    /// <summary>
    /// 将每日日结备忘导出为带 YAML Frontmatter 的 Markdown 文件 (如 data/memory/01_daily/2026-05-23.md)
    /// </summary>
    public async Task<string> SaveDailyDigestAsync(DailyDigestRecord digest)
    {
        // Recreates the folders in case they were removed after construction.
        EnsureDirectories();
        // Date is used unchanged as the file name, so saving a second digest for the same date
        // overwrites the first.
        var fileName = $"{digest.Date}.md";
        var fullPath = Path.Combine(DailyDirectory, fileName);

        var sb = new StringBuilder();
        sb.AppendLine("---");
        // The hyphens are removed, so a yyyy-MM-dd date gives an id of the form digest_yyyyMMdd.
        sb.AppendLine($"id: digest_{digest.Date.Replace("-", "")}");
        sb.AppendLine($"type: daily_digest");
        sb.AppendLine($"date: {digest.Date}");
        // Backslashes and double quotes are escaped in the quoted YAML title, and line breaks
        // become spaces.
        sb.AppendLine($"title: \"{digest.Title.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ")}\"");
        sb.AppendLine($"user_id: {digest.UserId}");
        // zzz appends the local UTC offset, for example +08:00.
        sb.AppendLine($"updated_at: {digest.UpdatedAt:yyyy-MM-ddTHH:mm:sszzz}");
        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine(digest.ContentMd);

        // UTF-8 without a BOM, so the file's first bytes are the "---" frontmatter marker.
        await File.WriteAllTextAsync(fullPath, sb.ToString(), new UTF8Encoding(false));

        // 记录相对路径供 DB 持久化
        var relPath = Path.GetRelativePath(PathResolver.Resolve("data"), fullPath).Replace('\\', '/');
        // Mutates the caller's record, which it is then expected to persist.
        digest.FilePath = relPath;
        return relPath;
    }

    /// <summary>
    /// 将项目档案导出为独立项目文件夹 (如 data/memory/03_projects/项目名/requirements.md / decisions.md / changelog.md)
    /// </summary>
    public async Task<string> SaveProjectDossierAsync(ProjectRecord proj)
    {
        EnsureDirectories();
        // SanitizeFileName is also used by AppendProjectChangelogAsync and RebuildIndexAsync, so
        // all three resolve the same folder for one project name.
        var safeName = SanitizeFileName(proj.Name);
        var projDir = Path.Combine(ProjectsDirectory, safeName);
        if (!Directory.Exists(projDir))
        {
            Directory.CreateDirectory(projDir);
        }

        // 1. 写入 requirements.md
        var reqPath = Path.Combine(projDir, "requirements.md");
        var reqSb = new StringBuilder();
        reqSb.AppendLine("---");
        // The project name is quoted, with any inner double quotes backslash-escaped.
        reqSb.AppendLine($"project: \"{proj.Name.Replace("\"", "\\\"")}\"");
        reqSb.AppendLine($"type: project_requirements");
        reqSb.AppendLine($"status: {proj.Status}");
        reqSb.AppendLine($"updated_at: {proj.UpdatedAt:yyyy-MM-ddTHH:mm:sszzz}");
        reqSb.AppendLine("---");
        reqSb.AppendLine();
        // A blank section is replaced by a placeholder heading, so each file always has a body.
        reqSb.AppendLine(string.IsNullOrWhiteSpace(proj.RequirementsMd) 
            ? $"# {proj.Name} - 需求澄清与最新共识\n\n*(尚无需求澄清记录)*" 
            : proj.RequirementsMd);
        // The three files are written one after another, and each is fully replaced. If a later
        // write fails, the earlier files keep their new content and DirPath is not set.
        await File.WriteAllTextAsync(reqPath, reqSb.ToString(), new UTF8Encoding(false));

        // 2. 写入 decisions.md
        var decPath = Path.Combine(projDir, "decisions.md");
        var decSb = new StringBuilder();
        decSb.AppendLine("---");
        decSb.AppendLine($"project: \"{proj.Name.Replace("\"", "\\\"")}\"");
        decSb.AppendLine($"type: project_decisions");
        decSb.AppendLine($"updated_at: {proj.UpdatedAt:yyyy-MM-ddTHH:mm:sszzz}");
        decSb.AppendLine("---");
        decSb.AppendLine();
        decSb.AppendLine(string.IsNullOrWhiteSpace(proj.DecisionsMd) 
            ? $"# {proj.Name} - 架构决议与约定\n\n*(尚无决议记录)*" 
            : proj.DecisionsMd);
        await File.WriteAllTextAsync(decPath, decSb.ToString(), new UTF8Encoding(false));

        // 3. 写入 changelog.md
        var changelogPath = Path.Combine(projDir, "changelog.md");
        var clSb = new StringBuilder();
        clSb.AppendLine("---");
        clSb.AppendLine($"project: \"{proj.Name.Replace("\"", "\\\"")}\"");
        clSb.AppendLine($"type: project_changelog");
        clSb.AppendLine($"updated_at: {proj.UpdatedAt:yyyy-MM-ddTHH:mm:sszzz}");
        clSb.AppendLine("---");
        clSb.AppendLine();
        clSb.AppendLine(string.IsNullOrWhiteSpace(proj.ChangelogMd) 
            ? $"# {proj.Name} - 需求变更与决策历史\n\n*(尚无变更流水)*" 
            : proj.ChangelogMd);
        // This replaces the whole changelog with ChangelogMd, including lines added earlier by
        // AppendProjectChangelogAsync.
        await File.WriteAllTextAsync(changelogPath, clSb.ToString(), new UTF8Encoding(false));

        // This is the folder path, for example memory/03_projects/<sanitized name>, not a file
        // path.
        var relPath = Path.GetRelativePath(PathResolver.Resolve("data"), projDir).Replace('\\', '/');
        proj.DirPath = relPath;
        return relPath;
    }

    /// <summary>
    /// 追加一条项目变更流水记录至 changelog.md
    /// </summary>
    public async Task AppendProjectChangelogAsync(string projectName, string entry)
    {
        // Resolves the folder the same way SaveProjectDossierAsync does, so entries land beside
        // requirements.md and decisions.md.
        EnsureDirectories();
        var safeName = SanitizeFileName(projectName);
        var projDir = Path.Combine(ProjectsDirectory, safeName);
        if (!Directory.Exists(projDir))
        {
            Directory.CreateDirectory(projDir);
        }

        var changelogPath = Path.Combine(projDir, "changelog.md");
        var sb = new StringBuilder();
        // The header is written only when the file is new, and its updated_at is the current time.
        // Later appends leave an existing header untouched.
        if (!File.Exists(changelogPath))
        {
            sb.AppendLine("---");
            sb.AppendLine($"project: \"{projectName.Replace("\"", "\\\"")}\"");
            sb.AppendLine("type: project_changelog");
            sb.AppendLine($"updated_at: {DateTime.Now:yyyy-MM-ddTHH:mm:sszzz}");
            sb.AppendLine("---");
            sb.AppendLine();
            sb.AppendLine($"# {projectName} - 需求变更与决策历史");
            sb.AppendLine();
        }

        // Each entry is one bullet stamped to the minute in local time, and the entry text is
        // inserted as given.
        sb.AppendLine($"- **[{DateTime.Now:yyyy-MM-dd HH:mm}]**: {entry}");
        // AppendAllTextAsync creates the file when it is missing. No BOM is written, so a new file
        // still starts with "---".
        await File.AppendAllTextAsync(changelogPath, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// 重算并持久化记忆总索引 (INDEX.md)
    /// </summary>
    public async Task<string> RebuildIndexAsync(List<ProjectRecord> projects, List<DailyDigestRecord> recentDigests, List<RecordingRecord> recentMeetings)
    {
        EnsureDirectories();
        // Same path as IndexPath.
        var indexPath = Path.Combine(_memoryDir, "INDEX.md");
        var sb = new StringBuilder();

        sb.AppendLine("---");
        sb.AppendLine($"title: 随身记忆系统全局索引 (Memory Index)");
        // This timestamp changes on every rebuild, so the file content differs each time even when
        // the lists do not.
        sb.AppendLine($"generated_at: {DateTime.Now:yyyy-MM-ddTHH:mm:sszzz}");
        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("# 随身记忆系统与知识库总览 (Personal Memory Hub)");
        sb.AppendLine();
        sb.AppendLine("> 本索引供外部智能体（Dify / WorkBuddy / Codex / Cursor 等）以及人类快速导航全天候随身记忆、项目进展与经验规约。");
        sb.AppendLine();

        // 1. 项目导航
        sb.AppendLine("## 📁 活跃项目与长期档案 (Projects)");
        if (projects.Count == 0)
        {
            sb.AppendLine("- *(暂无活跃项目)*");
        }
        else
        {
            // Every project is listed, in the caller's order, with no limit.
            foreach (var p in projects)
            {
                // The links are relative to INDEX.md in the memory root. They only resolve if this
                // sanitized name matches the folder created by SaveProjectDossierAsync.
                var safeName = SanitizeFileName(p.Name);
                sb.AppendLine($"- **[{p.Name}](03_projects/{safeName}/requirements.md)** (状态: `{p.Status}`): {p.Description}");
                sb.AppendLine($"  - [需求与最新共识](03_projects/{safeName}/requirements.md) | [架构决议与约定](03_projects/{safeName}/decisions.md) | [变更演进流水](03_projects/{safeName}/changelog.md)");
            }
        }
        sb.AppendLine();

        // 2. 近期日结
        sb.AppendLine("## 📅 近期随身工作日志 (Recent Daily Digests)");
        if (recentDigests.Count == 0)
        {
            sb.AppendLine("- *(暂无日结记录)*");
        }
        else
        {
            // Only the first 14 digests in the caller's order are listed; nothing is sorted here,
            // so the caller must pass the newest first.
            foreach (var d in recentDigests.Take(14))
            {
                // The link is rebuilt from Date, not from FilePath, and matches the file name used
                // by SaveDailyDigestAsync.
                sb.AppendLine($"- **[{d.Date} 工作随身日志](01_daily/{d.Date}.md)**：{d.Title}");
            }
        }
        sb.AppendLine();

        // 3. 近期会议与需求澄清
        sb.AppendLine("## 🎙\uFE0F 重要会议与需求澄清 (Meetings & Specs)");
        if (recentMeetings.Count == 0)
        {
            sb.AppendLine("- *(暂无独立存档会议)*");
        }
        else
        {
            // Takes at most 10 meetings, again in the caller's order. They are listed without
            // links because this class writes no meeting files.
            foreach (var m in recentMeetings.Take(10))
            {
                var dateStr = m.CreatedAt.ToString("yyyy-MM-dd");
                // Only the exact value "requirement" gets the requirement label; any other value,
                // including null, is shown as a meeting.
                var modeIcon = m.RecordMode == "requirement" ? "【需求澄清】" : "【会议】";
                sb.AppendLine($"- {modeIcon} **{m.Title}** ({dateStr}) - 关联项目: `{m.Project ?? "无"}`");
            }
        }
        sb.AppendLine();

        // The whole index is rewritten on each call.
        await File.WriteAllTextAsync(indexPath, sb.ToString(), new UTF8Encoding(false));
        return indexPath;
    }

    /// <summary>
    /// Null or blank names give "". Otherwise, characters the OS rejects are replaced with '_', and
    /// the regex also replaces the Windows-reserved set, so the result is the same on platforms
    /// with fewer invalid characters. Then leading and trailing dots, spaces and underscores are
    /// trimmed. For example, "A/B: test?" becomes "A_B_ test_" and then "A_B_ test", and "???"
    /// becomes "". Different names can map to one result, such as "a?b" and "a:b", which both give
    /// "a_b".
    /// </summary>
    public static string SanitizeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "";
        }
        var invalidChars = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
        return Regex.Replace(safe, @"[\\/:\*\?""<>\|]", "_").Trim('.', ' ', '_');
    }
}
