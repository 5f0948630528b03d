/*
 * Holds one stored email one-time code as a hash, with its expiry, attempt count and consumption
 * time.
 */
namespace VellaTor.Server;

/// <summary>
/// Callers that omit the trailing arguments get purpose "login", no auth id or link secret hash,
/// and zero enrolled devices.
/// </summary>
internal sealed record EmailOtpRow(
    long RowId,
    string Email,
    string CodeHash,
    DateTimeOffset ExpiresAtUtc,
    int Attempts,
    DateTimeOffset? ConsumedAtUtc,
    DateTimeOffset CreatedAtUtc,
    string Purpose = "login",
    string? AuthId = null,
    string? LinkSecretHash = null,
    int DevicesEnrolled = 0);
