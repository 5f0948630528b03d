using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The status line of a refused row in the Send file list, and the one that blocks sending.</summary>
internal static class SendDraftRowText
{
    /// <summary>
    /// The row's refusal text from its status key, with the same placeholders the picker's own
    /// verdict fills (the name; the size and ceiling when too large; the reason when unreadable).
    /// Empty for a valid row.
    /// </summary>
    internal static string Error(SendFileDraftItem item)
    {
        if (item.ErrorCode is null) return string.Empty;
        return item.ErrorCode switch
        {
            "Send_Reject_TooLarge" => Loc.TF(item.ErrorCode,
                item.FileName,
                RelayTransferLimits.Describe(item.SizeBytes),
                RelayTransferLimits.Describe(RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer())),
            "Send_Reject_Unreadable" => Loc.TF(item.ErrorCode, item.FileName, item.ErrorDetail ?? string.Empty),
            _ => Loc.TF(item.ErrorCode, item.FileName),
        };
    }

    /// <summary>The first refused row's text, which is what keeps the draft from sending; null when every row is valid.</summary>
    internal static string? BlockingCause(IReadOnlyList<SendFileDraftItem> items) =>
        items.FirstOrDefault(item => !item.IsValid) is { } blocked ? Error(blocked) : null;
}
