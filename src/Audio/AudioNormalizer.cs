/*
 * Turns any audio source into a 16 kHz mono 16-bit PCM WAV written under the temp directory. Paths
 * ending in .wav or .wave are decoded in-process: the header is read, channels are averaged, the
 * signal is linearly resampled and then written out. If that throws anything but cancellation, the
 * same source goes through an ffmpeg subprocess instead. The ffmpeg path comes from the
 * constructor, or FfmpegLocator finds it. Output names depend only on key and source stem, so a
 * repeat call with both equal overwrites the earlier file.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using ValneRo.App;
using ValneRo.Util;

namespace ValneRo.Audio;

/// <summary>统一音频入口：任意源 → 16k mono PCM WAV（内部一律用此格式，对齐 Channel/sources.py::AudioNormalizer）。</summary>
public sealed class AudioNormalizer
{
    /// <summary>
    /// Serves both as the resampler target and as the ffmpeg -ar argument.
    /// </summary>
    public const int TargetRate = 16000;

    private readonly string _ffmpeg;
    private readonly string _tempDir;

    public AudioNormalizer(string ffmpeg, string tempDir)
    {
        _ffmpeg = ffmpeg;
        _tempDir = tempDir;
    }

    /// <summary>
    /// Blocks on the async path and passes no cancellation token.
    /// </summary>
    public AudioInfo Normalize(string src, string key) =>
        NormalizeAsync(src, key).GetAwaiter().GetResult();

    public async Task<AudioInfo> NormalizeAsync(string src, string key, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // An empty key becomes "t", so the temp name still has a key segment.
        if (string.IsNullOrEmpty(key)) key = "t";

        if (IsWavPath(src))
        {
            // Cancellation is rethrown rather than triggering the ffmpeg fallback; any other
            // failure is only logged before falling through.
            try { return await NormalizeWavAsync(src, key, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { AppLog.Log("WAV 直接解析失败，改用 ffmpeg: " + ex.Message); }
        }
        return await NormalizeFfmpegAsync(src, key, ct);
    }

    private static bool IsWavPath(string p) =>
        Path.GetExtension(p).ToLowerInvariant() is ".wav" or ".wave";

    // ---- WAV ----
    private async Task<AudioInfo> NormalizeWavAsync(string src, string key, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await using var f = File.OpenRead(src);
        var h = WavReader.ReadHeader(f);
        if (h.Channels <= 0 || h.SampleRate <= 0 || h.Bits is not (8 or 16 or 24 or 32))
            throw new InvalidDataException($"不支持的 WAV 参数 rate={h.SampleRate} ch={h.Channels} bits={h.Bits}");
        f.Seek(h.DataOffset, SeekOrigin.Begin);
        int bytesPerFrame = h.Channels * h.Bits / 8;
        if (bytesPerFrame <= 0) throw new InvalidDataException("非法帧大小");
        // Clips DataSize to the bytes actually present. Example: a header claims 1,000,000 bytes
        // but only 600,000 follow the offset, so 600,000 are read.
        long remaining = f.CanSeek ? Math.Max(0, f.Length - h.DataOffset) : h.DataSize;
        long readable = Math.Min(h.DataSize, remaining);
        // A trailing partial frame is dropped. Example: stereo 16-bit gives 4 bytes per frame, so
        // 1003 bytes yield 250 frames and 1000 bytes.
        long nFrames = readable / bytesPerFrame;
        if (nFrames <= 0) throw new InvalidDataException("WAV 无音频数据");
        long needBytes = nFrames * bytesPerFrame;
        // The whole payload goes into one int-indexed byte array, hence this cap.
        if (needBytes > int.MaxValue) throw new InvalidDataException("音频数据超出单次内存解码上限 (2GB)");
        var raw = new byte[(int)needBytes];
        await f.ReadExactlyAsync(raw.AsMemory(0, raw.Length), ct);
        ct.ThrowIfCancellationRequested();

        var mono = new double[nFrames];
        for (long i = 0; i < nFrames; i++)
        {
            // Checks cancellation once every 65,536 frames rather than on each frame.
            if ((i & 0xFFFF) == 0) ct.ThrowIfCancellationRequested();
            double s = 0;
            for (int c = 0; c < h.Channels; c++)
            {
                int pos = (int)(i * bytesPerFrame + c * (h.Bits / 8));
                // Each sample maps to roughly [-1, 1). Unsigned 8-bit is centred on 128, and
                // 32-bit samples are read as float or integer according to IsFloat.
                double v = h.Bits switch
                {
                    16 => BinaryPrimitives.ReadInt16LittleEndian(raw.AsSpan(pos)) / 32768.0,
                    32 => h.IsFloat
                        ? SanitizeFinite(BitConverter.Int32BitsToSingle(
                            BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(pos))))
                        : BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(pos)) / 2147483648.0,
                    8 => (raw[pos] - 128) / 128.0,
                    24 => ReadInt24(raw, pos) / 8388608.0,
                    _ => 0.0,
                };
                s += v;
            }
            // Example: left 0.5 and right -0.5 average to 0.
            mono[i] = s / h.Channels;                   // 多声道降单
        }

        // Measured on source frames before resampling. Example: 441,000 frames at 44,100 Hz gives
        // 10 s.
        double duration = (double)nFrames / h.SampleRate;
        var data = Resampler.Linear(mono, h.SampleRate, TargetRate);
        var outPath = Path.Combine(_tempDir, TmpName(src, key, ".wav"));
        WavWriter.WritePcm16(outPath, data, TargetRate);
        // Converted is false only for a source already at 16 kHz mono, whatever its bit depth.
        return new AudioInfo(outPath, duration, h.SampleRate != TargetRate || h.Channels != 1,
            $"wav {h.SampleRate}Hz {h.Channels}ch {h.Bits}bit");
    }

    // ---- ffmpeg ----

    private static readonly Regex FfmpegDurationRe =
        new(@"Duration:\s*(\d+):(\d+):(\d+\.\d+)");

    private async Task<AudioInfo> NormalizeFfmpegAsync(string src, string key, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var ff = _ffmpeg;
        // Passing null makes the locator skip its configured-path step.
        if (string.IsNullOrEmpty(ff)) ff = FfmpegLocator.Find(null) ?? "";
        if (string.IsNullOrEmpty(ff))
            throw new InvalidOperationException(
                $"未找到 ffmpeg：{Path.GetFileName(src)} 不是可直接解析的 PCM WAV，无法解码。\n" +
                "请在 server.json 里配置 ffmpeg 路径，或把 ffmpeg 放到程序目录的 bin/ 下");

        var outPath = Path.Combine(_tempDir, TmpName(src, key, ".wav"));
        var psi = new ProcessStartInfo(ff)
        {
            RedirectStandardError = true, StandardErrorEncoding = System.Text.Encoding.UTF8,
            UseShellExecute = false, CreateNoWindow = true,
        };
        // -nostdin keeps ffmpeg from reading console input, and -y overwrites an existing output.
        // -vn drops video, and the remaining flags force mono, 16 kHz and pcm_s16le.
        psi.ArgumentList.Add("-nostdin"); psi.ArgumentList.Add("-y");
        psi.ArgumentList.Add("-i"); psi.ArgumentList.Add(src);
        psi.ArgumentList.Add("-vn"); psi.ArgumentList.Add("-ac"); psi.ArgumentList.Add("1");
        psi.ArgumentList.Add("-ar"); psi.ArgumentList.Add(TargetRate.ToString());
        psi.ArgumentList.Add("-c:a"); psi.ArgumentList.Add("pcm_s16le");
        psi.ArgumentList.Add(outPath);

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("无法启动 ffmpeg");
        try
        {
            // Stderr is drained before the exit wait so a full pipe cannot stall ffmpeg.
            var stderrTask = proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            var stderr = await stderrTask;
            if (proc.ExitCode != 0)
                throw new InvalidOperationException($"ffmpeg 转码失败 (exit {proc.ExitCode})\n{stderr}");

            double dur = 0;
            var m = FfmpegDurationRe.Match(stderr);
            // Parses ffmpeg's "Duration: HH:MM:SS.ss" line; for example, 00:01:02.50 gives 62.5 s.
            // Duration stays 0 if no such line is found.
            if (m.Success
                && int.TryParse(m.Groups[1].Value, out var hh)
                && int.TryParse(m.Groups[2].Value, out var mm)
                && double.TryParse(m.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var ss))
                dur = hh * 3600 + mm * 60 + ss;
            return new AudioInfo(outPath, dur, true, "ffmpeg");
        }
        catch (OperationCanceledException)
        {
            // On cancellation the process tree is killed and the partial output deleted, each step
            // ignoring its own errors, and the exception is rethrown.
            try { proc.Kill(entireProcessTree: true); } catch { }
            try { if (File.Exists(outPath)) File.Delete(outPath); } catch { }
            throw;
        }
    }

    private static string TmpName(string src, string key, string ext)
    {
        var stem = Path.GetFileNameWithoutExtension(src);
        // Both key and stem are sanitized before they form the file name.
        return $"norm_{PathResolver.SanitizeName(key)}_{PathResolver.SanitizeName(stem)}{ext}";
    }

    /// <summary>把 WAV 里的 NaN/Inf 浮点样本归零（垃圾数据防护）。</summary>
    private static double SanitizeFinite(float v) => (float.IsNaN(v) || float.IsInfinity(v)) ? 0.0 : v;

    /// <summary>读取 24 位小端有符号样本（符号位扩展到 32 位）。</summary>
    private static int ReadInt24(byte[] raw, int pos)
    {
        int w = raw[pos] | raw[pos + 1] << 8 | raw[pos + 2] << 16;
        // Sign-extends bit 23. Example: bytes FF FF FF give 0xFFFFFF, which becomes -1.
        return (w & 0x800000) != 0 ? w | unchecked((int)0xFF000000) : w;
    }
}

/// <summary>ffmpeg 可执行路径探测，对齐 Channel/sources.py::find_ffmpeg 多级查找。</summary>
public static class FfmpegLocator
{
    public static string? Find(string? configured)
    {
        // A configured path counts only if the file exists, and it is returned as a full path.
        if (!string.IsNullOrEmpty(configured) && File.Exists(configured))
            return Path.GetFullPath(configured);

        var exeName = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        // A copy under bin/ in the base directory beats anything on PATH.
        var local = Path.Combine(PathResolver.BaseDir, "bin", exeName);
        if (File.Exists(local)) return local;

        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // PATH entries are tried in order with blanks skipped; the first existing file wins.
        foreach (var dir in path.Split(Path.PathSeparator))
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            var full = Path.Combine(dir.Trim(), exeName);
            if (File.Exists(full)) return Path.GetFullPath(full);
        }
        return null;
    }
}
