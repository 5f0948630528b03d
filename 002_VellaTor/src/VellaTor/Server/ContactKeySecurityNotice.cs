/*
 * Builds the subject, plain-text body and HTML body for each contact-key security email, then
 * sends a finished message within a fixed time budget. Every Render method formats its times
 * through Utc and names devices through Describe, which joins a platform word, a short ID tail and
 * a cleaned device name, then returns an EmailContent. The Render methods only build strings, so a
 * caller renders first and passes the result to TrySendAsync. TrySendAsync hands the message to
 * BoundedEmailDispatch with SendBudget and logs the outcome. The class keeps no mutable state.
 */
using System.Net;
using System.Text;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Email;

namespace VellaTor.Server;

/// <summary>
/// Security notices sent to the account email when the set of contact-key
/// holders changes:
///
///   - a holder device was removed (optionally as lost or stolen, in which case
///     the remaining keys are replaced);
///   - a holder device signed out;
///   - new contact keys were set up because no holder was left;
///   - keys were delivered automatically to a new device;
///   - keys were replaced or reset.
///
/// Best-effort and bounded: a mail failure is logged but never fails the
/// operation that triggered it.
///
/// The notice names devices as short IDs and device TYPES. Device names are
/// account-local free text (and go unchecked by the server), so they are shown
/// as a clearly-labelled "unverified name" only and the body tells the user to
/// go by the device type and ID.
/// </summary>
internal static class ContactKeySecurityNotice
{
    // Deliberately short: this runs on the API request path. See
    // BoundedEmailDispatch.SendWithinAsync.
    internal static readonly TimeSpan SendBudget = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Describe uses DeviceId to decide whether the label is usable at all: a null or blank ID
    /// gives the caller's fallback text even when Name and Platform are set.
    /// </summary>
    internal sealed record DeviceLabel(string DeviceId, string? Name, string? Platform);

    internal const string HolderRevokedSubject = "A device with your contact keys was removed from Pelverel";
    internal const string HolderSignedOutSubject = "A device with your contact keys signed out of Pelverel";
    internal const string OrphanRekeySubject = "New contact keys were set up on your Pelverel account";
    /// <summary>
    /// Begins each log line written by TrySendAsync; the telemetry message there spells out the
    /// same text on its own, so changing this constant does not change that message.
    /// </summary>
    internal const string KindLogPrefix = "[contact-key-notice]";

    /// <summary>
    /// Included in every variant, because Describe can quote a name that the device chose for
    /// itself.
    /// </summary>
    internal const string UnverifiedNameNote =
        "Device names are chosen on the device itself and Pelverel does not check them. " +
        "Go by the device type, the ID and the time.";

    internal const string IfNotYou =
        "If this wasn't you, sign in on a device you trust, open Devices, sign out every device " +
        "you do not recognize, change how you sign in to your email and contact Pelverel support.";

    internal const string HolderLostSubject = "A lost or stolen device was removed from Pelverel";

    /// <summary>
    /// Used only in the HTML of the lost-device branch, while the plain text writes the same
    /// sentences inline, so a wording change has to be made in both places to keep them matching.
    /// </summary>
    internal const string LostRotationText =
        "It was marked as lost or stolen, so your contact keys are being replaced. " +
        "Your contacts will see a key change and should check your security code again.";

