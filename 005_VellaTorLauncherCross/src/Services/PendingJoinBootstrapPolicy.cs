namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Pure startup-order semantics for pending device joins.
///
/// [HRC-RENEWAL-ATTEN-003] Pending state belongs to exactly one authenticated
/// context. Anonymous discovery may provide the endpoint only when no account
/// restore is pending, because starting anonymous recovery from the pending
/// endpoint would record its device before the restored sign-in has captured
/// that identity.
/// </summary>
public static class PendingJoinBootstrapPolicy
{
    /// <summary>
    /// True only when signed out with a join pending; a signed-in session or no pending join lets
    /// anonymous bootstrap proceed.
    /// </summary>
    public static bool ShouldDeferAnonymousBootstrap(bool isSignedIn, bool hasPendingJoin)
        => !isSignedIn && hasPendingJoin;
}
