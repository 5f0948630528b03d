/*
 * Exercises the acknowledgement routes without any session on a fresh server per test, so every
 * answer here is a refusal. Only status codes and error text are checked.
 */
using System.Net;
using System.Net.Http.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// The download acknowledgements the sync agent posts after it applied a file: POST /ack-batch
/// and POST /ack/{id} answer from the running server and hold their refusals.
/// </summary>
public sealed class DownloadAckRouteTests
{
    [Fact]
    public async Task Ack_batch_refuses_an_empty_batch_then_a_caller_without_a_session()
    {
        await using var server = await RunningServer.StartAsync();

        // The empty batch has no session yet still gets BadRequest, so its size is judged before
        // the session. The one-item batch then passes that check and is refused for lacking a
        // session.
        using var empty = await server.Client.PostAsJsonAsync("/ack-batch", new { items = Array.Empty<object>() });
        using var unsigned = await server.Client.PostAsJsonAsync("/ack-batch", new { items = new[] { new { id = "rec-1", version = 1 } } });

        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Contains("at least one acknowledgement", await empty.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, unsigned.StatusCode);
    }

    [Fact]
    public async Task Ack_batch_refuses_more_than_500_items()
    {
        await using var server = await RunningServer.StartAsync();

        // That is 501 items, one past the limit, with ids rec-0 through rec-500. Like the empty
        // batch, this unsigned request is refused for its size and not for its missing session.
        var items = Enumerable.Range(0, 501).Select(i => new { id = "rec-" + i, version = 1 }).ToArray();
        using var response = await server.Client.PostAsJsonAsync("/ack-batch", new { items });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("maximum of 500", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Ack_of_an_unknown_record_is_not_found()
    {
        await using var server = await RunningServer.StartAsync();

        // There is no body and no session, yet the answer is NotFound rather than Unauthorized.
        using var response = await server.Client.PostAsync("/ack/no-such-record", null);

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }
}