    /// <summary>
    /// keysRotated picks one of two bodies and subjects; availableAtUtc appears only in the body
    /// used when it is false.
    /// </summary>
    public static EmailContent RenderHolderRevoked(
        DeviceLabel removed,
        DeviceLabel removedBy,
        DateTimeOffset occurredAtUtc,
        DateTimeOffset availableAtUtc,
        bool keysRotated = false)
    {
        var removedLabel = Describe(removed, "a device");
        // The fallback applies when removedBy has no device ID, so the notice still names some
        // kind of actor.
        var actorLabel = Describe(removedBy, "an administrator or another session");
        // Converts to UTC and drops seconds, so an event at 14:07:59 local time with offset +02:00
        // reads as 12:07 UTC.
        var occurred = Utc(occurredAtUtc);
        var available = Utc(availableAtUtc);

        // Lost device: the others' keys are rotated, so contacts will see a key
        // change in ANY case. Say that outright and say why. Other removal:
        // contact keys might not change at all, so keep the careful message.
        if (keysRotated)
        {
            // Carries the same facts as lostHtml below; a change to one body should be mirrored in
            // the other.
            var lostText =
                $"A device that held your contact encryption keys was removed from your Pelverel account at {occurred}.\n\n" +
                $"Removed device: {removedLabel}\n" +
                $"Removed by: {actorLabel}\n\n" +
                $"{UnverifiedNameNote}\n\n" +
                "It was marked as lost or stolen, so your contact keys are being replaced. " +
                "Your contacts will see a key change and should check your security code again.\n\n" +
                IfNotYou;

            // Every inserted value is HTML-encoded, because device labels can contain
            // device-chosen names and curly quotes.
            var lostHtml =
                $"<!doctype html><html><body style=\"font-family:sans-serif;font-size:15px;color:#222\">" +
                $"<p>A device that held your contact encryption keys was removed from your Pelverel account at <b>{WebUtility.HtmlEncode(occurred)}</b>.</p>" +
                $"<p>Removed device: {WebUtility.HtmlEncode(removedLabel)}<br>Removed by: {WebUtility.HtmlEncode(actorLabel)}</p>" +
                $"<p>{WebUtility.HtmlEncode(UnverifiedNameNote)}</p>" +
                $"<p>{WebUtility.HtmlEncode(LostRotationText)}</p>" +
                $"<p><b>{WebUtility.HtmlEncode(IfNotYou)}</b></p></body></html>";

            // The lost-device branch uses its own subject so the email stands apart from an
            // ordinary removal.
            return new EmailContent(HolderLostSubject, lostText, lostHtml);
        }

        // No rotation here, so the body points to the later time from which a remaining device may
        // set up new keys.
        var text =
            $"A device that held your contact encryption keys was removed from your Pelverel account at {occurred}.\n\n" +
            $"Removed device: {removedLabel}\n" +
            $"Removed by: {actorLabel}\n\n" +
            $"{UnverifiedNameNote}\n\n" +
            $"If no device with your contact keys is left, a remaining device can set up new contact keys from {available}. Your contacts would then see a key change.\n\n" +
            IfNotYou;

        var html =
            $"<!doctype html><html><body style=\"font-family:sans-serif;font-size:15px;color:#222\">" +
            $"<p>A device that held your contact encryption keys was removed from your Pelverel account at <b>{WebUtility.HtmlEncode(occurred)}</b>.</p>" +
            $"<p>Removed device: {WebUtility.HtmlEncode(removedLabel)}<br>Removed by: {WebUtility.HtmlEncode(actorLabel)}</p>" +
            $"<p>{WebUtility.HtmlEncode(UnverifiedNameNote)}</p>" +
            $"<p>If no device with your contact keys is left, a remaining device can set up new contact keys from <b>{WebUtility.HtmlEncode(available)}</b>. Your contacts would then see a key change.</p>" +
            $"<p><b>{WebUtility.HtmlEncode(IfNotYou)}</b></p></body></html>";

        return new EmailContent(HolderRevokedSubject, text, html);
    }

