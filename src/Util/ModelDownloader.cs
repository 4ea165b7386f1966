/*
 * Makes sure a model file exists on disk, and downloads it when it is missing or no larger than 1
 * MiB. EnsureModelAsync takes a size and an ordered URL list from the table, or builds a list from
 * the file name. It then tries each URL in turn through DownloadSingleUrlAsync, which resumes from
 * an existing .part file with a Range header and streams the body in StreamToPartFileAsync. All
 * attempts share one .part file, so a later mirror can continue where an earlier one stopped. The
 * .part file replaces the model path only after the size check passes.
 */
using System.Net;
using System.Net.Http.Headers;
using ValneRo.App;

namespace ValneRo.Util;

/// <summary>
/// 模型就绪管理器：在纯离线安装包启动时，静默、高速地拉取庞大的 moss-transcribe GGUF 模型文件。
/// </summary>
public static class ModelDownloader
{
    /// <summary>
    /// 模型元数据
    /// </summary>
    /// <param name="ExpectedSize">期望标准文件体积（字节），用于验证下载完整性</param>
    /// <param name="CandidateUrls">按优先级排列的候选直连下载地址备选池</param>
    public record ModelMeta(long ExpectedSize, string[] CandidateUrls);

    /// <summary>
    /// 标准 moss-transcribe 模型元数据表
    /// 包含文件体积（字节）及 3 个镜像源保障地址
    /// </summary>
    public static readonly Dictionary<string, ModelMeta> KnownModels = new(StringComparer.OrdinalIgnoreCase)
    {
        // q8_0 量化：mudler 镜像
        ["moss-transcribe-q8_0.gguf"] = new ModelMeta(
            986881024L,
            new[]
            {
                "https://models.example/models/moss-transcribe-q8_0.gguf",
                "https://hf-mirror.com/mudler/moss-transcribe.cpp-gguf/resolve/main/moss-transcribe-q8_0.gguf",
                "https://huggingface.co/mudler/moss-transcribe.cpp-gguf/resolve/main/moss-transcribe-q8_0.gguf",
            }),
        // q5_k 量化：mudler 镜像
        ["moss-transcribe-q5_k.gguf"] = new ModelMeta(
            648174592L,
            new[]
            {
                "https://models.example/models/moss-transcribe-q5_k.gguf",
                "https://hf-mirror.com/mudler/moss-transcribe.cpp-gguf/resolve/main/moss-transcribe-q5_k.gguf",
                "https://huggingface.co/mudler/moss-transcribe.cpp-gguf/resolve/main/moss-transcribe-q5_k.gguf",
            }),
    };
    /// <summary>
    /// 测试拦截钩子：当单元测试需要使用 MockHttpMessageHandler 时，注入此处
    /// 生产环境中保持 null，直接使用原生系统 HttpClientHandler 并禁用任何 Content-Encoding 自动解压。
    /// </summary>
    internal static HttpMessageHandler? TestHttpMessageHandler { get; set; }

    /// <summary>
    /// 模型下载实时进度详情条数据结构
    /// </summary>
    public sealed class ModelDownloadProgress
    {
        /// <summary>
        /// Fraction from 0 to 1; it stays 0 when the total size cannot be determined.
        /// </summary>
        public double Progress { get; set; }
        public double DownloadedMb { get; set; }
        public double TotalMb { get; set; }
        public double SpeedMb { get; set; }
        /// <summary>
        /// Whole seconds left at the last measured speed; 0 when the speed or total is unknown or
        /// nothing remains.
        /// </summary>
        public int EtaSeconds { get; set; }
        public string StatusText { get; set; } = "";
    }

