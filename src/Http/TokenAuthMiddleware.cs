using Microsoft.AspNetCore.Http;

namespace ValneRo.Http;

public static class TokenAuthMiddleware
{
    /// <summary>With a token set, /api/ and /v1/ need "Authorization: Bearer &lt;token&gt;"; the page, its files, /healthz and /download/ stay open.</summary>
    public static async Task Handle(HttpContext ctx, RequestDelegate next, string? apiToken = null)
    {
        var path = ctx.Request.Path;
        // A blank token turns the check off; segment matching covers /api/x but not /apix, and the
        // header must equal the token exactly.
        if (!string.IsNullOrWhiteSpace(apiToken) && (path.StartsWithSegments("/api") || path.StartsWithSegments("/v1"))
            && ctx.Request.Headers.Authorization.ToString() != "Bearer " + apiToken)
        {
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(new { error = new { type = "unauthorized", message = "缺少或错误的 API 令牌" } }, JsonOptions.Compact);
            return;
        }
        await next(ctx);
    }
}
