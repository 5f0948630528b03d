using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Detects whether a held restore request may still be delivered through the
/// shared request queue, and answers owned requests whose receipt storage is
/// unavailable.
/// </summary>
internal static class HeldRestoreRequestAdmission
{
    internal static bool MayBeRedelivered(string serviceRoot, string requestId)
    {
        try
        {
            // A reparse point at the root or the queue folder means the queue cannot be read
            // reliably, so redelivery is assumed.
            if ((File.GetAttributes(serviceRoot) & FileAttributes.ReparsePoint) != 0)
            {
                return true;
            }

            string directory = PreservedLocalRequestQueue.ResolveDirectory(serviceRoot);
            try
            {
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }
            }
            catch (FileNotFoundException)
            {
                // A missing queue directory holds no requests, so nothing can be redelivered.
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }

            foreach (string request in Directory.EnumerateFiles(directory, "*.request"))
            {
                if ((File.GetAttributes(request) & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }
                PreservedLocalRequest? queued = JsonSerializer.Deserialize<PreservedLocalRequest>(
                    File.ReadAllText(request));
                // A single unreadable or unattributable request could be this one, so redelivery
                // is reported without checking the rest.
                if (queued is null || !IsAttributableRequestId(queued.RequestId) || queued.RequestId == requestId)
                {
                    // An unattributable request, or this very request, may still be delivered.
                    return true;
                }
            }
            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // The queue could not be read, so the request may still be delivered.
            return true;
        }
    }

    private static bool IsAttributableRequestId(string? id)
        => !string.IsNullOrWhiteSpace(id)
            && id.Length <= 64
            && id.All(static character => char.IsAsciiLetterOrDigit(character) || character == '-');

    /// <summary>
    /// Handles a request owned as a held restore. An already owned request
    /// flushes its recorded completions; otherwise a refusal result is written
    /// if none exists yet, and the outcome is reported.
    /// </summary>
    internal static bool TryHandle(
        AuthorizationMutationQuarantineStore quarantine,
        string serviceRoot,
        PreservedLocalRequest request)
    {
        HeldRestoreRequestOwnership owner =
            quarantine.GetHeldRestoreRequestOwnership(request.RequestId);
        if (owner == HeldRestoreRequestOwnership.NotOwned)
        {
            return false;
        }
        if (owner == HeldRestoreRequestOwnership.AlreadyOwned)
        {
            // The owner already handled this request, so only its recorded completions are
            // flushed.
            quarantine.FlushHeldRestoreCompletions();
            return true;
        }

        const string status = "Restore state could not be checked because receipt storage is unavailable. Try again after storage recovers.";
        // The result is written only if the queue has none yet, so an earlier answer is never
        // replaced. True is returned either way because the request counts as handled.
        if (!PreservedLocalRequestQueue.TryWriteResultIfAbsent(
            serviceRoot,
            new PreservedLocalResult(
                request.RequestId,
                nameof(PreservedLocalOutcome.Refused),
                status)))
        {
            Telemetry.CaptureNotice(
                "Restore receipt storage and the request result queue are unavailable.",
                "preserved-local-resolve",
                "held-restore-receipt-storage-unavailable");
        }
        else
        {
            Telemetry.CaptureNotice(status, "preserved-local-resolve",
                "held-restore-receipt-storage-unavailable");
        }
        return true;
    }
}
