using Microsoft.AspNetCore.Http;

namespace ValneRo.Http;

public static class TokenAuthMiddleware
{
    public static async Task Handle(HttpContext ctx, RequestDelegate next, string? apiToken = null)
    {
        await next(ctx);
    }
}
