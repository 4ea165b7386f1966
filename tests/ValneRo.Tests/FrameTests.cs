/*
 * Checks the service's basic routes against the shared fixture: health with engine and queue
 * details, the model list naming the configured GGUF file, the companion app version reported as
 * unavailable, and a 404 for the APK download, whose body mentions the APK.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace ValneRo.Tests;

[Collection("service")]
public sealed class FrameTests(ServiceFixture fx)
{
    [Fact]
    public async Task Service_answers_health_models_version_and_missing_apk()
    {
        var health = JsonDocument.Parse(await fx.Http.GetStringAsync("/healthz")).RootElement;
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.Equal("moss-cpp-cli", health.GetProperty("engine").GetProperty("id").GetString());
        Assert.False(health.GetProperty("engine").GetProperty("hotwords").GetBoolean());
        Assert.Equal(JsonValueKind.Number, health.GetProperty("queue_len").ValueKind);
        Assert.False(string.IsNullOrEmpty(health.GetProperty("version").GetString()));

        var models = JsonDocument.Parse(await fx.Http.GetStringAsync("/v1/models")).RootElement;
        Assert.Equal("moss-transcribe-q8_0.gguf", models.GetProperty("data")[0].GetProperty("id").GetString());

        var app = JsonDocument.Parse(await fx.Http.GetStringAsync("/v1/app/version")).RootElement;
        Assert.False(app.GetProperty("available").GetBoolean());

        using var apk = await fx.Http.GetAsync("/download/valnero_companion.apk");
        Assert.Equal(HttpStatusCode.NotFound, apk.StatusCode);
        Assert.Contains("APK", await apk.Content.ReadAsStringAsync());
    }
}
