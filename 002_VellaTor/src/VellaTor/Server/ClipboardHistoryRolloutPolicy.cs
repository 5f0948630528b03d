namespace VellaTor.Server;

/// <summary>
/// The clipboard-history cutover. Events carry their own history eligibility (save_to_history,
/// Migration121), separate from live delivery; clients that speak the history protocol (2) read
/// history as only the eligible events. Once every client the server still admits speaks it, the
/// server filters history for them and asks an unidentified client to upgrade.
/// </summary>
internal static class ClipboardHistoryRolloutPolicy
{
    /// <summary>The protocol that reads history as history-eligible events only.</summary>
    internal const int HistoryProtocol = 2;

    /// <summary>
    /// Whether the cutover is in force: a latest release is published (its floor is what the
    /// upgrade answer names) and the protocol floor the server admits, its own or the release's, is
    /// the history protocol or newer, with a minimum client version named by either.
    /// </summary>
    internal static bool IsCutoverReady(string? minSupportedClientVersion, int minProtocol, ReleaseManifest? latest) =>
        latest is not null
        && Math.Max(minProtocol, latest.Compatibility.ProtocolMinimum) >= HistoryProtocol
        && !string.IsNullOrWhiteSpace(string.IsNullOrWhiteSpace(minSupportedClientVersion)
            ? latest.Compatibility.MinimumClientVersion
            : minSupportedClientVersion);

    /// <summary>
    /// After the cutover, a client that names no version and does not ask for history only cannot
    /// be served either way: it gets the upgrade answer.
    /// </summary>
    internal static bool RequiresUnidentifiedUpgrade(bool isCutoverReady, bool? historyOnly, string? clientVersion) =>
        isCutoverReady && historyOnly != true && string.IsNullOrWhiteSpace(clientVersion);

    /// <summary>
    /// Whether history lists only history-eligible events: when the client asks for history only,
    /// or, after the cutover, when it speaks the history protocol.
    /// </summary>
    internal static bool ShouldFilterHistory(bool isCutoverReady, bool? historyOnly, int? protocol) =>
        historyOnly == true || (isCutoverReady && protocol >= HistoryProtocol);
}
