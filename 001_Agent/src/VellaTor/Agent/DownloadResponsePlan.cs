namespace VellaTor.Agent;

/// <summary>
/// How to write a successful download response: append after the bytes already staged (a 206
/// resume) or replace them, the offset the body starts at, the representation's total wire
/// length when known, and the number of bytes this response body carries when known.
/// </summary>
internal readonly record struct DownloadResponsePlan(
    bool AppendToStaged,
    long StartOffset,
    long? WireLength,
    long? ResponseBytes);
