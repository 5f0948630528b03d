namespace VellaTor.Core.Monetization;

/// <summary>
/// Canonical upgrade-moment markers for native paywall analytics (build spec §8).
/// Host surfaces use these with
/// <see cref="IVellaTorTelemetry.TrackUpgradeMomentShown"/> and
/// <see cref="IVellaTorTelemetry.TrackUpgradeMomentClicked"/>; the closed vocabulary
/// is TB-CORE-002 (see TB-MON-001). Wording stays factual and calm per the locked
/// monetization policy — each marker pairs with fixed context-preserving copy, not
/// urgency pressure.
/// </summary>
public static class UpgradeMoments
{
    /// <summary>Relay policy blocked something Free tier would otherwise complete.</summary>
    public const string RelayLimitHit = "relay_limit_hit";
    /// <summary>Second device activated for the family — sync pointed to Plus for all seats.</summary>
    public const string SecondDevice = "second_device";
    /// <summary>Device/install cap reached on entitled treatment.</summary>
    public const string DeviceCap = "device_cap";
    /// <summary>Remote Access or File Requests entry point pointed at Plus.</summary>
    public const string RemoteFiles = "remote_files";
    /// <summary>Saved Clips local store is full.</summary>
    public const string SavedClipsCap = "saved_clips_cap";
    /// <summary>A retention window for a record, device, or policy outcome ended.</summary>
    public const string RetentionExpired = "retention_expired";
    /// <summary>Public share-link cap reached.</summary>
    public const string ShareLinkCap = "share_link_cap";
    /// <summary>Third active member in one roster; two collaborators were already active.</summary>
    public const string ThirdCollaborator = "third_collaborator";
    // Entry-surface literals. The entry is the call site that fired the paywall — three
    // sites exist today (Settings, the Relay status card, and the host-composed Contacts
    // meter, which has no UpgradeMoments *moment* yet contributed a literal). They travel
    // through the `UpgradeEntry` free-string on upgrade_moment_* events and the shared
    // paywall coordinator's entry argument.
    public const string EntrySettings = "settings";
    /// <summary>
    /// Entry values use the same snake_case form as the moment markers but form a separate
    /// vocabulary. Never pass an entry where a moment is expected, or the reverse.
    /// </summary>
    public const string EntryRelayCard = "relay_card";
    public const string EntryContactsMeter = "contacts_meter";
    /// <summary>
    /// These are event names, not markers. The moment and entry strings above travel as values on
    /// the upgrade_moment_* events.
    /// </summary>
    public const string EventMomentShown = "upgrade_moment_shown";
    public const string EventMomentClicked = "upgrade_moment_clicked";
    /// <summary>
    /// The paywall and plan events below are stable wire strings too. Renaming one splits its
    /// analytics history across two names.
    /// </summary>
    public const string EventPaywallViewed = "paywall_viewed";
    public const string EventPlanSelected = "plan_selected";
    public const string EventPlanRefreshSucceeded = "plan_refresh_succeeded";
}
