/*
 * Resolves paths against a portable base folder, which is found lazily once and can be overridden
 * through BaseDir. Also normalizes separators, turns text into a file-name-safe token and forwards
 * the default thread count.
 */
using System.Runtime.InteropServices;

namespace ValneRo.Util;


public static class PathResolver
{
    private static string _baseDir;
    public static string BaseDir
    {
        // The folder is resolved on first read; assigning null makes the next read resolve it
        // again.
        get => _baseDir ??= ResolveBaseDir();
        set => _baseDir = value;
    }

    /// <summary>
    /// 解析便携目录：先检查 VALNERO_HOME，其次沿可执行文件向上找含 server.json 的目录，
    /// 最后回退到工作目录。
    /// </summary>
    public static string ResolveBaseDir()
    {
        // 1. VALNERO_HOME 环境变量（显式指定）
        var env = Environment.GetEnvironmentVariable("VALNERO_HOME");
        // VALNERO_HOME is ignored when its folder does not exist, and the lookup falls through to the
        // server.json search.
        if (!string.IsNullOrEmpty(env) && Directory.Exists(env))
            return Path.GetFullPath(env);

        // 2. 向上找含 server.json 的目录（最多 8 层）
        var dir = AppContext.BaseDirectory;
        // Checks the executable's folder and up to seven parents above it, and stops early at the
        // filesystem root.
        for (var i = 0; i < 8; i++)
        {
            if (File.Exists(Path.Combine(dir, "server.json")))
                return Path.GetFullPath(dir);
            var parent = Directory.GetParent(dir);
            if (parent == null) break;
            dir = parent.FullName;
        }

        // 3. 回退工作目录
        return Path.GetFullPath(Directory.GetCurrentDirectory());
    }

    public static string Resolve(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        // Rooted paths ignore BaseDir. Relative ones are joined to it, and GetFullPath collapses
        // segments such as "..".
        return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(BaseDir, path));
    }


    /// <summary>路径分隔符归一化：Windows 用反斜杠，Unix 用正斜杠。</summary>
    public static string NormalizeSeparators(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        return path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Example: "my model:v1" becomes "my_model_v1". The cut to 60 characters happens before
    /// trimming, so underscores at either end, including replaced characters, can make the result
    /// shorter.
    /// </summary>
    public static string SanitizeName(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var ch in s)
            sb.Append(char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '_');
        var r = sb.ToString();
        if (r.Length > 60) r = r[..60];
        return r.Trim('_');
    }

    public static int DefaultThreads() => ValneRo.Backend.GpuDetector.ResolveOptimalCpuThreads();
}
