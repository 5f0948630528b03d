namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Pure kind-selection core for clipboard sharing. Given which flavours a
/// single user copy delivered, decides which flavour the receiver publishes
/// natively — so a combined Outlook/HTML-editor copy (text + HTML + image
/// flavours) restores as one paste on the far machine.
///
/// Kept as a stateless pure function so its decisions can be pinned by tests.
/// </summary>
public static class ClipboardSharingPolicy
{
    /// <summary>
    /// Chooses the snapshot flavour from the flavours present on the clipboard.
    ///
    /// - Combined text + rich (HTML/RTF) content is published as
    ///   <see cref="ClipboardSnapshotChoice.RichText"/>: the bundle already
    ///   carries a plain-text fallback.
    /// - Otherwise, when an image flavour is present and there is either no
    ///   text bundle or the text is a bare URL (<paramref name="textIsBareUri"/>),
    ///   it is published as an image. The URL check is "a URI and nothing
    ///   else", not "any URL somewhere in the text", so genuine sentences
    ///   that merely contain a URL are unaffected.
    /// - Plain text goes out as text.
    /// </summary>
    /// <param name="hasImage">An image flavour is present.</param>
    /// <param name="hasTextBundle">
    /// The platform could build a shareable text bundle (plain text and/or HTML/RTF).
    /// </param>
    /// <param name="textIsRich">
    /// The text bundle carries HTML or RTF beyond the plain-text fallback.
    /// </param>
    /// <param name="textIsBareUri">
    /// The plain text is exactly a URL (no surrounding content). The caller
    /// computes this from the bundle's plain text via <see cref="IsBareUri"/>.
    /// </param>
    public static ClipboardSnapshotChoice ChooseSnapshot(
        bool hasImage, bool hasTextBundle, bool textIsRich, bool textIsBareUri)
    {
        // Rich content (HTML/RTF) is a real deliverable format — publish it as
        // a composite text snapshot.
        if (hasTextBundle && textIsRich)
        {
            return ClipboardSnapshotChoice.RichText;
        }

        // Reached only when the bundle is not rich: an image wins over missing text or a bare URL,
        // so a copied picture that also carries its address restores as the picture.
        if (hasImage && (!hasTextBundle || textIsBareUri))
        {
            return ClipboardSnapshotChoice.Image;
        }

        if (hasTextBundle)
        {
            // Only plain text gets here, because rich bundles returned earlier; an image beside
            // ordinary sentences is dropped in favour of the text.
            return textIsRich ? ClipboardSnapshotChoice.RichText : ClipboardSnapshotChoice.PlainText;
        }

        // Neither a usable image nor a text bundle: nothing to snapshot.
        return ClipboardSnapshotChoice.Nothing;
    }

    /// <summary>
    /// True when a text snapshot carries nothing deliverable: the bundle is
    /// neither an image nor rich, and its plain text is empty or
    /// whitespace-only. A missing bundle is never blank.
    /// </summary>
    public static bool IsBlankTextSnapshot(VellaTor.Core.Clipboard.ClipboardBundle bundle)
    {
        // A null bundle is reported as not blank, so callers must handle a missing bundle on their
        // own.
        return bundle is not null &&
               !bundle.IsImage &&
               !bundle.IsRich &&
               string.IsNullOrWhiteSpace(bundle.PlainText);
    }

