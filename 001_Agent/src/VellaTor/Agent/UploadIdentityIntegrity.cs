/*
 * Defines records that carry upload identity data, plus two HTTP exceptions, both reporting
 * ServiceUnavailable, for uploads whose identity history is unavailable or conflicts with an
 * earlier dispatch.
 */
using System.Buffers;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Unicode;

namespace VellaTor.Agent;

internal sealed record UploadIdentityDispatchToken(
    string AttemptToken,
    string OperationId,
    string ScopeKey,
    bool DeclaredKeyed);

internal sealed record PreparedUploadIdentity(
    DurableUploadQueueEntry Entry,
    string DeclaredIdentity);

/// <summary>
/// Prefixes the caller's message with a fixed "Upload held" notice and passes no inner exception.
/// </summary>
internal sealed class UploadIdentityHistoryUnavailableException(string message) : HttpRequestException(
    $"Upload held: scoped identity history is unavailable. {message}",
    null,
    System.Net.HttpStatusCode.ServiceUnavailable);

internal sealed class UploadOperationIdentityConflictException : HttpRequestException
{
    /// <summary>
    /// The message is fixed, so callers cannot add detail.
    /// </summary>
    public UploadOperationIdentityConflictException()
        : base(
            "Upload session identity conflicts with an earlier dispatch.",
            null,
            System.Net.HttpStatusCode.ServiceUnavailable)
    {
    }
}
