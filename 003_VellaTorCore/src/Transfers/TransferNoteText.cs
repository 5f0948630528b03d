/*
 * Turns CRLF and lone CR into LF, measures notes in UTF-16 units after that, and sorts them into
 * absent, valid or too long against a 4096-unit cap, returning status, text and length together.
 */
using System;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Normalization and canonical UTF-16 length accounting for optional
/// transfer notes.  Kept free of persistence and encryption concerns.
/// </summary>
public static class TransferNoteText
{
    public const int MaxLengthUtf16 = 4096;
    public const string ContentKindPlainText = "plain_text";
    public const int ContentVersion = 1;

    public static string Normalize(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        // CRLF is replaced first so it stays one newline: "a\r\nb\rc" becomes "a\nb\nc".
        return raw.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
    }

    public static int Length(string? raw) => Normalize(raw).Length;

    public static TransferNoteResult Validate(string? raw)
    {
        var normalized = Normalize(raw);
        // The length check runs before the whitespace check, so an over-long all-whitespace note
        // reports TooLong, not Absent.
        if (normalized.Length > MaxLengthUtf16)
            return new TransferNoteResult(
                TransferNoteStatus.TooLong,
                null,
                normalized.Length);

        return string.IsNullOrWhiteSpace(normalized)
            ? new TransferNoteResult(TransferNoteStatus.Absent, null, 0)
            : new TransferNoteResult(
                TransferNoteStatus.Valid,
                normalized,
                normalized.Length);
    }
}

public readonly record struct TransferNoteResult(
    TransferNoteStatus Status,
    string? Text,
    int Length)
{
    public bool CanSubmit => Status is TransferNoteStatus.Absent or TransferNoteStatus.Valid;

    public bool IsTooLong => Status == TransferNoteStatus.TooLong;

    /// <summary>
    /// A Length of 4100 gives Overflow 4; shorter lengths give 0.
    /// </summary>
    public int Overflow => Math.Max(0, Length - TransferNoteText.MaxLengthUtf16);
}
