using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

partial class Program
{
    /// <summary>
    /// Maps the sync agent's routes whose handlers build now and that no other Map call maps:
    /// POST /ack-batch and POST /ack/{id} (Program.ListingAndAcks), the download acknowledgements the agent
    /// posts after it applied a file (Program.runtime.Download.cs in 001). The test-only cleanup
    /// barrier stays null outside tests.
    /// </summary>
    static void MapAgentRoutes(WebApplication app)
    {
        app.MapPost("/ack-batch", (HttpRequest request, AckBatchRequest payload) =>
            AckBatch(request, options, metadataDbPath, stagedBlobStorage, lifecycleLedger, app, null, payload));
        app.MapPost("/ack/{id}", (HttpRequest request, string id) =>
            AckDownload(request, options, id, metadataDbPath, stagedBlobStorage, lifecycleLedger, app, null));
    }
}
