using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal static class AccountStateScope
{
    /// <summary>
    /// Deterministic credential scope over relay, account, and paired device, hashed so
    /// its length does not depend on the identifier lengths.
    /// </summary>
    internal static string From(TransferOperationContext context) =>
        Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[]
            {
                (context.OwnerRelay ?? string.Empty).ToLowerInvariant(),
                (context.OwnerAccountId ?? string.Empty).ToLowerInvariant(),
                context.DeviceId.Trim()
            }))));
}
