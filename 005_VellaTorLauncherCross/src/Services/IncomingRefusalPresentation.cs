using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Reads the relay's own account of an incoming offer it refused before any
/// bytes moved, and turns each into a failed received row.
///
/// Kept apart from <c>SignInUserModel</c> so the translation is testable
/// without a window.
/// </summary>
internal static class IncomingRefusalPresentation
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// The refused rows in the relay's own order. Rows without a reason or an
    /// id a client could not address are dropped rather than guessed at.
    /// </summary>
    public static IReadOnlyList<ManualTransferDto> Parse(string? json)
    {
        // Empty or whitespace input yields no rows rather than a parse error.
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            // A JSON null literal deserialises to null, which becomes an empty list.
            var rows = JsonSerializer.Deserialize<List<ManualTransferDto>>(json, Json) ?? [];
            return rows.Where(IsValidRefusedRow).ToArray();
        }
        catch (JsonException)
        {
            // Malformed JSON gives no rows rather than failing the inbox refresh.
            return [];
        }
    }

    /// <summary>
    /// The verified rows, followed by each stuck row whose id none of them
    /// already has. A verified row wins over a stuck row with the same id.
    /// </summary>
    public static IEnumerable<TransferViewModel> AfterVerified(
        IEnumerable<TransferViewModel> verified,
        IEnumerable<TransferViewModel> stuck)
    {
        // Materialised once so verified is enumerated only once, and ids is filled before stuck is
        // read.
        var combined = verified.ToList();
        var ids = combined.Select(row => row.Id).ToHashSet(System.StringComparer.Ordinal);
        // HashSet.Add also removes duplicates within stuck: only the first stuck row with a given
        // id passes.
        return combined.Concat(stuck.Where(row => ids.Add(row.Id)));
    }

    /// <summary>
    /// A short control-free value is enough to keep a malformed row out
    /// without pretending to validate the relay's identifier format.
    /// </summary>
    private static bool IsValidRefusedRow(ManualTransferDto row)
        => row is not null
            && Bounded(row.Id, 1, 256)
            && Bounded(row.OriginalFileName, 1, 1024)
            && Bounded(row.E2eRefusal, 1, 128)
            && row.SizeBytes >= 0
            && (row.CounterpartUserId is null || Bounded(row.CounterpartUserId, 1, 256));

    /// <summary>
    /// Bounds are inclusive; for example an id of 256 characters passes and 257 fails, as does any
    /// control character.
    /// </summary>
    private static bool Bounded(string value, int min, int max)
        => value is not null && value.Length >= min && value.Length <= max
                                                    && !value.Any(char.IsControl);

    /// <summary>
    /// What the relay's reason means to a person holding the file.
    ///
    /// Where the refusal is the acceptance failing to reach the relay, the
    /// inbox names it instead of the generic sentence.
    /// </summary>
    public static string Describe(string? code)
        => code switch
        {
            "manual_e2e_accept_required" => VellaTor.Core.Localization.Loc.T("ManualE2e_ReceiveAcceptLost"),
            _ => ManualTransferE2eRefusal.DescribeReceive(code)
        };

    /// <summary>
    /// The refused row as it shows among received transfers, carrying the
    /// refused status and the relay's reason.
    /// </summary>
    public static TransferViewModel Row(
        ManualTransferDto item,
        string senderLabel)
        => Row(item, () => senderLabel);

    /// <summary>
    /// Builds a refused row whose status text and sender label are read again
    /// when the language changes.
    /// </summary>
    public static TransferViewModel Row(ManualTransferDto item, System.Func<string> senderLabel)
    {
        // An unparsable or missing timestamp falls back to default, the minimum DateTimeOffset,
        // rather than dropping the row.
        var occurred = System.DateTimeOffset.TryParse(item.CreatedAtUtc, out var created)
            ? created
            : default;
        return new TransferViewModel
        {
            Id = item.Id,
            Direction = TransferDirection.Received,
            FileName = item.OriginalFileName ?? "",
            CreatedAtUtc = occurred,
            TimeAgo = LauncherHelpers.FormatTimeAgo(occurred),
            DeviceName = senderLabel(),
            SizeBytes = item.SizeBytes,
            SizeText = ContactOfferPresentation.FormatOfferSize(item.SizeBytes),
            CounterpartUserId = item.CounterpartUserId ?? string.Empty,
            Status = "failed",
            BatchStatus = TransferActivityStatus.Failed,
            BatchStatusText = Describe(item.E2eRefusal)
        }.WithLocalizedText(row =>
        {
            // The callback recomputes the text that depends on language so an open list follows a
            // language switch.
            row.BatchStatusText = Describe(item.E2eRefusal);
            row.DeviceName = senderLabel();
        });
    }
}
