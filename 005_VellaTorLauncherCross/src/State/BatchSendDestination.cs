/*
 * Immutable record naming where a batch send goes, with value equality.
 */
namespace VellaTor.Launcher.Cross.State;

internal sealed record BatchSendDestination(
    string Kind,
    string Id,
    string DisplayName);