    /// <summary>
    /// 确保本地存在所需的模型权重 GGUF 文件。如果不存在，自动执行大体积拉取与体积校验。
    /// 支持多镜像源依次轮询以及本地 .part 临时文件断点续传。
    /// </summary>
    public static async Task<bool> EnsureModelAsync(
        string modelPath,
        Action<double, string>? onProgress = null,
        Action<ModelDownloadProgress>? onProgressDetailed = null,
        CancellationToken ct = default)
    {
        // A blank path is the only case that returns false; every other outcome is true or an
        // exception.
        if (string.IsNullOrWhiteSpace(modelPath)) return false;

        if (File.Exists(modelPath))
        {
            var fi = new FileInfo(modelPath);
            // 主权重 GGUF 文件绝不可能小于 1MB。如果已下载一个极小体积的 HTML/JSON 错误页
            // 则视作文件损坏，要求重新走合法下载链路
            if (fi.Length > 1048576)
            {
                return true;
            }
            else
            {
                AppLog.Log($"[模型管理] 检测到本地模型文件过小 ({fi.Length} 字节)，视为损坏，将尝试重新获取: {modelPath}");
            }
        }

        var dir = Path.GetDirectoryName(modelPath);
        // 目标目录不存在时自动创建
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The table lookup ignores case, so a differently cased file name still gets its
        // registered size.
        var fileName = Path.GetFileName(modelPath);
        // 未登记的模型按 mudler GGUF 镜像推导候选直链
        if (!KnownModels.TryGetValue(fileName, out var meta))
        {
            // An ExpectedSize of 0 turns off the final size check and leaves the progress total to
            // the response headers.
            meta = new ModelMeta(
                0L,
                new[]
                {
                    $"https://models.example/models/{fileName}",
                    $"https://hf-mirror.com/mudler/moss-transcribe.cpp-gguf/resolve/main/{fileName}",
                    $"https://huggingface.co/mudler/moss-transcribe.cpp-gguf/resolve/main/{fileName}",
                });
        }

        // The .part name depends only on the model path, so a download interrupted in an earlier
        // run is resumed by the next call.
        var partPath = modelPath + ".part";
        // 生产环境强制绕过底层 Content-Encoding gzip 自动流式解压
        // 测试环境注入 MockHttpMessageHandler，绕过系统级 OS HttpClientHandler 因 gzip 断言本身 Bug 导致的测试崩溃
        var handler = TestHttpMessageHandler ?? new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.None
        };
        
        // The client disposes only a handler it created itself; an injected test handler is left
        // for its owner to dispose.
        using var client = new HttpClient(handler, disposeHandler: TestHttpMessageHandler is null);
        client.Timeout = TimeSpan.FromHours(2); // 支持长达 2 小时的超大文件持久下载
        AppLog.Log($"[模型管理] 未检测到本地模型: {fileName}");
        AppLog.Log($"[模型管理] 正在启动自适应高速下载 (预计大小: {(meta.ExpectedSize > 0 ? $"{meta.ExpectedSize / 1048576.0:F1} MB" : "按响应确定")})...");

        Exception? lastEx = null;

