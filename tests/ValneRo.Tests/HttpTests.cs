/*
 * Drives the HTTP surface of the shared service: the web page, CORS preflight, API token checks,
 * network endpoints, QR codes, logs, folder routes and the microphone routes, which fail off
 * Windows. QR answers are decoded for real. QrText fetches SVG or PNG, SvgGray and PngGray
 * rasterize them into 8-bit gray, and ZXing reads the text back. One test starts a second
 * HttpApiServer with a 1 MB upload limit, alongside the fixture's own server.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValneRo.Config;
using ValneRo.Http;
using Xunit;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace ValneRo.Tests;

[Collection("service")]
public sealed class HttpTests(ServiceFixture fx)
{
    /// <summary>
    /// GetStringAsync throws on a non-success status, so this helper fits only routes expected to
    /// answer 2xx.
    /// </summary>
    private async Task<JsonElement> GetJson(string path) => JsonDocument.Parse(await fx.Http.GetStringAsync(path)).RootElement;

    /// <summary>
    /// Returns status and body together, so error answers can be checked. The body must still be
    /// JSON.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonElement Body)> PostJson(string path, string json)
    {
        using var resp = await fx.Http.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));
        return (resp.StatusCode, JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement);
    }

    [Fact]
    public async Task Web_page_is_served_at_root_and_index_html()
    {
        foreach (var path in new[] { "/", "/index.html" })
        {
            using var resp = await fx.Http.GetAsync(path);
            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            Assert.Equal("text/html", resp.Content.Headers.ContentType!.MediaType);
            // no-store keeps browsers from serving a stale copy of the page.
            Assert.Contains("no-store", resp.Headers.CacheControl!.ToString());
            var html = await resp.Content.ReadAsStringAsync();
            Assert.Contains("<title>ValneRo", html);
            // The page must contain the tasks API path as a quoted string, which shows the served
            // file is the app page.
            Assert.Contains("'/v1/tasks'", html);
        }
        // Mapped asset prefixes answer a bare 404 for a file the embedded table lacks.
        using var missing = await fx.Http.GetAsync("/css/none.css");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task Cors_preflight_answers_local_origins_only()
    {
        // A preflight is an OPTIONS request carrying Origin and Access-Control-Request-Method.
        // Only the headers of the answer vary by origin.
        async Task<HttpResponseMessage> Preflight(string origin)
        {
            var req = new HttpRequestMessage(HttpMethod.Options, "/v1/tasks");
            req.Headers.Add("Origin", origin);
            req.Headers.Add("Access-Control-Request-Method", "POST");
            return await fx.Http.SendAsync(req);
        }
        using var local = await Preflight("http://localhost:3000");
        Assert.Equal(HttpStatusCode.NoContent, local.StatusCode);
        // The allowed origin is echoed back exactly, not answered with a wildcard.
        Assert.Equal("http://localhost:3000", local.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains("POST", local.Headers.GetValues("Access-Control-Allow-Methods").Single());
        Assert.Contains("Content-Type", local.Headers.GetValues("Access-Control-Allow-Headers").Single());

        // Without listen_network, a foreign host or a non-http scheme gets no CORS headers.
        foreach (var origin in new[] { "http://example.com", "https://localhost:3000" })
        {
            using var other = await Preflight(origin);
            // Foreign origins still get 204. The refusal shows only in the missing Allow-Origin
            // header.
            Assert.Equal(HttpStatusCode.NoContent, other.StatusCode);
            Assert.False(other.Headers.Contains("Access-Control-Allow-Origin"), origin);
        }
    }

    [Fact]
    public async Task Api_token_guards_api_routes_and_leaves_page_and_health_open()
    {
        // The token is set on the live config the running service reads. finally resets it to
        // empty so later tests run unauthenticated.
        fx.Service.Config.ApiToken = "s3cret";
        try
        {
            using var none = await fx.Http.GetAsync("/v1/tasks");
            Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);
            Assert.Equal("unauthorized", JsonDocument.Parse(await none.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetProperty("type").GetString());
            var req = new HttpRequestMessage(HttpMethod.Get, "/v1/tasks");
            req.Headers.Add("Authorization", "Bearer s3cret");
            using var ok = await fx.Http.SendAsync(req);
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            // The health check and the page stay reachable without the token.
            foreach (var open in new[] { "/healthz", "/" })
                Assert.Equal(HttpStatusCode.OK, (await fx.Http.GetAsync(open)).StatusCode);
        }
        finally { fx.Service.Config.ApiToken = ""; }
    }

    [Fact]
    public async Task Network_endpoints_list_lan_addresses_and_bound_port()
    {
        var ep = await GetJson("/api/system/network-endpoints");
        // The reported port must equal the one the fixture's service actually bound.
        Assert.Equal(new Uri(fx.Service.BoundAddress!).Port, ep.GetProperty("port").GetInt32());
        Assert.False(ep.GetProperty("listen_network").GetBoolean());
        var ips = ep.GetProperty("endpoints").EnumerateArray().Select(e => e.GetProperty("ip").GetString()!).ToList();
        Assert.NotEmpty(ips);
        // Every listed address must parse as an IP address, whether IPv4 or IPv6.
        Assert.All(ips, ip => Assert.True(IPAddress.TryParse(ip, out _), ip));
    }

    [Fact]
    public async Task Connect_qr_codes_decode_to_the_connect_url()
    {
        var ep = await GetJson("/api/system/network-endpoints");
        var port = ep.GetProperty("port").GetInt32();
        var ips = ep.GetProperty("endpoints").EnumerateArray().Select(e => e.GetProperty("ip").GetString()).ToList();
        // Each route is checked both as SVG and as PNG, so both renderers must encode the same
        // payload.
        foreach (var route in new[] { "/api/system/connect-qrcode", "/api/qr.svg" })
        {
            // Without ?ip= a loopback request gets a LAN address the endpoints route lists.
            foreach (var text in new[] { await QrText(route, png: false), await QrText(route, png: true) })
            {
                var doc = JsonDocument.Parse(text).RootElement;
                Assert.Equal("valnero", doc.GetProperty("app").GetString());
                Assert.Equal(1, doc.GetProperty("v").GetInt32());
                var u = new Uri(doc.GetProperty("u").GetString()!);
                // The host in the connect URL must be one of the LAN addresses the endpoints route
                // lists.
                Assert.Contains(u.Host, ips);
                Assert.Equal(port, u.Port);
            }
            // With ?ip= the payload is exact: compact JSON with app, v and u in that order.
            Assert.Equal($"{{\"app\":\"valnero\",\"v\":1,\"u\":\"http://10.1.2.3:{port}\"}}", await QrText(route + "?ip=10.1.2.3", png: true));
        }
    }

    [Fact]
    public async Task Download_qr_codes_decode_to_the_apk_url()
    {
        var ep = await GetJson("/api/system/network-endpoints");
        var port = ep.GetProperty("port").GetInt32();
        var ips = ep.GetProperty("endpoints").EnumerateArray().Select(e => e.GetProperty("ip").GetString()).ToList();
        foreach (var route in new[] { "/api/system/download-qrcode", "/api/apk-qr.svg" })
        {
            // Unlike the connect codes, the download codes carry a bare URL, not JSON.
            foreach (var text in new[] { await QrText(route, png: false), await QrText(route, png: true) })
            {
                var u = new Uri(text);
                Assert.Contains(u.Host, ips);
                Assert.Equal(port, u.Port);
                Assert.Equal("/download/valnero_companion.apk", u.AbsolutePath);
            }
            Assert.Equal($"http://10.1.2.3:{port}/download/valnero_companion.apk", await QrText(route + "?ip=10.1.2.3", png: false));
        }
    }

    [Fact]
    public async Task Logs_list_start_lines_open_and_download()
    {
        // limit=1000 is large enough to reach the service start line written by the fixture's
        // service.
        var logs = await GetJson("/api/system/logs?limit=1000");
        var path = logs.GetProperty("path").GetString()!;
        Assert.True(logs.GetProperty("exists").GetBoolean());
        Assert.StartsWith(fx.Home, path);
        Assert.Contains(logs.GetProperty("lines").EnumerateArray(), l => l.GetString()!.Contains("HTTP 服务已启动"));
        // limit=1 returns exactly one line.
        Assert.Single((await GetJson("/api/system/logs?limit=1")).GetProperty("lines").EnumerateArray());

        // An empty body is accepted, and the answer gives back the same log path as the listing.
        var (status, open) = await PostJson("/api/system/logs/open", "");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(path, open.GetProperty("path").GetString());

        using var dl = await fx.Http.GetAsync("/api/system/logs/download");
        Assert.Equal(HttpStatusCode.OK, dl.StatusCode);
        // The download is sent as an attachment and carries the same log text.
        Assert.Equal("attachment", dl.Content.Headers.ContentDisposition!.DispositionType);
        Assert.Contains("HTTP 服务已启动", await dl.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Browse_dirs_lists_a_folder_and_create_dir_makes_one()
    {
        var parent = Path.Combine(fx.Home, "browse-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(parent);
        // The name contains a space, which the route replaces.
        var (status, made) = await PostJson("/api/system/create-dir", JsonSerializer.Serialize(new { parent, name = "新建 目录" }));
        Assert.Equal(HttpStatusCode.OK, status);
        var created = made.GetProperty("created").GetString()!;
        // The space becomes an underscore, giving "新建_目录" inside the parent.
        Assert.Equal(Path.Combine(parent, "新建_目录"), created);
        Assert.True(Directory.Exists(created));

        var listing = await GetJson("/api/system/browse-dirs?path=" + Uri.EscapeDataString(parent));
        Assert.Equal(parent, listing.GetProperty("current").GetString());
        // The listing's parent is one level up, the fixture home, and the only item is the folder
        // just made.
        Assert.Equal(fx.Home, listing.GetProperty("parent").GetString());
        Assert.Equal(created, listing.GetProperty("items").EnumerateArray().Single().GetProperty("full_path").GetString());
    }

    [Fact]
    public async Task Folder_routes_reject_bad_input()
    {
        // A name cannot climb out of its parent: separators are replaced.
        var parent = Path.Combine(fx.Home, "climb-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(parent);
        var (ok, made) = await PostJson("/api/system/create-dir", JsonSerializer.Serialize(new { parent, name = "../escape" }));
        Assert.Equal(HttpStatusCode.OK, ok);
        // The created folder lies directly in the parent, so "../" did not move it up a level.
        Assert.Equal(parent, Path.GetDirectoryName(made.GetProperty("created").GetString()));

        // A request without a name is refused as bad_request.
        var (missing, err) = await PostJson("/api/system/create-dir", JsonSerializer.Serialize(new { parent }));
        Assert.Equal(HttpStatusCode.BadRequest, missing);
        Assert.Equal("bad_request", err.GetProperty("error").GetProperty("type").GetString());

        // A path that does not exist answers 404 instead of an empty listing.
        using var none = await fx.Http.GetAsync("/api/system/browse-dirs?path=" + Uri.EscapeDataString(Path.Combine(fx.Home, "no-such-dir")));
        Assert.Equal(HttpStatusCode.NotFound, none.StatusCode);

        // Off Windows the root listing starts at "/".
        var root = await GetJson("/api/system/browse-dirs");
        Assert.Equal("/", root.GetProperty("current").GetString());
        Assert.True(root.GetProperty("is_root").GetBoolean());
    }

    [Fact]
    public async Task Pick_folder_answers_501_off_windows()
    {
        // Folder picking is not available off Windows, and the route says so with 501 and
        // not_supported.
        var (status, body) = await PostJson("/api/system/pick-folder", "{}");
        Assert.Equal(HttpStatusCode.NotImplemented, status);
        Assert.Equal("not_supported", body.GetProperty("error").GetProperty("type").GetString());
    }

    [Fact]
    public async Task Microphone_routes_answer_empty_devices_idle_status_and_start_error()
    {
        // Off Windows no recording devices are listed and both recorders report idle.
        Assert.Empty((await GetJson("/api/auto-record/devices")).GetProperty("devices").EnumerateArray());
        Assert.False((await GetJson("/api/auto-record/status")).GetProperty("is_running").GetBoolean());
        var meeting = await GetJson("/api/meeting-record/status");
        Assert.False(meeting.GetProperty("is_recording").GetBoolean());
        Assert.Equal(0, meeting.GetProperty("elapsed_seconds").GetDouble());

        var (auto, autoErr) = await PostJson("/api/auto-record/start", "{}");
        // Starting either recorder fails with 500, and the message mentions Windows.
        Assert.Equal(HttpStatusCode.InternalServerError, auto);
        Assert.Equal("start_failed", autoErr.GetProperty("error").GetProperty("type").GetString());
        Assert.Contains("Windows", autoErr.GetProperty("error").GetProperty("message").GetString());
        var (meet, meetErr) = await PostJson("/api/meeting-record/start", "{\"topic\":\"t\"}");
        Assert.Equal(HttpStatusCode.InternalServerError, meet);
        Assert.Contains("Windows", meetErr.GetProperty("error").GetProperty("message").GetString());

        // Nothing was started: the statuses stay idle, stop/cancel of nothing answer as written.
        Assert.False((await GetJson("/api/auto-record/status")).GetProperty("is_running").GetBoolean());
        Assert.False((await GetJson("/api/meeting-record/status")).GetProperty("is_recording").GetBoolean());
        var (autoStop, autoStopBody) = await PostJson("/api/auto-record/stop", "");
        Assert.Equal(HttpStatusCode.OK, autoStop);
        Assert.False(autoStopBody.GetProperty("status").GetProperty("is_running").GetBoolean());
        var (meetStop, meetStopErr) = await PostJson("/api/meeting-record/stop", "");
        // Stopping a meeting that never started is an error (stop_failed), while stopping
        // auto-record answers OK with an idle status.
        Assert.Equal(HttpStatusCode.InternalServerError, meetStop);
        Assert.Equal("stop_failed", meetStopErr.GetProperty("error").GetProperty("type").GetString());
        Assert.Equal(HttpStatusCode.OK, (await PostJson("/api/meeting-record/cancel", "")).Status);

        // A custom slice length is refused before any device is touched.
        var (slice, sliceErr) = await PostJson("/api/auto-record/start", "{\"slice_seconds\":120}");
        Assert.Equal(HttpStatusCode.NotImplemented, slice);
        Assert.Equal("unsupported_slice_seconds", sliceErr.GetProperty("error").GetProperty("type").GetString());
    }

    [Fact]
    public async Task Server_start_binds_a_port_and_enforces_max_upload_mb()
    {
        // A separate config loaded from the fixture's server.json, with only the upload limit
        // lowered, so the fixture's own server keeps its settings.
        var cfg = ConfigLoader.Load(Path.Combine(fx.Home, "server.json"));
        cfg.MaxUploadMB = 1;
        var svc = fx.Service;
        // The new server reuses the running service's backend, store, queue and licence, so only
        // its HTTP layer and limit differ.
        var server = new HttpApiServer(cfg, svc.Backend, svc.Store, svc.Queue, svc.ModelId, license: svc.License);
        await server.StartAsync(CancellationToken.None);
        try
        {
            var bound = new Uri(server.BoundAddress!);
            Assert.Equal("127.0.0.1", bound.Host);
            Assert.NotEqual(0, bound.Port);
            // It runs next to the fixture's server on another port and answers health checks
            // there.
            Assert.NotEqual(new Uri(svc.BoundAddress!).Port, bound.Port);
            using var http = new HttpClient { BaseAddress = bound };
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/healthz")).StatusCode);

            // A body over max_upload_mb is refused; one under it is read.
            using var big = new ByteArrayContent(new byte[(1 << 20) + 4096]);
            big.Headers.ContentType = new("application/json");
            using var refused = await http.PostAsync("/api/system/create-dir", big);
            Assert.Equal(HttpStatusCode.RequestEntityTooLarge, refused.StatusCode);
            using var bigWav = new ByteArrayContent(new byte[(1 << 20) + 4096]);
            bigWav.Headers.ContentType = new("audio/wav");
            // The upload route also refuses the oversized body, and its message states the limit
            // in bytes.
            using var refusedUpload = await http.PostAsync("/v1/tasks?async=1", bigWav);
            Assert.False(refusedUpload.IsSuccessStatusCode);
            Assert.Contains("1048576", await refusedUpload.Content.ReadAsStringAsync());

            // About 900,013 bytes is under the limit, so the body is read. The empty parent and
            // missing name then give 400, not 413.
            using var small = new ByteArrayContent(Encoding.UTF8.GetBytes("{\"parent\":\"\"}" + new string(' ', 900_000)));
            small.Headers.ContentType = new("application/json");
            using var read = await http.PostAsync("/api/system/create-dir", small);
            Assert.Equal(HttpStatusCode.BadRequest, read.StatusCode);
        }
        finally { await server.StopAsync(); }

        Assert.Equal("http://127.0.0.1:9000", HttpApiServer.NormalizeLoopbackUrl("http://0.0.0.0:9000"));
        Assert.Equal("http://127.0.0.1:9000", HttpApiServer.NormalizeLoopbackUrl("http://[::]:9000"));
        Assert.Equal("http://127.0.0.1:8765", HttpApiServer.NormalizeLoopbackUrl(null));
    }

    /// <summary>Fetches a QR route as SVG or PNG and decodes the code it draws.</summary>
    private async Task<string> QrText(string route, bool png)
    {
        // format=png is appended with "&" when the route already has a query, as with ?ip=, and
        // with "?" otherwise.
        var url = png ? route + (route.Contains('?') ? "&" : "?") + "format=png" : route;
        using var resp = await fx.Http.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        Assert.Equal(png ? "image/png" : "image/svg+xml", resp.Content.Headers.ContentType!.MediaType);
        var (gray, w, h) = png ? PngGray(await resp.Content.ReadAsByteArrayAsync()) : SvgGray(await resp.Content.ReadAsStringAsync());
        // Gray8 means one byte per pixel. HybridBinarizer turns it black-and-white before
        // QRCodeReader decodes.
        var source = new RGBLuminanceSource(gray, w, h, RGBLuminanceSource.BitmapFormat.Gray8);
        var result = new QRCodeReader().decode(new BinaryBitmap(new HybridBinarizer(source)));
        // A null result means no QR code was found, which fails the test.
        Assert.NotNull(result);
        return result.Text;
    }

    /// <summary>QRCoder's SVG: a viewBox of N modules and one path of "Mx yhWv1h-Wz" runs; drawn at 4 px a module.</summary>
    private static (byte[], int, int) SvgGray(string svg)
    {
        // Each module is drawn at 4 × 4 pixels, so an n-module code becomes a square n*4 pixels
        // wide, first filled white (255).
        const int s = 4;
        var n = int.Parse(Regex.Match(svg, "viewBox=\"0 0 (\\d+) ").Groups[1].Value);
        var px = Enumerable.Repeat((byte)255, n * s * n * s).ToArray();
        // Only the start point, row and run length are read. The regex needs just "M", x, y, "h",
        // length and "v1".
        var runs = Regex.Matches(svg, "M(\\d+) (\\d+)h(\\d+)v1");
        Assert.NotEmpty(runs);
        foreach (Match m in runs)
        {
            // A run paints black across the run's 4 pixel rows. For example, "M2 5h3v1" covers
            // pixels x 8–19 on rows 20–23.
            int x0 = int.Parse(m.Groups[1].Value), y = int.Parse(m.Groups[2].Value), len = int.Parse(m.Groups[3].Value);
            for (var yy = y * s; yy < (y + 1) * s; yy++)
                for (var xx = x0 * s; xx < (x0 + len) * s; xx++) px[yy * n * s + xx] = 0;
        }
        return (px, n * s, n * s);
    }

    /// <summary>QRCoder's PNG: 1-bit grayscale, unfiltered rows; inflated to 8-bit gray.</summary>
    private static (byte[], int, int) PngGray(byte[] png)
    {
        int w = 0, h = 0;
        using var idat = new MemoryStream();
        // PNG chunks start after the 8-byte signature. Each chunk is a 4-byte big-endian length, a
        // 4-byte type, the data and a 4-byte CRC, so the next chunk begins 12 + length bytes
        // later.
        for (var i = 8; i < png.Length;)
        {
            var len = (png[i] << 24) | (png[i + 1] << 16) | (png[i + 2] << 8) | png[i + 3];
            var type = Encoding.ASCII.GetString(png, i + 4, 4);
            if (type == "IHDR")
            {
                // IHDR data begins with width and height as 4-byte big-endian values.
                w = (png[i + 8] << 24) | (png[i + 9] << 16) | (png[i + 10] << 8) | png[i + 11];
                h = (png[i + 12] << 24) | (png[i + 13] << 16) | (png[i + 14] << 8) | png[i + 15];
                // Bit depth must be 1 and colour type 0 (grayscale), since the unpacking below
                // handles only that layout.
                Assert.Equal(1, png[i + 16]);
                Assert.Equal(0, png[i + 17]);
            }
            // IDAT data may span several chunks. They are joined before inflating, because
            // together they form one zlib stream.
            if (type == "IDAT") idat.Write(png, i + 8, len);
            i += 12 + len;
        }
        idat.Position = 0;
        using var raw = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
        var bytes = raw.ToArray();
        // A 1-bit row needs (w+7)/8 bytes, and each row is preceded by one filter byte. For
        // example, w = 21 gives stride 3 and 4 bytes per row.
        int stride = (w + 7) / 8;
        var px = new byte[w * h];
        for (var y = 0; y < h; y++)
        {
            // Filter type 0 means the row bytes are stored as-is, so the bits can be read
            // directly.
            Assert.Equal(0, bytes[y * (stride + 1)]);
            for (var x = 0; x < w; x++)
                px[y * w + x] = (bytes[y * (stride + 1) + 1 + x / 8] >> (7 - x % 8) & 1) == 1 ? (byte)255 : (byte)0;
        }
        return (px, w, h);
    }
}
