/*
 * HTTP endpoint handlers and helpers that belong to the HTTP API server class. They cover JSON and
 * error responses, listen-address parsing, LAN endpoint discovery, recording history (list,
 * detail, delete, speaker aliases, audio streaming, refine, search) and storage settings. Summary
 * and requirement extraction run as background tasks kept in concurrent dictionaries keyed by
 * recording id, and failures go into matching error dictionaries. The detail handler reads those
 * same dictionaries to report progress, so a client can start a job with async=1 and follow it
 * through the detail response. Every handler answers through WriteJson or WriteError, so all
 * bodies share one JSON shape and one set of serializer options.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using ValneRo.App;
using ValneRo.Config;
using ValneRo.Llm;
using ValneRo.Memory;
using ValneRo.Queue;
using ValneRo.Storage;
using ValneRo.Transcript;
using ValneRo.Util;

namespace ValneRo.Http;

public sealed partial class HttpApiServer {
	/// <summary>
	/// The status code is set before WriteAsJsonAsync starts the body, because it can no longer
	/// change once the response has begun. Serialization uses the compact options and stops if the
	/// client aborts the request.
	/// </summary>
	private static async Task WriteJson(HttpContext ctx, int status, object value) {
		ctx.Response.StatusCode = status;
		await ctx.Response.WriteAsJsonAsync(value, JsonOptions.Compact, ctx.RequestAborted);
	}

	/// <summary>
	/// Logs every error status except 404, so lookups of missing records do not fill the log. The
	/// body is always shaped as {"error":{"type":...,"message":...}}.
	/// </summary>
	private static async Task WriteError(HttpContext ctx, int status, string type, string message) {
		if (status >= 400 && status != 404) {
			AppLog.Log($"[HTTP {status}] {ctx.Request.Method} {ctx.Request.Path} - {type}: {message}");
		}
		await WriteJson(ctx, status, new { error = new { type, message } });
	}

	/// <summary>
	/// The audio/ and video/ prefixes match in any case and with parameters, but octet-stream must
	/// match exactly: "application/octet-stream; x=1" is not treated as raw audio.
	/// </summary>
	private static bool IsRawAudioUpload(string contentType) {
		// 裸格式：音频 MIME、video/*、或 octet-stream
		return contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
			|| contentType == "application/octet-stream"
			|| contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>裸上传时根据 MIME 类型推断临时扩展名。</summary>
	private static string ExtFromContentType(string ct) {
		// A table of known audio MIME types, case-insensitive, mapped to temporary file
		// extensions.
		var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
			["audio/wav"] = ".wav", ["audio/x-wav"] = ".wav",
			["audio/mpeg"] = ".mp3", ["audio/mp4"] = ".m4a",
			["audio/aac"] = ".aac", ["audio/flac"] = ".flac",
			["audio/ogg"] = ".ogg", ["audio/webm"] = ".webm"
		};
		// Drops parameters before lookup, so "audio/ogg; codecs=opus" becomes "audio/ogg" and maps
		// to ".ogg".
		ct = ct.Split(';')[0].Trim();
		return map.TryGetValue(ct, out var ext) ? ext : ".wav";
	}

	private static (IPAddress Address, int Port) ParseListen(string listen) {
		var idx = listen.LastIndexOf(':');
		var hostPart = idx < 0 ? "127.0.0.1" : listen[..idx];
		var portPart = idx < 0 ? listen : listen[(idx + 1)..];
		// A port that is non-numeric or outside 0–65535 becomes 8765. Port 0 passes this check,
		// but ResolvePort later replaces it.
		var port = int.TryParse(portPart, out var p) && p is >= 0 and <= 65535 ? p : 8765;
		var ip = IPAddress.TryParse(hostPart, out var parsed)
			? parsed
			: hostPart is "*" or "0.0.0.0"
				? IPAddress.Any
				: hostPart.Equals("localhost", StringComparison.OrdinalIgnoreCase)
					? IPAddress.Loopback
					: IPAddress.Loopback;
		return (ip, port);
	}

	/// <summary>
	/// Days fold into hours because TotalHours is used: 26h5m prints "26h 5m", 90 seconds prints
	/// "1m 30s" and 42 seconds prints "42s".
	/// </summary>
	private static string FormatUptime(TimeSpan ts) {
		if (ts.TotalHours >= 1) {
			return $"{(int)ts.TotalHours}h {ts.Minutes}m";
		}
		if (ts.TotalMinutes >= 1) {
			return $"{ts.Minutes}m {ts.Seconds}s";
		}
		return $"{ts.Seconds}s";
	}

	/// <summary>获取本机首个局域网可访问的 IPv4 地址（便于提示用户通过 WiFi 访问）。</summary>
	public static string? GetLanAddress() {
		// GetLanEndpoints already skips loopback addresses, so a 127.x entry can only be its
		// fallback. That fallback is returned only when nothing else was found.
		var endpoints = GetLanEndpoints();
		var best = endpoints.FirstOrDefault(e => !e.Ip.StartsWith("127.", StringComparison.Ordinal));
		if (best != null) {
			return best.Ip;
		}
		return endpoints.FirstOrDefault()?.Ip;
	}

	/// <summary>获取本机所有可用的局域网 IPv4 端点列表（供管理台展示多选）。</summary>
	public static List<NetworkEndpoint> GetLanEndpoints() {
		var list = new List<NetworkEndpoint>();
		// Each IP appears once. When two interfaces report the same address, the first interface's
		// name and description are kept.
		var seenIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Any exception during enumeration is logged, and the endpoints gathered so far are still
		// returned.
		try {
			foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()) {
				// Interfaces that are down or loopback are skipped before their addresses are
				// read.
				if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) {
					continue;
				}
				var ipProps = ni.GetIPProperties();
				foreach (var addr in ipProps.UnicastAddresses) {
					// Only IPv4 addresses are listed.
					if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) {
						continue;
					}
					if (IPAddress.IsLoopback(addr.Address)) {
						continue;
					}
					var ipStr = addr.Address.ToString();
					// 忽略链路本地地址
					if (ipStr.StartsWith("169.254.", StringComparison.Ordinal)) {
						continue;
					}
					if (seenIps.Add(ipStr)) {
						var name = ni.Name;
						var description = ni.Description;
						list.Add(new NetworkEndpoint(ipStr, name, description));
					}
				}
			}
		} catch (Exception ex) {
			AppLog.Log($"[网络端点获取异常] {ex.Message}");
		}

		// 兜底：如果没有检测到任何端点，提供回环地址（至少指向 localhost）
		if (list.Count == 0 && !seenIps.Contains("127.0.0.1")) {
			list.Add(new NetworkEndpoint("127.0.0.1", "本机回环 (Localhost)", "Loopback Interface"));
		}
		return list;
	}

	/// <summary>解析当前真实监听端口（兼容 listen_network 时的 BoundAddress）。</summary>
	private int ResolvePort() {
		// The address actually bound at startup wins over the configured string, because it
		// reflects the port that really took effect.
		if (!string.IsNullOrEmpty(BoundAddress) && Uri.TryCreate(BoundAddress, UriKind.Absolute, out var uri) && uri.Port > 0) {
			return uri.Port;
		}
		var (_, parsedPort) = ParseListen(_cfg.Listen);
		return parsedPort > 0 ? parsedPort : 8765;
	}

	private async Task HandleApiSystemNetworkEndpoints(HttpContext ctx) {
		var endpoints = GetLanEndpoints();
		var port = ResolvePort();
		// Each label is "name (ip)", or just the IP when the interface name is blank.
		await WriteJson(ctx, 200, new {
			port = port,
			listenNetwork = _cfg.ListenNetwork,
			endpoints = endpoints.Select(e => new {
				ip = e.Ip,
				label = string.IsNullOrWhiteSpace(e.Name) ? e.Ip : $"{e.Name} ({e.Ip})",
				name = e.Name,
				description = e.Description
			}).ToList()
		});
	}

	// ====== 历史记录 API 实现 ======

	private async Task HandleApiRecordsList(HttpContext ctx) {
		// With no repository the handler still answers 200 with empty lists, so the list view
		// renders instead of failing.
		if (_repo == null) {
			await WriteJson(ctx, 200, new { items = Array.Empty<object>(), records = Array.Empty<object>(), total = 0 });
			return;
		}

		var q = ctx.Request.Query["q"].ToString();
		int limit = 50;
		// limit defaults to 50 and is capped at 200. A non-positive or non-numeric limit keeps 50,
		// and a negative offset keeps 0.
		if (int.TryParse(ctx.Request.Query["limit"], out var l) && l > 0) limit = Math.Min(l, 200);
		int offset = 0;
		if (int.TryParse(ctx.Request.Query["offset"], out var o) && o >= 0) offset = o;

		// 兼容前端分页参数格式
		if (int.TryParse(ctx.Request.Query["page"], out var page) && int.TryParse(ctx.Request.Query["page_size"], out var pageSize) && pageSize > 0) {
			limit = Math.Min(pageSize, 200);
			// page 0 or a negative page clamps to offset 0. The offset uses the already capped
			// limit, so page=2 with page_size=500 gives offset 200.
			offset = Math.Max(0, (page - 1) * limit);
		}

		string? kw = string.IsNullOrWhiteSpace(q) ? null : q;
		var modeStr = ctx.Request.Query["mode"].ToString();
		string? mode = string.IsNullOrWhiteSpace(modeStr) ? null : modeStr.Trim();
		// The X-User-Id header takes precedence over the user_id query parameter.
		var userIdStr = ctx.Request.Headers["X-User-Id"].ToString();
		if (string.IsNullOrWhiteSpace(userIdStr)) {
			userIdStr = ctx.Request.Query["user_id"].ToString();
		}
		string? uid = string.IsNullOrWhiteSpace(userIdStr) ? null : userIdStr.Trim();
		var projStr = ctx.Request.Query["project"].ToString();
		string? proj = string.IsNullOrWhiteSpace(projStr) ? null : projStr.Trim();
		// Count and list receive the same filters, so total describes the whole filtered set while
		// items holds only the current page.
		var total = await _repo.CountRecordingsAsync(kw, mode, uid, proj);
		var items = await _repo.ListRecordingsAsync(kw, mode, limit, offset, uid, proj);
		// The same list is sent under both "items" and "records".
		await WriteJson(ctx, 200, new { items = items, records = items, total = total });
	}

	private async Task HandleApiRecordDetail(HttpContext ctx) {
		// A missing route value casts to null and then becomes "".
		string id = (string)ctx.Request.RouteValues["id"]! ?? "";
		if (_repo == null) {
			await WriteError(ctx, 404, "not_found", "记忆库未启用");
			return;
		}

		var detail = await _repo.GetRecordingDetailAsync(id);
		if (detail == null) {
			await WriteError(ctx, 404, "not_found", $"录音记录 {id} 不存在");
			return;
		}

		// 尝试动态绑定模型标识
		var entry = _store.Get(id);
		detail.Model = entry?.Snapshot().Model ?? _modelId;
		// These flags and errors come from the background-task dictionaries filled by the
		// summarize and extract handlers, not from the database.
		detail.IsSummarizing = _activeSummarizingTasks.ContainsKey(id);
		detail.IsExtractingRequirements = _activeExtractingReqTasks.ContainsKey(id);
		if (_summarizingErrors.TryGetValue(id, out var err)) {
			detail.SummarizeError = err;
		}
		if (_extractingReqErrors.TryGetValue(id, out var reqErr)) {
			detail.ExtractRequirementsError = reqErr;
		}
		await WriteJson(ctx, 200, detail);
	}

	private async Task HandleApiRecordDelete(HttpContext ctx) {
		string id = (string)ctx.Request.RouteValues["id"]! ?? "";
		if (_repo != null) {
			// 从库中删除，获取音频物理路径
			var audioPath = await _repo.DeleteRecordingAsync(id);
			if (!string.IsNullOrEmpty(audioPath) && File.Exists(audioPath)) {
				try {
					// Any failure while deleting the file is swallowed, so the record is still
					// removed and the request still succeeds.
					File.Delete(audioPath);
				} catch {
					// 忽略无权限删除报错
				}
			}
		}
		// The in-memory entry is cleared even without a repository. The response is ok=true even
		// when the id did not exist.
		_store.Delete(id); // 内存态兜底清除
		await WriteJson(ctx, 200, new { ok = true, id = id });
	}

	private async Task HandleApiRecordAlias(HttpContext ctx) {
		string id = (string)ctx.Request.RouteValues["id"]! ?? "";
		if (_repo == null) {
			await WriteError(ctx, 400, "bad_request", "记忆库未启用");
			return;
		}

		using var sr = new StreamReader(ctx.Request.Body, Encoding.UTF8);
		var json = await sr.ReadToEndAsync(ctx.RequestAborted);
		// An empty body is treated as "{}" and ends in the 400 below. Malformed JSON makes Parse
		// throw, and that exception leaves the handler.
		using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);

		// Three body shapes are merged into one case-insensitive map. Later steps overwrite
		// earlier ones: the single pair first, then "aliases", then top-level keys.
		var root = doc.RootElement;
		var aliasMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		// 格式 1：单个 { "spk": "spkN", "real_name": "张三" } 或 { "speaker": "spkN", "alias": "张三" }
		string spk = "";
		if (root.TryGetProperty("spk", out var spkProp) && spkProp.ValueKind == JsonValueKind.String) {
			spk = spkProp.GetString() ?? "";
		} else if (root.TryGetProperty("speaker", out var speakerProp) && speakerProp.ValueKind == JsonValueKind.String) {
			spk = speakerProp.GetString() ?? "";
		} else if (root.TryGetProperty("speaker_id", out var speakerIdProp) && speakerIdProp.ValueKind == JsonValueKind.String) {
			spk = speakerIdProp.GetString() ?? "";
		}

		string name = "";
		if (root.TryGetProperty("real_name", out var realNameProp) && realNameProp.ValueKind == JsonValueKind.String) {
			name = realNameProp.GetString() ?? "";
		} else if (root.TryGetProperty("alias", out var aliasProp) && aliasProp.ValueKind == JsonValueKind.String) {
			name = aliasProp.GetString() ?? "";
		} else if (root.TryGetProperty("name", out var nameProp) && nameProp.ValueKind == JsonValueKind.String) {
			name = nameProp.GetString() ?? "";
		}

		// The name may be an empty string, and it is still stored for that speaker.
		if (!string.IsNullOrWhiteSpace(spk)) {
			aliasMap[spk] = name;
		}

		// 格式 2：批量对象格式 { "aliases": { "spk1": "张三", "spk2": "李四" } }
		if (root.TryGetProperty("aliases", out var aliasesProp) && aliasesProp.ValueKind == JsonValueKind.Object) {
			foreach (var prop in aliasesProp.EnumerateObject()) {
				if (prop.Value.ValueKind == JsonValueKind.String) {
					aliasMap[prop.Name] = prop.Value.GetString() ?? "";
				}
			}
		}

		// 若直接是字典格式 { "spk0": "张三", "spk1": "李四" }
		if (root.ValueKind == JsonValueKind.Object) {
			foreach (var prop in root.EnumerateObject()) {
				var key = prop.Name;
				if (!key.Equals("spk", StringComparison.OrdinalIgnoreCase) &&
					!key.Equals("speaker", StringComparison.OrdinalIgnoreCase) &&
					!key.Equals("speaker_id", StringComparison.OrdinalIgnoreCase) &&
					!key.Equals("real_name", StringComparison.OrdinalIgnoreCase) &&
					!key.Equals("alias", StringComparison.OrdinalIgnoreCase) &&
					!key.Equals("name", StringComparison.OrdinalIgnoreCase) &&
					!key.Equals("aliases", StringComparison.OrdinalIgnoreCase)) {
					if (prop.Value.ValueKind == JsonValueKind.String) {
						aliasMap[key] = prop.Value.GetString() ?? "";
					}
				}
			}
		}

		if (aliasMap.Count == 0) {
			await WriteError(ctx, 400, "bad_request", "未能解析到说话人别名映射信息");
			return;
		}

		// Each alias is written with its own repository call, one after another, in the map's
		// enumeration order.
		foreach (var kvp in aliasMap) {
			await _repo.UpdateSpeakerAliasAsync(id, kvp.Key, kvp.Value);
		}
		await WriteJson(ctx, 200, new { ok = true, id, aliases = aliasMap });
	}

	private async Task HandleApiRecordAudio(HttpContext ctx) {
		string id = (string)ctx.Request.RouteValues["id"]! ?? "";
		if (_repo == null) {
			await WriteError(ctx, 404, "not_found", "记忆库未启用");
			return;
		}

		var detail = await _repo.GetRecordingDetailAsync(id);
		if (detail == null || string.IsNullOrEmpty(detail.Recording?.AudioPath)) {
			await WriteError(ctx, 404, "audio_not_found", "音频文件已被清理或不存在");
			return;
		}
		// The stored path may be relative, so it is resolved before the existence check.
		var audioPath = PathResolver.Resolve(detail.Recording!.AudioPath!);
		if (!File.Exists(audioPath)) {
			await WriteError(ctx, 404, "audio_not_found", "音频文件已被清理或不存在");
			return;
		}

		// 根据后缀自动选择正确 MIME type，确保浏览器 <audio> 能正确解码
		var ext = Path.GetExtension(audioPath).ToLowerInvariant();
		var mimeType = ext switch {
			".mp3"  => "audio/mpeg",
			".m4a"  => "audio/mp4",
			".aac"  => "audio/aac",
			".flac" => "audio/flac",
			".ogg"  => "audio/ogg",
			".webm" => "audio/webm",
			_       => "audio/wav"         // 默认 PCM WAV
		};
		// Range processing lets the browser seek inside the audio, and the file is streamed
		// straight from disk.
		await Results.File(audioPath, mimeType, enableRangeProcessing: true).ExecuteAsync(ctx);
	}

	private async Task HandleApiRecordSummarize(HttpContext ctx) {
		string id = (string)ctx.Request.RouteValues["id"]! ?? "";
		if (_repo == null || _llm == null) {
			await WriteError(ctx, 400, "bad_request", "LLM 或记忆库未初始化");
			return;
		}

		var detail = await _repo.GetRecordingDetailAsync(id);
		if (detail == null) {
			await WriteError(ctx, 404, "not_found", $"录音记录 {id} 不存在");
			return;
		}
		if (detail.Segments.Count == 0) {
			await WriteError(ctx, 400, "bad_request", "该录音没有可供提取的逐字稿内容");
			return;
		}

		// The meeting mode override only changes the detail object passed to the LLM here, not the
		// stored record.
		if (ctx.Request.Query["mode"].ToString().Equals("meeting", StringComparison.OrdinalIgnoreCase) && detail.Recording != null) {
			detail.Recording.RecordMode = "meeting";
		}

		// Only "true" (in any case) or "1" turn on async mode.
		var isAsync = ctx.Request.Query["async"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase) || ctx.Request.Query["async"].ToString() == "1";

		// 重置错误状态
		_summarizingErrors.TryRemove(id, out _);

		// If a run for this id is already stored, GetOrAdd returns it. A repeated request then
		// joins that run and its own detail object is not used.
		var task = _activeSummarizingTasks.GetOrAdd(id, key =>
			Task.Run(async () => {
				try {
					var summary = await _llm.GenerateSummaryAsync(detail, null);
					await _repo.SaveSummaryAsync(summary);
					// 成功生成或保存后清除错误信息
					_summarizingErrors.TryRemove(id, out _);
					return summary;
				} catch (Exception ex) {
					AppLog.Log($"[会议纪要提炼异常] 录音 {id}: {ex.Message}");
					_summarizingErrors[id] = ex.Message;
					// Rethrowing faults the task, so a synchronous caller awaiting it receives the
					// 500 below. In async mode the error is seen only through the error
					// dictionary.
					throw;
				} finally {
					// Removes the entry by key once the run finishes, whether it succeeded or
					// failed.
					_activeSummarizingTasks.TryRemove(id, out _);
				}
			}));
		// A run that ended before GetOrAdd stored it is removed here, as finally could not.
		_ = task.ContinueWith(t => _activeSummarizingTasks.TryRemove(KeyValuePair.Create(id, t)));

		// Async callers get an immediate 200 and follow progress through IsSummarizing and
		// SummarizeError in the detail response.
		if (isAsync) {
			// 异步模式：立即返回引导响应
			await WriteJson(ctx, 200, new { ok = true, status = "summarizing", message = "已启动后台提炼" });
			return;
		}

		// 兼容同步模式
		try {
			var summary = await task;
			await WriteJson(ctx, 200, new { ok = true, summary });
		} catch (Exception ex) {
			await WriteError(ctx, 500, "llm_error", "生成纪要失败: " + ex.Message);
		}
	}

	/// <summary>
	/// Uses the same join-or-start background pattern as summarization, tracked in its own
	/// dictionaries and without the meeting-mode override.
	/// </summary>
	private async Task HandleApiRecordExtractRequirements(HttpContext ctx) {
		string id = (string)ctx.Request.RouteValues["id"]! ?? "";
		if (_repo == null || _llm == null) {
			await WriteError(ctx, 400, "bad_request", "LLM 或记忆库未初始化");
			return;
		}

		var detail = await _repo.GetRecordingDetailAsync(id);
		if (detail == null) {
			await WriteError(ctx, 404, "not_found", $"录音记录 {id} 不存在");
			return;
		}
		if (detail.Segments.Count == 0) {
			await WriteError(ctx, 400, "bad_request", "该录音没有可供提取的逐字稿内容");
			return;
		}

		// Async mode again means "true" (in any case) or "1".
		var isAsync = ctx.Request.Query["async"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase) || ctx.Request.Query["async"].ToString() == "1";

		// 重置错误状态
		_extractingReqErrors.TryRemove(id, out _);

		// A concurrent request for the same id joins the running extraction instead of starting
		// another one.
		var task = _activeExtractingReqTasks.GetOrAdd(id, key =>
			Task.Run(async () => {
				try {
					var spec = await _llm.ExtractRequirementSpecAsync(detail, null);
					await _repo.SaveRequirementSpecAsync(id, spec);
					// 成功提取或保存后清除错误信息
					_extractingReqErrors.TryRemove(id, out _);
					return spec;
				} catch (Exception ex) {
					AppLog.Log($"[需求规约提炼异常] 录音 {id}: {ex.Message}");
					_extractingReqErrors[id] = ex.Message;
					// Faults the task so the synchronous branch below can report the error as a
					// 500.
					throw;
				} finally {
					_activeExtractingReqTasks.TryRemove(id, out _);
				}
			}));
		// A run that ended before GetOrAdd stored it is removed here, as finally could not.
		_ = task.ContinueWith(t => _activeExtractingReqTasks.TryRemove(KeyValuePair.Create(id, t)));

		if (isAsync) {
			// 异步模式：立即返回引导响应
			await WriteJson(ctx, 200, new { ok = true, status = "extracting", message = "已启动后台提炼需求规约" });
			return;
		}

		// 兼容同步模式
		try {
			var spec = await task;
			await WriteJson(ctx, 200, new { ok = true, spec });
		} catch (Exception ex) {
			await WriteError(ctx, 500, "llm_error", "提炼需求规约失败: " + ex.Message);
		}
	}

	/// <summary>
	/// Runs inside the request with no background task, so the caller waits for the LLM to finish.
	/// </summary>
	private async Task HandleApiRecordRefine(HttpContext ctx) {
		string id = (string)ctx.Request.RouteValues["id"]! ?? "";
		if (_repo == null || _llm == null) {
			await WriteError(ctx, 400, "bad_request", "LLM 或记忆库未初始化");
			return;
		}

		var detail = await _repo.GetRecordingDetailAsync(id);
		if (detail == null) {
			await WriteError(ctx, 404, "not_found", $"录音记录 {id} 不存在");
			return;
		}

		// Recordings in ambient mode are rejected before any work starts.
		if (string.Equals(detail.Recording?.RecordMode, "ambient", StringComparison.OrdinalIgnoreCase)) {
			await WriteError(ctx, 400, "ambient_refine_unsupported", "随身切片不提供单独精修功能，精修仅适用于会议记录");
			return;
		}

		// Prefers the recording's RawText and falls back to the assembled FullText when RawText is
		// blank.
		var rawToUse = !string.IsNullOrWhiteSpace(detail.Recording?.RawText) ? detail.Recording.RawText! : detail.FullText;
		if (string.IsNullOrWhiteSpace(rawToUse)) {
			await WriteError(ctx, 400, "bad_request", "该录音没有可供精修的转写文本");
			return;
		}

		try {
			// The "refining" status is written before the LLM call, and each failure path below
			// overwrites it with "failed".
			await _repo.SetRecordingRefineStatusAsync(id, "refining");
			// The call is tied to RequestAborted. An exception raised when the client disconnects
			// is caught below and marks the recording as failed.
			var (refinedText, refinedSegs) = await _llm.RefineTranscriptAsync(rawToUse, null, ctx.RequestAborted);
			// An empty segment list counts as failure, and the stored transcript is left
			// unchanged.
			if (refinedSegs.Count > 0) {
				await _repo.UpdateRefinedTranscriptAsync(id, refinedText, refinedSegs);
				// Reads the record again so the response carries the stored state after the
				// update.
				var fresh = await _repo.GetRecordingDetailAsync(id);
				await WriteJson(ctx, 200, new { ok = true, message = $"精修成功，已更新 {refinedSegs.Count} 个分段", detail = fresh });
			} else {
				await _repo.SetRecordingRefineStatusAsync(id, "failed");
				await WriteError(ctx, 500, "refine_failed", "精修未产出有效分段，已保留原始文本");
			}
		} catch (Exception ex) {
			await _repo.SetRecordingRefineStatusAsync(id, "failed");
			await WriteError(ctx, 500, "refine_failed", "精修失败: " + ex.Message);
		}
	}

	private async Task HandleApiSearch(HttpContext ctx) {
		if (_repo == null) {
			await WriteJson(ctx, 200, new { items = Array.Empty<object>() });
			return;
		}

		var q = ctx.Request.Query["q"].ToString();
		int limit = 50;
		// Search caps limit at 100, lower than the list endpoint, and passes an empty query
		// through unchanged.
		if (int.TryParse(ctx.Request.Query["limit"], out var l) && l > 0) limit = Math.Min(l, 100);

		var hits = await _repo.SearchAsync(q, limit);
		await WriteJson(ctx, 200, new { query = q, items = hits });
	}

	// ====== 存储管理 API 实现 ======

	private async Task HandleApiStorageGet(HttpContext ctx) {
		// Without a storage manager, a default usage object is returned with status 200.
		var usage = _storage?.GetUsage() ?? new StorageUsage();
		await WriteJson(ctx, 200, usage);
	}

	private async Task HandleApiStorageUpdate(HttpContext ctx) {
		if (_storage == null) {
			await WriteError(ctx, 400, "bad_request", "存储管理器未启用");
			return;
		}

		using var sr = new StreamReader(ctx.Request.Body, Encoding.UTF8);
		var json = await sr.ReadToEndAsync(ctx.RequestAborted);
		using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);

		int maxMb = _cfg.MaxAudioStorageMB;
		// max_audio_storage_mb takes precedence over max_storage_mb. Missing, non-integer or
		// non-positive values keep the current setting.
		if (doc.RootElement.TryGetProperty("max_audio_storage_mb", out var maxAudioProp) && maxAudioProp.TryGetInt32(out var maxAudioMb) && maxAudioMb > 0) {
			maxMb = maxAudioMb;
		} else if (doc.RootElement.TryGetProperty("max_storage_mb", out var maxStorageProp) && maxStorageProp.TryGetInt32(out var maxStorageMb) && maxStorageMb > 0) {
			maxMb = maxStorageMb;
		}

		bool delDone = _cfg.DeleteAudioAfterDone;
		// If the key is present, JSON true or a string that bool.TryParse reads as true enables
		// deletion. Any other value, including 1 or "yes", disables it. If the key is absent, the
		// current setting is kept.
		if (doc.RootElement.TryGetProperty("delete_audio_after_done", out var delProp)) {
			if (delProp.ValueKind == JsonValueKind.True || (delProp.ValueKind == JsonValueKind.String && bool.TryParse(delProp.GetString(), out var b) && b)) {
				delDone = true;
			} else {
				delDone = false;
			}
		}

		// The new values are applied in order: to the in-memory config, then the storage manager,
		// then the database settings, then the config file.
		_cfg.MaxAudioStorageMB = maxMb;
		_cfg.DeleteAudioAfterDone = delDone;
		_storage.UpdateSettings(maxMb, delDone);

		// 持久化到数据库设置键值对中
		if (_repo != null) {
			await _repo.SetSettingAsync("max_audio_storage_mb", maxMb.ToString());
			// bool.ToString stores "True" or "False".
			await _repo.SetSettingAsync("delete_audio_after_done", delDone.ToString());
		}
		SaveConfigFile("存储设置");

		await WriteJson(ctx, 200, new { ok = true, usage = _storage.GetUsage() });
	}

	private async Task HandleApiStorageClean(HttpContext ctx) {
		if (_storage == null) {
			await WriteError(ctx, 400, "bad_request", "存储管理器未启用");
			return;
		}

		// The query parameter wins. The body is read only when the query has no type and the
		// request has a JSON content type.
		string? cleanType = ctx.Request.Query["type"].ToString();
		if (string.IsNullOrWhiteSpace(cleanType) && ctx.Request.HasJsonContentType()) {
			try {
				using var sr = new StreamReader(ctx.Request.Body, Encoding.UTF8);
				var body = await sr.ReadToEndAsync(ctx.RequestAborted);
				if (!string.IsNullOrWhiteSpace(body)) {
					using var doc = JsonDocument.Parse(body);
					if (doc.RootElement.TryGetProperty("type", out var t)) {
						cleanType = t.GetString();
					}
				}
			} catch { }
		}

		// The storage manager decides what an empty or unknown type means. The response returns
		// its count together with fresh usage figures.
		int cleaned = await _storage.CleanCompletedAudiosAsync(cleanType);
		await WriteJson(ctx, 200, new { ok = true, cleaned, usage = _storage.GetUsage() });
	}
}
