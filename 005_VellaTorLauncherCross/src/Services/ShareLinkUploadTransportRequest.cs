using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Internal transport request for sharing a file from the desktop launcher.
/// </summary>
internal sealed record ShareLinkUploadTransportRequest(
    string ServerUrl,
    string FilePath,
    string? RecipientEmail,
    int MaxDownloads,
    Func<Task<string>> TokenProvider,
    Func<string, HttpClient> ClientFactory,
    IProgress<int>? Progress,
    CancellationToken CancellationToken,
    int ExpiresInHours,
    string OperationId,
    string ContentHash,
    string? NoteText = null,
    byte[]? EncryptionKey = null,
    byte[]? NoncePrefix = null);
