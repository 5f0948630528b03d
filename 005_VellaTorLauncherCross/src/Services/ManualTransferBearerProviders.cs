using System.Net.Http;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The bearer callbacks one manual-transfer call chain shares: <see cref="Default"/> resolves a token
/// under the operation token captured at creation, <see cref="Operation"/> resolves one under a
/// per-request token (the retry after a 401 asks it for a fresh bearer), and <see cref="Create"/>
/// builds a relay client for a token. Each resolve rechecks the captured account, so a bundle that
/// outlived its account hands out null instead of a bearer.
/// </summary>
internal sealed record ManualTransferBearerProviders(
    Func<Task<string?>> Default,
    Func<CancellationToken, Task<string?>> Operation,
    Func<string, TimeSpan, HttpClient> Create)
{
    // Positional names, for callers that read the bundle as a tuple.
    public Func<Task<string?>> Item1 => Default;
    public Func<CancellationToken, Task<string?>> Item2 => Operation;
    public Func<string, TimeSpan, HttpClient> Item3 => Create;

    /// <summary>The current bearer under the captured operation token.</summary>
    public Task<string?> AccessTokenAsync() => Default();
    public Task<string?> GetAccessTokenAsync() => Default();
    public Task<string?> RefreshAsync() => Default();

    /// <summary>A relay client carrying <paramref name="token"/>.</summary>
    public HttpClient ClientFactory(string token, TimeSpan timeout) => Create(token, timeout);
    public HttpClient CreateHttpClient(string token, TimeSpan timeout) => Create(token, timeout);
    public HttpClient CreateClient(string token, TimeSpan timeout) => Create(token, timeout);

    /// <summary>
    /// Asked after the relay refused a bearer: resolves the bearer again under the request's token,
    /// or null once the account it was made for is gone.
    /// </summary>
    public Task<string?> InvalidateBearerAsync(CancellationToken ct) => Operation(ct);
    public Task<string?> RefreshAccessTokenAsync(CancellationToken ct) => Operation(ct);
    public Task<string?> RevalidateAsync(CancellationToken ct) => Operation(ct);

    /// <summary>The refresh the retry loop runs before it sends again.</summary>
    public Func<CancellationToken, Task<string?>> Backoff => Operation;

    /// <summary>The two token callbacks, for callers that build their own clients.</summary>
    public void Deconstruct(out Func<Task<string?>> primary, out Func<CancellationToken, Task<string?>> recovery)
    {
        primary = Default;
        recovery = Operation;
    }

    /// <summary>The bundle as the tuple it once was.</summary>
    public static implicit operator (
        Func<Task<string?>> Default,
        Func<CancellationToken, Task<string?>> Operation,
        Func<string, TimeSpan, HttpClient> Create)(ManualTransferBearerProviders providers)
        => (providers.Default, providers.Operation, providers.Create);
}
