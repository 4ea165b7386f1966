/*
 * Integration tests for the memory side of the running service, driven mostly through its HTTP API
 * and sometimes through the fixture's repositories, file managers and consolidator. Each test gets
 * the shared ServiceFixture through the "service" collection, so tests in that collection do not
 * run in parallel. Every request goes through SendAsync, which returns the status and a cloned
 * JSON body; GetAsync wraps it and also asserts 200. Names, projects, keywords and user ids carry
 * a random Tag() so data left by other tests in the same store does not collide. Read-only tests
 * reuse one lazily created pair of uploads from SharedAsync.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ValneRo.App;
using ValneRo.Memory;
using ValneRo.Queue;
using ValneRo.Transcript;
using Xunit;

namespace ValneRo.Tests;

/// <summary>Memory: records, search, knowledge docs, doc rules, projects, index, digests, users.</summary>
[Collection("service")]
public sealed class MemoryTests(ServiceFixture fx)
{
    // Two transcribed uploads (120 Hz → S02, 220 Hz → S03) shared by the tests that only read them.
    private static Task<(string A, string B, string Project)>? _shared;
    /// <summary>
    /// Guards the lazy start of the shared uploads so concurrent tests get the same Task. A faulted
    /// Task stays cached, so every later caller sees that same failure.
    /// </summary>
    private static readonly object SharedLock = new();

    private Task<(string A, string B, string Project)> SharedAsync()
    {
        // Only the assignment is locked. Callers await the Task outside the lock.
        lock (SharedLock) return _shared ??= UploadPairAsync("shared");
    }

    /// <summary>
    /// Uploads two clips, a then b, into one project with titles 甲/乙 plus the tag and returns their
    /// task ids. Since b is uploaded second, the tests that list the project expect the order b, a.
    /// </summary>
    private async Task<(string A, string B, string Project)> UploadPairAsync(string name)
    {
        // One tag is shared by both titles and the project, so a title search or project filter
        // matches only this pair.
        var tag = Tag();
        var project = "p" + tag;
        var a = await UploadAsync($"{name}_a_{tag}.wav", 120, ("title", "甲" + tag), ("project", project));
        var b = await UploadAsync($"{name}_b_{tag}.wav", 220, ("title", "乙" + tag), ("project", project));
        return (a, b, project);
    }

    private async Task<string> UploadAsync(string file, double pitch, params (string, string)[] fields)
    {
        // A 5 s clip with two 1.5 s tones of one pitch, at 0.5 s and 3 s. The detail test expects
        // this to give two segments with one speaker label (S02 for 120 Hz).
        var wav = Speech.Write(fx.TempWav(file), 5, (0.5, 1.5, pitch), (3, 1.5, pitch));
        var (status, body) = await fx.UploadAsync("/v1/audio/transcriptions", wav, fields);
        Assert.Equal(HttpStatusCode.OK, status);
        // The synchronous upload answers with task_id, which is also the record id used by
        // /api/records.
        return JsonDocument.Parse(body).RootElement.GetProperty("task_id").GetString()!;
    }

    /// <summary>
    /// Six hex characters from a new GUID, for example "a1b2c3".
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// An empty response body yields a default JsonElement (ValueKind Undefined), and reading a
    /// property from it throws. Clone lets the element outlive the parsed document.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpMethod method, string url, object? body = null)
    {
        using var req = new HttpRequestMessage(method, url);
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var resp = await fx.Http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        // Checking for an empty body avoids a parse exception on responses that have no content.
        return (resp.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    private async Task<JsonElement> GetAsync(string url)
    {
        var (status, body) = await SendAsync(HttpMethod.Get, url);
        Assert.Equal(HttpStatusCode.OK, status);
        return body;
    }

    /// <summary>
    /// Throws if an element lacks the key, which also fails the test when the response shape
    /// changes.
    /// </summary>
    private static List<string> Ids(JsonElement arr, string key = "id") => arr.EnumerateArray().Select(e => e.GetProperty(key).GetString()!).ToList();

    [Fact]
    public async Task Records_list_open_take_alias_stream_audio_and_delete()
    {
        // Uses its own pair rather than the shared one because this test deletes both records.
        var (a, b, project) = await UploadPairAsync("rec");

        var list = await GetAsync($"/api/records?project={project}");
        Assert.Equal(2, list.GetProperty("total").GetInt32());
        // Newest first: b, uploaded after a, comes first.
        Assert.Equal(new[] { b, a }, Ids(list.GetProperty("items")));
        // Uploads without a mode field are listed with record_mode "file".
        Assert.Equal("file", list.GetProperty("items")[0].GetProperty("record_mode").GetString());

        var detail = await GetAsync($"/api/records/{a}");
        var segs = detail.GetProperty("segments");
        Assert.Equal(2, segs.GetArrayLength());
        // Both segments of the 120 Hz clip carry the same engine label.
        Assert.All(segs.EnumerateArray(), s => Assert.Equal("S02", s.GetProperty("spk").GetString()));
        var text = segs[0].GetProperty("text").GetString()!;
        Assert.False(string.IsNullOrWhiteSpace(text));

        // The single form of the alias body, with spk and real_name. The filter test below uses
        // the batch and speaker/alias forms.
        var (st, _) = await SendAsync(HttpMethod.Post, $"/api/records/{a}/alias", new { spk = "S02", real_name = "张三" });
        Assert.Equal(HttpStatusCode.OK, st);
        detail = await GetAsync($"/api/records/{a}");
        Assert.Equal("张三", detail.GetProperty("speaker_aliases").GetProperty("S02").GetString());
        // The alias is applied to display_spk on every segment of the record.
        Assert.All(detail.GetProperty("segments").EnumerateArray(), s => Assert.Equal("张三", s.GetProperty("display_spk").GetString()));
        // A limit of 100 leaves room for hits from other recordings with the same text. The filter
        // then keeps only this record's hits, and both of its segments are expected to match.
        var hits = (await GetAsync($"/api/search?q={Uri.EscapeDataString(text)}&limit=100")).GetProperty("items");
        var mine = hits.EnumerateArray().Where(h => h.GetProperty("recording_id").GetString() == a).ToList();
        Assert.Equal(2, mine.Count);
        // Search hits also show the alias rather than the raw label.
        Assert.All(mine, h => Assert.Equal("张三", h.GetProperty("display_spk").GetString()));

        var size = detail.GetProperty("recording").GetProperty("size_bytes").GetInt64();
        var whole = await fx.Http.GetByteArrayAsync($"/api/records/{a}/audio");
        // The full audio response is exactly size_bytes long.
        Assert.Equal(size, whole.LongLength);
        using (var req = new HttpRequestMessage(HttpMethod.Get, $"/api/records/{a}/audio"))
        {
            // Range 10-109 is inclusive, so 100 bytes. The slice whole[10..110] has an exclusive
            // end and covers the same 100 bytes.
            req.Headers.Range = new RangeHeaderValue(10, 109);
            using var resp = await fx.Http.SendAsync(req);
            Assert.Equal(HttpStatusCode.PartialContent, resp.StatusCode);
            // The Content-Range total is the full file size, for example "bytes 10-109/160044" if
            // the file is that long.
            Assert.Equal($"bytes 10-109/{size}", resp.Content.Headers.ContentRange!.ToString());
            Assert.Equal(whole[10..110], await resp.Content.ReadAsByteArrayAsync());
        }

        // Read before the delete, so the test can check afterwards that the audio file is removed
        // from disk.
        var audioPath = detail.GetProperty("recording").GetProperty("audio_path").GetString()!;
        foreach (var id in new[] { a, b })
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Delete, $"/api/records/{id}")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, $"/api/records/{a}")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, $"/api/records/{a}/audio")).Status);
        // Deleting a record removes its audio file as well as its rows.
        Assert.False(File.Exists(audioPath));
        Assert.Equal(0, (await GetAsync($"/api/records?project={project}")).GetProperty("total").GetInt32());
        hits = (await GetAsync($"/api/search?q={Uri.EscapeDataString(text)}&limit=100")).GetProperty("items");
        // Deleted segments no longer come back from search.
        Assert.DoesNotContain(a, Ids(hits, "recording_id"));
    }

    [Fact]
    public async Task Record_filters_paging_alias_clearing_and_missing_ids()
    {
        // Works on the shared pair. The only change, an alias on b, is cleared again below, so
        // other tests still see the original labels.
        var (a, b, project) = await SharedAsync();

        // Keyword matches the title; mode and project filter; paging in both forms keeps the total.
        var byTitle = await GetAsync($"/api/records?q={Uri.EscapeDataString("甲" + project[1..])}");
        // project[1..] drops the leading "p" to recover the tag, so the query "甲"+tag matches only
        // a's title.
        Assert.Equal(new[] { a }, Ids(byTitle.GetProperty("items")));
        Assert.Equal(2, (await GetAsync($"/api/records?project={project}&mode=file")).GetProperty("total").GetInt32());
        Assert.Equal(0, (await GetAsync($"/api/records?project={project}&mode=meeting")).GetProperty("total").GetInt32());
        Assert.Equal(0, (await GetAsync($"/api/records?project={project}&mode=ambient")).GetProperty("total").GetInt32());
        // With one item per page and newest first, page 2 holds a. The total still counts both
        // records.
        var page2 = await GetAsync($"/api/records?project={project}&page=2&page_size=1");
        Assert.Equal(2, page2.GetProperty("total").GetInt32());
        Assert.Equal(new[] { a }, Ids(page2.GetProperty("items")));
        // The limit/offset form gives the same order: offset 0 is b.
        Assert.Equal(new[] { b }, Ids((await GetAsync($"/api/records?project={project}&limit=1&offset=0")).GetProperty("items")));
        Assert.Equal(0, (await GetAsync($"/api/records?project={project}&user_id=nobody")).GetProperty("total").GetInt32());

        // Alias: the batch form sets, a blank name clears, a body without any mapping is refused.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, $"/api/records/{b}/alias", new { aliases = new { S03 = "王五" } })).Status);
        // The batch aliases object maps labels to names. Here the 220 Hz speaker S03 becomes 王五.
        Assert.Equal("王五", (await GetAsync($"/api/records/{b}")).GetProperty("segments")[0].GetProperty("display_spk").GetString());
        // The speaker/alias field names with an empty alias clear the mapping instead of storing a
        // blank name.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, $"/api/records/{b}/alias", new { speaker = "S03", alias = "" })).Status);
        var cleared = await GetAsync($"/api/records/{b}");
        Assert.Equal("S03", cleared.GetProperty("segments")[0].GetProperty("display_spk").GetString());
        // Clearing removes the key from speaker_aliases, not just its value.
        Assert.Empty(cleared.GetProperty("speaker_aliases").EnumerateObject());
        // A body with no mapping in any form is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, $"/api/records/{b}/alias", new { })).Status);

        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, "/api/records/nope")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, "/api/records/nope/audio")).Status);
    }

    [Fact]
    public async Task Search_finds_segments_and_survives_blank_and_special_queries()
    {
        var (a, _, _) = await SharedAsync();
        var text = (await GetAsync($"/api/records/{a}")).GetProperty("segments")[0].GetProperty("text").GetString()!;
        // Takes the first token up to a space or period, so the search uses a word from the text
        // rather than the whole sentence.
        var word = text.Split(' ', '.')[0];

        var hits = (await GetAsync($"/api/search?q={Uri.EscapeDataString(word)}&limit=100")).GetProperty("items");
        var hit = hits.EnumerateArray().First(h => h.GetProperty("recording_id").GetString() == a);
        // The snippet marks the matched word with <mark>.
        Assert.Contains("<mark>", hit.GetProperty("snippet").GetString());
        // The hit carries its recording's title, which begins with 甲 for a.
        Assert.Equal("甲", hit.GetProperty("title").GetString()![..1]);
        Assert.True(hit.GetProperty("end_ms").GetInt64() > hit.GetProperty("start_ms").GetInt64());

        Assert.Equal(0, (await GetAsync("/api/search?q=")).GetProperty("items").GetArrayLength());
        // Quotes, an asterisk and an open parenthesis are full-text query syntax. GetAsync asserts
        // 200, so these queries must return an empty result, not an error.
        Assert.Equal(0, (await GetAsync("/api/search?q=" + Uri.EscapeDataString("\"zz* (x"))).GetProperty("items").GetArrayLength());
        Assert.Equal(0, (await GetAsync("/api/docs/search?q=")).GetProperty("total").GetInt32());
        // The document search handles blank and special queries the same way, reporting a total of
        // 0.
        Assert.Equal(0, (await GetAsync("/api/docs/search?q=" + Uri.EscapeDataString("\"zz* (x"))).GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task Document_saved_pending_approved_to_file_tagged_found_discarded_and_deleted()
    {
        var tag = Tag();
        // Saved without a status, so the document starts pending and appears in /api/docs/pending.
        var (st, saved) = await SendAsync(HttpMethod.Post, "/api/docs", new
        {
            title = "手册" + tag, category_path = "测试/分类" + tag, tags = new[] { "旧" + tag },
            content_md = $"# 部署\n使用 word{tag} 启动服务。",
        });
        Assert.Equal(HttpStatusCode.OK, st);
        var id = saved.GetProperty("doc").GetProperty("id").GetString()!;
        Assert.Contains(id, Ids((await GetAsync("/api/docs/pending")).GetProperty("docs")));
        Assert.Equal("pending", (await GetAsync($"/api/docs/{id}")).GetProperty("status").GetString());

        // Tags in the approve body replace the stored ones. The old tag no longer finds the
        // document.
        var (ast, approved) = await SendAsync(HttpMethod.Post, $"/api/docs/{id}/approve", new { tags = new[] { "新" + tag, "签" + tag } });
        Assert.Equal(HttpStatusCode.OK, ast);
        Assert.Equal("approved", approved.GetProperty("doc").GetProperty("status").GetString());
        // The approved file path is the category path split into folders, then the title plus
        // ".md", under the DocFiles base directory.
        var file = Path.Combine(fx.Service.DocFiles.BaseDirectory, "测试", "分类" + tag, "手册" + tag + ".md");
        Assert.True(File.Exists(file));
        var md = await File.ReadAllTextAsync(file);
        // The front matter holds the replaced tags as a quoted list.
        Assert.Contains($"tags: [\"新{tag}\", \"签{tag}\"]", md);
        Assert.Contains($"word{tag}", md);
        Assert.DoesNotContain(id, Ids((await GetAsync("/api/docs/pending")).GetProperty("docs")));

        Assert.Contains(id, Ids((await GetAsync($"/api/docs?tag={Uri.EscapeDataString("新" + tag)}")).GetProperty("items")));
        Assert.Empty(Ids((await GetAsync($"/api/docs?tag={Uri.EscapeDataString("旧" + tag)}")).GetProperty("items")));
        // The tag counts include the new tag once, from this document only.
        Assert.Equal(1, (await GetAsync("/api/docs/tags")).GetProperty("tags").GetProperty("签" + tag).GetInt32());
        var cats = (await GetAsync("/api/docs/categories")).GetProperty("categories");
        // Category "测试/分类"+tag becomes a tree: the node 测试 has the child 分类+tag.
        var node = cats.EnumerateArray().First(c => c.GetProperty("name").GetString() == "测试")
            .GetProperty("children").EnumerateArray().First(c => c.GetProperty("name").GetString() == "分类" + tag);
        Assert.Equal(1, node.GetProperty("doc_count").GetInt32());
        var found = (await GetAsync($"/api/docs/search?q=word{tag}")).GetProperty("docs");
        // Searching the unique word finds only this document.
        Assert.Equal(new[] { id }, Ids(found, "doc_id"));
        Assert.Contains("<mark>", found[0].GetProperty("snippet").GetString());

        // Discard answers with ok true and no error status.
        Assert.True((await SendAsync(HttpMethod.Post, $"/api/docs/{id}/discard")).Body.GetProperty("ok").GetBoolean());
        Assert.Equal("discarded", (await GetAsync($"/api/docs/{id}")).GetProperty("status").GetString());
        // Discarded documents drop out of document search.
        Assert.Equal(0, (await GetAsync($"/api/docs/search?q=word{tag}")).GetProperty("total").GetInt32());

        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Delete, $"/api/docs/{id}")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, $"/api/docs/{id}")).Status);
        // Deleting an approved document also deletes its Markdown file.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task Document_edits_on_approve_direct_approved_save_and_refusals()
    {
        var tag = Tag();
        // Approve without a body keeps the stored tags; edits in the body replace title and category.
        var id = (await SendAsync(HttpMethod.Post, "/api/docs", new { title = "甲" + tag, category_path = "x" + tag, tags = new[] { "t" + tag }, content_md = "正文" }))
            .Body.GetProperty("doc").GetProperty("id").GetString()!;
        // Approve without a body keeps the tags given at save time.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, $"/api/docs/{id}/approve")).Status);
        var doc = await GetAsync($"/api/docs/{id}");
        Assert.Equal(new[] { "t" + tag }, doc.GetProperty("tags").EnumerateArray().Select(t => t.GetString()).ToArray());
        // Approving again with a new title and category moves the document. The file is then found
        // under y+tag/z/乙+tag.md.
        var (_, re) = await SendAsync(HttpMethod.Post, $"/api/docs/{id}/approve", new { title = "乙" + tag, category_path = "y" + tag + "/z" });
        Assert.Equal("y" + tag + "/z", re.GetProperty("doc").GetProperty("category_path").GetString());
        Assert.True(File.Exists(Path.Combine(fx.Service.DocFiles.BaseDirectory, "y" + tag, "z", "乙" + tag + ".md")));
        // The category filter takes the folder and its descendants, not a longer name.
        Assert.Contains(id, Ids((await GetAsync($"/api/docs?category=y{tag}")).GetProperty("items")));
        // With a tag "a1b2c3" the filter "ya1b" is only a prefix of the folder name "ya1b2c3". It
        // matches nothing, because the filter compares whole folder names.
        Assert.Empty(Ids((await GetAsync($"/api/docs?category=y{tag[..3]}")).GetProperty("items")));

        // A document saved as approved is written at once and is not pending.
        var (_, direct) = await SendAsync(HttpMethod.Post, "/api/docs", new { title = "丙" + tag, category_path = "w" + tag, status = "approved", content_md = "c" });
        // Saving with status approved writes the file at once and returns its file_path.
        Assert.False(string.IsNullOrEmpty(direct.GetProperty("doc").GetProperty("file_path").GetString()));
        Assert.True(File.Exists(Path.Combine(fx.Service.DocFiles.BaseDirectory, "w" + tag, "丙" + tag + ".md")));

        // A title of only whitespace is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, "/api/docs", new { title = " " })).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Post, "/api/docs/nope/approve")).Status);
        // Discarding an unknown id answers ok false in the body, while approving one gives 404.
        Assert.False((await SendAsync(HttpMethod.Post, "/api/docs/nope/discard")).Body.GetProperty("ok").GetBoolean());
        // Cleanup of both documents. Their deletes also remove the written files.
        foreach (var d in new[] { id, direct.GetProperty("doc").GetProperty("id").GetString()! })
            await SendAsync(HttpMethod.Delete, $"/api/docs/{d}");
    }

    [Fact]
    public async Task Document_with_backslashes_or_no_category_is_written_and_resaved_in_its_own_file()
    {
        var tag = Tag();
        // Backslashes are escaped in the front matter; a document without a category goes to 未分类.
        var md = DocFileManager.BuildMarkdownWithFrontMatter(new KnowledgeDoc { Title = @"C:\tmp\" + tag, CategoryPath = @"a\b", Tags = [@"x\"] });
        // Every backslash is doubled inside the quoted front-matter value: C:\tmp\tag is written
        // as "C:\\tmp\\tag".
        Assert.Contains($@"title: ""C:\\tmp\\{tag}""", md);
        Assert.Contains(@"category: ""a\\b""", md);
        Assert.Contains(@"tags: [""x\\""]", md);
        // A null category exercises the fallback folder.
        var loose = new KnowledgeDoc { Title = "无类" + tag, CategoryPath = null!, ContentMd = "c" };
        var loosePath = await fx.Service.DocFiles.SaveDocAsync(loose);
        // SaveDocAsync returns a path relative to the data folder under the fixture home.
        Assert.True(File.Exists(Path.Combine(fx.Home, "data", loosePath)));
        // Removes the file directly, because this document was never stored through the API.
        fx.Service.DocFiles.DeleteDocFile(loosePath);

        // A document stored under a suffixed name (another one has its title) keeps that file when approved again.
        var first = (await SendAsync(HttpMethod.Post, "/api/docs", new { title = "同名" + tag, category_path = "同" + tag, status = "approved", content_md = "一" })).Body.GetProperty("doc");
        // Same title and category as the approved first document, so approving it cannot reuse the
        // first one's file name.
        var second = (await SendAsync(HttpMethod.Post, "/api/docs", new { title = "同名" + tag, category_path = "同" + tag, content_md = "二" })).Body.GetProperty("doc").GetProperty("id").GetString()!;
        var path = (await SendAsync(HttpMethod.Post, $"/api/docs/{second}/approve")).Body.GetProperty("doc").GetProperty("file_path").GetString();
        // Waits over a second so the second approval falls in a later second than the first.
        await Task.Delay(1100);
        // Re-approval keeps the suffixed file path that the first approval chose.
        Assert.Equal(path, (await SendAsync(HttpMethod.Post, $"/api/docs/{second}/approve")).Body.GetProperty("doc").GetProperty("file_path").GetString());
        // Exactly two files remain in the folder, so re-approving did not write a third copy.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(fx.Service.DocFiles.BaseDirectory, "同" + tag)).Length);
        foreach (var d in new[] { first.GetProperty("id").GetString()!, second })
            await SendAsync(HttpMethod.Delete, $"/api/docs/{d}");
    }

    [Fact]
    public async Task Rule_added_matched_deleted_and_defaults_reset()
    {
        // A unique keyword, so only this rule matches the text below.
        var kw = "kw" + Tag();
        // Scene "all" lets the rule match any scene, including "ambient" below.
        var (st, saved) = await SendAsync(HttpMethod.Post, "/api/doc-rules", new { name = "规则" + kw, target_category = "测试/规则", match_keywords = kw, match_scene = "all", system_prompt = "提炼", priority = 99 });
        Assert.Equal(HttpStatusCode.OK, st);
        var id = saved.GetProperty("rule").GetProperty("id").GetString()!;
        var got = await GetAsync($"/api/doc-rules/{id}");
        // A rule saved without an enabled field comes back enabled.
        Assert.True(got.GetProperty("enabled").GetBoolean());
        Assert.Equal(99, got.GetProperty("priority").GetInt32());
        Assert.Contains(id, Ids((await GetAsync("/api/doc-rules")).GetProperty("rules")));

        // MatchBestRuleAsync is called on the repository directly with text that contains the
        // keyword.
        Assert.Equal(id, (await fx.Service.MemoryRepo.MatchBestRuleAsync($"今天提到 {kw} 的事", "ambient"))?.Id);

        Assert.True((await SendAsync(HttpMethod.Delete, $"/api/doc-rules/{id}")).Body.GetProperty("ok").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, $"/api/doc-rules/{id}")).Status);
        // A second delete of the same id answers ok false.
        Assert.False((await SendAsync(HttpMethod.Delete, $"/api/doc-rules/{id}")).Body.GetProperty("ok").GetBoolean());

        // Reset restores an edited default and keeps all five defaults.
        await SendAsync(HttpMethod.Post, "/api/doc-rules", new { id = "rule_daily_event", name = "改过", target_category = "x", system_prompt = "y", enabled = false });
        // Reset-defaults runs after the default rule_daily_event was overwritten with another name
        // and enabled = false.
        var (rst, reset) = await SendAsync(HttpMethod.Post, "/api/doc-rules/reset-defaults");
        Assert.Equal(HttpStatusCode.OK, rst);
        var daily = reset.GetProperty("rules").EnumerateArray().First(r => r.GetProperty("id").GetString() == "rule_daily_event");
        // The reset restores the default name and turns the rule back on.
        Assert.Equal("随身日常事件记录与精炼", daily.GetProperty("name").GetString());
        Assert.True(daily.GetProperty("enabled").GetBoolean());
        // Only the five default ids are checked, because rules from other tests may also exist.
        Assert.Superset(new HashSet<string> { "rule_daily_event", "rule_meeting_summary", "rule_tech_review", "rule_business_consensus", "rule_general_summary" },
            Ids(reset.GetProperty("rules")).ToHashSet());
    }

    [Fact]
    public async Task Rule_matching_needs_keyword_scene_and_enabled()
    {
        var repo = fx.Service.MemoryRepo;
        var kw = "kw" + Tag();
        // The keywords are separated by a full-width comma, and the scene is written as 会议.
        var rule = new DocRule { Name = "会议规则", TargetCategory = "c", MatchKeywords = "甲乙，" + kw, MatchScene = "会议", SystemPrompt = "p", Priority = 98 };
        await repo.SaveDocRuleAsync(rule);
        try
        {
            // The keyword is matched in upper case and under scene "meeting". Both the keyword
            // comparison and the 会议/meeting scene pairing must hold for this rule to win.
            Assert.Equal(rule.Id, (await repo.MatchBestRuleAsync($"说到 {kw.ToUpperInvariant()}", "meeting"))?.Id);
            // A different scene gives no match, even with the keyword present.
            Assert.NotEqual(rule.Id, (await repo.MatchBestRuleAsync($"说到 {kw}", "ambient"))?.Id);
            Assert.NotEqual(rule.Id, (await repo.MatchBestRuleAsync("没有关键词", "meeting"))?.Id);
            // Disabling and saving again removes the rule from matching.
            rule.Enabled = false;
            await repo.SaveDocRuleAsync(rule);
            Assert.NotEqual(rule.Id, (await repo.MatchBestRuleAsync($"说到 {kw}", "meeting"))?.Id);
            // An empty name is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, "/api/doc-rules", new { name = "" })).Status);
        }
        finally { await repo.DeleteDocRuleAsync(rule.Id); }
    }

    [Fact]
    public async Task Project_saved_listed_and_folder_written()
    {
        // Uses the shared project name, so the project is tied to recordings a and b by name
        // alone.
        var (a, b, name) = await SharedAsync();
        var (st, saved) = await SendAsync(HttpMethod.Post, "/api/projects", new { name, description = "描述", requirements_md = "# 需求\n- 登录" + name });
        Assert.Equal(HttpStatusCode.OK, st);
        var id = saved.GetProperty("project").GetProperty("id").GetString()!;

        var listed = (await GetAsync("/api/projects")).GetProperty("projects").EnumerateArray().First(p => p.GetProperty("id").GetString() == id);
        Assert.Equal("active", listed.GetProperty("status").GetString());
        // dir_path is compared from after "data/", so the absolute home folder does not matter.
        Assert.Equal("memory/03_projects/" + name, listed.GetProperty("dir_path").GetString()!.Split("data/").Last());
        var dir = Path.Combine(fx.Service.MemoryFiles.ProjectsDirectory, name);
        Assert.Contains("- 登录" + name, await File.ReadAllTextAsync(Path.Combine(dir, "requirements.md")));
        // decisions.md starts with a placeholder line when there are no decisions yet.
        Assert.Contains("尚无决议记录", await File.ReadAllTextAsync(Path.Combine(dir, "decisions.md")));
        Assert.True(File.Exists(Path.Combine(dir, "changelog.md")));

        // Saving the same name again updates the one project; its recordings come by project name.
        await SendAsync(HttpMethod.Post, "/api/projects", new { name, description = "新描述" });
        var one = await GetAsync($"/api/projects/{name}");
        // A save under the same name updated the existing project and kept its id.
        Assert.Equal(id, one.GetProperty("project").GetProperty("id").GetString());
        Assert.Equal("新描述", one.GetProperty("project").GetProperty("description").GetString());
        // The project's recordings are listed newest first, like /api/records.
        Assert.Equal(new[] { b, a }, Ids(one.GetProperty("recordings")));
        // A project can also be looked up by its id.
        Assert.Equal(id, (await GetAsync($"/api/projects/{id}")).GetProperty("project").GetProperty("id").GetString());

        // The "nope" prefix makes a name that no project has.
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, "/api/projects/nope" + name)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, "/api/projects", new { name = " " })).Status);
    }

    [Fact]
    public async Task Memory_index_rebuilt_and_recreated_when_missing()
    {
        var index = fx.Service.MemoryFiles.IndexPath;
        // Removed first, so the GET must recreate the index file and return its content.
        if (File.Exists(index)) File.Delete(index);
        var got = await GetAsync("/api/memory/index");
        Assert.True(File.Exists(index));
        Assert.Equal(await File.ReadAllTextAsync(index), got.GetProperty("content").GetString());

        var rebuilt = (await SendAsync(HttpMethod.Post, "/api/memory/index/rebuild")).Body;
        // The rebuild reports the index path and the regenerated content.
        Assert.Equal(index, rebuilt.GetProperty("path").GetString());
        var content = rebuilt.GetProperty("content").GetString()!;
        Assert.Contains("## 📁", content);
        // Every listed project has a requirements.md link in the index, under its sanitized folder
        // name.
        foreach (var p in (await GetAsync("/api/projects")).GetProperty("projects").EnumerateArray())
            Assert.Contains($"03_projects/{MemoryFileManager.SanitizeFileName(p.GetProperty("name").GetString()!)}/requirements.md", content);
    }

    [Fact]
    public async Task Daily_digests_listed_and_a_day_read_with_its_recordings()
    {
        // The shared pair was uploaded today, so today's day view must list both records.
        var (a, b, _) = await SharedAsync();
        Assert.Equal(JsonValueKind.Array, (await GetAsync("/api/memory/daily")).GetProperty("digests").ValueKind);
        // Uses the local date, in the same yyyy-MM-dd form as the route.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var day = await GetAsync($"/api/memory/daily/{today}");
        Assert.Equal(today, day.GetProperty("date").GetString());
        // has_digest is true exactly when the digest field is not null.
        Assert.Equal(day.GetProperty("digest").ValueKind != JsonValueKind.Null, day.GetProperty("has_digest").GetBoolean());
        var recs = day.GetProperty("recordings");
        // recordings_count equals the length of the listed array.
        Assert.Equal(recs.GetArrayLength(), day.GetProperty("recordings_count").GetInt32());
        Assert.Superset(new HashSet<string> { a, b }, Ids(recs).ToHashSet());
        // A date with no data still answers 200, with zero recordings and no digest.
        var empty = await GetAsync("/api/memory/daily/1999-01-01");
        Assert.Equal(0, empty.GetProperty("recordings_count").GetInt32());
        Assert.False(empty.GetProperty("has_digest").GetBoolean());
    }

    [Fact]
    public async Task Ambient_pending_stats_count_a_stored_ambient_record_per_user()
    {
        // The scheduler folds pending ambient records once, 5 s after start: let that pass first.
        for (var i = 0; i < 100 && !AppLog.GetRecentLogs(500).Any(l => l.Contains("[DailyScheduler] 下一次")); i++)
            await Task.Delay(100);
        // A unique user, so this user's pending count starts at zero.
        var user = "u_mem" + Tag();
        // A 14 s clip with two 6 s tones, enough speech to be stored as an ambient record.
        var wav = Speech.Write(fx.TempWav($"amb_{user}.wav"), 14, (0.5, 6, 120), (7, 6, 120));
        var (status, _) = await fx.UploadAsync("/v1/audio/transcriptions", wav, ("mode", "ambient"), ("user_id", user));
        Assert.Equal(HttpStatusCode.OK, status);

        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var stats = await GetAsync($"/api/memory/ambient/pending-stats?user_id={user}");
        // The single new record is pending, and both date bounds are today.
        Assert.Equal(1, stats.GetProperty("pending_count").GetInt32());
        Assert.Equal(today, stats.GetProperty("oldest_date").GetString());
        Assert.Equal(today, stats.GetProperty("newest_date").GetString());
        Assert.Equal(new[] { today }, stats.GetProperty("unaggregated_days").EnumerateArray().Select(d => d.GetString()).ToArray());
        // The record is listed under mode ambient for this user only.
        Assert.Equal(1, (await GetAsync($"/api/records?mode=ambient&user_id={user}")).GetProperty("total").GetInt32());

        // An unknown user gets a count of 0 and a null oldest_date.
        var none = await GetAsync($"/api/memory/ambient/pending-stats?user_id=x{user}");
        Assert.Equal(0, none.GetProperty("pending_count").GetInt32());
        Assert.Equal(JsonValueKind.Null, none.GetProperty("oldest_date").ValueKind);
    }

    [Fact]
    public async Task Ambient_clip_with_only_raw_text_goes_into_the_digest()
    {
        var user = "u_raw" + Tag();
        // Builds a finished task by hand, with no audio run through the engine.
        var entry = new TaskEntry("amb-raw.wav", 0, "moss-stub") { Request = new TaskRequest { Mode = "ambient", UserId = user } };
        // Empty Text with only RawText set checks that consolidation falls back to the raw text.
        entry.Update(i => { i.Status = "done"; i.FinishedAt = DateTime.Now; i.Result = new Transcription { Text = "", RawText = "明天上午九点交周报" }; });
        // Stored through the same call a finished task uses, so it appears as a pending ambient
        // record.
        await fx.Service.MemoryRepo.SaveTaskResultAsync(entry);

        AmbientConsolidationResult result;
        // InProgress means another pass holds the lock, so the call is retried every 300 ms.
        while ((result = await fx.Service.AmbientConsolidator.ConsolidatePendingAsync(user)).InProgress)
            await Task.Delay(300); // the scheduler's pass at start may hold the lock
        // One record was aggregated, none were skipped as empty, and one digest was produced.
        Assert.Equal((1, 0, 1), (result.AggregatedCount, result.SkippedEmptyCount, result.GeneratedDigests));
        // After consolidation the record's memory_status is aggregated.
        Assert.Equal("aggregated", (await fx.Service.MemoryRepo.GetRecordingDetailAsync(entry.ID))?.Recording?.MemoryStatus);
    }

    [Fact]
    public async Task Daily_digests_of_two_users_on_one_date_are_both_kept_also_in_an_older_database()
    {
        // An older database: no user_id or memory_status columns, digests keyed by date alone.
        var path = Path.Combine(fx.Home, $"old-{Tag()}.db");
        // Pooling=false releases the database file when this block ends, before MemoryRepository
        // opens it.
        using (var conn = new SqliteConnection($"Data Source={path};Pooling=false"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The old schema lacks recordings.user_id and memory_status, and daily_digests has
            // date alone as its primary key.
            cmd.CommandText = """
                CREATE TABLE recordings (id TEXT PRIMARY KEY, filename TEXT NOT NULL, title TEXT NOT NULL, audio_path TEXT, duration_sec REAL DEFAULT 0,
                    size_bytes INTEGER DEFAULT 0, status TEXT NOT NULL, stage TEXT, error TEXT, is_audio_deleted INTEGER DEFAULT 0, created_at TEXT NOT NULL, finished_at TEXT);
                CREATE TABLE docs (id TEXT PRIMARY KEY, title TEXT NOT NULL, category_path TEXT NOT NULL, tags_json TEXT NOT NULL DEFAULT '[]', content_md TEXT NOT NULL,
                    file_path TEXT, source_recording_id TEXT, rule_id TEXT, status TEXT NOT NULL, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
                CREATE TABLE daily_digests (date TEXT PRIMARY KEY, user_id TEXT DEFAULT 'user_default', title TEXT NOT NULL, timeline_json TEXT NOT NULL DEFAULT '[]',
                    key_facts_json TEXT NOT NULL DEFAULT '[]', todos_json TEXT NOT NULL DEFAULT '[]', content_md TEXT NOT NULL, recording_ids_json TEXT NOT NULL DEFAULT '[]',
                    file_path TEXT, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
                INSERT INTO recordings (id, filename, title, status, created_at) VALUES ('r_old', 'old.wav', '旧录音', 'done', '2001-02-03T10:00:00');
                INSERT INTO daily_digests (date, title, content_md, created_at, updated_at) VALUES ('2001-02-03', '旧日结', '旧', '2001-02-03T10:00:00', '2001-02-03T10:00:00');
                """;
            cmd.ExecuteNonQuery();
        }
        // Opening the repository over the old file must bring it up to date.
        var old = new MemoryRepository(new MemoryDb(path));
        var rec = (await old.GetRecordingDetailAsync("r_old"))?.Recording;
        // The old row reads back with the defaults user_default and pending.
        Assert.Equal(("user_default", "pending"), (rec?.UserId, rec?.MemoryStatus));

        // The same steps run on the current database and on the migrated old one.
        foreach (var repo in new[] { fx.Service.MemoryRepo, old })
        {
            var (a, b) = ("ua" + Tag(), "ub" + Tag());
            await repo.SaveDailyDigestAsync(new DailyDigestRecord { Date = "2001-02-03", UserId = a, Title = "甲", ContentMd = "甲" });
            await repo.SaveDailyDigestAsync(new DailyDigestRecord { Date = "2001-02-03", UserId = b, Title = "乙", ContentMd = "乙" });
            // A second save for the same user and date replaces the first one's title.
            await repo.SaveDailyDigestAsync(new DailyDigestRecord { Date = "2001-02-03", UserId = a, Title = "甲二", ContentMd = "甲二" });
            Assert.Equal("甲二", (await repo.GetDailyDigestAsync("2001-02-03", a))?.Title);
            Assert.Equal("乙", (await repo.GetDailyDigestAsync("2001-02-03", b))?.Title);
            // User a has one digest for that date, not two.
            Assert.Single(await repo.ListDailyDigestsAsync(a));
        }
        // The digest that existed before migration keeps the user_default owner.
        Assert.Equal("旧日结", (await old.GetDailyDigestAsync("2001-02-03", "user_default"))?.Title);
    }

    [Fact]
    public void User_profile_keeps_its_pin_hash_through_json()
    {
        // A round trip through JSON must keep PinHash, so HasPin and VerifyPin still work on the
        // copy.
        var back = JsonSerializer.Deserialize<UserProfile>(JsonSerializer.Serialize(new UserProfile { Id = "u", Name = "n", PinHash = UserProfile.HashPin("1234") }))!;
        Assert.True(back.HasPin);
        Assert.True(back.VerifyPin("1234"));
        Assert.False(back.VerifyPin("0000"));
    }

    [Fact]
    public async Task User_created_with_pin_verified_renamed_pin_changed_and_deleted()
    {
        var (st, created) = await SendAsync(HttpMethod.Post, "/api/users", new { name = "李四", pin = "1234" });
        Assert.Equal(HttpStatusCode.OK, st);
        var user = created.GetProperty("user");
        var id = user.GetProperty("id").GetString()!;
        Assert.True(user.GetProperty("has_pin").GetBoolean());
        Assert.Equal("member", user.GetProperty("role").GetString());
        // The stored hash is not exposed in API responses.
        Assert.False(user.TryGetProperty("pin_hash", out _));
        Assert.Contains(id, Ids((await GetAsync("/api/users")).GetProperty("users")));

        // A local helper. An unknown id or a wrong PIN both read as ok false.
        async Task<bool> Verify(string pin) => (await SendAsync(HttpMethod.Post, $"/api/users/{id}/verify-pin", new { pin })).Body.GetProperty("ok").GetBoolean();
        Assert.True(await Verify("1234"));
        Assert.False(await Verify("0000"));

        var (ust, renamed) = await SendAsync(HttpMethod.Put, $"/api/users/{id}", new { name = "李四二" });
        Assert.Equal(HttpStatusCode.OK, ust);
        Assert.Equal("李四二", renamed.GetProperty("user").GetProperty("name").GetString());

        // Changing the PIN needs the current one as old_pin.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Put, $"/api/users/{id}/pin", new { old_pin = "1234", new_pin = "5678" })).Status);
        Assert.True(await Verify("5678"));
        Assert.False(await Verify("1234"));

        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Delete, $"/api/users/{id}")).Status);
        Assert.DoesNotContain(id, Ids((await GetAsync("/api/users")).GetProperty("users")));
        // The default user cannot be deleted: 400, and it stays in the list.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Delete, "/api/users/user_default")).Status);
        Assert.Contains("user_default", Ids((await GetAsync("/api/users")).GetProperty("users")));
    }

    [Fact]
    public async Task User_pin_rules_and_refusals()
    {
        // A requested role of owner is ignored, and a new user is created as member.
        var id = (await SendAsync(HttpMethod.Post, "/api/users", new { name = "无码", role = "owner" })).Body.GetProperty("user");
        Assert.Equal("member", id.GetProperty("role").GetString());
        Assert.False(id.GetProperty("has_pin").GetBoolean());
        var uid = id.GetProperty("id").GetString()!;
        try
        {
            // No PIN: any PIN passes, and one can be set without the old one; then the old one is needed.
            Assert.True((await SendAsync(HttpMethod.Post, $"/api/users/{uid}/verify-pin", new { pin = "" })).Body.GetProperty("ok").GetBoolean());
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Put, $"/api/users/{uid}/pin", new { new_pin = "11" })).Status);
            // Once a PIN exists, a wrong old_pin gives 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Put, $"/api/users/{uid}/pin", new { old_pin = "22", new_pin = "33" })).Status);
            // A blank new PIN with the right old one clears it.
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Put, $"/api/users/{uid}/pin", new { old_pin = "11", new_pin = "" })).Status);
            Assert.False((await GetAsync("/api/users")).GetProperty("users").EnumerateArray().First(u => u.GetProperty("id").GetString() == uid).GetProperty("has_pin").GetBoolean());

            Assert.False((await SendAsync(HttpMethod.Post, "/api/users/nope/verify-pin", new { pin = "1" })).Body.GetProperty("ok").GetBoolean());
            // Changing the PIN of an unknown user gives 403, while rename and delete give 404.
            Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Put, "/api/users/nope/pin", new { new_pin = "1" })).Status);
            Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Put, "/api/users/nope", new { name = "x" })).Status);
            Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Delete, "/api/users/nope")).Status);
            Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, "/api/users", new { name = " " })).Status);
            // The default user keeps its admin role.
            await SendAsync(HttpMethod.Put, "/api/users/user_default", new { role = "member" });
            Assert.Equal("admin", (await GetAsync("/api/users")).GetProperty("users").EnumerateArray().First(u => u.GetProperty("id").GetString() == "user_default").GetProperty("role").GetString());
        }
        finally { await SendAsync(HttpMethod.Delete, $"/api/users/{uid}"); }
    }
}
