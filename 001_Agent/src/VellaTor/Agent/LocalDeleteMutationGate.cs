namespace VellaTor.Agent;

/// <summary>
/// The last check before a local delete is published: the caller must still hold authority and the
/// path must still be gone (a file that came back is not deleted on the relay).
/// </summary>
internal static class LocalDeleteMutationGate
{
    /// <summary>Runs <paramref name="send" /> only when safe; Item1 false means no request was made.</summary>
    internal static async Task<(bool, HttpResponseMessage)> RunIfSafeAsync(
        Func<bool> deleteIsSafe,
        Func<bool> pathIsLiveAgain,
        Func<Task<HttpResponseMessage>> send)
    {
        if (!deleteIsSafe() || pathIsLiveAgain())
            return (false, null!);
        return (true, await send());
    }
}
