namespace ValneRo.Meeting;

/// <summary>某一全局说话人的音频截取：标识（全局 ID）+ 样本区间。</summary>
/// <param name="GlobalId">全局说话人标识。</param>
/// <param name="StartSample">起始样本。</param>
/// <param name="SampleCount">样本数。</param>
public sealed record SpeakerSample(string GlobalId, long StartSample, long SampleCount)
{
    /// <summary>
    /// The end is exclusive: the sample range is [StartSample, EndSample).
    /// </summary>
    public long EndSample => StartSample + SampleCount;
}

/// <summary>某说话人样本在输出中的窗口：
/// <see cref="OutStart"/>/<see cref="OutCount"/> 为输出坐标。</summary>
public sealed record SampleWindow(SpeakerSample Sample, long OutStart, long OutCount)
{
    /// <summary>
    /// The end is exclusive in output coordinates, matching SpeakerSample.EndSample.
    /// </summary>
    public long OutEnd => OutStart + OutCount;
}
