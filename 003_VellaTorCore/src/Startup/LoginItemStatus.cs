namespace VellaTor.Core.Startup;

/// <summary>
/// What the login entry looks like: its state, where it lives, a readable detail, the launcher it
/// starts (when one could be read) and, for a stale entry, why it is stale.
/// </summary>
public sealed record LoginItemStatus(
    LoginItemState State,
    string EntryPath,
    string Detail,
    string? RegisteredTarget = null,
    LoginItemStaleKind StaleKind = LoginItemStaleKind.None);
