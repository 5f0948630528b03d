using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

partial class Program
{
    /// <summary>
    /// Maps the routes of the closure class <c>wt</c> that clients call: the device clipboard
    /// (Program.41; the launcher's ClipboardSyncService publishes to /clipboard, long-polls
    /// /clipboard/latest and acknowledges with /clipboard/applied and /clipboard/skipped).
    /// </summary>
    static void MapIdentityRoutes(WebApplication app)
    {
        var handlers = new wt();
        app.MapPost("/clipboard", handlers.PublishClipboardAsync);
        app.MapGet("/clipboard/latest", handlers.GetLatestClipboardAsync);
        app.MapPost("/clipboard/applied", handlers.MarkClipboardAppliedAsync);
        app.MapPost("/clipboard/skipped", handlers.MarkClipboardSkippedAsync);
    }
}
