using Microsoft.AspNetCore.Http;
using VellaTor.Server;

/// <summary>Program members the identity, account and billing handlers read (branch srv-identity).</summary>
internal partial class Program
{
    /// <summary>The sign-in link pages' name for <see cref="GetEmailOtpByAuthIdAsync"/>.</summary>
    internal static Task<EmailOtpRow?> LoadEmailOtpByAuthIdAsync(string dbPath, string authId) =>
        GetEmailOtpByAuthIdAsync(dbPath, authId);

    /// <summary>The same check as <see cref="RequireSignedInSessionAsync"/>, under the name the subscription change uses.</summary>
    internal static Task<(AuthAccessValidation? Session, IResult? Failure)> RequireSignedInUserAsync(HttpRequest request, string dbPath) =>
        RequireSignedInSessionAsync(request, dbPath);

    /// <summary>
    /// The base address billing calls go to instead of Paddle's host: ServerOptions.PaddleApiBaseUrl
    /// (an absolute http(s) URL, e.g. the billing stand-in), or null for Paddle itself.
    /// </summary>
    internal static Uri? PaddleApiBaseAddress(ServerOptions serverOptions)
    {
        var configured = serverOptions.PaddleApiBaseUrl?.Trim();
        if (string.IsNullOrEmpty(configured))
        {
            return null;
        }

        if (!Uri.TryCreate(configured.TrimEnd('/') + "/", UriKind.Absolute, out var baseAddress)
            || (baseAddress.Scheme != Uri.UriSchemeHttp && baseAddress.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("--paddle-api-base-url must be an absolute http or https URL.");
        }

        return baseAddress;
    }
}
