/*
 * Builds deterministic SHA-256 fingerprints of send operations, returned as 64-character uppercase
 * hex, so two operations with the same content, route and destination get the same string. Compute
 * writes a version header and the route, then fields that depend on the operation kind, all
 * through Add's length-prefixed encoding. ComputeShareLink uses a separate newline-joined format
 * that also binds a share link to its owner, device and lookup route. TryParseShareLinkRoute and
 * ShareLinkRouteName convert between that route and the lowercase names "direct" and "chunked",
 * and a name produced by one is accepted by the other.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Transfers;

public static class SendOperationFingerprint
{
    public const int Version = 1;
    private const string CollectionVersion = "vellator-send-file-collection-v1";
    private const string ShareLinkFinalizationVersion = "vellator-share-finalization-v1";

    public static string Compute(SendOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);

        var builder = new StringBuilder();
        // Multi-file kinds start with the collection version string, and every other kind starts
        // with "1", so a single file and a one-file collection never share a fingerprint.
        Add(builder, operation is SendOperation.FilesToOwnDevice or SendOperation.FilesToContact
            ? CollectionVersion
            : Version.ToString());
        Add(builder, operation.Route.ToString());

        switch (operation)
        {
            case SendOperation.FileToOwnDevice ownDevice:
                AddFile(builder, ownDevice.Content);
                Add(builder, ownDevice.Destination.DeviceId.Trim());
                AddNote(builder, ownDevice.Note);
                break;
            case SendOperation.FileToContact contact:
                AddFile(builder, contact.Content);
                Add(builder, contact.Destination.ContactId.Trim());
                AddNote(builder, contact.Note);
                break;
            case SendOperation.FilesToOwnDevice ownDeviceFiles:
                AddCollection(builder, ownDeviceFiles.Files);
                // Unlike the single-file cases, this id is not trimmed, so surrounding whitespace
                // changes the hash.
                Add(builder, ownDeviceFiles.Destination.DeviceId);
                AddNote(builder, ownDeviceFiles.Note);
                break;
            case SendOperation.FilesToContact contactFiles:
                AddCollection(builder, contactFiles.Files);
                Add(builder, contactFiles.Destination.ContactId);
                AddNote(builder, contactFiles.Note);
                break;
            case SendOperation.FileToLink link:
                AddFile(builder, link.Content);
                AddLink(builder, link.Destination.Options);
                AddNote(builder, link.Note);
                break;
            // Clipboard operations add no note field.
            case SendOperation.ClipboardToOwnDevice clipboardDevice:
                AddClipboard(builder, clipboardDevice.Content);
                Add(builder, clipboardDevice.Destination.DeviceId.Trim());
                break;
            case SendOperation.ClipboardToContact clipboardContact:
                AddClipboard(builder, clipboardContact.Content);
                Add(builder, clipboardContact.Destination.ContactId.Trim());
                break;
            default:
                // Any operation kind not handled above is rejected instead of being hashed with
                // only its header.
                throw new ArgumentOutOfRangeException(nameof(operation));
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    public static string ComputeShareLink(
        SendOperation.FileToLink operation,
        string userId,
        string deviceId,
        SendShareLinkLookupRoute route)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException("A share-link owner is required.", nameof(userId));
        }
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            throw new ArgumentException("A share-link device is required.", nameof(deviceId));
        }

        const char fieldSeparator = '\n';
        // Owner and device are trimmed, but file name and content hash are used as given, not
        // trimmed or upper-cased as in Compute. A missing download limit or email becomes an empty
        // field between separators.
        var value = string.Join(fieldSeparator, ShareLinkFinalizationVersion,
            userId.Trim(), ShareLinkRouteName(route), deviceId.Trim(),
            operation.Content.FileName, operation.Content.SizeBytes.ToString(CultureInfo.InvariantCulture),
            operation.Content.ContentHash,
            operation.Destination.Options.MaxDownloads?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            operation.Destination.Options.RecipientEmail ?? string.Empty,
            operation.Destination.Options.ExpiresInHours.ToString(CultureInfo.InvariantCulture));
        // A null note adds no field, while an empty note adds a trailing separator, so the two
        // hash differently.
        if (operation.Note is not null)
        {
            value += fieldSeparator + operation.Note;
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    public static bool TryParseShareLinkRoute(
        string? value,
        out SendShareLinkLookupRoute route)
    {
        // Matching ignores case and surrounding whitespace, so " Chunked " parses, and null
        // matches neither name.
        if (string.Equals(value?.Trim(), "direct", StringComparison.OrdinalIgnoreCase))
        {
            route = SendShareLinkLookupRoute.Direct;
            return true;
        }
        if (string.Equals(value?.Trim(), "chunked", StringComparison.OrdinalIgnoreCase))
        {
            route = SendShareLinkLookupRoute.Chunked;
            return true;
        }

        // On failure the out value is still set, to Direct, so callers must check the return
        // value.
        route = SendShareLinkLookupRoute.Direct;
        return false;
    }

    public static string ShareLinkRouteName(SendShareLinkLookupRoute route) => route switch
    {
        SendShareLinkLookupRoute.Direct => "direct",
        SendShareLinkLookupRoute.Chunked => "chunked",
        _ => throw new ArgumentOutOfRangeException(nameof(route))
    };

    private static void AddNote(StringBuilder builder, string? note)
    {
        // A null note adds nothing, whereas an empty note adds "0:|", so the two fingerprints
        // differ.
        if (note is null)
        {
            return;
        }

        Add(builder, note);
    }

    private static void AddFile(StringBuilder builder, SendFileIdentity content)
    {
        Add(builder, content.FileName.Trim());
        Add(builder, content.SizeBytes.ToString());
        // Trimming and upper-casing make "ab12" and " AB12 " produce the same hash field.
        Add(builder, content.ContentHash.Trim().ToUpperInvariant());
    }

    private static void AddCollection(
        StringBuilder builder,
        IReadOnlyList<SendFileIdentity> files)
    {
        // The count comes first and the files follow in list order, so reordering the same files
        // changes the fingerprint.
        Add(builder, files.Count.ToString(CultureInfo.InvariantCulture));
        foreach (var file in files)
        {
            AddFile(builder, file);
        }
    }

    private static void AddClipboard(StringBuilder builder, SendClipboardIdentity content)
    {
        Add(builder, content.BundleVersion.ToString());
        Add(builder, content.BundleHash.Trim().ToUpperInvariant());
    }

    private static void AddLink(StringBuilder builder, SendShareLinkOptions options)
    {
        Add(builder, options.ExpiresInHours.ToString());
        Add(builder, options.MaxDownloads?.ToString());
        // Email is compared case-insensitively. A null limit or email encodes as "0:|".
        Add(builder, options.RecipientEmail?.Trim().ToUpperInvariant());
    }

    private static void Add(StringBuilder builder, string? value)
    {
        var text = value ?? string.Empty;
        // The length prefix keeps field boundaries unambiguous: "ab" becomes "2:ab|", so a '|'
        // inside a value cannot shift fields. Null and empty both become "0:|".
        builder.Append(text.Length).Append(':').Append(text).Append('|');
    }
}
