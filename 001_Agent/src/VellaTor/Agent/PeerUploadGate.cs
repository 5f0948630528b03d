namespace VellaTor.Agent;

/// <summary>
/// The rule behind <see cref="PeerState.ShouldSuppressUpload" />: uploads are withheld only on a
/// fresh verdict that the folder has no enabled peer. No verdict, a stale one, or a verdict with
/// peers lets uploads through (fail open).
/// </summary>
internal static class PeerUploadGate
{
    internal static bool ShouldSuppressUpload(
        bool hasFreshVerdict,
        bool hasEnabledPeers,
        DateTimeOffset lastVerdictUtc,
        DateTimeOffset nowUtc,
        TimeSpan freshWindow)
    {
        if (!hasFreshVerdict || hasEnabledPeers)
            return false;
        var age = nowUtc - lastVerdictUtc;
        return age >= TimeSpan.Zero && age <= freshWindow;
    }
}
