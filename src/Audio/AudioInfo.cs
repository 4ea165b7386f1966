namespace ValneRo.Audio;

/// <summary>音频规范化结果（Channel/sources.py::NormalizedAudio）。</summary>
public sealed record AudioInfo(
    string Path,          // 规范化后的 16k mono PCM WAV
    double Seconds,       // 总时长
    bool Converted,       // 是否经过转码/重采样
    string Note           // ffmpeg / wav / http_direct / upload
);
