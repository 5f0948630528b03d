/*
 * Reads and checks the JSON body of a "copied" request before any endpoint logic runs. A request
 * is refused early if it is not JSON or declares a length of 0 or more than 8192 bytes. The body
 * is then read up to one byte past that limit, its top-level property names must not repeat, and
 * it is deserialized with WireJson. AppliedFormat is parsed separately and overlaid on the result.
 * Every rejection, including JSON and bad-request exceptions, comes back as null rather than as a
 * thrown error.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Security.Cryptography;
using System.Data.Common;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using VellaTor.Core;
using VellaTor.Core.Crypto;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardEndpoints
{
    /// <summary>
    /// These delegate types let endpoint code receive session checks, quota and usage lookups, user
    /// lookup and device-join steps as passed-in handlers.
    /// </summary>
    internal delegate Task<(AuthAccessValidation Access, IResult? Failure)> RequireBearerSessionHandler(HttpRequest request);
    internal delegate long GetEffectiveQuotaHandler(UserRecord user, long relayWideStagedCapBytes);
    internal delegate Task<long> GetUserBytesHandler(string dbPath, string userId, CancellationToken ct);
    internal delegate Task<long> GetGlobalBytesHandler(string dbPath, CancellationToken ct);
    internal delegate Task<UserRecord> GetUserByIdHandler(string dbPath, string userId);
    internal delegate Task<DeviceRegistrationRecord> RegisterJoinTargetHandler(DbConnection connection, DbTransaction transaction, DeviceJoinRequestRecord joinRequest, DateTimeOffset nowUtc, HttpRequest request, CancellationToken cancellationToken, ContactClipboardKeysetStore.TrustedDeviceKeyReplacement? trustedReplacement = null);
    internal delegate Task<IReadOnlyList<string>> AutoSubscribeJoinTargetHandler(string ownerUserId, string joiningDeviceId, DateTimeOffset nowUtc);

    private static async Task<ContactClipboardCopiedRequest?> ReadCopiedRequestAsync(HttpRequest request, CancellationToken cancellationToken)
    {
        // A missing ContentLength (null) passes this check, so the byte count actually read is
        // checked again below.
        if (!Microsoft.AspNetCore.Http.HttpRequestJsonExtensions.HasJsonContentType(request) || request.ContentLength is 0 or > 8192)
        {
            return null;
        }

        try
        {
            using var bodyStream = new MemoryStream();
            // The buffer is one byte over the limit, so reading 8193 bytes is enough to prove a
            // body is oversized without buffering all of it.
            var buffer = new byte[8192 + 1];
            while (bodyStream.Length < buffer.Length)
            {
                // Each read asks only for the room left, so bodyStream stops at 8193 bytes at
                // most; for example, after 8000 bytes the next read requests at most 193.
                var read = await request.Body.ReadAsync(buffer.AsMemory(0, buffer.Length - (int)bodyStream.Length), cancellationToken);
                if (read == 0)
                {
                    break;
                }

                bodyStream.Write(buffer, 0, read);
            }

            if (bodyStream.Length is 0 or > 8192)
            {
                return null;
            }

            using var document = JsonDocument.Parse(bodyStream.ToArray());
            var appliedFormat = ContactClipboardEnvelope.ReadAppliedFormat(document.RootElement, "appliedFormat");
            // A repeated top-level name, such as two "appliedFormat" keys, makes the whole request
            // invalid, so one field can never carry two values.
            var propertyNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!propertyNames.Add(property.Name))
                {
                    return null;
                }
            }

            var copiedRequest = JsonSerializer.Deserialize<ContactClipboardCopiedRequest>(document.RootElement, WireJson);
            // AppliedFormat always comes from ReadAppliedFormat and replaces whatever the
            // deserializer set.
            return copiedRequest is not null ? copiedRequest with { AppliedFormat = appliedFormat } : null;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (BadHttpRequestException)
        {
            return null;
        }
    }

}
