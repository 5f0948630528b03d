/*
 * Decisions about a clipboard account principal; the last six names are aliases, so only four
 * distinct values exist.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum ClipboardAccountPrincipalDecision
{
    Allow,
    AllowAndPersistOwner,
    HoldUnresolved,
    HoldMismatch,
    Accepted = Allow,
    ConfigUpgrade = AllowAndPersistOwner,
    PendingRetire = HoldUnresolved,
    Mismatch = HoldMismatch,
    RejectUnknown = HoldUnresolved,
    RejectMismatch = HoldMismatch,
}
