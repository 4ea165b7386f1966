/*
 * Turns speech transcripts into structured records by calling an OpenAI-style chat/completions
 * HTTP endpoint: summaries, knowledge-doc drafts, requirement specs, daily digests, project
 * dossier updates and refined transcripts. Each public method builds a system prompt and a user
 * prompt from transcript data. It posts them through one static HttpClient, using either the
 * constructor's config or a per-call LlmConfig override, and hands the model's text to a matching
 * static Parse method. The parsers strip a leading code fence, cut the text down to the outermost
 * braces and read known JSON keys. When parsing throws, they fall back to a record built from the
 * raw text. Refinement instead re-serializes tagged segments into size-bounded chunks, refines
 * each chunk with retries and re-parses the joined result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ValneRo.App;
using ValneRo.Config;
using ValneRo.Memory;
using ValneRo.Transcript;

namespace ValneRo.Llm
{
    /// <summary>
    /// Instances hold only the server config; every request goes through the static client below,
    /// so creating several instances shares one connection pool and one timeout setting.
    /// </summary>
    public sealed class LlmClient
    {
        /// <summary>
        /// System prompt for RefineChunkWithRetryAsync when the config's RefinePrompt is blank. It
        /// asks the model to keep every [start][speaker]text[end] tag in place, correct misheard
        /// words, drop filler words, add punctuation and return bare text with no code fence, which
        /// is the shape TranscriptParser must still recognize afterwards.
        /// </summary>
        public const string DefaultRefinePrompt = @"你是一个专业级语音转写文本校对专家。
你接收到的是一段包含时间戳和说话人标签的语音转写原始流文本，格式严格为：[开始秒数][说话人编号]转写文本[结束秒数]。

【核心要求与铁则】：
1. 格式绝对神圣：必须严格保留所有的 [时间戳数字] 和 [说话人编号]（如 [S01]、[S02] 等）方括号标签，不可增删、修改或调换标签位置；
2. 修正识别错字：结合上下文语义，修正 ASR 常见同音错别字、倒装口误或专业术语（如人名、地名、歌词、技术专有名词等）；
3. 过滤口癖冗余：清理“嗯”、“啊”、“那个那个”、“就是说”、“然后然后”等无意义填充词和结巴重复字；
4. 规整标点符号：合理添加逗号、句号、问号等必要标点，理顺语序；
5. 输出纯粹：直接输出校对后的流式文本，不要添加任何 Markdown 代码块（如 ```text）、不要输出任何解释或前后缀说明。";

        /// <summary>
        /// Shared by every method and every instance; the ten-minute Timeout applies to each
        /// SendAsync, which matters because summarizing a long transcript can take minutes before
        /// the first byte arrives.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Default source of the LLM settings; methods read _cfg.Llm only when no customConfig is
        /// passed, so an override replaces the whole LlmConfig rather than single fields.
        /// </summary>
        private readonly ServerConfig _cfg;

        public LlmClient(ServerConfig cfg)
        {
            // Stored as given, with no null check; a null config surfaces later as an exception in
            // the first method that reads _cfg.Llm.
            _cfg = cfg;
        }

        // ==========================================
        // 私有 HTTP 响应协议契约（chat/completions 兼容格式）
        // ==========================================
        private sealed class ChatCompletionResponse
        {
            /// <summary>
            /// Only the path choices[].message.content of a non-streamed reply is modelled; the
            /// deserializer ignores every other field, and an absent array leaves Choices null,
            /// which callers turn into an empty string.
            /// </summary>
            [JsonPropertyName("choices")]
            public List<ChoiceItem>? Choices { get; set; }
        }

        private sealed class ChoiceItem
        {
            /// <summary>
            /// Null when a choice carries no message object, which the callers' null-conditional
            /// chain also maps to an empty string.
            /// </summary>
            [JsonPropertyName("message")]
            public MessageItem? Message { get; set; }
        }

        private sealed class MessageItem
        {
            /// <summary>
            /// The assistant text that the Parse methods receive; any other message fields are not
            /// read.
            /// </summary>
            [JsonPropertyName("content")]
            public string? Content { get; set; }
        }

        /// <summary>
        /// Builds an anonymous object that JsonSerializer turns into the request body. When
        /// disableThinking is true, the body carries three differently shaped spellings of the same
        /// switch at once: a top-level flag, a thinking object and chat_template_kwargs. Only
        /// RefineChunkWithRetryAsync passes a configurable value; the other callers pass false.
        /// </summary>
        private static object CreateChatPayload(string model, object[] messages, double temperature, bool disableThinking, bool stream = false)
        {
            if (disableThinking)
            {
                return new
                {
                    model = model,
                    messages = messages,
                    temperature = temperature,
                    stream = stream,
                    enable_thinking = false,
                    thinking = new { type = "disabled" },
                    chat_template_kwargs = new { enable_thinking = false }
                };
            }
            // Without the switch no thinking fields are sent at all, so whatever the server does
            // by default applies.
            return new
            {
                model = model,
                messages = messages,
                temperature = temperature,
                stream = stream
            };
        }

        /// <summary>
        /// 流式对话补全 — 采用 HttpCompletionOption.ResponseHeadersRead 逐行解析 SSE 增量流，
        /// 并兼容直接返回完整 JSON 的非流式响应
        /// </summary>
        private static async Task<string> CallChatCompletionsStreamAsync(object payload, LlmConfig conf, CancellationToken ct = default)
        {
            // CombineUrl trims slashes at the join, so a BaseUrl with or without a trailing slash
            // yields the same endpoint.
            var url = CombineUrl(conf.BaseUrl, "chat/completions");
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            // The Authorization header is attached only for a non-blank key, and the key is
            // trimmed so stray whitespace from a config file is not sent.
            if (!string.IsNullOrWhiteSpace(conf.ApiKey))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", conf.ApiKey.Trim());
            }
            req.Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");

            // ResponseHeadersRead makes SendAsync return once headers arrive, so the body can be
            // consumed line by line while the server is still producing tokens.
            using var resp = await HttpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            // A failed status reads the whole error body into the exception message;
            // GenerateSummaryAsync and ExtractRequirementSpecAsync do not catch it, so it reaches
            // their callers.
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync(ct);
                throw new InvalidOperationException($"LLM 请求失败 (HTTP {(int)resp.StatusCode}): {err}");
            }

            using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var contentSb = new StringBuilder();

            string? line;
            // Reads until end of stream or a [DONE] event; the token cancels the read and ends the
            // loop by throwing.
            while ((line = await reader.ReadLineAsync(ct)) != null)
            {
                // SSE events are separated by blank lines, so empty lines after trimming carry
                // nothing and are skipped.
                line = line.Trim();
                if (string.IsNullOrEmpty(line)) continue;

                // 安全兼容：非流式模型若意外返回纯 JSON，直接提取完整响应
                if (line.StartsWith("{") && contentSb.Length == 0)
                {
                    // A first non-blank line starting with a brace, before any delta has been
                    // collected, means the server answered with one plain JSON body. The rest of
                    // the stream is appended to that line and parsed whole. If parsing fails or
                    // choices is empty, the reader is already at end, so the loop stops and the
                    // method returns an empty string.
                    var possibleJson = line + (await reader.ReadToEndAsync(ct));
                    try
                    {
                        using var doc = JsonDocument.Parse(possibleJson);
                        var root = doc.RootElement;
                        if (root.TryGetProperty("choices", out var choicesEl) && choicesEl.GetArrayLength() > 0)
                        {
                            var choice = choicesEl[0];
                            var msg = choice.GetProperty("message");
                            var content = msg.GetProperty("content");
                            // GetProperty throws when message or content is absent, and that
                            // exception is swallowed by the empty catch, so such a body also ends
                            // with an empty result instead of an error.
                            return content.GetString() ?? "";
                        }
                    }
                    catch { }
                }

                // 标准 SSE 增量 Delta 解析
                if (line.StartsWith("data: ", StringComparison.Ordinal))
                {
                    // Only lines with the exact prefix "data: " (six characters) are parsed; other
                    // SSE fields such as event names or comment lines fall through untouched.
                    var dataJson = line.Substring(6).Trim();
                    // The [DONE] sentinel ends the stream even if the connection stays open.
                    if (dataJson == "[DONE]") break;

                    try
                    {
                        // Each event is parsed on its own; a malformed chunk is dropped by the
                        // empty catch, so it costs only its own text piece rather than the whole
                        // reply.
                        using var doc = JsonDocument.Parse(dataJson);
                        var root = doc.RootElement;
                        if (root.TryGetProperty("choices", out var choicesEl) && choicesEl.GetArrayLength() > 0)
                        {
                            var choice = choicesEl[0];
                            // Chunks whose delta has no string content, for example a null value
                            // or a role-only first chunk, add nothing to the result.
                            if (choice.TryGetProperty("delta", out var deltaEl) &&
                                deltaEl.TryGetProperty("content", out var contentEl) &&
                                contentEl.ValueKind == JsonValueKind.String)
                            {
                                var piece = contentEl.GetString();
                                if (!string.IsNullOrEmpty(piece))
                                {
                                    contentSb.Append(piece);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            // The concatenated deltas; an empty string if no chunk carried content.
            return contentSb.ToString();
        }

        /// <summary>
        /// 向 LLM 发送一个轻量级的测试请求（Hi），以检测端点连通性与模型鉴权有效性
        /// </summary>
        public async Task<(bool OK, string Message)> TestConnectionAsync(LlmConfig? customConfig = null)
        {
            // The override lets a settings screen test values before they are saved into the
            // server config.
            var conf = customConfig ?? _cfg.Llm;
            try
            {
                var url = CombineUrl(conf.BaseUrl, "chat/completions");
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                if (!string.IsNullOrWhiteSpace(conf.ApiKey))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", conf.ApiKey.Trim());
                }

                // A ten-token cap keeps the probe cheap; the reply text is never inspected, so
                // success depends only on the HTTP status.
                var payload = new
                {
                    model = conf.Model,
                    messages = new[] { new { role = "user", content = "Hi, reply with 'OK'." } },
                    max_tokens = 10
                };

                req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

                // No cancellation token is passed, so a hanging endpoint is bounded only by the
                // shared ten-minute timeout.
                var resp = await HttpClient.SendAsync(req);
                var body = await resp.Content.ReadAsStringAsync();

                // The failure message includes the resolved URL and the raw body, which usually
                // carries the server's own reason, for example an invalid key.
                if (!resp.IsSuccessStatusCode)
                {
                    return (false, $"HTTP {(int)resp.StatusCode} [{url}]: {body}");
                }

                return (true, $"连接成功！[{url}]");
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by CombineUrl on a null BaseUrl, becomes a
                // false result rather than propagating; the placeholder text replaces a blank
                // endpoint in the message.
                var endpoint = string.IsNullOrWhiteSpace(conf.BaseUrl) ? "未配置端点" : conf.BaseUrl;
                return (false, $"连接失败 [{endpoint}]: {ex.Message}");
            }
        }

        // ==========================================
        // LLM 会议 / 随身录音总结
        // 将带时间戳的对话整理为按说话人轮次合并的提示词文本
        // ==========================================
        public static string FormatTranscriptForPrompt(IReadOnlyList<SegmentRecord> segments, double maxPauseSec = 3.0)
        {
            // Null or empty input yields an empty string, so callers still send a prompt, just
            // with no transcript body.
            if (segments == null || segments.Count == 0) return string.Empty;
            var sb = new StringBuilder();
            // -1 marks that no turn is open yet; the merge test below checks currentStartSec >= 0
            // so the first segment always starts a fresh turn.
            double currentStartSec = -1;
            double currentEndSec = -1;
            string? currentSpk = null;
            var currentTextSb = new StringBuilder();

            // Writes one line per turn, such as "[12.0s - 18.5s] S01: text", and only when a
            // speaker and some text exist, so calling it twice in a row writes nothing the second
            // time.
            void FlushTurn()
            {
                if (currentSpk != null && currentTextSb.Length > 0)
                {
                    sb.AppendLine($"[{currentStartSec:F1}s - {currentEndSec:F1}s] {currentSpk}: {currentTextSb}");
                    currentTextSb.Clear();
                }
            }

            foreach (var seg in segments)
            {
                double startSec = seg.StartMs / 1000.0;
                double endSec = seg.EndMs / 1000.0;
                // Speaker label precedence: DisplaySpk if set, then Spk, then a fixed
                // unknown-speaker placeholder, so segments with neither label merge with each
                // other under that placeholder.
                string spk = !string.IsNullOrWhiteSpace(seg.DisplaySpk) ? seg.DisplaySpk! : (string.IsNullOrWhiteSpace(seg.Spk) ? "未知说话人" : seg.Spk!);
                string text = seg.Text?.Trim() ?? "";
                // Blank segments are skipped entirely; they neither extend nor close the current
                // turn.
                if (string.IsNullOrEmpty(text)) continue;

                // 同一说话人相邻片段停顿 ≤ maxPauseSec 秒才合并为同一轮次
                if (currentSpk == spk && currentStartSec >= 0 && (startSec - currentEndSec) <= maxPauseSec)
                {
                    // Merges when the speaker repeats and the gap is at most maxPauseSec. Example:
                    // S1 0.0–2.0 "hello", then S1 4.5–6.0 "world" gives a gap of 2.5 ≤ 3,
                    // producing "[0.0s - 6.0s] S1: hello world". A negative gap from overlapping
                    // segments also merges, and Math.Max keeps the turn's end from moving
                    // backwards.
                    currentEndSec = Math.Max(currentEndSec, endSec);
                    if (currentTextSb.Length > 0)
                    {
                        char lastChar = currentTextSb[currentTextSb.Length - 1];
                        char firstChar = text[0];
                        // A space is inserted only between two letter-or-digit characters;
                        // char.IsLetterOrDigit is also true for CJK ideographs, so two Chinese
                        // fragments are joined with a space as well.
                        if (char.IsLetterOrDigit(lastChar) && char.IsLetterOrDigit(firstChar))
                        {
                            currentTextSb.Append(' ');
                        }
                    }
                    currentTextSb.Append(text);
                }
                else
                {
                    // A speaker change or a pause longer than maxPauseSec closes the previous turn
                    // before this segment opens a new one.
                    FlushTurn();
                    currentSpk = spk;
                    currentStartSec = startSec;
                    currentEndSec = endSec;
                    currentTextSb.Append(text);
                }
            }
            // The last open turn is only written here, after the loop.
            FlushTurn();
            return sb.ToString();
        }

        /// <summary>
        /// 基于转写稿生成摘要（会议场景含时间戳章节、决策议题、发言人观点与 AI 洞察；其他场景为通用要点提炼）
        /// </summary>
        public async Task<SummaryRecord> GenerateSummaryAsync(RecordingDetail detail, LlmConfig? customConfig = null)
        {
            // The config is resolved once, so every request setting below comes from the same
            // LlmConfig.
            var conf = customConfig ?? _cfg.Llm;
            var transcriptText = FormatTranscriptForPrompt(detail.Segments);

            // A recording counts as a meeting if its mode is "meeting" in any casing or if it has
            // a meeting topic; otherwise the everyday schema is requested.
            bool isMeeting = string.Equals(detail.Recording?.RecordMode, "meeting", StringComparison.OrdinalIgnoreCase) ||
                             !string.IsNullOrWhiteSpace(detail.Recording?.MeetingTopic);

            string systemPrompt;
            if (isMeeting)
            {
                systemPrompt = @"    你是顶级专业会议助理与战略决策分析专家。请根据带说话人和时间戳的会议转写稿，产出标准的 JSON（不要输出任何除 JSON 外的多余字符或 markdown 标记）：
    {
      ""scene"": ""meeting"",
      ""background"": ""150-250字会议背景，交代会议缘起、现状痛点与总体共识"",
      ""tags"": [""核心标签1"", ""核心标签2"", ""核心标签3""],
      ""sections"": [
        {
          ""topic"": ""议题分类名称（如：项目管理与界面重构）"",
          ""details"": [
            ""**现状痛点**：具体描述..."",
            ""**期望效果/方案**：具体描述..."",
            ""**边界与规则**：具体描述...""
          ]
        }
      ],
      ""decisions"": [
        ""**具体决策议题（4-8字，如：推进策略/审批层级/权限边界）**：明确拍板达成的结论或共识详情""
      ],
      ""speaker_insights"": [
        {
          ""speaker"": ""主导发言人姓名或代号"",
          ""role"": ""角色/定位（如：业务负责人/技术总监，若无填null）"",
          ""views"": [""核心观点与要求1"", ""核心观点2""],
          ""quotes"": [""转写稿中的拍板原话1（保留口吻，一字不差）"", ""拍板原话2""]
        }
      ],
      ""ai_insights"": [
        ""跳出字面事实的深度洞察1（如：业务痛点背后的隐性诉求与实施瓶颈）"",
        ""深度洞察2""
      ],
      ""todos"": [
        {""content"":""动词开头的具体待办内容"",""owner"":""责任人（若无填null）"",""due"":""截止时间（若无填null）""}
      ],
      ""open_questions"": [""待跟进或未达成一致的问题（若无填空数组 []）""],
      ""chapters"": [
        {
          ""start_sec"": 3.0,
          ""time_str"": ""00:00:03"",
          ""title"": ""章节标题（8-15字）"",
          ""summary"": ""简要总结该时间段讨论的核心内容（50-100字）""
        }
      ]
    }
    规则：
    1. 人名与发言人代号必须严格使用转写稿中出现的真实人名或说话人代号；
    2. 忠实原文事实（Zero Hallucination），严禁臆造未出现的方案与数字；
    3. 章节（chapters）需按话题转移覆盖整场会议进程，start_sec 严格匹配转写稿时间戳；
    4. quotes 必须是转写稿中实际说过的原话；
    5. 过滤寒暄客套与口癖，语言书面精炼；
    6. 关键决策（decisions）格式必须为“**具体议题名称**：结论详情”，其中加粗部分必须是根据内容提炼出的具体决策议题（4-8字，例如：**推进策略**、**审批流规则**、**项目化归集**），绝对严禁字面输出“决策主题”这四个字！";
            }
            else
            {
                // The everyday schema uses brief and key_points instead of background and
                // sections; ParseJsonSummary fills each pair from the other, so both schemas end
                // up populating both sets of fields.
                systemPrompt = @"    你是个人随身 AI 助理。请根据日常音频切片转写稿，做通用的内容提炼与核心摘要，产出标准的 JSON（不要输出任何除 JSON 外的多余字符或 markdown 标记）：
    {
      ""scene"": ""日常记录|随身对话|个人备忘|交流讨论|其他"",
      ""brief"": ""一句话核心内容概括（≤50字）"",
      ""key_points"": [""核心要点与关键事实，保留重要的数字、时间与细节""],
      ""decisions"": [""达成的结论、共识或决定（若无则为空数组 []）""],
      ""todos"": [],
      ""open_questions"": [""值得留意的疑问或延伸问题（若无则为空数组 []）""]
    }
    规则：
    1. 客观提炼实际记录到的通用内容与要点，不假设为会议场景，不需要生成行动待办；
    2. 人名必须严格使用转写稿中出现的真实人名或说话人代号；
    3. 不臆造未出现的内容；
    4. 保留原话中的关键数字、时间与事实。";
            }

            string userPrompt = isMeeting 
                ? $"以下是会议录音转写文本：\n\n{transcriptText}" 
                : $"以下是音频切片转写文本：\n\n{transcriptText}";

            // stream: true is needed because this result goes through
            // CallChatCompletionsStreamAsync; that reader also copes with a server that ignores
            // the flag and returns one JSON body.
            var payload = CreateChatPayload(conf.Model, new[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = userPrompt }
            }, conf.Temperature, disableThinking: false, stream: true);

            // No cancellation token is passed, and HTTP errors propagate as
            // InvalidOperationException.
            var content = await CallChatCompletionsStreamAsync(payload, conf);

            // A recording without a Recording entry gets an empty RecordingId on the summary.
            var summary = ParseJsonSummary(content, detail.Recording?.Id ?? "");
            // The unparsed model reply is kept alongside the parsed fields, so the raw output is
            // still available after a fallback parse. CreatedAt uses local time.
            summary.RawResponse = content;
            summary.CreatedAt = DateTime.Now;
            return summary;
        }

        /// <summary>
        /// 提炼通用知识备忘文档（Experience Memory Doc）
        /// 按会议/日常场景选择系统提示词，规则中的自定义提炼重点会注入提示词
        /// </summary>
        public async Task<KnowledgeDoc> ExtractExperienceDocAsync(RecordingDetail detail, DocRule rule, LlmConfig? customConfig = null)
        {
            var conf = customConfig ?? _cfg.Llm;
            var url = CombineUrl(conf.BaseUrl, "chat/completions");
            var transcriptText = FormatTranscriptForPrompt(detail.Segments);

            // Unlike the summary path, the meeting test here also accepts a rule whose MatchScene
            // is "meeting", but it ignores MeetingTopic.
            bool isMeeting = string.Equals(detail.Recording?.RecordMode, "meeting", StringComparison.OrdinalIgnoreCase) || string.Equals(rule.MatchScene, "meeting", StringComparison.OrdinalIgnoreCase);

            string systemPrompt;
            if (isMeeting)
            {
                // The rule's SystemPrompt is not a replacement prompt; it is inserted as the focus
                // paragraph inside the fixed template, and a built-in meeting focus is used when
                // it is blank.
                string meetingFocus = !string.IsNullOrWhiteSpace(rule.SystemPrompt)
                    ? rule.SystemPrompt!.Trim()
                    : "提炼核心议题、关键事实、达成的共识与决定、明确讨论过的应对措施，以及行动项。";
                // Interpolated verbatim string: the JSON braces are doubled to stay literal, and
                // rule.TargetCategory is inserted as the example category path that ParseDocDraft
                // also falls back to.
                systemPrompt = $@"    你是一位专业、客观、严谨的会议记录与决策事项整理专家。
    你的职责是：根据会议录音对话的完整转写文本，提炼具有长期沉淀与检索价值的高浓度会议纪要与共识决议文档（标准 Markdown 格式）。

    【场景提炼重点】
    {meetingFocus}

    【必须严格遵守的核心原则（最高优先级）】
    1. 事实忠实，严禁臆造与脑补（Zero Hallucination）
       - 只能基于转写稿中实际发生的内容进行归纳提炼。
       - 绝不凭空推导、编造未被提及的内容，严禁擅自伪造技术方案、代码块/伪代码、配置模板、架构流程图或外部技术选型。
       - 忠实保留原话中的关键事实、数字指标、时间节点、责任人与专有名词。

    2. 严禁主观推导解决方案（No Unsolicited Solutions）
       - 记忆的核心价值是真实记录发生的对话脉络与事实，而不是替用户充当技术顾问或发明方案。
       - 只有在对话各方明确正在讨论具体应对方案时，才客观总结各方实际提出的方案与结论；
       - 严禁对方案进行未经讨论的主观扩展、衍生创作或补充细化。若对话仅在反馈现状/痛点而未得出方案，如实记录为“问题现状/待定”，绝不代替发言人设计解决方案。

    3. 深度降噪与隐私过滤（High-Strength Denoising & Privacy Filter）
       - 彻底过滤：寒暄客套（如“您好”、“早啊”）、语气词、口误口癖、重复啰嗦。
       - 彻底过滤：与主题无关的八卦杂谈、传闻轶事、个人私生活琐事及敏感隐私内容。
       - 将口语化的琐碎表达转化为结构紧凑、表意清晰的书面化语言。

    【正文 content_md 结构规范（标准 Markdown 格式）】
    正文排版需结构分明、简明扼要，包含以下关键模块（若某项完全未涉及可省略，不强行凑数）：
    - # 会议总标题
    - ## 1. 核心议题与讨论背景（简要说明本次会议/讨论的核心主题、起因与上下文）
    - ## 2. 关键事实与现状细节（客观梳理对话涉及的具体事实、数据、现状痛点与业务细节）
    - ## 3. 达成的共识与决定（明确拍板的结论、认同的原则或共识；若未形成共识如实记录分歧点）
    - ## 4. 讨论提及的应对方案（仅在对话中明确讨论了方案时归纳总结，绝不做未经讨论的推导或衍生）
    - ## 5. 行动项与后续安排（Action Items，明确指出的具体分工、责任人与时间节点，格式：- [ ] 事项 - 责任人）

    【输出格式要求】
    请输出严格的 JSON 格式（不要在 JSON 前后输出任何 markdown 格式外的多余闲聊）：
    {{
      ""title"": ""简明醒目的文档标题"",
      ""category"": ""推荐多级分类路径（如：{rule.TargetCategory}）"",
      ""tags"": [""核心标签1"", ""核心标签2""],
      ""content_md"": ""完整的标准 Markdown 正文""
    }}";
            }
            else
            {
                // Everyday focus default; the template around it forbids action items and proposed
                // solutions, unlike the meeting template.
                string dailyFocus = !string.IsNullOrWhiteSpace(rule.SystemPrompt)
                    ? rule.SystemPrompt!.Trim()
                    : "对发生的日常事件进行高浓度精炼与事实留存，过滤寒暄客套与八卦琐事，不做多余总结，不推导应对方案，不生成行动项。";
                systemPrompt = $@"    你是一位客观干练的随身日常事件精炼与备忘管家。
    你的职责是：根据日常随身录音的转写文本，对发生的事件进行高浓度精炼与核心事实记录（标准 Markdown 格式）。

    【场景提炼重点】
    {dailyFocus}

    【必须严格遵守的核心原则（最高优先级）】
    1. 纯粹记录事件，不做空泛大总结（Event Focus, No Fluff）
       - 这是日常随身记录，不是开会总结！请不要写大而化之的宏观总结、思想升华或大道理。
       - 专注于简明客观地记录具体发生了什么事、涉及何人、起因与背景。

    2. 真实事实客观留存，绝不脑补与臆造（Zero Hallucination）
       - 忠实提取对话中提及的真实数据、关键数字、时间点、物品、名称或备忘要点。
       - 严禁凭空捏造未发生的事情或细节。

    3. 绝不主观推导应对方案，绝不强塞行动项（No Unsolicited Solutions & No False Actions）
       - 日常记录不是问题排查会议，【严禁】输出任何应对方案、建议措施或行动项分工（禁止出现 Action Items 或待办勾选框）。
       - 还原纯粹的客观事件记录与随身备忘。

    4. 强力降噪与隐私过滤（High-Strength Denoising）
       - 彻底过滤日常寒暄客套（如“吃了吗”、“回头聊”、“你好”）、语气词口癖与重复啰嗦。
       - 彻底过滤无价值的八卦闲扯与个人私生活敏感隐私。

    【正文 content_md 结构规范（标准 Markdown 格式）】
    日常记录必须保持短小精炼、要点鲜明，严格遵循以下结构（禁止额外添加总结、应对或行动分工段落）：
    - # 文档标题（简明具体，如：[事件/备忘] 事项名称）
    - ## 1. 事项概览（用 1~3 句话直述本次记录的核心事件、发生背景与涉及人员）
    - ## 2. 关键事实与记录细节（清晰分点记录对话中涉及的关键信息、数据指标、随身备忘或细节要点）
    - ## 3. 备忘要点（可选，仅当原话中存在特定提醒事项、约定时间或关键注意事项时简要列出；若无则直接省略）

    【输出格式要求】
    请输出严格的 JSON 格式（不要在 JSON 前后输出任何 markdown 格式外的多余闲聊）：
    {{
      ""title"": ""简明醒目的文档标题"",
      ""category"": ""推荐多级分类路径（如：{rule.TargetCategory}）"",
      ""tags"": [""核心标签1"", ""核心标签2""],
      ""content_md"": ""完整的标准 Markdown 正文""
    }}";
            }

            // stream: false because the reply is read below as one JSON body through
            // ChatCompletionResponse, not through the SSE reader.
            var payload = CreateChatPayload(conf.Model, new[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = $"原始音频标题：{detail.Title}\n以下是完整转写文本：\n\n{transcriptText}" }
            }, conf.Temperature, disableThinking: false, stream: false);

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            if (!string.IsNullOrWhiteSpace(conf.ApiKey))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", conf.ApiKey.Trim());
            }

            req.Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");

            // No cancellation token is passed here, so the call is bounded only by the shared
            // timeout.
            var resp = await HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();

            // A non-success status throws, with the response body in the message; this variant has
            // no fallback draft.
            if (!resp.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"LLM 提炼经验文档失败 (HTTP {(int)resp.StatusCode}): {body}");
            }

            var parsed = JsonSerializer.Deserialize<ChatCompletionResponse>(body);
            // An absent choice or content becomes an empty string, which ParseDocDraft turns into
            // a fallback draft titled after the recording.
            var content = parsed?.Choices?.FirstOrDefault()?.Message?.Content ?? "";

            // 提炼独立的经验文档草稿，不走原始摘要 Schema
            return ParseDocDraft(content, detail, rule);
        }

        /// <summary>
        /// 提炼全天候随身录音聚合话语内容为高浓度知识文档
        /// </summary>
        public async Task<KnowledgeDoc> ExtractExperienceDocFromCombinedTextAsync(string timeRange, string combinedText, DocRule rule, string userId = "user_default", string? sourceRecordingId = null, LlmConfig? customConfig = null, CancellationToken ct = default)
        {
            var conf = customConfig ?? _cfg.Llm;
            var url = CombineUrl(conf.BaseUrl, "chat/completions");

            // As in the other doc methods, the rule's SystemPrompt supplies only the focus
            // paragraph, with a short default when it is blank.
            string focus = !string.IsNullOrWhiteSpace(rule.SystemPrompt) ? rule.SystemPrompt!.Trim() : "提炼核心要点、事实与待办。";
            string systemPrompt = $@"你是一位专业、客观、严谨的个人随身 AI 知识管家。
你的职责是：根据用户在某时间段内的随身录音对话转写文本，提炼具有长期沉淀与检索价值的高浓度知识备忘文档（标准 Markdown 格式）。

【场景提炼重点】
{focus}

【必须严格遵守的核心原则】
1. 事实忠实，严禁臆造与脑补（Zero Hallucination）
2. 严禁主关推导未经讨论的解决方案
3. 深度降噪，过滤口语杂谈与寒暄客套
4. 文本顶部提供了总起止时间段，由你自主决定在提炼事实与备忘时是否保留时间信息

请输出严格的 JSON 格式（不要在 JSON 前后输出任何 markdown 格式外的多余闲聊）：
{{
  ""title"": ""简明醒目的文档标题"",
  ""category"": ""推荐多级分类路径（如：{rule.TargetCategory}）"",
  ""tags"": [""核心标签1"", ""核心标签2""],
  ""content_md"": ""完整的标准 Markdown 正文""
}}";

            // combinedText is sent as-is under a header line carrying the time range; unlike the
            // RecordingDetail overload, no turn merging happens here.
            var payload = CreateChatPayload(conf.Model, new[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = $"【录音总时间范围】：{timeRange}\n以下是对话转写流：\n\n{combinedText}" }
            }, conf.Temperature, disableThinking: false, stream: false);

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            if (!string.IsNullOrWhiteSpace(conf.ApiKey))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", conf.ApiKey.Trim());
            }

            req.Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");

            // Both transport errors and the non-success throw below are caught by the filter on
            // this try, so only cancellation escapes this method.
            try
            {
                var resp = await HttpClient.SendAsync(req, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);

                if (!resp.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"LLM 提炼经验文档失败 (HTTP {(int)resp.StatusCode}): {body}");
                }

                var parsed = JsonSerializer.Deserialize<ChatCompletionResponse>(body);
                var content = parsed?.Choices?.FirstOrDefault()?.Message?.Content ?? "";
                // The default title is the rule's name plus a fixed suffix, since there is no
                // single recording title to use.
                return ParseDocDraft(content, rule.Name + " - 随身总结", rule, userId, sourceRecordingId);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // On failure the draft is built from combinedText itself. Unless that text happens
                // to contain a parseable JSON object, ParseDocDraft takes its catch branch, giving
                // the default title, the rule's category, one fixed tag and the raw text as
                // content.
                AppLog.Log($"[LlmClient] LLM 提炼经验文档请求失败 ({ex.Message})，降级存储基础摘要");
                return ParseDocDraft(combinedText, rule.Name + " - 随身总结", rule, userId, sourceRecordingId);
            }
        }

        /// <summary>
        /// 提炼结构化需求规约（Requirement Spec）
        /// </summary>
        public async Task<RequirementSpec> ExtractRequirementSpecAsync(RecordingDetail detail, LlmConfig? customConfig = null)
        {
            var conf = customConfig ?? _cfg.Llm;
            var transcriptText = FormatTranscriptForPrompt(detail.Segments);

            // The schema keys match ParseRequirementSpec's reads (business_goal, scope_in,
            // scope_out, data_contracts, constraints, open_questions); changing one without the
            // other empties that field.
            string systemPrompt = @"    你是资深架构师与需求分析专家。请根据需求澄清或技术评审的转写稿，提炼高浓度的结构化需求规约，供后续开发与编程智能体（Codex/Cursor/Dify）查阅。
    请输出严格的 JSON 格式（不要在 JSON 前后输出任何 markdown 格式外的多余闲聊）：
    {
      ""business_goal"": ""核心业务诉求与目标（≤100字）"",
      ""scope_in"": [""明确要做/本次交付的功能点与实现范围""],
      ""scope_out"": [""明确不做/延后或排除在本次范围外的边界（至关重要）""],
      ""data_contracts"": [""关键数据字段、数据口径、协议规则与系统契约""],
      ""constraints"": [""硬性技术与业务约束（如性能指标、延时要求、幂等、兼容性）""],
      ""open_questions"": [""未决疑问、待外部确认项或阻塞点（若无填空数组 []）""]
    }
    规则：
    1. 务必精准提炼“明确要做”与“明确不做”，对防止范围蔓延至关重要；
    2. 忠于原声事实，提取关键数字、字段口径与约束；
    3. 绝不臆造未提及的内容。";

            var payload = CreateChatPayload(conf.Model, new[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = $"原始录音标题：{detail.Title}\n以下是需求澄清转写文本：\n\n{transcriptText}" }
            }, conf.Temperature, disableThinking: false, stream: true);

            // Streamed like the summary path; errors propagate and no cancellation token is
            // passed.
            var content = await CallChatCompletionsStreamAsync(payload, conf);

            var spec = ParseRequirementSpec(content, detail.Recording?.Id ?? "");
            spec.RawResponse = content;
            spec.CreatedAt = DateTime.Now;
            return spec;
        }

        /// <summary>
        /// 解析 JSON 格式需求规约优雅降级
        /// </summary>
        public static RequirementSpec ParseRequirementSpec(string content, string recordingId)
        {
            // Shared preamble in each Parse method. A reply starting with a code fence loses its
            // first line, for example the fence and language tag, and a trailing fence is cut off.
            // Example: "```json\n{...}\n```" becomes "{...}".
            var trimmed = content.Trim();
            if (trimmed.StartsWith("```"))
            {
                int firstNl = trimmed.IndexOf('\n');
                if (firstNl > 0) trimmed = trimmed.Substring(firstNl + 1);
                if (trimmed.EndsWith("```")) trimmed = trimmed.Substring(0, trimmed.Length - 3).Trim();
            }

            // Cutting from the first "{" to the last "}" drops any prose the model wrote before or
            // after the object; if no such pair exists, the text is parsed as-is and usually fails
            // into the catch.
            int firstBrace = trimmed.IndexOf('{');
            int lastBrace = trimmed.LastIndexOf('}');
            if (firstBrace >= 0 && lastBrace > firstBrace)
            {
                trimmed = trimmed.Substring(firstBrace, lastBrace - firstBrace + 1);
            }

            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                var root = doc.RootElement;
                var spec = new RequirementSpec
                {
                    RecordingId = recordingId,
                    BusinessGoal = root.TryGetProperty("business_goal", out var bg) ? (bg.GetString() ?? "") : ""
                };

                spec.ScopeIn = ReadStringArray(root, "scope_in");
                spec.ScopeOut = ReadStringArray(root, "scope_out");
                spec.DataContracts = ReadStringArray(root, "data_contracts");
                spec.Constraints = ReadStringArray(root, "constraints");
                spec.OpenQuestions = ReadStringArray(root, "open_questions");

                spec.RawResponse = content;
                spec.CreatedAt = DateTime.Now;
                return spec;
            }
            catch
            {
                // Fallback keeps everything: the first 100 characters plus an ellipsis as the
                // goal, and the full reply as the only in-scope item. Empty content gives an empty
                // goal and one empty scope entry.
                return new RequirementSpec
                {
                    RecordingId = recordingId,
                    BusinessGoal = content.Length > 100 ? content.Substring(0, 100) + "…" : content,
                    ScopeIn = new List<string> { content },
                    ScopeOut = new List<string>(),
                    DataContracts = new List<string>(),
                    Constraints = new List<string>(),
                    OpenQuestions = new List<string>(),
                    RawResponse = content,
                    CreatedAt = DateTime.Now
                };
            }
        }

        /// <summary>
        /// 生成当日工作记忆日日结（聚合当天的所有录音与已入库知识备忘）
        /// </summary>
        public async Task<DailyDigestRecord> ConsolidateDailyDigestAsync(string date, List<RecordingDetail> dailyRecordings, List<KnowledgeDoc>? dailyDocs = null, string userId = "user_default", LlmConfig? customConfig = null)
        {
            var conf = customConfig ?? _cfg.Llm;
            // Ids are collected before the empty check so that both the placeholder path and the
            // LLM path record the same source list.
            var recordingIds = dailyRecordings.Select(r => r.Id).ToList();
            var docs = dailyDocs ?? new List<KnowledgeDoc>();

            // With neither recordings nor docs, a fixed placeholder digest is returned and no
            // request is made.
            if (dailyRecordings.Count == 0 && docs.Count == 0)
            {
                return new DailyDigestRecord
                {
                    Date = date,
                    UserId = userId,
                    Title = $"{date} 工作随身日志",
                    TimelineJson = "[]",
                    KeyFactsJson = "[]",
                    TodosJson = "[]",
                    ContentMd = $"# {date} 工作随身日志\n\n本日暂无录音与记忆记录。",
                    RecordingIdsJson = "[]",
                    CreatedAt = DateTime.Now,
                    UpdatedAt = DateTime.Now
                };
            }

            var url = CombineUrl(conf.BaseUrl, "chat/completions");
            var contextSb = new StringBuilder();

            if (dailyRecordings.Count > 0)
            {
                contextSb.AppendLine("## 今日随身与会议录音转写流");
                foreach (var rec in dailyRecordings)
                {
                    // Times use the local clock format HH:mm from each recording's CreatedAt;
                    // recordings are listed in the order given, which the prompt describes as
                    // chronological.
                    var time = rec.CreatedAt.ToString("HH:mm");
                    // rec.Recording is dereferenced without a null check here, so every recording
                    // passed in must carry its Recording entry.
                    contextSb.AppendLine($"### [{time}] {rec.Title} (类型: {rec.Recording.RecordMode}{(string.IsNullOrEmpty(rec.Project) ? "" : ", 关联项目: " + rec.Project)})");
                    // An existing summary's scene and brief are included as a hint line, but only
                    // when the brief is non-blank.
                    if (rec.Summary != null && !string.IsNullOrWhiteSpace(rec.Summary.Brief))
                    {
                        contextSb.AppendLine($"【AI 摘要/场景】：{rec.Summary.Scene} - {rec.Summary.Brief}");
                    }
                    // Segments are listed one per line with no timestamps or turn merging, unlike
                    // FormatTranscriptForPrompt.
                    foreach (var seg in rec.Segments)
                    {
                        var speaker = !string.IsNullOrWhiteSpace(seg.DisplaySpk) ? seg.DisplaySpk : seg.Spk;
                        contextSb.AppendLine($"- {speaker}: {seg.Text}");
                    }
                    contextSb.AppendLine();
                }
            }

            // Knowledge docs confirmed earlier that day are appended after the transcripts with
            // their full Markdown body.
            if (docs.Count > 0)
            {
                contextSb.AppendLine("## 今日已确认入库的随身记忆与精炼备忘");
                foreach (var doc in docs)
                {
                    var time = doc.CreatedAt.ToString("HH:mm");
                    contextSb.AppendLine($"### [{time}] 记忆备忘：《{doc.Title}》（分类：{doc.CategoryPath}）");
                    contextSb.AppendLine(doc.ContentMd);
                    contextSb.AppendLine();
                }
            }

            string systemPrompt = @"    你是高效的个人随身 AI 知识管家。请根据用户全天（按时间先后）的多段随身语音、日常讨论与会议转写稿，进行降噪、清洗、聚类与串联，输出标准高浓度的“每日工作流水与备忘”JSON：
    {
      ""title"": ""YYYY-MM-DD 工作日常与随身流水"",
      ""timeline"": [
        {
          ""time"": ""时间段（如 09:30 - 10:15）"",
          ""event"": ""事件或讨论议题"",
          ""takeaway"": ""核心结论或达成的共识""
        }
      ],
      ""key_facts"": [
        ""今日确认的关键业务/技术事实或关键数据1"",
        ""关键事实2""
      ],
      ""todos"": [
        { ""content"": ""待办事项内容"", ""owner"": ""责任人（若无填null）"", ""due"": ""时间（若无填null）"" }
      ],
      ""summary_md"": ""排版美观完整的 Markdown 正文（包含：一、全天工作脉络与讨论流水；二、随身捕捉的灵感与备忘；三、今日行动项与承诺）""
    }
    规则：
    1. 过滤掉口语闲聊和无意义的语气助词；
    2. 提炼具有长久检索价值的核心事实与结论；
    3. 绝不臆造未发生的内容。";

            // Built directly rather than via CreateChatPayload, so the body has no stream or
            // thinking fields, and it is serialized with default escaping.
            var payload = new
            {
                model = conf.Model,
                messages = new[]
                {
                    new { role = "system", content = systemPrompt },
                    new { role = "user", content = $"【日期】：{date}\n以下是该日期全天录音流水：\n\n{contextSb}" }
                },
                temperature = conf.Temperature
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            if (!string.IsNullOrWhiteSpace(conf.ApiKey))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", conf.ApiKey.Trim());
            }

            req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            var resp = await HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();

            if (!resp.IsSuccessStatusCode)
            {
                // This variant throws on HTTP failure; the combined-text variant below falls back
                // to a digest of the raw text instead.
                throw new InvalidOperationException($"LLM 生成日结失败 (HTTP {(int)resp.StatusCode}): {body}");
            }

            var parsed = JsonSerializer.Deserialize<ChatCompletionResponse>(body);
            var content = parsed?.Choices?.FirstOrDefault()?.Message?.Content ?? "";

            return ParseDailyDigest(content, date, userId, recordingIds);
        }

        /// <summary>
        /// 基于全天候随身录音聚合话语流生成完整日结文档
        /// </summary>
        public async Task<DailyDigestRecord> ConsolidateDailyDigestFromCombinedTextAsync(string date, string timeRange, string combinedText, List<KnowledgeDoc>? dailyDocs = null, string userId = "user_default", List<string>? recordingIds = null, LlmConfig? customConfig = null, CancellationToken ct = default)
        {
            // Null id and doc lists become empty lists, so the digest always serializes a JSON
            // array for RecordingIdsJson.
            var conf = customConfig ?? _cfg.Llm;
            var recIds = recordingIds ?? new List<string>();
            var docs = dailyDocs ?? new List<KnowledgeDoc>();
            var url = CombineUrl(conf.BaseUrl, "chat/completions");

            var contextSb = new StringBuilder();
            // The time range leads the context, since the combined text carries no per-line
            // timestamps; the system prompt's first rule refers to this header.
            contextSb.AppendLine($"【录音总时间范围】：{timeRange}");
            contextSb.AppendLine("## 随身录音转写对话流");
            contextSb.AppendLine(combinedText);
            contextSb.AppendLine();

            if (docs.Count > 0)
            {
                contextSb.AppendLine("## 今日已确认入库的随身记忆与精炼备忘");
                foreach (var doc in docs)
                {
                    var time = doc.CreatedAt.ToString("HH:mm");
                    contextSb.AppendLine($"### [{time}] 记忆备忘：《{doc.Title}》（分类：{doc.CategoryPath}）");
                    contextSb.AppendLine(doc.ContentMd);
                    contextSb.AppendLine();
                }
            }

            string systemPrompt = @"    你是高效的个人随身 AI 知识管家。请根据用户在指定总时间段内的多段随身语音对话转录稿，进行降噪、清洗、聚类与串联，输出标准高浓度的“每日工作流水与备忘”JSON：
    {
      ""title"": ""YYYY-MM-DD 工作日常与随身流水"",
      ""timeline"": [
        {
          ""time"": ""时间段（如 09:30 - 10:15）"",
          ""event"": ""事件或讨论议题"",
          ""takeaway"": ""核心结论或达成的共识""
        }
      ],
      ""key_facts"": [
        ""今日确认的关键业务/技术事实或关键数据1"",
        ""关键事实2""
      ],
      ""todos"": [
        { ""content"": ""待办事项内容"", ""owner"": ""责任人（若无填null）"", ""due"": ""时间（若无填null）"" }
      ],
      ""summary_md"": ""排版美观完整的 Markdown 正文（包含：一、全天工作脉络与讨论流水；二、随身捕捉的灵感与备忘；三、今日行动项与承诺）""
    }
    规则：
    1. 顶部已给出本段聚合录音的总起止时间范围。转写文本正文不含细碎逐句时间戳，由你自主决定在提炼事实与日结时是否需要保留或推断时间信息；
    2. 过滤掉口语闲聊、无意义语气助词和环境噪音；
    3. 提炼具有长久检索价值的核心事实、决定与行动项；
    4. 忠实于原文本，绝不臆造未发生的内容。";

            // Unlike ConsolidateDailyDigestAsync, this body goes through CreateChatPayload and the
            // relaxed escaping options.
            var payload = CreateChatPayload(conf.Model, new[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = $"【日期】：{date}\n以下是该时间段内的聚合录音流水：\n\n{contextSb}" }
            }, conf.Temperature, disableThinking: false, stream: false);

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            if (!string.IsNullOrWhiteSpace(conf.ApiKey))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", conf.ApiKey.Trim());
            }

            req.Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");

            // HTTP failures thrown below and transport errors are both caught by the same filter,
            // so only cancellation propagates.
            try
            {
                var resp = await HttpClient.SendAsync(req, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);

                if (!resp.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"LLM 生成日结失败 (HTTP {(int)resp.StatusCode}): {body}");
                }

                var parsed = JsonSerializer.Deserialize<ChatCompletionResponse>(body);
                var content = parsed?.Choices?.FirstOrDefault()?.Message?.Content ?? "";
                return ParseDailyDigest(content, date, userId, recIds);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                AppLog.Log($"[LlmClient] LLM 日结提炼请求失败 ({ex.Message})，降级生成基础日结存盘");
                // The fallback feeds the raw combined text to ParseDailyDigest, which normally
                // lands in its catch branch and wraps that text under a default heading.
                return ParseDailyDigest(combinedText, date, userId, recIds);
            }
        }

        /// <summary>
        /// 解析 LLM 输出的 DailyDigest JSON（日结）
        /// </summary>
        public static DailyDigestRecord ParseDailyDigest(string content, string date, string userId, List<string> recordingIds)
        {
            var trimmed = content.Trim();
            if (trimmed.StartsWith("```"))
            {
                int firstNl = trimmed.IndexOf('\n');
                if (firstNl > 0) trimmed = trimmed.Substring(firstNl + 1);
                if (trimmed.EndsWith("```")) trimmed = trimmed.Substring(0, trimmed.Length - 3).Trim();
            }

            int firstBrace = trimmed.IndexOf('{');
            int lastBrace = trimmed.LastIndexOf('}');
            if (firstBrace >= 0 && lastBrace > firstBrace)
            {
                trimmed = trimmed.Substring(firstBrace, lastBrace - firstBrace + 1);
            }

            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                var root = doc.RootElement;

                // A non-string title throws inside GetString and sends the whole digest to the
                // fallback; a blank title only gets the default date-based one.
                string? title = root.TryGetProperty("title", out var el) ? el.GetString() : null;
                if (string.IsNullOrWhiteSpace(title)) title = $"{date} 工作日常与随身流水";

                // GetRawText stores each section's JSON exactly as the model wrote it, whatever
                // its kind, so an object or string in place of an array is kept verbatim, and
                // readers of these fields must tolerate that.
                string timelineJson = root.TryGetProperty("timeline", out var tEl) ? tEl.GetRawText() : "[]";
                string factsJson = root.TryGetProperty("key_facts", out var fEl) ? fEl.GetRawText() : "[]";
                string todosJson = root.TryGetProperty("todos", out var todosEl) ? todosEl.GetRawText() : "[]";
                string? contentMd = root.TryGetProperty("summary_md", out var sEl) ? sEl.GetString() : null;
                // When summary_md is absent or blank, the Markdown body becomes the title heading
                // plus the entire untrimmed reply, JSON included.
                if (string.IsNullOrWhiteSpace(contentMd)) contentMd = $"# {title}\n\n{content}";

                return new DailyDigestRecord
                {
                    Date = date,
                    UserId = userId,
                    Title = title!.Trim(),
                    TimelineJson = timelineJson,
                    KeyFactsJson = factsJson,
                    TodosJson = todosJson,
                    ContentMd = contentMd!.Trim(),
                    RecordingIdsJson = JsonSerializer.Serialize(recordingIds),
                    CreatedAt = DateTime.Now,
                    UpdatedAt = DateTime.Now
                };
            }
            catch
            {
                return new DailyDigestRecord
                {
                    Date = date,
                    UserId = userId,
                    Title = $"{date} 工作日常与随身流水",
                    TimelineJson = "[]",
                    KeyFactsJson = "[]",
                    TodosJson = "[]",
                    ContentMd = $"# {date} 工作日常与随身流水\n\n{content}",
                    RecordingIdsJson = JsonSerializer.Serialize(recordingIds),
                    CreatedAt = DateTime.Now,
                    UpdatedAt = DateTime.Now
                };
            }
        }

        /// <summary>
        /// 触发项目 LLM 演化更新（对话增量）
        /// </summary>
        public async Task<ProjectRecord> UpdateProjectDossierAsync(ProjectRecord project, RecordingDetail detail, LlmConfig? customConfig = null)
        {
            var conf = customConfig ?? _cfg.Llm;
            var url = CombineUrl(conf.BaseUrl, "chat/completions");
            // The discussion is listed line by line with speaker labels only; no timestamps and no
            // turn merging.
            var sb = new StringBuilder();
            foreach (var seg in detail.Segments)
            {
                var speaker = !string.IsNullOrWhiteSpace(seg.DisplaySpk) ? seg.DisplaySpk : seg.Spk;
                sb.AppendLine($"- {speaker}: {seg.Text}");
            }

            // The model is asked for complete replacement documents, not diffs;
            // ParseProjectDossierUpdate swaps the stored texts wholesale when the fields are
            // non-blank.
            var systemPrompt = $@"    你是一位高级系统架构师与需求管理专家。请负责维护项目《{project.Name}》的长期动态记忆档案。
    你需要将本次新发生的需求澄清/讨论转写内容，与该项目历史档案进行差异比对与增量演进：
    1. 如果本次讨论提出了新需求或推翻了旧结论，请在【最新需求共识（requirements_md）】中更新合并，确保该文档永远呈现该项目的最新状态（而不是简单机械拼接）；
    2. 如果达成了架构设计或技术选型约定，请更新【架构决议（decisions_md）】；
    3. 在【变更流水（changelog_entry）】中，记录本次讨论带来的实质性变更（日期、依据来源、变更了什么、为何变更）。

    【输出格式要求】请严格输出 JSON 格式（不要在 JSON 前后输出任何多余闲聊）：
    {{
      ""requirements_md"": ""完整的最新需求共识 Markdown 文本"",
      ""decisions_md"": ""完整的最新架构决议 Markdown 文本"",
      ""changelog_entry"": ""### YYYY-MM-DD (来自本次讨论)\n- 变更点1\n- 决策2""
    }}";

            // The current requirements and decisions are sent in full so the model can merge
            // rather than append; larger dossiers make every update request larger.
            var userPrompt = $@"    【项目当前需求共识】：
    {project.RequirementsMd}

    【项目当前架构决议】：
    {project.DecisionsMd}

    【本次新录音标题】：{detail.Title} (时间: {detail.CreatedAt:yyyy-MM-dd HH:mm})
    【本次讨论转写文本】：
    {sb}";

            // Built directly, so it has no stream or thinking fields, and it is serialized with
            // default escaping.
            var payload = new
            {
                model = conf.Model,
                messages = new[]
                {
                    new { role = "system", content = systemPrompt },
                    new { role = "user", content = userPrompt }
                },
                temperature = conf.Temperature
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            if (!string.IsNullOrWhiteSpace(conf.ApiKey))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", conf.ApiKey.Trim());
            }

            req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            var resp = await HttpClient.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();

            if (!resp.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"LLM 演进项目档案失败 (HTTP {(int)resp.StatusCode}): {body}");
            }

            var parsed = JsonSerializer.Deserialize<ChatCompletionResponse>(body);
            var content = parsed?.Choices?.FirstOrDefault()?.Message?.Content ?? "";
            // The returned object is the same project instance that was passed in, modified in
            // place by the parser.
            return ParseProjectDossierUpdate(content, project, detail);
        }

        /// <summary>
        /// 解析 LLM 演化项目的 JSON 输出
        /// </summary>
        public static ProjectRecord ParseProjectDossierUpdate(string content, ProjectRecord project, RecordingDetail detail)
        {
            var trimmed = content.Trim();
            if (trimmed.StartsWith("```"))
            {
                int firstNl = trimmed.IndexOf('\n');
                if (firstNl > 0) trimmed = trimmed.Substring(firstNl + 1);
                if (trimmed.EndsWith("```")) trimmed = trimmed.Substring(0, trimmed.Length - 3).Trim();
            }

            int firstBrace = trimmed.IndexOf('{');
            int lastBrace = trimmed.LastIndexOf('}');
            if (firstBrace >= 0 && lastBrace > firstBrace)
            {
                trimmed = trimmed.Substring(firstBrace, lastBrace - firstBrace + 1);
            }

            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                var root = doc.RootElement;

                // A non-string value throws in GetString and diverts to the fallback entry,
                // leaving requirements and decisions untouched.
                string? reqMd = root.TryGetProperty("requirements_md", out var rEl) ? rEl.GetString() : null;
                string? decMd = root.TryGetProperty("decisions_md", out var dEl) ? dEl.GetString() : null;
                string? logEntry = root.TryGetProperty("changelog_entry", out var lEl) ? lEl.GetString() : null;

                // Blank or absent fields keep the existing text, so a partial reply updates only
                // what it contains.
                if (!string.IsNullOrWhiteSpace(reqMd)) project.RequirementsMd = reqMd.Trim();
                if (!string.IsNullOrWhiteSpace(decMd)) project.DecisionsMd = decMd.Trim();
                if (!string.IsNullOrWhiteSpace(logEntry))
                {
                    // Newest entry first: existing "A" plus new entry "B" gives "B\n\nA"; an empty
                    // changelog just takes the entry.
                    project.ChangelogMd = string.IsNullOrWhiteSpace(project.ChangelogMd) ? logEntry.Trim() : logEntry.Trim() + "\n\n" + project.ChangelogMd;
                }

                // UpdatedAt is refreshed even when every field came back blank and nothing else
                // changed.
                project.UpdatedAt = DateTime.Now;
                return project;
            }
            catch
            {
                // Fallback prepends a generic entry dated from the recording's CreatedAt and
                // naming its title, and leaves requirements and decisions as they were.
                var fallback = $"### {detail.CreatedAt:yyyy-MM-dd} (来自《{detail.Title}》)\n- 讨论了项目相关需求与架构细节。";
                project.ChangelogMd = string.IsNullOrWhiteSpace(project.ChangelogMd) ? fallback : fallback + "\n\n" + project.ChangelogMd;
                project.UpdatedAt = DateTime.Now;
                return project;
            }
        }

        /// <summary>
        /// 通用解析器：将大模型的 Markdown 或 JSON 格式输出解析为知识文档草稿 KnowledgeDoc
        /// </summary>
        private static KnowledgeDoc ParseDocDraft(string content, string defaultTitle, DocRule rule, string userId = "user_default", string? sourceRecordingId = null)
        {
            var trimmed = content.Trim();
            if (trimmed.StartsWith("```"))
            {
                int firstNl = trimmed.IndexOf('\n');
                if (firstNl > 0) trimmed = trimmed.Substring(firstNl + 1);
                if (trimmed.EndsWith("```")) trimmed = trimmed.Substring(0, trimmed.Length - 3).Trim();
            }

            int firstBrace = trimmed.IndexOf('{');
            int lastBrace = trimmed.LastIndexOf('}');
            if (firstBrace >= 0 && lastBrace > firstBrace)
            {
                trimmed = trimmed.Substring(firstBrace, lastBrace - firstBrace + 1);
            }

            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                var root = doc.RootElement;

                // Title, category and content each fall back independently, so one blank field
                // does not discard the others.
                var title = root.TryGetProperty("title", out var el) ? el.GetString() : null;
                if (string.IsNullOrWhiteSpace(title)) title = defaultTitle;

                var category = root.TryGetProperty("category", out var catEl) ? catEl.GetString() : null;
                if (string.IsNullOrWhiteSpace(category)) category = rule.TargetCategory;

                // Only non-blank string tags are kept; a tags value that is not an array yields an
                // empty list rather than an error.
                var tags = new List<string>();
                if (root.TryGetProperty("tags", out var tagsEl) && tagsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var t in tagsEl.EnumerateArray())
                    {
                        if (t.ValueKind == JsonValueKind.String)
                        {
                            var s = t.GetString();
                            if (!string.IsNullOrWhiteSpace(s)) tags.Add(s!);
                        }
                    }
                }

                var contentMd = root.TryGetProperty("content_md", out var cEl) ? cEl.GetString() : null;
                // Without content_md, the body becomes the whole raw reply, JSON included.
                if (string.IsNullOrWhiteSpace(contentMd)) contentMd = content;

                return new KnowledgeDoc
                {
                    Id = "doc_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6),
                    UserId = userId,
                    Title = title!.Trim(),
                    CategoryPath = category!.Trim(),
                    Tags = tags,
                    ContentMd = contentMd!.Trim(),
                    SourceRecordingId = sourceRecordingId,
                    RuleId = rule.Id,
                    Status = "pending",
                    CreatedAt = DateTime.Now,
                    UpdatedAt = DateTime.Now
                };
            }
            catch
            {
                // Fallback keeps the trimmed raw reply as content and marks it with one fixed tag.
                return new KnowledgeDoc
                {
                    Id = "doc_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6),
                    UserId = userId,
                    Title = defaultTitle,
                    CategoryPath = rule.TargetCategory,
                    Tags = new List<string> { "自动提炼" },
                    ContentMd = content.Trim(),
                    SourceRecordingId = sourceRecordingId,
                    RuleId = rule.Id,
                    Status = "pending",
                    CreatedAt = DateTime.Now,
                    UpdatedAt = DateTime.Now
                };
            }
        }

        /// <summary>
        /// 快捷重载：基于单条录音的 RecordingDetail 解析
        /// </summary>
        private static KnowledgeDoc ParseDocDraft(string content, RecordingDetail detail, DocRule rule)
        {
            // Default title appends a fixed suffix to the recording title; a recording without a
            // Recording entry gets the default user id and a null source id.
            var defaultTitle = detail.Title + " - 经验总结";
            var userId = detail.Recording?.UserId ?? "user_default";
            return ParseDocDraft(content, defaultTitle, rule, userId, detail.Recording?.Id);
        }

        // ==========================================
        // JSON 优雅解析及向下兼容降级机制
        // ==========================================
        private static SummaryRecord ParseJsonSummary(string content, string recordingId)
        {
            var trimmed = content.Trim();
            if (trimmed.StartsWith("```"))
            {
                int firstNl = trimmed.IndexOf('\n');
                if (firstNl > 0) trimmed = trimmed.Substring(firstNl + 1);
                if (trimmed.EndsWith("```")) trimmed = trimmed.Substring(0, trimmed.Length - 3).Trim();
            }

            int firstBrace = trimmed.IndexOf('{');
            int lastBrace = trimmed.LastIndexOf('}');
            if (firstBrace >= 0 && lastBrace > firstBrace)
            {
                trimmed = trimmed.Substring(firstBrace, lastBrace - firstBrace + 1);
            }

            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                var root = doc.RootElement;

                var summary = new SummaryRecord
                {
                    RecordingId = recordingId,
                    Scene = root.TryGetProperty("scene", out var sEl) ? (sEl.GetString() ?? "meeting") : "meeting",
                    Brief = root.TryGetProperty("brief", out var bEl) ? (bEl.GetString() ?? "") : "",
                    Background = root.TryGetProperty("background", out var bgEl) ? (bgEl.GetString() ?? "") : ""
                };

                summary.Tags = ReadStringArray(root, "tags");
                summary.KeyPoints = ReadStringArray(root, "key_points");
                summary.Decisions = ReadStringArray(root, "decisions");
                summary.AiInsights = ReadStringArray(root, "ai_insights");
                summary.OpenQuestions = ReadStringArray(root, "open_questions");

                // 清洗 AI 抄袭系统 Prompt 占位符的脏数据
                for (int i = 0; i < summary.Decisions.Count; i++)
                {
                    var dec = summary.Decisions[i].Trim();
                    if (dec.StartsWith("**决策主题**：", StringComparison.Ordinal) || dec.StartsWith("**决策主题**:", StringComparison.Ordinal))
                    {
                        summary.Decisions[i] = dec.Substring(dec.IndexOfAny(new[] { ':', '：' }) + 1).Trim();
                    }
                    else if (dec.StartsWith("决策主题：", StringComparison.Ordinal) || dec.StartsWith("决策主题:", StringComparison.Ordinal))
                    {
                        summary.Decisions[i] = dec.Substring(dec.IndexOfAny(new[] { ':', '：' }) + 1).Trim();
                    }
                }

                // Brief and background fill each other. A 200-character background with no brief
                // gives a brief of its first 80 characters plus an ellipsis; a brief with no
                // background is copied whole.
                if (string.IsNullOrWhiteSpace(summary.Brief) && !string.IsNullOrWhiteSpace(summary.Background))
                {
                    summary.Brief = summary.Background.Length > 80 ? summary.Background.Substring(0, 80) + "…" : summary.Background;
                }
                else if (string.IsNullOrWhiteSpace(summary.Background) && !string.IsNullOrWhiteSpace(summary.Brief))
                {
                    summary.Background = summary.Brief;
                }

                // Only object entries become sections; other array items are skipped.
                if (root.TryGetProperty("sections", out var secEl) && secEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var sec in secEl.EnumerateArray())
                    {
                        if (sec.ValueKind == JsonValueKind.Object)
                        {
                            string topic = sec.TryGetProperty("topic", out var topEl) ? (topEl.GetString() ?? "") : "";
                            var details = ReadStringArray(sec, "details");
                            summary.Sections.Add(new ThematicSection { Topic = topic, Details = details });
                        }
                    }
                }

                // The meeting schema has no key_points, so they are flattened from sections, using
                // each section's details or, when it has none, its topic.
                if (summary.KeyPoints.Count == 0 && summary.Sections.Count > 0)
                {
                    foreach (var sec in summary.Sections)
                    {
                        if (sec.Details.Count > 0) summary.KeyPoints.AddRange(sec.Details);
                        else if (!string.IsNullOrWhiteSpace(sec.Topic)) summary.KeyPoints.Add(sec.Topic);
                    }
                }

                // The everyday schema has no sections, so its key points are wrapped into one
                // section under a fixed heading; both schemas therefore end with both lists
                // filled.
                if (summary.Sections.Count == 0 && summary.KeyPoints.Count > 0)
                {
                    summary.Sections.Add(new ThematicSection { Topic = "核心讨论要点", Details = new List<string>(summary.KeyPoints) });
                }

                if (root.TryGetProperty("speaker_insights", out var insEl) && insEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var ins in insEl.EnumerateArray())
                    {
                        if (ins.ValueKind == JsonValueKind.Object)
                        {
                            string spk = ins.TryGetProperty("speaker", out var speakerEl) ? (speakerEl.GetString() ?? "") : "";
                            // role is kept only when it is a JSON string, so the null the prompt
                            // allows becomes a C# null.
                            string? role = ins.TryGetProperty("role", out var rEl) && rEl.ValueKind == JsonValueKind.String ? rEl.GetString() : null;
                            var views = ReadStringArray(ins, "views");
                            var quotes = ReadStringArray(ins, "quotes");
                            summary.SpeakerInsights.Add(new SpeakerInsight { Speaker = spk, Role = role, Views = views, Quotes = quotes });
                        }
                    }
                }

                if (root.TryGetProperty("chapters", out var chEl) && chEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var ch in chEl.EnumerateArray())
                    {
                        if (ch.ValueKind == JsonValueKind.Object)
                        {
                            // start_sec must be a JSON number; a quoted number or an absent value
                            // becomes 0.0.
                            double startSec = ch.TryGetProperty("start_sec", out var startEl) && startEl.ValueKind == JsonValueKind.Number && startEl.TryGetDouble(out double secVal) ? secVal : 0.0;
                            string timeStr = ch.TryGetProperty("time_str", out var tEl) ? (tEl.GetString() ?? "") : "";
                            string title = ch.TryGetProperty("title", out var titleEl) ? (titleEl.GetString() ?? "") : "";
                            string chSummary = ch.TryGetProperty("summary", out var sumEl) ? (sumEl.GetString() ?? "") : "";

                            summary.Chapters.Add(new MeetingChapter
                            {
                                StartSec = startSec,
                                TimeStr = string.IsNullOrWhiteSpace(timeStr) ? TimeSpan.FromSeconds(startSec).ToString(@"hh\:mm\:ss") : timeStr,
                                Title = title,
                                Summary = chSummary
                            });
                        }
                    }
                }

                if (root.TryGetProperty("todos", out var toEl) && toEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var to in toEl.EnumerateArray())
                    {
                        summary.Todos.Add(new TodoItem
                        {
                            Content = to.TryGetProperty("content", out var ctEl) ? (ctEl.GetString() ?? "") : "",
                            Owner = to.TryGetProperty("owner", out var owEl) && owEl.ValueKind == JsonValueKind.String ? owEl.GetString() : null,
                            Due = to.TryGetProperty("due", out var duEl) && duEl.ValueKind == JsonValueKind.String ? duEl.GetString() : null
                        });
                    }
                }

                return summary;
            }
            catch
            {
                // Fallback keeps the raw reply in Background, in one key point and in one section,
                // with the first 100 characters plus an ellipsis as the brief.
                return new SummaryRecord
                {
                    RecordingId = recordingId,
                    Scene = "meeting",
                    Brief = content.Length > 100 ? content.Substring(0, 100) + "…" : content,
                    Background = content,
                    KeyPoints = new List<string> { content },
                    Sections = new List<ThematicSection> { new ThematicSection { Topic = "讨论摘要", Details = new List<string> { content } } },
                    Decisions = new List<string>(),
                    Todos = new List<TodoItem>(),
                    OpenQuestions = new List<string>()
                };
            }
        }

        private static List<string> ReadStringArray(JsonElement root, string propName)
        {
            // Returns an empty list when the property is absent or not an array; non-string and
            // blank items are dropped. The element passed in must be a JSON object, since
            // TryGetProperty throws otherwise.
            var list = new List<string>();
            if (root.TryGetProperty(propName, out var el) && el.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in el.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var s = item.GetString();
                        if (!string.IsNullOrWhiteSpace(s)) list.Add(s!);
                    }
                }
            }
            return list;
        }

        // ==========================================
        // 远端模型动态发现与标准化
        // ==========================================
        public async Task<(bool OK, List<string> Models, string Message)> GetModelsAsync(string? baseUrl = null, string? apiKey = null)
        {
            // A blank baseUrl argument falls back to the config, but apiKey falls back only when
            // null; an explicit empty string means no Authorization header is sent.
            var effectiveBaseUrl = !string.IsNullOrWhiteSpace(baseUrl) ? baseUrl!.Trim() : _cfg.Llm.BaseUrl;
            var effectiveApiKey = apiKey ?? _cfg.Llm.ApiKey;

            try
            {
                var url = CombineUrl(effectiveBaseUrl, "models");
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                if (!string.IsNullOrWhiteSpace(effectiveApiKey))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", effectiveApiKey.Trim());
                }

                var resp = await HttpClient.SendAsync(req);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    return (false, new List<string>(), $"HTTP {(int)resp.StatusCode}: {body}");
                }

                // A non-JSON body throws here and is reported through the catch as a failed
                // lookup.
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var list = new List<string>();

                // Two list shapes are accepted: data[].id, and models[] whose items carry name or,
                // failing that, model.
                if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in data.EnumerateArray())
                    {
                        if (item.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                        {
                            var id = idEl.GetString();
                            if (!string.IsNullOrWhiteSpace(id)) list.Add(id!);
                        }
                    }
                }
                else if (root.TryGetProperty("models", out var models) && models.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in models.EnumerateArray())
                    {
                        if (item.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String)
                        {
                            var name = nameEl.GetString();
                            if (!string.IsNullOrWhiteSpace(name)) list.Add(name!);
                        }
                        else if (item.TryGetProperty("model", out var mEl) && mEl.ValueKind == JsonValueKind.String)
                        {
                            var m = mEl.GetString();
                            if (!string.IsNullOrWhiteSpace(m)) list.Add(m!);
                        }
                    }
                }

                // Duplicates differing only in case collapse to the first one seen, and the result
                // is sorted with the default string comparer.
                list = list.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(m => m).ToList();
                // A reachable endpoint that lists no usable ids is still reported as failure, with
                // the empty list returned.
                if (list.Count == 0)
                {
                    return (false, list, "已连通接口但未检测到任何模型 ID");
                }

                return (true, list, $"成功获取到 {list.Count} 个可用模型");
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and parse errors all become a false result; nothing is
                // thrown to the caller.
                return (false, new List<string>(), "获取模型列表失败: " + ex.Message);
            }
        }

        // ==========================================
        // 分片大模型润色：按字符预算切片 + 失败重试 + 结构校验回退
        // ==========================================
        public async Task<(string RefinedText, List<RawSegment> Segments)> RefineTranscriptAsync(string rawCompactText, LlmConfig? customConfig = null, CancellationToken ct = default)
        {
            var conf = customConfig ?? _cfg.Llm;
            if (string.IsNullOrWhiteSpace(rawCompactText))
            {
                return ("", new List<RawSegment>());
            }

            // Blank input returns empty, and text with no parseable tags is returned unchanged
            // with no request made.
            var rawSegments = TranscriptParser.Parse(rawCompactText);
            if (rawSegments.Count == 0)
            {
                return (rawCompactText, rawSegments);
            }

            // A zero or negative RefineChunkChars falls back to a budget of 20000 characters per
            // chunk.
            int limit = conf.RefineChunkChars > 0 ? conf.RefineChunkChars : 20000;
            var chunks = SplitIntoSafeChunks(rawSegments, limit);

            var refinedChunks = new List<string>();
            // Chunks are refined one after another, each with its own retries; a chunk that
            // exhausts its retries comes back as its raw text, so the result can mix refined and
            // unrefined chunks.
            foreach (var chunk in chunks)
            {
                var refinedPiece = await RefineChunkWithRetryAsync(chunk, conf, ct);
                refinedChunks.Add(refinedPiece);
            }

            // Joined with no separator, matching how SplitIntoSafeChunks concatenated the tagged
            // segments; the bracket tags alone delimit segments.
            var refinedText = string.Concat(refinedChunks);
            var finalSegments = TranscriptParser.Parse(refinedText);

            // 最终兜底安全防线：精修后提取为零则安全保留原始切片
            if (finalSegments.Count == 0)
            {
                // If the joined result yields no segments at all, the raw input text and its
                // segments are returned instead.
                AppLog.Log($"[Refine] 精修结果解析分段为空，安全回退至原始分段");
                return (rawCompactText, rawSegments);
            }

            return (refinedText, finalSegments);
        }

        /// <summary>
        /// Walk raw segments and build chunks bounded by max char budget
        /// </summary>
        public static List<string> SplitIntoSafeChunks(List<RawSegment> segments, int maxChunkChars)
        {
            var chunks = new List<string>();
            if (segments.Count == 0) return chunks;

            var current = new StringBuilder();
            foreach (var seg in segments)
            {
                // Invariant culture keeps the decimal separator a period on every locale, and two
                // decimals is the format the retry warning tells the model to keep, for example
                // [12.50].
                var start = seg.Start.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                var end = seg.End.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                var seq = $"[{start}][{seg.Speaker}]{seg.Text}[{end}]";

                // A chunk is closed before a segment would push it past the budget. With a budget
                // of 100 and segments of 60, 30 and 20 characters, the chunks are 90 and 20
                // characters. A single segment larger than the budget still becomes its own chunk.
                if (current.Length > 0 && (current.Length + seq.Length) > maxChunkChars)
                {
                    chunks.Add(current.ToString());
                    current.Clear();
                }
                current.Append(seq);
            }
            // Appends the final partial chunk; empty input returns an empty list.
            if (current.Length > 0) chunks.Add(current.ToString());
            return chunks;
        }

        /// <summary>
        /// Execute a single Chunk LLM pass with up to 2 retries, linear backoff and fallback to the original text
        /// </summary>
        private async Task<string> RefineChunkWithRetryAsync(string chunkText, LlmConfig conf, CancellationToken ct)
        {
            // A configured RefinePrompt replaces the default prompt completely.
            var basePrompt = !string.IsNullOrWhiteSpace(conf.RefinePrompt) ? conf.RefinePrompt! : DefaultRefinePrompt;

            int attempt = 0;
            // Attempts 0, 1 and 2 make three requests at most before falling back.
            int maxRetries = 2;
            string? lastError = null;

            while (attempt <= maxRetries)
            {
                // Waits 1.5 s before the second attempt and 3 s before the third; this delay sits
                // outside the try, so cancellation during the wait propagates directly.
                if (attempt > 0)
                {
                    // 退避等待：1.5s * attempt
                    await Task.Delay(TimeSpan.FromSeconds(1.5 * attempt), ct);
                }

                try
                {
                    var currentPrompt = basePrompt;
                    // Retries append a warning naming the last failure reason, whether an HTTP
                    // status, an exception message or the format check, to the system prompt.
                    if (attempt > 0 && lastError != null)
                    {
                        currentPrompt += $"\n\n【重要警示：上一次输出校验未通过（{lastError}）。请务必原样保留所有的 [数字.两位小数] 和 [Sxx] 标签，直接输出紧凑流，不要输出 Markdown 代码块！】";
                    }

                    var url = CombineUrl(conf.BaseUrl, "chat/completions");
                    using var req = new HttpRequestMessage(HttpMethod.Post, url);
                    if (!string.IsNullOrWhiteSpace(conf.ApiKey))
                    {
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", conf.ApiKey.Trim());
                    }

                    // RefineDisableThinking is the one configurable use of the thinking switches
                    // in CreateChatPayload.
                    var payload = CreateChatPayload(conf.Model, new[]
                    {
                        new { role = "system", content = currentPrompt },
                        new { role = "user", content = chunkText }
                    }, conf.Temperature, conf.RefineDisableThinking, stream: false);

                    req.Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");

                    using var resp = await HttpClient.SendAsync(req, ct);
                    var body = await resp.Content.ReadAsStringAsync(ct);

                    // A non-success status consumes an attempt instead of throwing.
                    if (!resp.IsSuccessStatusCode)
                    {
                        lastError = $"HTTP {(int)resp.StatusCode}: {body}";
                        AppLog.Log($"[Refine] LLM 请求未成功 (attempt {attempt + 1}): {lastError}");
                        attempt++;
                        continue;
                    }

                    var parsed = JsonSerializer.Deserialize<ChatCompletionResponse>(body);
                    var refinedRaw = parsed?.Choices?.FirstOrDefault()?.Message?.Content ?? "";

                    var refinedClean = CleanLlmResponse(refinedRaw);

                    // 清洗后的文本必须还能被解析出标签，否则视为校验失败进行重试
                    var checkSegs = TranscriptParser.Parse(refinedClean);
                    // The check only requires at least one parseable segment; it does not compare
                    // segment counts or timestamps with the input. Chunks of 10 characters or
                    // fewer skip it.
                    if (checkSegs.Count == 0 && chunkText.Length > 10)
                    {
                        lastError = "未检测到有效的时间戳与说话人标签";
                        AppLog.Log($"[Refine] Chunk 格式校验失败 (attempt {attempt + 1}): {lastError}");
                        attempt++;
                        continue;
                    }

                    return refinedClean;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    lastError = ex.Message;
                    AppLog.Log($"[Refine] Chunk 处理异常 (attempt {attempt + 1}): {ex.Message}");
                    attempt++;
                }
            }

            AppLog.Log($"[Refine] Chunk 经多次重试均未成功，保底保留原始文本");
            // After the last failed attempt, the chunk's input text is returned, so refinement
            // never loses content.
            return chunkText;
        }

        /// <summary>
        /// Remove markdown blocks and clean formatting
        /// </summary>
        private static string CleanLlmResponse(string s)
        {
            // Null or whitespace becomes an empty string, which then fails the segment check in
            // the retry loop.
            if (string.IsNullOrWhiteSpace(s)) return "";
            var trimmed = s.Trim();
            if (trimmed.StartsWith("```"))
            {
                int firstNl = trimmed.IndexOf('\n');
                // Only a fence at the very start is removed, together with its first line; a fence
                // that opens after other text stays in place.
                if (firstNl >= 0) trimmed = trimmed.Substring(firstNl + 1);
                if (trimmed.EndsWith("```")) trimmed = trimmed.Substring(0, trimmed.Length - 3).TrimEnd();
            }
            return trimmed.Trim();
        }

        private static string CombineUrl(string baseUrl, string path)
        {
            // Trims slashes on both sides of the join, so a base ending in "/v1/" plus
            // "chat/completions" gives ".../v1/chat/completions"; a null baseUrl throws.
            var b = baseUrl.TrimEnd('/');
            var p = path.TrimStart('/');
            return b + "/" + p;
        }
    }
}
