/*
 * Declares the relay-refusal and file-size exceptions and the record that describes a transfer
 * prepared for sending.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

public sealed class ManualTransferE2eHttpException : Exception
{
    /// <summary>
    /// A relay refusal. Without a code the status stands in ("http_409"). As with
    /// <see cref="ManualTransferE2eException"/>, an explicit accountScope wins over accountScoped.
    /// </summary>
    public ManualTransferE2eHttpException(HttpStatusCode status, string? code = null, bool rowScoped = false,
        bool accountScoped = false, Exception? inner = null, bool? accountScope = null)
        : base(code ?? "http_" + ((int)status).ToString(System.Globalization.CultureInfo.InvariantCulture), inner)
    {
        Status = status;
        // Code repeats the message: either the caller's code or "http_" plus the numeric status,
        // formatted in invariant culture.
        Code = code ?? "http_" + ((int)status).ToString(System.Globalization.CultureInfo.InvariantCulture);
        RowScoped = rowScoped;
        // With no explicit accountScope, accountScoped true gives true and false gives null, never
        // false. An explicit value, including false, is kept as given.
        AccountScope = accountScope ?? (accountScoped ? true : null);
    }

    public HttpStatusCode Status { get; }
    public string Code { get; }
    public static string ReadRelayBackpressureCode(HttpStatusCode status, JsonElement body) =>
        TransferRefusal.MiddlewareQuotaCode(status, body);
    public bool RowScoped { get; }
    /// <summary>
    /// True only when AccountScope is true; both null and false read as false.
    /// </summary>
    public bool AccountScoped => AccountScope == true;
    public bool? AccountScope { get; }
}

/// <summary>
/// Length and Limit default to 0 when they are not supplied.
/// </summary>
public sealed class ManualTransferE2eFileTooLargeException(
    long length = 0,
    long limit = 0)
    : IOException("The file is larger than the current transfer limit.")
{
    public long Length { get; } = length;
    public long Limit { get; } = limit;
}

public sealed record ManualTransferPreparedPayload(
    string WirePath,
    ManualTransferKeyEnvelope Envelope,
    ManualTransferEncryptedManifest Logical,
    string BindingHash,
    long PreparedAt);
