/// <summary>
/// Identifies a write-lock holder by route and an optional correlation id; Background is one shared
/// instance with a null correlation id.
/// </summary>
public sealed record WriteLockHolder(string Route, string? CorrelationId)
{
    public static readonly WriteLockHolder Background = new("background", null);
}
