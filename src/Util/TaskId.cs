using System.Security.Cryptography;

namespace ValneRo.Util;

/// <summary>
/// 任务 ID 生成器。
/// 格式为可读时间前缀 `{yyyyMMdd-HHmmss}` + 8 位密码学随机十六进制后缀（`RandomNumberGenerator`），
/// 使任务 ID 不可枚举。
/// </summary>
public static class TaskId
{
    public static string New()
    {
        Span<byte> buf = stackalloc byte[4];
        RandomNumberGenerator.Fill(buf);
        // Four random bytes become eight lowercase hex characters; the prefix uses local time, so
        // two IDs in the same second differ only by the suffix.
        return $"{DateTime.Now:yyyyMMdd-HHmmss}-{Convert.ToHexString(buf).ToLowerInvariant()}";
    }
}
