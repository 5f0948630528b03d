/*
 * Validates the release files served from a releases folder and turns a manifest into plain-text
 * notes. ReadLatestPointer yields the version string that a caller passes to Parse as
 * expectedVersion, together with the set from ReadApprovedFacts and today's UTC date. Parse
 * deserializes the manifest and then walks a fixed chain of Require checks, stopping at the first
 * one that fails. JSON syntax errors are rewrapped as InvalidDataException too, so callers catch
 * one exception type. ProjectNotes formats a manifest without checking it, and nothing is kept
 * between calls except the shared serializer options.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace VellaTor.Server;

/// <summary>
/// Reads and checks the release files under the releases folder: <c>latest.json</c> names the
/// current version, <c>&lt;version&gt;.json</c> holds its manifest. A manifest is served only when
/// it is complete and consistent (its own version, dates not in the future, every platform with a
/// downloadable artifact and its SHA-256), and, where approval is required, approved by a reviewer
/// with every security claim backed by the operator's product facts file. Anything else throws
/// <see cref="InvalidDataException"/>, which the catalog turns into "release information
/// unavailable".
/// </summary>
public static class ReleaseManifestValidator
{
    /// <summary>
    /// Parse rejects any manifest whose schemaVersion differs from this value, so a manifest in
    /// another format fails instead of being read partially.
    /// </summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>
    /// Web defaults make property matching case-insensitive and camelCase, so a manifest key such
    /// as datePublished binds to DatePublished.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Two to four dot-separated numbers without leading zeros, e.g. "0.1.227".</summary>
    public static bool IsVersion(string? version)
    {
        // Null, empty and over-64-character strings fail before Split, which bounds the split
        // work.
        if (string.IsNullOrEmpty(version) || version.Length > 64)
            return false;
        // Example: "0.1.227" splits into 3 parts that are all digits, and a lone "0" is allowed,
        // so it passes. "1.02" fails on the leading zero, "1" has too few parts, and "1..2" has an
        // empty part. IsAsciiDigit also rejects non-ASCII Unicode digits.
        var parts = version.Split('.');
        return parts.Length is >= 2 and <= 4 && parts.All(part =>
            part.Length is > 0 and <= 9
            && part.All(char.IsAsciiDigit)
            && (part.Length == 1 || part[0] != '0'));
    }

    /// <summary>
    /// The version <c>latest.json</c> points at: either a JSON string or an object with a
    /// <c>version</c> property.
    /// </summary>
    public static string ReadLatestPointer(string pointerJson)
    {
        // The using disposes the JsonDocument on return; GetString hands back a string that
        // outlives it.
        using var document = ParseDocument(pointerJson, "latest.json");
        var root = document.RootElement;
        // Both a bare string like "0.1.227" and an object like {"Version": "0.1.227"} work,
        // because the lookup ignores case. Any other shape or a non-string value gives null, and
        // null then fails IsVersion and throws.
        var version = root.ValueKind switch
        {
            JsonValueKind.String => root.GetString(),
            JsonValueKind.Object when TryGetProperty(root, "version", out var value) && value.ValueKind == JsonValueKind.String
                => value.GetString(),
            _ => null
        };
        // Surrounding whitespace is trimmed before the check, so " 0.1.227 " is accepted and
        // returned without the spaces.
        var trimmed = version?.Trim();
        return IsVersion(trimmed)
            ? trimmed!
            : throw new InvalidDataException("latest.json does not name a valid release version.");
    }

    /// <summary>
    /// The security claims the operator has approved for publication, from the product facts file
    /// (a JSON array of claim texts, or an object with a <c>claims</c> array). Null when no facts
    /// file is configured; an unreadable file throws.
    /// </summary>
    public static IReadOnlySet<string>? ReadApprovedFacts(string? factsPath)
    {
        // A null or blank path means no facts file. With approval required, Parse then treats
        // every security claim as unbacked.
        if (string.IsNullOrWhiteSpace(factsPath))
            return null;
        // A missing or unreadable file surfaces as the exception from File.ReadAllText, not as
        // InvalidDataException; only JSON syntax errors are rewrapped.
        using var document = ParseDocument(File.ReadAllText(factsPath, Encoding.UTF8), "the product facts file");
        var root = document.RootElement;
        // In the object form, a claims key in any casing replaces the root. An object without that
        // key stays an object and fails the array check below.
        if (root.ValueKind == JsonValueKind.Object && TryGetProperty(root, "claims", out var claims))
            root = claims;
        if (root.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("The product facts file must list the approved claims.");
        // Ordinal matching means a claim must equal a fact character for character after both are
        // trimmed; a difference in casing does not match.
        var facts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in root.EnumerateArray())
        {
            // Non-string items and blank strings are skipped rather than rejected, so an empty
            // array yields an empty set that backs no claim.
            if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                facts.Add(item.GetString()!.Trim());
        }
        return facts;
    }

    /// <summary>Parses and checks one manifest; see the type summary for the rules.</summary>
    public static ReleaseManifest Parse(
        string manifestJson,
        string expectedVersion,
        bool requireApproval,
        IReadOnlySet<string>? approvedFacts,
        DateOnly todayUtc)
    {
        ReleaseManifest? manifest;
        try
        {
            // Syntax errors become InvalidDataException. The literal JSON null yields a null
            // manifest, which the next check catches.
            manifest = JsonSerializer.Deserialize<ReleaseManifest>(manifestJson, Json);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The release manifest is not valid JSON.", exception);
        }

        if (manifest is null)
            throw new InvalidDataException("The release manifest is empty.");
        // Checks run in order and the first failure throws, so the message names only the earliest
        // problem.
        Require(manifest.SchemaVersion == SupportedSchemaVersion, "The release manifest schema version is not supported.");
        // The version must match expectedVersion exactly (ordinal) and also be well formed.
        Require(string.Equals(manifest.Version, expectedVersion, StringComparison.Ordinal) && IsVersion(manifest.Version),
            "The release manifest names a different version than its file.");
        Require(!string.IsNullOrWhiteSpace(manifest.Channel), "The release manifest has no channel.");
        Require(!string.IsNullOrWhiteSpace(manifest.Summary), "The release manifest has no summary.");
        // Both dates must be exactly yyyy-MM-dd and are parsed before either range check.
        var published = RequireDate(manifest.DatePublished, "datePublished");
        var modified = RequireDate(manifest.DateModified, "dateModified");
        // A release published on todayUtc passes, but one dated the next day fails. The modified
        // date must lie between published and today, both ends inclusive.
        Require(published <= todayUtc, "The release is dated in the future.");
        Require(modified >= published && modified <= todayUtc, "The release modification date is out of range.");

        // The null-forgiving accesses below rely on this Require throwing when Compatibility is
        // null.
        Require(manifest.Compatibility is not null, "The release manifest has no compatibility block.");
        Require(IsVersion(manifest.Compatibility!.MinimumClientVersion), "The minimum client version is invalid.");
        // Both ends are inclusive and may be equal, so a minimum of 0 and a maximum of 0 is a
        // valid one-version range. A negative minimum or a reversed range fails.
        Require(manifest.Compatibility.ProtocolMinimum >= 0
            && manifest.Compatibility.ProtocolMaximum >= manifest.Compatibility.ProtocolMinimum,
            "The protocol range is invalid.");
        // A missing minimum self-update version is allowed; when present, it must pass the same
        // format check.
        Require(manifest.MinimumSelfUpdateVersion is null || IsVersion(manifest.MinimumSelfUpdateVersion),
            "The minimum self-update version is invalid.");
        Require(manifest.Source is not null && !string.IsNullOrWhiteSpace(manifest.Source.GitCommit),
            "The release manifest does not name its source.");

        Require(manifest.Platforms is { Count: > 0 }, "The release lists no platforms.");
        // Ids compare ignoring case, so "win-x64" followed by "WIN-X64" counts as a repeat: Add
        // returns false for the second one and the check fails.
        var platformIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var platform in manifest.Platforms)
        {
            // The && chain makes a null platform or a blank id fail before Add runs, so a blank id
            // never enters the set.
            Require(platform is not null && !string.IsNullOrWhiteSpace(platform.Id) && platformIds.Add(platform.Id),
                "A release platform is missing or repeated.");
            Require(!string.IsNullOrWhiteSpace(platform!.Status), $"Platform {platform.Id} has no status.");
            Require(platform.Artifact is not null, $"Platform {platform.Id} has no artifact.");
            // The single Artifact is mandatory. The optional Artifacts list gets the same per-item
            // check, and a null list counts as empty.
            RequireArtifact(platform.Artifact!, platform.Id);
            foreach (var artifact in platform.Artifacts ?? Array.Empty<ReleaseArtifact>())
                RequireArtifact(artifact, platform.Id);
        }

        // Evidence is optional, but each entry present needs a label and an absolute https URL.
        foreach (var evidence in manifest.Evidence ?? Array.Empty<ReleaseEvidence>())
        {
            Require(evidence is not null && !string.IsNullOrWhiteSpace(evidence.Label) && IsHttpsUrl(evidence.Url),
                "A release evidence link is invalid.");
        }

        // Without requireApproval, neither the approval block nor the security claims are
        // examined.
        if (requireApproval)
        {
            // Status must be exactly the lowercase word approved. ApprovedAt only has to parse as
            // a timestamp, and a value without an offset is read as UTC; it is not compared with
            // today.
            Require(manifest.Approval is not null
                && string.Equals(manifest.Approval.Status, "approved", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(manifest.Approval.Reviewer)
                && DateTimeOffset.TryParse(manifest.Approval.ApprovedAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out _),
                "The release is not approved.");
            // Each claim is trimmed and must be in the facts set. With no facts file any claim
            // fails, while a manifest with no claims passes even without one.
            foreach (var claim in manifest.SecurityClaims ?? Array.Empty<string>())
            {
                Require(approvedFacts is not null && approvedFacts.Contains(claim.Trim()),
                    "The release makes a security claim the product facts do not back.");
            }
        }

        return manifest;
    }

    /// <summary>
    /// Plain-text release notes built from the manifest: the summary, then highlights, fixes,
    /// known issues and corrections as bulleted sections. The same manifest always gives the same
    /// text.
    /// </summary>
    public static string ProjectNotes(ReleaseManifest manifest)
    {
        var notes = new StringBuilder();
        // Appending a null summary adds nothing. The notes then start with the blank lines before
        // the first section, and the final Trim removes them.
        notes.Append(manifest.Summary?.Trim());
        // Each highlight becomes its title, or the title, a dash and the description when a
        // description is present, e.g. "Faster sync — Uploads resume".
        AppendSection(notes, "Highlights", manifest.Highlights?.Select(highlight =>
            string.IsNullOrWhiteSpace(highlight.Description)
                ? highlight.Title.Trim()
                : highlight.Title.Trim() + " — " + highlight.Description.Trim()));
        AppendSection(notes, "Fixes", manifest.Fixes);
        AppendSection(notes, "Known issues", manifest.KnownIssues);
        AppendSection(notes, "Corrections", manifest.Corrections);
        return notes.ToString().Trim();
    }

    private static void AppendSection(StringBuilder notes, string title, IEnumerable<string>? lines)
    {
        // Blank lines are dropped and the rest are trimmed. A null or all-blank list adds no
        // heading at all.
        var items = lines?.Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => line.Trim()).ToArray();
        if (items is null || items.Length == 0)
            return;
        // Each section follows a blank line, giving: summary, blank line, "Fixes:", then one "•
        // item" line per entry.
        notes.Append("\n\n").Append(title).Append(':');
        foreach (var item in items)
            notes.Append("\n• ").Append(item);
    }

    private static void RequireArtifact(ReleaseArtifact artifact, string platformId)
    {
        // FileName must be a bare name with no forward or back slash, Sha256 must be exactly 64
        // hex digits in either case, and SizeBytes must be above zero. A null entry from the
        // Artifacts list fails here rather than throwing a null reference.
        Require(artifact is not null
            && !string.IsNullOrWhiteSpace(artifact.FileName)
            && artifact.FileName.IndexOfAny(['/', '\\']) < 0
            && IsHttpsUrl(artifact.Url)
            && artifact.Sha256 is { Length: 64 } && artifact.Sha256.All(Uri.IsHexDigit)
            && artifact.SizeBytes > 0,
            $"Platform {platformId} has an invalid artifact.");
    }

    private static bool IsHttpsUrl(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Only the exact format is accepted, with no surrounding whitespace. Null fails the parse, and
    /// the thrown message names the field.
    /// </summary>
    private static DateOnly RequireDate(string? value, string field) =>
        DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : throw new InvalidDataException($"The release {field} must be a yyyy-MM-dd date.");

    /// <summary>
    /// Single throw point, so every rule failure is an InvalidDataException carrying that rule's
    /// message.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidDataException(message);
    }

    /// <summary>
    /// The what argument names the source in the error, e.g. "latest.json is not valid JSON.". The
    /// caller owns the returned document and must dispose it.
    /// </summary>
    private static JsonDocument ParseDocument(string json, string what)
    {
        try
        {
            return JsonDocument.Parse(json);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"{what} is not valid JSON.", exception);
        }
    }

    /// <summary>
    /// Linear scan that returns the first property matching the name ignoring case, so among keys
    /// differing only in case the first in document order wins. It enumerates as an object, and
    /// both callers check the kind first.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }
}
