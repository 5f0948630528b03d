namespace VellaTor.Core.Transfers;

/// <summary>
/// A timestamped note attached to a transfer. <see cref="ContentKind"/> and the numeric
/// <see cref="ContentVersion"/> describe the format of <see cref="Text"/>, so other kinds of content
/// can be carried later without changing this contract.
/// </summary>
public sealed record TransferNoteRecord(
    string Id,
    string AuthorUserId,
    DateTimeOffset CreatedAtUtc,
    string Text,
    string ContentKind = "plain_text",
    int ContentVersion = 1);
