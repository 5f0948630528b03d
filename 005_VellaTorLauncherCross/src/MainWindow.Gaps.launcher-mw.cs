using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross;

// Members moved here out of MainWindow pieces that are still held out of the build, because code
// that builds (State/SendResultState.cs, ...) calls them. Each stands here once: the piece it came
// from no longer declares it.
public partial class MainWindow
{
    // From MainWindow.15.axaml.cs.
    internal static bool IsAutomaticAttentionEligible(
        SyncStatusReport report,
        SyncCause candidateCause)
    {
        // A present-but-unusable peer raises automatic attention only when the donor gave a
        // partial response. Conflict, mixed-outcome and unsupported-Android causes never raise
        // it.
        if (candidateCause == SyncCause.PeerPresentUnusable)
        {
            return report.DonorEvidence == DonorWaitEvidence.PartialResponse;
        }
        if (candidateCause == SyncCause.AndroidKeepMyPhoneUnsupported
            || candidateCause is SyncCause.ConflictDecisionRequired or SyncCause.MixedOutcome)
        {
            return false;
        }
        return true;
    }
}
