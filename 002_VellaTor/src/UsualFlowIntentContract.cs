/// <summary>
/// Request records that carry file events, contacts and names for the usual user flows.
/// </summary>
sealed record ReportFileEventRequest(string RelativePath, string Type,
        DateTimeOffset? AtUtc);

sealed record AddContactRequest(
    string OwnerUserId,
    string ContactUserId,
    string DisplayName,
    string Email);

sealed record SetMyNameRequest(string Name);

sealed record SetContactNicknameRequest(string Nickname);
