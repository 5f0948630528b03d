using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace VellaTor.Server;

/// <summary>
/// Bounded keep-alive drain for validation rejects made before publishing an owner
/// route reservation. The limits are deliberately parameter-specific: an unauthenticated
/// caller gets a tiny 500ms drain, while the authenticated owner gets a one-minute backstop.
/// Cancellation and an already unrecoverable body end the drain.
/// </summary>
internal static class RejectedRequestBodyDrain
{
    /// <summary>
    /// Maximum request bytes read while retaining an unauthenticated keep-alive connection.
    /// </summary>
    internal const long UnauthenticatedMaxBytes = 64L * 1024;
    internal static readonly TimeSpan UnauthenticatedMaxDuration = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Drain deadline for an authenticated owner.
    /// </summary>
    internal static readonly TimeSpan AuthenticatedMaxDuration = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Reads and discards at most <paramref name="maxBytes"/> of the request body within
    /// <paramref name="maxDuration"/>. A request that expects <c>100-continue</c> has not sent its
    /// body yet and counts as drained. Returns false when the body could not be fully drained.
    /// </summary>
    internal static async Task<bool> DrainAsync(HttpRequest request, long maxBytes, TimeSpan maxDuration)
    {
        // Any Expect value containing 100-continue counts, in any case.
        var expectsContinue = request.Headers.TryGetValue(HeaderNames.Expect, out var expect)
            && expect.Any(v => v?.Contains("100-continue", StringComparison.OrdinalIgnoreCase) == true);
        // The client has not sent the body yet, so there is nothing to read.
        if (expectsContinue)
        {
            return true;
        }

        // A client abort and the deadline both surface as OperationCanceledException, which
        // returns false.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(request.HttpContext.RequestAborted);
        deadline.CancelAfter(maxDuration);
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(16 * 1024);
        try
        {
            long total = 0;
            do
            {
                // This asks for one byte past the limit so an oversized body is detected. Example:
                // with maxBytes 65536 and total 65536, toRead is 1; any data pushes total to 65537
                // and ends the loop with false.
                var toRead = (int)Math.Min(buffer.Length, maxBytes - total + 1);
                var read = await request.Body.ReadAsync(buffer.AsMemory(0, toRead), deadline.Token);
                // The end of the body was reached within the limit, so the connection can be kept.
                if (read == 0)
                {
                    return true;
                }
                total += read;
            }
            while (total <= maxBytes);
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (IOException)
        {
            // An impossible remaining size, a server-aborted invalid body, or a malformed
            // transfer coding is not a safe keep-alive candidate.
            return false;
        }
        catch (InvalidOperationException)
        {
            // Any read failure here leaves the connection unfit to keep alive.
            return false;
        }
        finally
        {
            // The rented buffer goes back to the pool on every exit path.
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Converts a validation failure from a keep-alive candidate into immediate close whenever
    /// the unread body is unknown, exceeded, or unsafe to drain.
    /// </summary>
    internal static async Task<IResult> RejectAsync(
        HttpRequest request,
        IResult result,
        long maxBytes,
        TimeSpan maxDuration)
    {
        if (!await DrainAsync(request, maxBytes, maxDuration))
        {
            // This applies only when the drain failed. The rejection result itself is returned
            // unchanged.
            request.HttpContext.Response.Headers.Connection = "close";
        }
        return result;
    }
}
