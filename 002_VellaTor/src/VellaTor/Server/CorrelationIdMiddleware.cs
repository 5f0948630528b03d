using VellaTor.Core.Logging;

namespace VellaTor.Server;

/// <summary>
/// Middleware that extracts or generates a correlation ID for each request,
/// adds it to response headers, and makes it available to the logging pipeline.
/// </summary>
public sealed class CorrelationIdMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<CorrelationIdMiddleware> _logger;
    private const string HeaderName = "X-Correlation-Id";

    public CorrelationIdMiddleware(RequestDelegate next, ILogger<CorrelationIdMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Check for existing correlation ID in request headers
        var correlationId = context.Request.Headers[HeaderName].FirstOrDefault()
            ?? SyncCorrelation.GenerateCorrelationId();

        // Store in HttpContext.Items for access by endpoints
        context.Items["CorrelationId"] = correlationId;

        // Add to response headers so clients can reference it
        context.Response.Headers[HeaderName] = correlationId;

        // Push correlation ID into logging scope for all downstream log entries
        using var scope = _logger.BeginScope(new Dictionary<string, object>
        {
            ["CorrelationId"] = correlationId
        });

        // The logging scope stays open until the downstream pipeline finishes, so every later log
        // entry for this request carries the ID.
        await _next(context);
    }
}

public static class CorrelationIdMiddlewareExtensions
{
    public static IApplicationBuilder UseCorrelationId(this IApplicationBuilder app)
    {
        // Middleware registered before this call runs outside the scope and does not see the ID.
        return app.UseMiddleware<CorrelationIdMiddleware>();
    }
}