    public static EmailContent RenderHolderSignedOut(
        DeviceLabel device, DateTimeOffset occurredAtUtc, DateTimeOffset availableAtUtc, bool notYetReverified = false)
    {
        var label = Describe(device, "a device");
        var occurred = Utc(occurredAtUtc);
        var available = Utc(availableAtUtc);
        // Chooses which reason the body gives for the waiting period; the default case covers a
        // device whose key changed after it received the contact keys.
        var why = notYetReverified
            ? "It had signed in again and had not yet confirmed that it still holds your contact keys"
            : "Its key had changed since it received your contact keys";
        // For example, with notYetReverified false this reads: "Its key had changed since it
        // received your contact keys, so Pelverel waits before another device may set up new
        // ones."
        var reason = $"{why}, so Pelverel waits before another device may set up new ones.";

        var text =
            $"A device that held your contact encryption keys signed out of your Pelverel account at {occurred}.\n\n" +
            $"Device: {label}\n\n" +
            $"{UnverifiedNameNote}\n\n" +
            $"{reason} If no device with your contact keys is left, a remaining device can set up new contact keys from {available}. Your contacts would then see a key change.\n\n" +
            "If you signed out of this device yourself, you don't need to do anything.\n\n" +
            IfNotYou;

        var html =
            $"<!doctype html><html><body style=\"font-family:sans-serif;font-size:15px;color:#222\">" +
            $"<p>A device that held your contact encryption keys signed out of your Pelverel account at <b>{WebUtility.HtmlEncode(occurred)}</b>.</p>" +
            $"<p>Device: {WebUtility.HtmlEncode(label)}</p>" +
            $"<p>{WebUtility.HtmlEncode(UnverifiedNameNote)}</p>" +
            $"<p>{WebUtility.HtmlEncode(reason)} If no device with your contact keys is left, a remaining device can set up new contact keys from <b>{WebUtility.HtmlEncode(available)}</b>. Your contacts would then see a key change.</p>" +
            $"<p>{WebUtility.HtmlEncode("If you signed out of this device yourself, you don't need to do anything.")}</p>" +
            $"<p>{WebUtility.HtmlEncode(IfNotYou)}</p></body></html>";

        return new EmailContent(HolderSignedOutSubject, text, html);
    }

    public static EmailContent RenderOrphanRekey(DeviceLabel device, DateTimeOffset occurredAtUtc)
    {
        // The fallback applies when the device label has no usable ID.
        var label = Describe(device, "one of your devices");
        var occurred = Utc(occurredAtUtc);

        var text =
            $"New contact encryption keys were set up for your Pelverel account at {occurred}, because no device with the old keys was left. " +
            "Your contacts will see a key change and should check your security code again.\n\n" +
            $"Set up by: {label}\n\n" +
            $"{UnverifiedNameNote}\n\n" +
            IfNotYou;

        var html =
            $"<!doctype html><html><body style=\"font-family:sans-serif;font-size:15px;color:#222\">" +
            $"<p>New contact encryption keys were set up for your Pelverel account at <b>{WebUtility.HtmlEncode(occurred)}</b>, because no device with the old keys was left. Your contacts will see a key change and should check your security code again.</p>" +
            $"<p>Set up by: {WebUtility.HtmlEncode(label)}</p>" +
            $"<p>{WebUtility.HtmlEncode(UnverifiedNameNote)}</p>" +
            $"<p><b>{WebUtility.HtmlEncode(IfNotYou)}</b></p></body></html>";

        return new EmailContent(OrphanRekeySubject, text, html);
    }

