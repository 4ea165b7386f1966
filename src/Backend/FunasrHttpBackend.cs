/*
 * Sends a WAV file to an HTTP transcription server as a multipart form and maps the sentence-level
 * reply into a BackendResult. The constructor fixes the base URL and creates one HttpClient with
 * the configured timeout. InitAsync runs the health probe before logging the connection.
 * CloseAsync disposes the shared client, so no further calls should follow it. The health probe
 * GETs /docs under a 3-second cap linked to the caller's token and fails only on server errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValneRo.App;
using ValneRo.Config;
using ValneRo.Http;

namespace ValneRo.Backend
{
    /// <summary>
    /// 通过 OpenAI 兼容 POST /v1/audio/transcriptions 调用 funasr-server 的后端实现。
    /// </summary>
    public sealed class FunasrHttpBackend : IBackend
    {
        private readonly BackendConfig _cfg;
        private readonly HttpClient _client;
        private readonly string _baseUrl;

        public FunasrHttpBackend(BackendConfig cfg)
        {
            _cfg = cfg;
            _baseUrl = string.IsNullOrEmpty(cfg.BaseUrl) ? "http://127.0.0.1:8300" : cfg.BaseUrl.TrimEnd('/');
            _client = new HttpClient { Timeout = cfg.TimeoutDuration() };
        }

        public string ID => "funasr-http";

        public async Task InitAsync(CancellationToken ct)
        {
            await HealthAsync(ct);
            AppLog.Log($"[funasr-http] connected: {_baseUrl} (model={_cfg.Model})");
        }

        /// <summary>
        /// A new capabilities object is built on each read, and MaxConcurrent 1 advertises one
        /// request at a time.
        /// </summary>
        public BackendCapabilities Capabilities => new()
        {
            ID = ID, Device = _cfg.Device, Diarization = true, Timestamps = true, Hotwords = false, Streaming = false, MaxConcurrent = 1,
        };

        public async Task<BackendResult> TranscribeAsync(BackendRequest req, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(req.WAVPath))
            {
                throw new InvalidOperationException("WAVPath 为空");
            }

            using var multipart = new MultipartFormDataContent();
            // When no model is configured, the fixed model name is sent.
            multipart.Add(new StringContent(_cfg.Model ?? "moss-transcribe-diarize"), "model");
            multipart.Add(new StringContent("verbose_json"), "response_format");
            // The file stream is owned by the StreamContent and is released when the multipart
            // content is disposed at the end of the method.
            var fileContent = new StreamContent(File.OpenRead(req.WAVPath));
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            multipart.Add(fileContent, "file", Path.GetFileName(req.WAVPath));

            using var httpReq = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/v1/audio/transcriptions")
            {
                Content = multipart,
            };

            // The elapsed time is wall-clock time around the send and the body read, so upload and
            // server time are included in DecodeSeconds.
            var start = DateTime.UtcNow;
            // ResponseContentRead buffers the whole body before returning, so the client timeout
            // also covers the download.
            using var resp = await _client.SendAsync(httpReq, HttpCompletionOption.ResponseContentRead, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            var elapsed = (DateTime.UtcNow - start).TotalSeconds;

            if (!resp.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"funasr-server 返回 {(int)resp.StatusCode}: {Truncate(body, 500)}");
            }

            // A JSON body that is literally null deserializes to null and throws here.
            var parsed = JsonSerializer.Deserialize<FunasrResponse>(body, JsonOptions.Compact)
                         ?? throw new InvalidOperationException("解析 funasr-server 响应失败");

            var sentences = parsed.SentenceInfo;
            // A missing or empty sentence list counts as a failure even when the reply carries
            // text.
            if (sentences is null || sentences.Count == 0)
            {
                throw new InvalidOperationException(
                    "funasr-server 未返回 sentence_info: " + Truncate(body, 500));
            }

            return new BackendResult
            {
                RawText = parsed.RawText,
                SentenceInfo = sentences,
                DecodeSeconds = elapsed,
                AudioSeconds = req.AudioSeconds,
                Device = _cfg.Device ?? "cpu",
            };
        }

        public async Task HealthAsync(CancellationToken ct)
        {
            // 注意：这里给探活加上独立的 3 秒超时，避免 GET /docs 阻塞主流程。
            using var healthCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            healthCts.CancelAfter(TimeSpan.FromSeconds(3));
            // Connection errors surface as HttpRequestException.
            using var resp = await _client.GetAsync(_baseUrl + "/docs", healthCts.Token);
            // Only a status of 500 or above fails the probe, so a 404 from a server without a
            // /docs page still counts as healthy.
            if ((int)resp.StatusCode >= 500)
            {
                throw new InvalidOperationException($"funasr-server 状态异常: {(int)resp.StatusCode}");
            }
        }

        public Task CloseAsync()
        {
            _client.Dispose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Example: a 600-character body becomes its first 500 characters plus "...", and shorter
        /// strings are returned unchanged.
        /// </summary>
        private static string Truncate(string s, int n) =>
            s.Length > n ? s[..n] + "..." : s;

        private sealed class FunasrResponse
        {
            public string? Text { get; set; }
            public string? RawText { get; set; }
            public List<Sentence>? SentenceInfo { get; set; }
        }
    }
}
