namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Where the signed-in account's own key security stands: Normal lets contact security work run;
/// Quarantined (a key conflict put the account's keys aside) and RecoveryRequired (the keys must be
/// recovered first) stop it.
/// </summary>
internal enum AccountSecurityState
{
    Normal,
    Quarantined,
    RecoveryRequired,
}