    /// <summary>
    /// Contact keys were delivered automatically to one or more new devices.
    /// The notice names the new devices and the device that delivered the keys.
    /// </summary>
    public static EmailContent RenderAutoGrant(
        IReadOnlyList<DeviceLabel> recipients, DeviceLabel grantedBy, DateTimeOffset occurredAtUtc)
    {
        // An empty recipient list still yields one "a device" line, so the body never lacks a New
        // device entry; otherwise each recipient gets its own line, ended by a newline in the text
        // and joined with <br> in the HTML.
        var names = recipients.Count == 0 ? new[] { "a device" } : recipients.Select(r => Describe(r, "a device")).ToArray();
        var actor = Describe(grantedBy, "one of your devices");
        var occurred = Utc(occurredAtUtc);

        var text =
            $"Your contact encryption keys were delivered automatically to a new device on your Pelverel account at {occurred}." +
            "\n\n" +
            string.Concat(names.Select(n => $"New device: {n}\n")) +
            $"Delivered by: {actor}\n\n" +
            $"{UnverifiedNameNote}\n\n" +
            "For the next 72 hours that device cannot replace or reset your contact keys, and anything it passes them on to stays under the same limit. " +
            "If you compare security codes with it on a device you already use, that limit ends at once.\n\n" +
            "If you just signed in on a new device, you don't need to do anything.\n\n" +
            IfNotYou;

        // Open() returns the same opening markup that the earlier methods write inline.
        var html =
            Open() +
            $"<p>Your contact encryption keys were delivered automatically to a new device on your Pelverel account at <b>{WebUtility.HtmlEncode(occurred)}</b>.</p>" +
            $"<p>{string.Join("<br>", names.Select(n => $"New device: {WebUtility.HtmlEncode(n)}"))}<br>Delivered by: {WebUtility.HtmlEncode(actor)}</p>" +
            $"<p>{WebUtility.HtmlEncode(UnverifiedNameNote)}</p>" +
            $"<p>{WebUtility.HtmlEncode("For the next 72 hours that device cannot replace or reset your contact keys, and anything it passes them on to stays under the same limit. If you compare security codes with it on a device you already use, that limit ends at once.")}</p>" +
            $"<p>If you just signed in on a new device, you don't need to do anything.</p>" +
            $"<p><b>{WebUtility.HtmlEncode(IfNotYou)}</b></p></body></html>";

        // AutoGrantSubject is declared below this method; as a const it can be used before its
        // declaration.
        return new EmailContent(AutoGrantSubject, text, html);
    }

    internal const string AutoGrantSubject = "Your contact keys were given to a new device";

    public static EmailContent RenderKeyChange(DeviceLabel device, DateTimeOffset occurredAtUtc, string kind)
    {
        var label = Describe(device, "one of your devices");
        var occurred = Utc(occurredAtUtc);
        // The match is exact and case-sensitive: only "manual-reset" and "reset" get the reset
        // subject and wording, and any other kind falls through to the generic replaced text and
        // KeyReplacedSubject.
        var manual = kind == "manual-reset" || kind == "reset";
        var what = kind switch
        {
            "manual-reset" => $"Reset contact keys was used on one of your devices at {occurred}. New contact encryption keys replace the old ones in a moment.",
            "reset" => $"Your contact encryption keys were reset from one of your devices at {occurred}. New keys replace them in a moment.",
            _ => $"Your contact encryption keys were replaced with new ones at {occurred}.",
        };

        var text =
            $"{what} Your contacts will see a key change and should check your security code again.\n\n" +
            $"Device: {label}\n\n" +
            $"{UnverifiedNameNote}\n\n" +
            IfNotYou;

        var html =
            Open() +
            $"<p>{WebUtility.HtmlEncode(what)} {WebUtility.HtmlEncode("Your contacts will see a key change and should check your security code again.")}</p>" +
            $"<p>Device: {WebUtility.HtmlEncode(label)}</p>" +
            $"<p>{WebUtility.HtmlEncode(UnverifiedNameNote)}</p>" +
            $"<p><b>{WebUtility.HtmlEncode(IfNotYou)}</b></p></body></html>";

        return new EmailContent(manual ? ManualResetSubject : KeyReplacedSubject, text, html);
    }

    internal const string ManualResetSubject = "Your Pelverel contact keys are being reset";
    internal const string KeyReplacedSubject = "Your Pelverel contact keys were replaced";

    private static string Open() => "<!doctype html><html><body style=\"font-family:sans-serif;font-size:15px;color:#222\">";

    /// <summary>
    /// For example, DeviceId "a1b2-c3d4-e5f6-7788", Platform "linux" and Name "Work&lt;phone&gt;"
    /// give: a Linux computer (ID ending F67788), which calls itself “Work phone”.
    /// </summary>
    internal static string Describe(DeviceLabel? device, string fallback)
    {
        if (device is null || string.IsNullOrWhiteSpace(device.DeviceId)) return fallback;
        // Only the tail of the ID is shown, enough to tell devices apart in the email.
        var idTail = ShortId(device.DeviceId);
        var kind = $"{PlatformWord(device.Platform)} (ID ending {idTail})";
        var name = PlainName(device.Name);
        // A name that cleans down to nothing is left out entirely rather than shown as empty
        // quotes.
        return name.Length == 0 ? kind : $"{kind}, which calls itself \u201C{name}\u201D";
    }

