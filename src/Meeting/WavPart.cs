namespace ValneRo.Meeting;

/// <summary>一段 WAV 数据：要么从源 PCM 做区间复制（<see cref="IsSilence"/> == false），要么是合成的静音（IsSilence == true）。</summary>
public readonly record struct WavPart(long SourceStart, long Count, bool IsSilence = false)
{
    /// <summary>
    /// Silent parts ignore SourceStart and always store it as 0.
    /// </summary>
    public static WavPart Silence(long count) => new(0, count, true);
}
