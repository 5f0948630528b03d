using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Holds the server's encryption key policy, which the owner's stored copies are synced against.
/// </summary>
internal static class ShareLinkOwnerCopySync
{
    /// <summary>
    /// Mirrors the server's policy reply: whether clipboard end-to-end encryption is on, and the
    /// key version in use.
    /// </summary>
    private sealed record KeyPolicy(bool ClipboardE2eEnabled, int KeyVersion);
}
