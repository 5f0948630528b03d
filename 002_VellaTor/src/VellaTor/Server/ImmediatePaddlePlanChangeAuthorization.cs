namespace VellaTor.Server;
/// <summary>
/// An authorized immediate plan change: the change row, its status, and whether this call created
/// the row (true) or reused an authorized row already there (false).
/// </summary>
internal sealed record ImmediatePaddlePlanChangeAuthorization(
    ScheduledPaddlePlanChange Change,
    string Status,
    bool Created);