        // Mirrors are tried strictly in list order, and the first one that completes with the
        // right size ends the loop.
        foreach (var candidate in meta.CandidateUrls)
        {
            AppLog.Log($"[模型管理] 尝试下载源: {candidate}");
            try
            {
                var success = await DownloadSingleUrlAsync(client, candidate, partPath, meta.ExpectedSize, onProgress, onProgressDetailed, ct).ConfigureAwait(false);
                if (success)
                {
                    var fi = new FileInfo(partPath);
                    long actualLen = fi.Length;

                    // 体积校验
                    if (meta.ExpectedSize > 0 && actualLen != meta.ExpectedSize)
                    {
                        // This throw is caught below like any other failure, so the next mirror is
                        // tried. The oversized or short .part stays on disk, so the next attempt
                        // sends a Range from its length; an oversized file then draws a 416 and a
                        // restart.
                        throw new InvalidDataException($"下载文件体积 ({actualLen} 字节) 与预期标准体积 ({meta.ExpectedSize} 字节) 不符，可能未传完整");
                    }

                    // 原子改名，避免下载进程中崩溃造成的半成品被当作模型使用
                    File.Move(partPath, modelPath, true);
                    AppLog.Log($"[模型管理] 模型文件就绪并已通过校验: {modelPath} ({actualLen / 1048576.0:F1} MB)");
                    onProgress?.Invoke(1.0, "模型已就绪");
                    onProgressDetailed?.Invoke(new ModelDownloadProgress 
                    { 
                        Progress = 1.0, DownloadedMb = actualLen / 1048576.0, TotalMb = actualLen / 1048576.0, 
                        SpeedMb = 0, EtaSeconds = 0, StatusText = "模型已就绪" 
                    });
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation skips the remaining mirrors and leaves the .part file in place for
                // a later resume.
                throw; // 用户取消则立即终止下载
            }
            catch (Exception ex)
            {
                lastEx = ex;
                AppLog.Log($"[模型管理] 下载源失败 ({candidate}): {ex.Message}，尝试下一个备选源...");
            }
        }

        // Reached only when every candidate threw; lastEx holds the error from the last one tried.
        throw new InvalidOperationException($"未能成功下载模型文件 {fileName}（已尝试所有候选镜像源）。最后错误: {lastEx?.Message}。\n" +
            $"如果您处于离线环境，请手动从以下地址下载并放入 models/ 目录：\n{string.Join("\n", meta.CandidateUrls)}",
            lastEx);
    }

