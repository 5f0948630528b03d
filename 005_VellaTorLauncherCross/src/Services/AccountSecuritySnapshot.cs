namespace VellaTor.Launcher.Cross.Services;

/// <summary>The account's key security as last observed, with the reason when it is not Normal.</summary>
internal sealed record AccountSecuritySnapshot(AccountSecurityState State, string? Reason = null)
{
    public static AccountSecuritySnapshot Normal { get; } = new(AccountSecurityState.Normal);
}
