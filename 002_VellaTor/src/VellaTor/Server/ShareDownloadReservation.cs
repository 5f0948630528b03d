/*
 * Counts downloads per link in the share_links table. ReserveAsync increments download_count in
 * one conditional UPDATE and, when no row matches, reads the row back to explain why.
 * RevalidateExistingGrantAsync applies the missing, revoked and expired checks without writing,
 * and ReleaseAsync takes back one increment. Failures are classified in a fixed order: missing,
 * revoked, expired, download limit reached, and then a generic reservation failure.
 */
using System.Data.Common;
using System.Globalization;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// MaxDownloads is filled only for DownloadLimitReached, so the response can report the limit.
/// </summary>
internal sealed record ShareDownloadReservation(ShareDownloadReservationStatus Status, int? MaxDownloads = null)
{
    public bool IsReserved => Status is ShareDownloadReservationStatus.Reserved;
}

/// <summary>
/// Link lifecycle state read on the download path.
/// </summary>
internal sealed record ShareDownloadReservationState(
    int? MaxDownloads,
    int DownloadCount,
    string? ExpiresAtUtc,
    string? RevokedAtUtc);

internal static class ShareDownloadReservations
{
    public static async Task<ShareDownloadReservation> ReserveAsync(
        DbConnection connection,
        string linkId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Check and increment are one statement, so concurrent requests cannot both take the last
        // slot. For example, with max_downloads 3 and download_count 2, the first request sets the
        // count to 3. The second then fails download_count < max_downloads and changes 0 rows.
        DbCommand command = connection.CreateCommand();
        command.CommandText = """
            UPDATE share_links
            SET download_count = download_count + 1
            WHERE id = @id
              AND revoked_at_utc IS NULL
              AND expires_at_utc >= @now
              AND (max_downloads IS NULL OR download_count < max_downloads);
            """;
        command.AddParam("@id", linkId);
        // Now is written as a round-trip "O" UTC string and compared with expires_at_utc as text.
        // An expiry equal to now still passes, matching the strict "<" test in
        // ClassifyUnavailableLink.
        command.AddParam("@now", nowUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));

        int changedRows = await command.ExecuteNonQueryAsync(cancellationToken);
        // Exactly one changed row means this request took a slot. Zero rows leads to the read-back
        // below.
        if (changedRows == 1)
        {
            return new ShareDownloadReservation(ShareDownloadReservationStatus.Reserved);
        }

        // The state is read by a separate statement, so it can reflect changes made after the
        // UPDATE.
        ShareDownloadReservationState? state = await ReadStateAsync(connection, linkId, cancellationToken);
        return ClassifyFailedReservation(state, nowUtc);
    }

    /// <summary>
    /// SELECT-only revalidation for requests that already hold a download grant:
    /// catches missing, revoked and expired links without incrementing
    /// <c>download_count</c>.
    /// </summary>
    public static async Task<ShareDownloadReservation> RevalidateExistingGrantAsync(
        DbConnection connection,
        string linkId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        ShareDownloadReservationState? state = await ReadStateAsync(connection, linkId, cancellationToken);
        ShareDownloadReservation? unavailable = ClassifyUnavailableLink(state, nowUtc);
        // No download-limit check is made here. A grant holder's own download is already counted,
        // so a count at max_downloads must not block the holder's retry.
        return unavailable ?? new ShareDownloadReservation(ShareDownloadReservationStatus.Reserved);
    }

    private static async Task<ShareDownloadReservationState?> ReadStateAsync(
        DbConnection connection,
        string linkId,
        CancellationToken cancellationToken)
    {
        using DbCommand state = connection.CreateCommand();
        state.CommandText = """
            SELECT max_downloads, download_count, expires_at_utc, revoked_at_utc
            FROM share_links
            WHERE id = @id
            LIMIT 1;
            """;
        state.AddParam("@id", linkId);
        await using DbDataReader reader = await state.ExecuteReaderAsync(cancellationToken);
        // No row for the id yields null, which classification maps to Missing.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        return new ShareDownloadReservationState(
            MaxDownloads: reader.IsDBNull(0) ? null : reader.GetI32(0),
            DownloadCount: reader.GetI32(1),
            ExpiresAtUtc: reader.GetString(2),
            RevokedAtUtc: reader.IsDBNull(3) ? null : reader.GetString(3));
    }

    public static ShareDownloadReservation ClassifyFailedReservation(
        ShareDownloadReservationState? state,
        DateTimeOffset nowUtc)
    {
        ShareDownloadReservation? unavailable = ClassifyUnavailableLink(state, nowUtc);
        if (unavailable is not null)
        {
            return unavailable;
        }

        // Not null here, because ClassifyUnavailableLink already returned Missing for a null
        // state.
        ShareDownloadReservationState currentState = state!;
        // For example, max_downloads 5 with download_count 5 gives DownloadLimitReached(5). A null
        // MaxDownloads means unlimited and never reaches this status.
        if (currentState.MaxDownloads is int maxDownloads && currentState.DownloadCount >= maxDownloads)
        {
            return new ShareDownloadReservation(
                ShareDownloadReservationStatus.DownloadLimitReached,
                currentState.MaxDownloads);
        }

        // Reached when the re-read row passes every check, for example when it changed between the
        // UPDATE and the read.
        return new ShareDownloadReservation(ShareDownloadReservationStatus.ReservationFailed);
    }

    private static ShareDownloadReservation? ClassifyUnavailableLink(
        ShareDownloadReservationState? state,
        DateTimeOffset nowUtc)
    {
        if (state is null)
        {
            return new ShareDownloadReservation(ShareDownloadReservationStatus.Missing);
        }

        if (state.RevokedAtUtc is not null)
        {
            return new ShareDownloadReservation(ShareDownloadReservationStatus.Revoked);
        }

        // An expiry that fails to parse counts as Expired. RoundtripKind keeps the offset or "Z"
        // from the stored string.
        if (!DateTimeOffset.TryParse(
                state.ExpiresAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out DateTimeOffset expiresAt) ||
            expiresAt < nowUtc)
        {
            return new ShareDownloadReservation(ShareDownloadReservationStatus.Expired);
        }

        return null;
    }

    public static async Task ReleaseAsync(DbConnection connection, string linkId)
    {
        DbCommand command = connection.CreateCommand();
        // The download_count > 0 condition keeps the count from going below zero. The affected row
        // count is not checked, and no cancellation token is passed.
        command.CommandText = """
            UPDATE share_links
            SET download_count = download_count - 1
            WHERE id = @id AND download_count > 0;
            """;
        command.AddParam("@id", linkId);
        await command.ExecuteNonQueryAsync();
    }
}
