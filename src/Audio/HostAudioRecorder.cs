/*
 * Captures microphone audio through NAudio's WASAPI capture in two independent modes that share
 * one lock. The continuous recorder downmixes and resamples the input to
 * AudioNormalizer.TargetRate, cuts the stream into WAV chunks at quiet points and queues each
 * chunk for transcription. The meeting recorder runs the same conversion but streams it into one
 * WAV file, whose header sizes are filled in when recording stops. Start/Stop bracket the first
 * mode, and StartMeeting with StopMeeting or CancelMeeting bracket the second. Capture callbacks
 * run on NAudio's capture thread and take _lock, so status reads see consistent values. A finished
 * chunk or meeting becomes a TaskEntry that is put into TaskStore and then submitted to TaskQueue.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ValneRo.Queue;
using ValneRo.App;

namespace ValneRo.Audio;

/// <summary>
/// 系统级后台长录音服务引擎
/// 完全抛离 WebView，通过 Windows CoreAudio (NAudio) 进程级直采麦克风，
/// 实施底层重采样 16kHz 单声道、实时物理音量监测、按静音断点切片并投放异步队列转写。
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class HostAudioRecorder : IDisposable
{
    private readonly TaskStore _store;
    private readonly TaskQueue _queue;
    private readonly string _uploadDir;
    private readonly string _backendId;

    /// <summary>
    /// Active capture for the continuous mode; null while stopped, which is what late callbacks
    /// check to bail out.
    /// </summary>
    private WasapiCapture? _capture;
    /// <summary>
    /// Guards every mutable field of both modes, including the buffers and the writers, against the
    /// capture threads and the public methods.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Mono 16-bit samples at AudioNormalizer.TargetRate for the chunk being built; its length is
    /// what decides when to slice.
    /// </summary>
    private readonly List<short> _chunkBuffer = [];
    /// <summary>
    /// Count of chunks written in the current session, reset by Start and used in both the file
    /// name and the task title.
    /// </summary>
    private int _chunkIndex = 0;
    private DateTime _sessionStartTime;
    private DateTime _lastSliceTime;
    private string? _deviceId;
    private string? _deviceName;
    private string? _location;
    /// <summary>
    /// Resampled samples that arrived in callbacks whose RMS reached the voice threshold since the
    /// last flush; a chunk needs MinVoiceSeconds of these to be kept.
    /// </summary>
    private int _voiceSamples = 0;

    /// <summary>分片入库所需的最少有效语音秒数。</summary>
    public const double MinVoiceSeconds = 5.0;

    /// <summary>
    /// Length in seconds at which a chunk is cut even with no quiet gap; it matches the upper clamp
    /// applied to sliceSeconds in Start.
    /// </summary>
    public const double MaxCapSec = 330.0;

    /// <summary>会议录制的最长秒数（45 分钟），随会议状态上报。</summary>
    public int MaxMeetingSeconds { get; set; } = 2700;

    private string? _language;
    private int _sliceSeconds = 300;
    private double _silenceBreakSeconds = 0.4;
    private double _volumeLevel = 0.0;
    private List<string> _hotwords = new();
    private bool _isRunning = false;

    // 人声断点状态
    private bool _isWaitingForBreak = false;
    /// <summary>
    /// Resampled samples from consecutive quiet callbacks; any loud callback resets it to zero.
    /// </summary>
    private int _consecutiveSilenceSamples = 0;
    /// <summary>
    /// Only a default; Start recomputes it from the clamped silenceBreakSeconds.
    /// </summary>
    private int _silenceBreakSamples = (int)(0.4 * AudioNormalizer.TargetRate); // 400ms 物理静音门限
    /// <summary>
    /// Fractional input-frame position carried across callbacks, so output spacing does not depend
    /// on how the device splits its buffers.
    /// </summary>
    private double _resamplePhase = 0.0;

    // 会议直录状态
    private WasapiCapture? _meetingCapture;
    /// <summary>
    /// _meetingFs and _meetingBw stay open for the whole meeting; they are closed by StopMeeting,
    /// by CancelMeeting or by a failed StartMeeting.
    /// </summary>
    private FileStream? _meetingFs;
    private BinaryWriter? _meetingBw;
    private string? _meetingTempPath;
    private string? _meetingTopic;
    private string? _meetingDeviceId;
    private string? _meetingDeviceName;
    private string? _meetingUserId;
    private List<string> _meetingHotwords = new();
    private string? _meetingLanguage;
    private DateTime _meetingStartTime;
    private double _meetingResamplePhase = 0.0;
    private double _meetingVolumeLevel = 0.0;
    /// <summary>
    /// Running total of PCM bytes written after the 44-byte header, used to fill in the RIFF and
    /// data sizes on stop.
    /// </summary>
    private long _meetingPcmBytesCount = 0;
    private bool _isMeetingRecording = false;

    public HostAudioRecorder(TaskStore store, TaskQueue queue, string uploadDir, string backendId)
    {
        _store = store;
        _queue = queue;
        _uploadDir = uploadDir;
        _backendId = backendId;
    }

    /// <summary>
    /// 枚举当前系统全部可录音麦克风输入设备
    /// </summary>
    public static List<AudioDeviceInfo> GetInputDevices()
    {
        // Returns an empty list on non-Windows or when enumeration throws, so callers never get an
        // exception from this method.
        var list = new List<AudioDeviceInfo>();
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return list;
        }
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var defaultId = "";
            try
            {
                // A failed default lookup is ignored and defaultId stays empty; the active devices
                // are still listed.
                defaultId = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)?.ID ?? "";
            }
            catch
            {
            }

            foreach (var endpoint in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                list.Add(new AudioDeviceInfo(endpoint.ID, endpoint.FriendlyName, endpoint.ID == defaultId));
            }
        }
        catch (Exception ex)
        {
            AppLog.Log("[HostRecorder] 枚举麦克风失败: " + ex.Message);
        }
        return list;
    }

    /// <summary>
    /// 获取后台引擎当前运行状态
    /// </summary>
    public AutoRecordStatus GetStatus()
    {
        lock (_lock)
        {
            // Elapsed time is measured from Start, not from the last slice, and is reported as 0
            // while stopped.
            var elapsed = _isRunning ? (DateTime.Now - _sessionStartTime).TotalSeconds : 0;
            return new AutoRecordStatus
            {
                IsRunning = _isRunning,
                DeviceId = _deviceId,
                DeviceName = _deviceName,
                Location = _location,
                SliceSeconds = _sliceSeconds,
                SilenceBreakSeconds = _silenceBreakSeconds,
                StartTime = _isRunning ? _sessionStartTime : null,
                ElapsedSeconds = Math.Round(elapsed, 1),
                ChunksCreated = _chunkIndex,
                CurrentVolume = Math.Round(_volumeLevel, 2),
                IsWaitingBreak = _isWaitingForBreak
            };
        }
    }

    /// <summary>
    /// 启动进程级直录引擎
    /// </summary>
    public void Start(string deviceId, int sliceSeconds = 300, string? location = null, List<string>? hotwords = null, string? language = null, double silenceBreakSeconds = 0.4)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new PlatformNotSupportedException("后台自动麦克风录音当前仅支持 Windows 平台。");
        }
        lock (_lock)
        {
            // A second Start while running is ignored, so its arguments are dropped rather than
            // applied.
            if (_isRunning) return;

            if (!Directory.Exists(_uploadDir))
            {
                Directory.CreateDirectory(_uploadDir);
            }

            _deviceId = deviceId;
            _location = location;
            // For example, sliceSeconds 10 becomes 15 and 600 becomes 330, which keeps the target
            // at or below MaxCapSec.
            _sliceSeconds = Math.Clamp(sliceSeconds, 15, 330); // 底层物理绝对硬性防线，坚如磐石
            _silenceBreakSeconds = Math.Clamp(silenceBreakSeconds, 0.2, 1.5);
            // The break length becomes a sample count at the target rate, so it can be compared
            // directly with _consecutiveSilenceSamples.
            _silenceBreakSamples = (int)(_silenceBreakSeconds * AudioNormalizer.TargetRate);
            _voiceSamples = 0;
            _hotwords = hotwords ?? new List<string>();
            _language = language;
            _chunkBuffer.Clear();
            _chunkIndex = 0;
            _sessionStartTime = DateTime.Now;
            _lastSliceTime = DateTime.Now;
            _resamplePhase = 0.0;
            _isWaitingForBreak = false;
            _consecutiveSilenceSamples = 0;

            using var enumerator = new MMDeviceEnumerator();
            MMDevice? device = null;
            if (!string.IsNullOrEmpty(deviceId))
            {
                try
                {
                    // An unknown or failing device ID is swallowed, and the code falls through to
                    // the default capture device.
                    device = enumerator.GetDevice(deviceId);
                }
                catch
                {
                }
            }
            device ??= enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            if (device == null)
            {
                throw new InvalidOperationException("未找到可用的麦克风输入设备。");
            }

            _deviceName = device.FriendlyName;
            // Handlers are attached before StartRecording; callbacks that arrive early wait on
            // _lock, which Start still holds.
            _capture = new WasapiCapture(device);
            _capture.DataAvailable += OnDataAvailable;
            _capture.RecordingStopped += OnRecordingStopped;
            _capture.StartRecording();
            _isRunning = true;
            AppLog.Log($"[HostRecorder] 后台自动录音已启动：设备 [{_deviceName}], 分片周期 {_sliceSeconds}s (人声断点平滑切片), 位置 [{_location ?? "未提供"}]");
        }
    }

    /// <summary>
    /// 物理停止录音，并将最后的尾巴分片同步入库
    /// </summary>
    public void Stop()
    {
        WasapiCapture? capture;
        lock (_lock)
        {
            if (!_isRunning || _capture == null) return;

            // Cleared first, so callbacks that are still running return at their unlocked check.
            _isRunning = false;
            try
            {
                // StopRecording errors are ignored so the tail is still flushed; with force false
                // it is dropped if shorter than one second or under MinVoiceSeconds of voice.
                _capture.StopRecording();
            }
            catch
            {
            }

            // 冲刷最后一段音频分片
            FlushCurrentChunk(force: false);
            // Taking the capture out of the field lets a callback that is waiting on the lock find
            // null and return.
            capture = _capture;
            _capture = null;
            _volumeLevel = 0.0;
            _isWaitingForBreak = false;
            _consecutiveSilenceSamples = 0;
            AppLog.Log($"[HostRecorder] 后台自动录音已停止。共产生 {_chunkIndex} 个分片。");
        }
        // Disposed outside the lock: Dispose joins the capture thread, whose callback may be
        // waiting for the lock; it finds _capture null and returns.
        capture.Dispose();
    }

    /// <summary>
    /// Converts each WASAPI buffer to mono, decimates it to the target rate into _chunkBuffer,
    /// updates the volume meter and the voice and silence counters, then decides whether to slice.
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Checked before taking the lock so that buffers arriving after Stop are skipped cheaply.
        if (!_isRunning || e.BytesRecorded == 0) return;

        lock (_lock)
        {
            // Null once Stop has detached the capture, so a callback that waited on the lock does
            // nothing.
            var fmt = _capture?.WaveFormat;
            if (fmt == null) return;

            var channels = fmt.Channels;
            var sampleRate = fmt.SampleRate;
            // For example, stereo 32-bit float gives 4 × 2 = 8 bytes per frame.
            var bytesPerFrame = fmt.BitsPerSample / 8 * channels;
            var buffer = e.Buffer;
            var bytesRecorded = e.BytesRecorded;
            // Integer division drops any trailing partial frame.
            var frameCount = bytesRecorded / bytesPerFrame;

            if (frameCount <= 0) return;

            // Input frames per output sample; for a device at three times TargetRate this is 3.0.
            double ratio = (double)sampleRate / AudioNormalizer.TargetRate;
            double sumSquares = 0;
            int newSamplesCount = 0;

            for (int i = 0; i < frameCount; i++)
            {
                var offset = i * bytesPerFrame;
                // Stays 0 for formats that are neither 32-bit nor 16-bit, so such frames add
                // silence.
                float sampleValue = 0f;

                // 读取原始音频并转换为单声道
                if (fmt.Encoding == WaveFormatEncoding.IeeeFloat || fmt.BitsPerSample == 32)
                {
                    float sum = 0;
                    for (int ch = 0; ch < channels; ch++)
                    {
                        // Any 32-bit format is read as IEEE float, and the channels are averaged
                        // into one mono value.
                        sum += BitConverter.ToSingle(buffer, offset + ch * 4);
                    }
                    sampleValue = sum / channels;
                }
                else if (fmt.BitsPerSample == 16)
                {
                    float sum = 0;
                    for (int ch = 0; ch < channels; ch++)
                    {
                        // 16-bit integers are scaled by 1/32768 into roughly -1..1 before
                        // averaging.
                        sum += BitConverter.ToInt16(buffer, offset + ch * 2) / 32768f;
                    }
                    sampleValue = sum / channels;
                }

                // Loudness is measured on every input frame, before decimation.
                sumSquares += sampleValue * sampleValue;

                _resamplePhase += 1.0;
                // Emits one sample each time the phase passes ratio. With ratio 3 every third
                // frame is kept (nearest-sample decimation with no filtering); with a ratio below
                // 1 the loop can emit a frame more than once.
                while (_resamplePhase >= ratio)
                {
                    // Scaled by 32767 and clamped, so values just above 1.0 saturate instead of
                    // wrapping.
                    var s16 = (short)Math.Clamp(sampleValue * 32767f, short.MinValue, short.MaxValue);
                    _chunkBuffer.Add(s16);
                    _resamplePhase -= ratio;
                    newSamplesCount++;
                }
            }

            double rms = Math.Sqrt(sumSquares / frameCount);
            // Exponential smoothing of a gain-boosted RMS: rms 0.05 boosts to 0.3, so from 0 the
            // level moves to 0.09, and any RMS of at least 1/6 reads as 1.0.
            _volumeLevel = _volumeLevel * 0.7 + Math.Min(1.0, rms * 6.0) * 0.3;

            // 人声断点门限检测 (RMS >= 0.018 视为人声)
            if (rms < 0.018)
            {
                // Quiet versus voiced is decided once per callback, so all samples from this
                // buffer count the same way.
                _consecutiveSilenceSamples += newSamplesCount;
            }
            else
            {
                _consecutiveSilenceSamples = 0;
                _voiceSamples += newSamplesCount;
            }

            // Chunk length is derived from buffered samples rather than wall-clock time.
            var elapsedSeconds = _chunkBuffer.Count / (double)AudioNormalizer.TargetRate;
            bool thresholdMet = elapsedSeconds >= _sliceSeconds;
            // With a 300 s target and a 0.4 s break, the cut happens at the first point after 300
            // s where quiet callbacks have added up to 0.4 s.
            bool shouldSlice = thresholdMet && _consecutiveSilenceSamples >= _silenceBreakSamples;
            // Continuous voice would otherwise never produce a break, so the chunk is cut at 330 s
            // regardless.
            bool forceSliceCap = elapsedSeconds >= MaxCapSec; // 长人声绝对兜底硬切防气球

            if (shouldSlice || forceSliceCap)
            {
                bool isForcedCap = forceSliceCap && !shouldSlice;
                AppLog.Log($"[HostRecorder] 触发切片：当前时长 {elapsedSeconds:F1}s (设定目标 {_sliceSeconds}s)，静音采样 {_consecutiveSilenceSamples} (5分30秒上限兜底强制切片: {isForcedCap})");
                // force true lets a chunk through even if it is under one second, although the
                // voice check inside can still drop it.
                FlushCurrentChunk(force: true);
            }
            else if (thresholdMet)
            {
                // Surfaced through GetStatus as IsWaitingBreak.
                _isWaitingForBreak = true; // 已达切片时长，等待静音断点
            }
            else
            {
                _isWaitingForBreak = false;
            }
        }
    }

    /// <summary>
    /// Either discards the buffered chunk or writes it to a WAV in _uploadDir and queues a
    /// transcription task. In both cases the break and voice counters start fresh for the next
    /// chunk.
    /// </summary>
    private void FlushCurrentChunk(bool force)
    {
        _isWaitingForBreak = false;
        _consecutiveSilenceSamples = 0;
        // 有效语音时长不足 MinVoiceSeconds 的分片直接丢弃
        var voiceSecs = _voiceSamples / (double)AudioNormalizer.TargetRate;
        // Reset before the decision, so a dropped chunk's voice time does not carry into the next
        // one.
        _voiceSamples = 0; // 重置，防止累积影响下段
        // The voice check comes first and drops the chunk even when force is true.
        if (voiceSecs < MinVoiceSeconds)
        {
            AppLog.Log($"[HostRecorder] 分片有效语音不足 5 秒 (仅 {voiceSecs:F2}s < {MinVoiceSeconds:F1}s)，静默丢弃不落盘不入库");
            _chunkBuffer.Clear();
            return;
        }
        // The one-second minimum applies only to unforced flushes, which is what Stop uses.
        if (_chunkBuffer.Count < AudioNormalizer.TargetRate && !force) // 少于 1 秒废弃
        {
            _chunkBuffer.Clear();
            return;
        }

        // The index is incremented before the write, so it is already advanced if writing fails.
        _chunkIndex++;
        var now = DateTime.Now;
        // A timestamp to the second plus a three-digit index (index 7 becomes 007) keeps names
        // distinct within the same second.
        var fileName = $"auto_{now:yyyyMMdd_HHmmss}_{_chunkIndex:D3}.wav";
        var filePath = Path.Combine(_uploadDir, fileName);

        // On any exception the error is only logged, and the samples stay in _chunkBuffer to be
        // included in the next flush.
        try
        {
            WriteWavFile(filePath, _chunkBuffer, AudioNormalizer.TargetRate);
            _chunkBuffer.Clear();
            _lastSliceTime = now;

            var fi = new FileInfo(filePath);
            // 强制落盘转写任务队列
            var title = $"随身记录_{now:yyyy-MM-dd HH:mm:ss} (分片#{_chunkIndex})";
            var req = new TaskRequest
            {
                SrcPath = filePath,
                Title = title,
                Location = _location,
                Hotwords = new List<string>(_hotwords),
                Language = _language
            };

            var entry = new TaskEntry(fileName, fi.Length, _backendId) { Request = req };
            // The entry is stored before it is submitted to the queue.
            _store.Put(entry);
            _queue.Submit(entry);
            AppLog.Log($"[HostRecorder] 切割分片 #{_chunkIndex} 成功，已入转写队列: {fileName} ({fi.Length / 1024} KB)");
        }
        catch (Exception ex)
        {
            AppLog.Log("[HostRecorder] 写入分片失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes a 44-byte PCM header for mono 16-bit audio followed by the samples, replacing any
    /// existing file.
    /// </summary>
    private static void WriteWavFile(string path, List<short> samples, int sampleRate)
    {
        int dataSize = samples.Count * 2;
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var bw = new BinaryWriter(fs);

        // RIFF Header
        bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // RIFF size is the file length minus 8: 16000 samples give dataSize 32000 and a field
        // value of 32036.
        bw.Write(36 + dataSize);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        bw.Write(16);                // Subchunk1Size (PCM)
        bw.Write((short)1);           // AudioFormat (PCM)
        bw.Write((short)1);           // NumChannels (mono)
        bw.Write(sampleRate);         // SampleRate
        bw.Write(sampleRate * 2);     // ByteRate
        bw.Write((short)2);           // BlockAlign
        bw.Write((short)16);          // BitsPerSample
        bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        bw.Write(dataSize);

        // Samples are packed into one array and written with a single call.
        var bytes = new byte[samples.Count * 2];
        // 逐个样本序列化为小端 (Little-Endian)
        for (int i = 0; i < samples.Count; i++)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2, 2), samples[i]);
        }
        bw.Write(bytes);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // Only logs; it does not clear _isRunning or release _capture.
        if (e.Exception != null)
        {
            AppLog.Log("[HostRecorder] 录音异常中止: " + e.Exception.Message);
        }
    }

    /// <summary>
    /// 获取当前会议录制实时状态
    /// </summary>
    public MeetingRecordStatus GetMeetingStatus()
    {
        lock (_lock)
        {
            // Reports 0 elapsed while idle; MaxSeconds is passed through from the property and is
            // not checked anywhere in this class.
            var elapsed = _isMeetingRecording ? (DateTime.Now - _meetingStartTime).TotalSeconds : 0;
            return new MeetingRecordStatus
            {
                IsRecording = _isMeetingRecording,
                Topic = _meetingTopic,
                DeviceId = _meetingDeviceId,
                DeviceName = _meetingDeviceName,
                StartTime = _isMeetingRecording ? _meetingStartTime : null,
                ElapsedSeconds = Math.Round(elapsed, 1),
                CurrentVolume = Math.Round(_meetingVolumeLevel, 2),
                MaxSeconds = MaxMeetingSeconds
            };
        }
    }

    /// <summary>
    /// 开启 WebView2 完全无关、绝对底层的硬件真直录会议
    /// </summary>
    public void StartMeeting(string? topic, string? deviceId = null, string? userId = null, List<string>? hotwords = null, string? language = null)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new PlatformNotSupportedException("底层硬件录音当前仅支持 Windows 平台。");
        }
        lock (_lock)
        {
            // Unlike Start, a second call throws instead of being ignored.
            if (_isMeetingRecording)
            {
                throw new InvalidOperationException("当前已有一场会议正在录制中，请先结束当前会议。");
            }

            var dir = _store.MeetingsDir;
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // A blank topic gets a timestamped default; any other topic is trimmed.
            var actualTopic = string.IsNullOrWhiteSpace(topic) ? $"会议_{DateTime.Now:yyyyMMdd_HHmmss}" : topic.Trim();
            // Six hex characters from a new GUID keep file names distinct when two meetings start
            // in the same second.
            var uniq = Guid.NewGuid().ToString("N")[..6];
            var fileName = $"meeting_{DateTime.Now:yyyyMMdd_HHmmss}_{uniq}.wav";
            _meetingTempPath = Path.Combine(dir, fileName);

            // 写入占位 WAV 头
            _meetingFs = new FileStream(_meetingTempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            // FileShare.Read lets other readers open the file while it grows.
            _meetingBw = new BinaryWriter(_meetingFs);
            _meetingBw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // Zero placeholders at offsets 4 and 40 are overwritten by StopMeeting.
            _meetingBw.Write(0); // Chunk size 占位
            _meetingBw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            _meetingBw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            _meetingBw.Write(16);
            _meetingBw.Write((short)1);
            _meetingBw.Write((short)1);
            _meetingBw.Write(AudioNormalizer.TargetRate);
            // 32000 is written as the byte-rate field, next to a BlockAlign of 2 and 16 bits per
            // sample.
            _meetingBw.Write(32000);
            _meetingBw.Write((short)2);
            _meetingBw.Write((short)16);
            _meetingBw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            _meetingBw.Write(0); // Data size 占位
            // Flushed so the header is on disk before any audio arrives.
            _meetingFs.Flush();

            _meetingTopic = actualTopic;
            _meetingDeviceId = deviceId;
            _meetingUserId = userId;
            _meetingHotwords = hotwords ?? new List<string>();
            _meetingLanguage = language;
            _meetingStartTime = DateTime.Now;
            _meetingResamplePhase = 0.0;
            _meetingVolumeLevel = 0.0;
            _meetingPcmBytesCount = 0;

            using var enumerator = new MMDeviceEnumerator();
            MMDevice? device = null;
            if (!string.IsNullOrEmpty(deviceId))
            {
                // As in Start, an unusable ID silently falls back to the default device.
                try { device = enumerator.GetDevice(deviceId); } catch { }
            }
            try
            {
                device ??= enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
                if (device == null)
                {
                    // Also reached through the catch below, which first closes the stream and then
                    // removes the file again.
                    CleanupMeetingFile();
                    throw new InvalidOperationException("未找到可用的麦克风硬件输入设备。");
                }

                _meetingDeviceName = device.FriendlyName;
                _meetingCapture = new WasapiCapture(device);
                _meetingCapture.DataAvailable += OnMeetingDataAvailable;
                _meetingCapture.RecordingStopped += OnMeetingRecordingStopped;
                _meetingCapture.StartRecording();
            }
            catch
            {
                // No device, or the device failed to start: the placeholder file is closed and
                // deleted so neither the stream nor the file is left behind.
                _meetingCapture?.Dispose();
                // Every meeting field that was opened is released and the file is deleted before
                // the exception is rethrown, so a failed start leaves no meeting in progress.
                _meetingCapture = null;
                _meetingBw.Close();
                _meetingFs.Close();
                _meetingBw = null;
                _meetingFs = null;
                CleanupMeetingFile();
                _meetingTempPath = null;
                throw;
            }
            // Set only after the capture has started, so a failed start keeps the recorder idle.
            _isMeetingRecording = true;

            AppLog.Log($"[HostRecorder] 会议底层直录已启动：议题 [{_meetingTopic}], 设备 [{_meetingDeviceName}]");
        }
    }

    /// <summary>
    /// Same conversion as OnDataAvailable but without slicing or voice tracking: each buffer is
    /// resampled and appended straight to the open meeting file.
    /// </summary>
    private void OnMeetingDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Checked without the lock so that callbacks after stop or cancel return early; the null
        // capture check inside the lock covers the race.
        if (!_isMeetingRecording || e.BytesRecorded == 0 || _meetingBw == null || _meetingFs == null) return;

        lock (_lock)
        {
            var fmt = _meetingCapture?.WaveFormat;
            if (fmt == null) return;

            var channels = fmt.Channels;
            var sampleRate = fmt.SampleRate;
            var bytesPerFrame = fmt.BitsPerSample / 8 * channels;
            var buffer = e.Buffer;
            var bytesRecorded = e.BytesRecorded;
            var frameCount = bytesRecorded / bytesPerFrame;

            if (frameCount <= 0) return;

            double ratio = (double)sampleRate / AudioNormalizer.TargetRate;
            double sumSquares = 0;
            // Capacity equals the input frame count, which covers the usual downsampling case
            // without growth.
            var resampledSamples = new List<short>(frameCount);

            for (int i = 0; i < frameCount; i++)
            {
                var offset = i * bytesPerFrame;
                float sampleValue = 0f;

                if (fmt.Encoding == WaveFormatEncoding.IeeeFloat || fmt.BitsPerSample == 32)
                {
                    float sum = 0;
                    for (int ch = 0; ch < channels; ch++) sum += BitConverter.ToSingle(buffer, offset + ch * 4);
                    sampleValue = sum / channels;
                }
                else if (fmt.BitsPerSample == 16)
                {
                    float sum = 0;
                    for (int ch = 0; ch < channels; ch++) sum += BitConverter.ToInt16(buffer, offset + ch * 2) / 32768f;
                    sampleValue = sum / channels;
                }

                sumSquares += sampleValue * sampleValue;

                _meetingResamplePhase += 1.0;
                while (_meetingResamplePhase >= ratio)
                {
                    var s16 = (short)Math.Clamp(sampleValue * 32767f, short.MinValue, short.MaxValue);
                    resampledSamples.Add(s16);
                    _meetingResamplePhase -= ratio;
                }
            }

            double rms = Math.Sqrt(sumSquares / frameCount);
            _meetingVolumeLevel = _meetingVolumeLevel * 0.7 + Math.Min(1.0, rms * 6.0) * 0.3;

            // An empty write is skipped, so buffers too short to cross the phase threshold add
            // nothing.
            if (resampledSamples.Count > 0)
            {
                var pcmBytes = new byte[resampledSamples.Count * 2];
                for (int i = 0; i < resampledSamples.Count; i++)
                    System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(pcmBytes.AsSpan(i * 2, 2), resampledSamples[i]);

                _meetingBw.Write(pcmBytes);
                // Must match the bytes written, since StopMeeting patches the header from this
                // count.
                _meetingPcmBytesCount += pcmBytes.Length;
            }
        }
    }

    /// <summary>
    /// 停止会议录音，回填真实 WAV 头，入转写库队列
    /// </summary>
    public TaskEntry StopMeeting()
    {
        // Ends the meeting, patches the header sizes and queues the file as a meeting task. It
        // throws if no meeting is running or the file is too short.
        lock (_lock)
        {
            if (!_isMeetingRecording || _meetingCapture == null || _meetingFs == null || _meetingBw == null)
            {
                throw new InvalidOperationException("当前没有正在进行的会议录音。");
            }

            // Cleared first, so callbacks that take the lock after this point return without
            // writing.
            _isMeetingRecording = false;
            try
            {
                _meetingCapture.StopRecording();
            }
            catch { }
            // Disposed on another thread: Dispose joins the capture thread, whose callback may be
            // waiting for this lock; once it gets it, it finds _meetingCapture null and returns.
            _ = Task.Run(_meetingCapture.Dispose);
            _meetingCapture = null;

            try
            {
                // 回填 WAV 头大小
                _meetingFs.Seek(4, SeekOrigin.Begin);
                // Offset 4 is the RIFF size: 320000 PCM bytes give 320036.
                _meetingBw.Write((int)(36 + _meetingPcmBytesCount));
                // Offset 40 is the data chunk size that follows "data" in the 44-byte header.
                _meetingFs.Seek(40, SeekOrigin.Begin);
                _meetingBw.Write((int)_meetingPcmBytesCount);
                _meetingFs.Flush();
            }
            finally
            {
                // Runs even if patching throws, so the file handle is always released.
                _meetingBw.Close();
                _meetingFs.Close();
                _meetingBw = null;
                _meetingFs = null;
            }

            var filePath = _meetingTempPath!;
            var fi = new FileInfo(filePath);
            // 32000 bytes is 16000 samples of 16-bit audio; anything shorter is deleted and
            // reported to the caller as an exception.
            if (!fi.Exists || _meetingPcmBytesCount < 32000) // 小于 1 秒废弃
            {
                CleanupMeetingFile();
                throw new InvalidOperationException("会议录音时长过短（小于 1 秒），已自动取消。");
            }

            var fileName = Path.GetFileName(filePath);
            var req = new TaskRequest
            {
                SrcPath = filePath,
                Title = _meetingTopic,
                Mode = "meeting",
                Topic = _meetingTopic,
                UserId = _meetingUserId ?? "user_default",
                Hotwords = new List<string>(_meetingHotwords),
                Language = _meetingLanguage
            };

            // The entry records the size of the patched file, header included.
            var entry = new TaskEntry(fileName, fi.Length, _backendId) { Request = req };
            _store.Put(entry);
            _queue.Submit(entry);

            AppLog.Log($"[HostRecorder] 会议底层直录已完成并入库：议题 [{_meetingTopic}], 文件 [{fileName}], 大小 [{fi.Length / 1024} KB]");
            // Cleared only on success; on the too-short path _meetingTempPath keeps its value
            // until the next StartMeeting overwrites it.
            _meetingTempPath = null;
            _meetingTopic = null;
            _meetingVolumeLevel = 0.0;
            return entry;
        }
    }

    /// <summary>
    /// 取消当前会议录制并静默清理文件
    /// </summary>
    public void CancelMeeting()
    {
        WasapiCapture? capture;
        lock (_lock)
        {
            // Quietly returns when no meeting is running, which is what lets Dispose call it
            // unconditionally.
            if (!_isMeetingRecording) return;

            _isMeetingRecording = false;
            try
            {
                _meetingCapture?.StopRecording();
            }
            catch { }
            capture = _meetingCapture;
            _meetingCapture = null;

            // Each handle is closed only if present, since a failed StopMeeting may already have
            // released them.
            if (_meetingBw != null)
            {
                _meetingBw.Close();
                _meetingBw = null;
            }
            if (_meetingFs != null)
            {
                _meetingFs.Close();
                _meetingFs = null;
            }

            // The meeting is discarded without creating a task.
            CleanupMeetingFile();
            _meetingTempPath = null;
            _meetingTopic = null;
            _meetingVolumeLevel = 0.0;
            AppLog.Log("[HostRecorder] 会议录音已放弃并删除临时文件。");
        }
        // Disposed outside the lock, as in Stop.
        capture?.Dispose();
    }

    private void CleanupMeetingFile()
    {
        // Delete errors are swallowed, so an undeletable file is silently left in place.
        if (!string.IsNullOrEmpty(_meetingTempPath) && File.Exists(_meetingTempPath))
        {
            try { File.Delete(_meetingTempPath); } catch { }
        }
    }

    private void OnMeetingRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception != null)
        {
            AppLog.Log("[HostRecorder] 会议录音异常中止: " + e.Exception.Message);
        }
    }

    public void Dispose()
    {
        // Stop flushes and queues any pending chunk, but a meeting still in progress is cancelled
        // and its file deleted rather than submitted.
        Stop();
        CancelMeeting();
    }
}