    /// <summary>
    /// True when <paramref name="plainText"/> is exactly an absolute URL with
    /// an http/https/file/data scheme. Intentionally NOT a general
    /// "mostly URLs" heuristic.
    /// </summary>
    public static bool IsBareUri(string? plainText)
    {
        if (string.IsNullOrWhiteSpace(plainText))
        {
            return false;
        }

        var trimmed = plainText.Trim();

        // No embedded whitespace: an absolute URL is a single token.
        foreach (var ch in trimmed)
        {
            if (char.IsWhiteSpace(ch))
            {
                return false;
            }
        }

        // Schemes other than these four, such as mailto or ftp, parse as absolute yet are
        // rejected; "data" is compared ordinally against the lower-case scheme Uri reports.
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttp ||
                uri.Scheme == Uri.UriSchemeHttps ||
                uri.Scheme == Uri.UriSchemeFile ||
                string.Equals(uri.Scheme, "data", StringComparison.Ordinal));
    }

    /// <summary>
    /// True when a local baseline stamp has been recorded, so a counter
    /// advance can be attributed to another device. A baseline of 0 reads as
    /// "nothing observed yet" rather than "another device".
    /// </summary>
    public static bool CanAttributeToAnotherDevice(long localBaselineStampMs) =>
        localBaselineStampMs > 0;

    /// <summary>
    /// Reconciles the locally reported master switch against the shared
    /// server state.
    ///
    /// <para>
    /// When both agree nothing happens. When the server has changed since the
    /// last state this device pushed or adopted
    /// (<paramref name="lastPushedServerMs"/>), the newer server decision is
    /// adopted locally. Otherwise the local switch stays what the user set and
    /// the server is brought to match.
    /// </para>
    /// </summary>
    public static SelfReconcileAction ResolveSelfMasterReconcile(
        bool localOn, bool serverEnabled, long serverUpdatedMs, long lastPushedServerMs)
    {
        if (localOn == serverEnabled)
        {
            return SelfReconcileAction.None;
        }

        // Strictly newer only: an equal stamp means the server still holds this device's own last
        // push, so the local switch is reasserted rather than overwritten.
        if (serverUpdatedMs > lastPushedServerMs)
        {
            return serverEnabled
                ? SelfReconcileAction.AdoptEnableLocal
                : SelfReconcileAction.AdoptDisableLocal;
        }

        // The server differs but has not moved since the last push or adoption, so the user's
        // local setting wins.
        return SelfReconcileAction.ReassertLocalToServer;
    }

    public enum SelfReconcileAction
    {
        None,
        AdoptEnableLocal,
        AdoptDisableLocal,
        ReassertLocalToServer,
    }

    /// <summary>
    /// Whether the enable-side disarm takes the counter baseline now, and
    /// whether the update stays armed for another try.
    /// </summary>
    public readonly record struct PostEnableBaseline(bool TakeBaselineNow, bool StaysArmed);

    /// <summary>
    /// Everything that identifies a clipboard value: the numeric revision the
    /// OS attaches value changes to, plus the serialized bundle's hash and the
    /// plain-text and image flavours' own hashes.
    /// </summary>
    internal sealed record PostEnableFingerprint(
        ClipboardRevision? Revision,
        string Hash,
        string? PlainTextHash,
        string? ImageHash);

    /// <summary>
    /// True only when a reading proves the value LEFT the state the update
    /// armed: both revisions are known and differ, the serialized hash
    /// differs, and each constituent hash the armed state carries differs as
    /// well. A backend that cannot supply a revision never counts as changed.
    /// </summary>
    internal static bool ChangedSinceSharingTurnedOn(
        PostEnableFingerprint armed, PostEnableFingerprint observed)
    {
        // Equal revisions, or a revision missing on either side, mean no proof of change, even
        // when the hashes differ.
        if (armed.Revision is not { } a || observed.Revision is not { } b || a == b)
        {
            return false;
        }

        if (string.Equals(armed.Hash, observed.Hash, StringComparison.Ordinal))
        {
            return false;
        }

        // A constituent hash is compared only when the armed state has one; a matching plain-text
        // hash means the same text came back under a new revision and bundle hash.
        if (armed.PlainTextHash != null &&
            string.Equals(armed.PlainTextHash, observed.PlainTextHash, StringComparison.Ordinal))
        {
            return false;
        }

        // Same rule for the image flavour: a matching image hash keeps the reading unchanged.
        if (armed.ImageHash != null &&
            string.Equals(armed.ImageHash, observed.ImageHash, StringComparison.Ordinal))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// True when a local clipboard value should be published: nothing holds
    /// it back, it has a hash, and that hash differs from the last local one.
    /// </summary>
    public static bool ShouldPublishLocalClip(
        string? localHash,
        string? lastLocalHash,
        string? lastAppliedRemoteHash,
        bool holdForKey,
        bool hasRemoteOriginMarker = false,
        bool baselineAfterEnable = false)
    {
        // Each of these holds a value back regardless of hashes; a remote-origin marker stops a
        // value just applied from a peer being sent straight back.
        if (holdForKey || hasRemoteOriginMarker || baselineAfterEnable)
        {
            return false;
        }

        // Null or empty hash means nothing identifiable was read, so there is nothing to publish.
        if (string.IsNullOrEmpty(localHash))
        {
            return false;
        }

        // Only the last local hash is compared; lastAppliedRemoteHash has no effect on the result.
        if (string.Equals(localHash, lastLocalHash, StringComparison.Ordinal))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Hashes to record after applying a remote value: the remote hash, and
    /// the readback hash, falling back to the remote hash when none was read.
    /// </summary>
    public static (string?, string?) ComputePostApplyHashes(string? remoteHash, string? readbackHash)
    {
        // Example: remote "abc" with readback null gives ("abc", "abc"); readback "abd" gives
        // ("abc", "abd").
        return (remoteHash, string.IsNullOrEmpty(readbackHash) ? remoteHash : readbackHash);
    }

    /// <summary>
    /// Resolves the post-enable baseline. When armed, a successful read takes
    /// the baseline now; a failed read keeps the update armed for another try.
    /// When not armed, nothing is taken and nothing stays armed.
    /// </summary>
    public static PostEnableBaseline ResolvePostEnableBaseline(bool armed, bool readSucceeded)
    {
        // Armed with read success gives (true, false); armed with read failure gives (false,
        // true); not armed always gives (false, false).
        return armed
            ? new PostEnableBaseline(TakeBaselineNow: readSucceeded, StaysArmed: !readSucceeded)
            : new PostEnableBaseline(false, false);
    }
}
