using Microsoft.AspNetCore.Builder;
using VellaTor.Server;

partial class Program
{
    /// <summary>
    /// The account deletion and reset (Program.Endpoints.Identity.Held.cs, over the cascade of
    /// Program.AccountCascade.cs) where the launcher calls them: its AccountDeleteClient posts
    /// {email} to /account/delete/request-otp (any success counts) and {email, code} to
    /// /account/delete/confirm (204 means deleted), its AccountResetClient posts to /account/reset
    /// with the bearer token. Also starts the payload measurer the reset reads and the retention
    /// loop that purges completed account-deletion evidence after
    /// ServerOptions.AccountLifecycleRetentionDays.
    /// </summary>
    static void MapAccountLifecycleRoutes(WebApplication app)
    {
        folderPayloadMeasurer = new FolderPayloadMeasurementCoordinator(
            metadataDbPath, stagedBlobStorage, app.Lifetime.ApplicationStopping);
        accountDeletionEvidenceRetentionDays = options.AccountLifecycleRetentionDays;

        var handlers = new ClientCallHandlers();
        app.MapPost("/account/delete/request-otp", handlers.HandleAccountDeleteRequestOtpAsync);
        app.MapPost("/account/delete/confirm", handlers.HandleAccountDeleteConfirmAsync);
        app.MapPost("/account/reset", handlers.HandleAccountResetAsync);

        _ = Task.Run(new ServerRuntime().RunAccountDeletionRetentionLoopAsync);
    }
}
