namespace VellaTor.Launcher.Cross.Services;

internal enum FirstRunMintRetryResult
{
    Minted,
    Refused,
    Cancelled,
}