    /// <summary>
    /// 自适应单个 URL 下载核心函数
    /// </summary>
    private static async Task<bool> DownloadSingleUrlAsync(
        HttpClient client,
        string url,
        string partPath,
        long expectedSize,
        Action<double, string>? onProgress,
        Action<ModelDownloadProgress>? onProgressDetailed,
        CancellationToken ct)
    {
        // A .part file of 0 bytes sends no Range header and is rewritten from the start.
        long existingBytes = 0;
        if (File.Exists(partPath))
        {
            existingBytes = new FileInfo(partPath).Length;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existingBytes > 0)
        {
            request.Headers.Range = new RangeHeaderValue(existingBytes, null);
            AppLog.Log($"[模型管理] 检测到未完成分块，请求断点续传 (从 {existingBytes / 1048576.0:F1} MB 开始)...");
        }

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // instead of being buffered in memory.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        // A 416 usually means the .part file already reaches or passes the server's file end. The
        // partial file is deleted and a plain GET fetches everything again.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // 范围不合法或文件已损坏，强制重新拉取
            AppLog.Log($"[模型管理] 服务器返回 416 范围无效，将重置临时文件从头拉取...");
            File.Delete(partPath);
            existingBytes = 0;
            using var retryReq = new HttpRequestMessage(HttpMethod.Get, url);
            using var retryResp = await client.SendAsync(retryReq, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            retryResp.EnsureSuccessStatusCode();
            return await StreamToPartFileAsync(retryResp, partPath, existingBytes, expectedSize, onProgress, onProgressDetailed, ct).ConfigureAwait(false);
        }

        // Any 2xx passes. A 200 reply to a ranged request is handled downstream by truncating and
        // rewriting the file.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.PartialContent)
        {
            throw new HttpRequestException($"HTTP 请求失败: {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        return await StreamToPartFileAsync(response, partPath, existingBytes, expectedSize, onProgress, onProgressDetailed, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 读取网络响应流，写入本地 .part 断点续传临时文件
    /// </summary>
    private static async Task<bool> StreamToPartFileAsync(
        HttpResponseMessage response,
        string partPath,
        long existingBytes,
        long fallbackTotalSize,
        Action<double, string>? onProgress,
        Action<ModelDownloadProgress>? onProgressDetailed,
        CancellationToken ct)
    {
        // Bytes are appended only when some exist and the server answered 206. A 200 carries the
        // whole file, so Create truncates the old partial data.
        bool isPartial = response.StatusCode == HttpStatusCode.PartialContent;
        FileMode fileMode = (existingBytes > 0 && isPartial) ? FileMode.Append : FileMode.Create;

        // 推断文件总体积
        long totalBytes = -1;
        // The Content-Range total is the full file size; for example, "bytes 500-999/1000" gives
        // 1000 regardless of what was already kept.
        if (response.Content.Headers.ContentRange?.Length is long cr)
        {
            totalBytes = cr;
        }
        else if (response.Content.Headers.ContentLength is long cl)
        {
            // Content-Length counts only this body, so for a 206 the kept bytes are added: 400 MiB
            // kept plus a 200 MiB body gives 600 MiB.
            totalBytes = (isPartial ? existingBytes : 0) + cl;
        }
        else if (fallbackTotalSize > 0)
        {
            // The table size is used only when neither header gives a length; otherwise totalBytes
            // stays -1 and progress reports 0.
            totalBytes = fallbackTotalSize;
        }

        long bytesDownloaded = isPartial ? existingBytes : 0;
        var lastUpdateTime = DateTime.UtcNow;
        long lastUpdateBytes = bytesDownloaded;

        using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // FileShare.None keeps other writers off the .part file while it grows.
        using var fileStream = new FileStream(partPath, fileMode, FileAccess.Write, FileShare.None, 131072, useAsync: true);

        var buffer = new byte[131072]; // 128KB 吞吐缓冲
        int read;

        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            bytesDownloaded += read;

            // 带宽及速度测算
            var now = DateTime.UtcNow;
            var elapsed = now - lastUpdateTime;
            // && binds tighter than ||. A report goes out after at least one second, or on every
            // chunk once a known total is reached, so the final 100% is shown.
            if (elapsed.TotalSeconds >= 1.0 || bytesDownloaded >= totalBytes && totalBytes > 0)
            {
                double secs = elapsed.TotalSeconds;
                // Speed counts only the bytes since the previous report; for example, 5 MiB over
                // 1.25 s gives 4 MiB/s.
                double speedBytesPerSec = secs > 0 ? (bytesDownloaded - lastUpdateBytes) / secs : 0;
                double speedMbPerSec = speedBytesPerSec / 1048576.0;
                double progress = totalBytes > 0 ? (double)bytesDownloaded / totalBytes : 0;
                // Example: 100 MiB left at 4 MiB/s gives 25 seconds, truncated to a whole number.
                int etaSeconds = (speedBytesPerSec > 0 && totalBytes > bytesDownloaded) 
                    ? (int)((totalBytes - bytesDownloaded) / speedBytesPerSec) 
                    : 0;

                double dlMb = bytesDownloaded / 1048576.0;
                double totMb = totalBytes > 0 ? totalBytes / 1048576.0 : 0;

                string statusText = totalBytes > 0
                    ? $"[模型下载] {dlMb:F1} / {totMb:F1} MB ({progress * 100.0:F1}%) | 速度: {speedMbPerSec:F2} MB/s | 剩余约 {etaSeconds} 秒"
                    : $"[模型下载] 已下载 {dlMb:F1} MB | 速度: {speedMbPerSec:F2} MB/s";

                AppLog.Log(statusText);

                onProgress?.Invoke(progress, statusText);
                onProgressDetailed?.Invoke(new ModelDownloadProgress
                {
                    Progress = progress,
                    DownloadedMb = dlMb,
                    TotalMb = totMb,
                    SpeedMb = speedMbPerSec,
                    EtaSeconds = etaSeconds,
                    StatusText = statusText
                });

                // 刷新带宽窗口
                lastUpdateTime = now;
                // Both window markers move together, so the next speed sample starts from this
                // report.
                lastUpdateBytes = bytesDownloaded;
            }
        }

        // The flush finishes before the stream is disposed on return, so the length
        // EnsureModelAsync reads next is final.
        await fileStream.FlushAsync(ct).ConfigureAwait(false);
        return true;
    }
}
