namespace VellaTor.Agent;

/// <summary>
/// One page of the relay's change feed (GET /api/changes): the events after
/// <see cref="Since" /> up to <see cref="NextCursor" />, and the folder's reset epoch.
/// </summary>
internal sealed record ChangeFeedPage(
    long Since,
    long NextCursor,
    int Count,
    bool HasMore,
    long ResetEpoch,
    List<ChangeFeedEvent>? Events);
