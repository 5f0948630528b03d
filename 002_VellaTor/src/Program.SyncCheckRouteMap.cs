using Microsoft.AspNetCore.Builder;

partial class Program
{
    /// <summary>
    /// Maps the sync-check rounds (the launcher's SyncCheckService): POST /sync-check opens a round
    /// and GET /sync-check/pending lists the rounds this device has not answered (Program.RuntimeLoops),
    /// GET /sync-check/{roundId} reads a round's status and POST /sync-check/{roundId}/report
    /// stores this device's report (Program.SyncCheckRoutes); POST /diagnostics/consent sets this device's consent
    /// to automatic rounds and outcome diagnostics (Program.RuntimeLoops).
    /// </summary>
    static void MapSyncCheckRoutes(WebApplication app)
    {
        var runtime = new ServerRuntime();
        var scope = new EndpointScope();
        app.MapPost("/sync-check", runtime.StartSyncCheckAsync);
        app.MapGet("/sync-check/pending", runtime.ListPendingSyncChecksAsync);
        app.MapGet("/sync-check/{roundId}", scope.GetSyncCheckStatusAsync);
        app.MapPost("/sync-check/{roundId}/report", scope.ReportSyncCheckAsync);
        app.MapPost("/diagnostics/consent", runtime.SetDiagnosticConsentAsync);
    }
}
