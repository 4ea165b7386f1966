using Microsoft.AspNetCore.Http;

namespace ValneRo.Http;

public static class CorsMiddleware
{
    public static async Task Handle(HttpContext ctx, RequestDelegate next, bool allowAnyOrigin)
    {
        // A missing header yields an empty string, which neither branch accepts.
        var origin = ctx.Request.Headers.Origin.ToString();
        if (allowAnyOrigin && !string.IsNullOrEmpty(origin))
        {
            ctx.Response.Headers.AccessControlAllowOrigin      = origin;
            ctx.Response.Headers.AccessControlAllowMethods     = "GET, POST, PUT, DELETE, OPTIONS";
            ctx.Response.Headers.AccessControlAllowHeaders     = "Content-Type, Authorization, X-User-Id";
        }
        else if (IsLocalOrigin(origin))
        {
            ctx.Response.Headers.AccessControlAllowOrigin      = origin;
            ctx.Response.Headers.AccessControlAllowMethods     = "GET, POST, PUT, DELETE, OPTIONS";
            ctx.Response.Headers.AccessControlAllowHeaders     = "Content-Type, Authorization, X-User-Id";
        }

        // Every OPTIONS request stops here with 204, even when no CORS headers were added, so
        // later middleware never sees it.
        if (HttpMethods.IsOptions(ctx.Request.Method))
        {
            ctx.Response.StatusCode = 204;
            return;
        }
        await next(ctx);
    }

    private static bool IsLocalOrigin(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp)
            return false;
        return uri.Host == "127.0.0.1" || uri.Host == "localhost";
    }
}
