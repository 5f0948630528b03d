using VellaTor.Server;

/// <summary>Program members the identity, account and billing handlers read (branch srv-identity).</summary>
internal partial class Program
{
    /// <summary>The sign-in link pages' name for <see cref="GetEmailOtpByAuthIdAsync"/>.</summary>
    internal static Task<EmailOtpRow?> LoadEmailOtpByAuthIdAsync(string dbPath, string authId) =>
        GetEmailOtpByAuthIdAsync(dbPath, authId);
}
