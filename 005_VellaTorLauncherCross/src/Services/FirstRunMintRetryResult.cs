namespace VellaTor.Launcher.Cross.Services;

internal enum FirstRunMintRetryResult
{
    Minted,
    /// <summary>The name the onboarding flow reads a minted result by.</summary>
    Succeeded = Minted,
    Refused,
    Cancelled,
}