    /// <summary>
    /// Input is trimmed and lowercased before matching, so " Windows " matches; null, empty or
    /// unknown values all give the neutral "a device".
    /// </summary>
    private static string PlatformWord(string? platform) => (platform ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "ios" or "iphone" or "ipados" or "ipad" => "an iPhone or iPad",
        "android" => "an Android device",
        "mac" or "osx" or "darwin" or "macos" => "a Mac",
        "win" or "windows" => "a Windows computer",
        "linux" => "a Linux computer",
        _ => "a device",
    };

    private static string ShortId(string deviceId)
    {
        // Keeps only ASCII letters and digits, so separators such as hyphens do not count toward
        // the six-character tail.
        var clean = new string(deviceId.Where(char.IsAsciiLetterOrDigit).ToArray());
        var tail = clean.Length > 6 ? clean[^6..] : clean;
        // An ID with no ASCII letters or digits, such as "----", is shown as "?".
        return tail.Length == 0 ? "?" : tail.ToUpperInvariant();
    }

    /// <summary>
    /// A device name is free text chosen on the device and not server-verified.
    /// It is shown only as a labelled guess and never as an identity, so
    /// everything but letters, digits, apostrophes, hyphens and underscores
    /// becomes a single space and the length is bounded.
    /// </summary>
    internal static string PlainName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var builder = new StringBuilder();
        foreach (var ch in raw)
        {
            // char.IsLetterOrDigit is Unicode-aware, so letters from non-Latin scripts are kept.
            if (char.IsLetterOrDigit(ch) || ch is '\'' or '-' or '_')
            {
                builder.Append(ch);
            }
            else if (builder.Length > 0 && builder[^1] != ' ')
            {
                // A run of disallowed characters becomes one space, and any at the start are
                // skipped because the builder is still empty.
                builder.Append(' ');
            }
        }

        var cleaned = builder.ToString().Trim();
        // Names longer than 40 characters are cut at 40, and TrimEnd removes a space left at the
        // cut.
        return cleaned.Length <= 40 ? cleaned : cleaned[..40].TrimEnd();
    }

    /// <summary>
    /// Sends one security notice within a fixed budget and records the outcome.
    /// A missing account email is logged and reported, and nothing is sent.
    /// </summary>
    public static async Task<EmailDispatchOutcome?> TrySendAsync(
        IEmailSender sender,
        string? recipientEmail,
        string kind,
        string userId,
        EmailContent content,
        Action<string>? log)
    {
        // A whitespace-only address counts as missing; returning null instead of an outcome lets
        // callers tell "no email" apart from any dispatch result.
        if (string.IsNullOrWhiteSpace(recipientEmail))
        {
            log?.Invoke($"{KindLogPrefix} kind={kind} user={userId} outcome=no_email");
            // The tag includes the kind, so a missing address is recorded separately for each
            // notice kind.
            Telemetry.CaptureNotice(
                "[contact-key-notice] the account has no email address; the " + kind + " security notice was not sent",
                "contact_clipboard",
                new[] { "contact-key-notice-no-email-" + kind });
            return null;
        }

        // The address is trimmed before sending, and the kind is prefixed with "contact-key-" to
        // label this dispatch.
        var outcome = await BoundedEmailDispatch.SendWithinAsync(
            sender,
            EmailMessage.For(recipientEmail.Trim(), content),
            SendBudget,
            log,
            "contact-key-" + kind);

        // The outcome's enum name is lowercased so log lines read like the no_email line above.
        log?.Invoke($"{KindLogPrefix} kind={kind} user={userId} outcome={outcome.ToString().ToLowerInvariant()}");
        return outcome;
    }

    /// <summary>
    /// Invariant culture keeps the digits and separators the same whatever the server's locale.
    /// </summary>
    private static string Utc(DateTimeOffset at) => at.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'", System.Globalization.CultureInfo.InvariantCulture);
}
