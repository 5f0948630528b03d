using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Reading and checking the history file: every read goes through <see cref="Load"/>, which never
/// throws for a missing, unreadable or malformed file but reports it as unavailable, so nothing is
/// written over a file this version cannot account for.
/// </summary>
internal sealed partial class ContactClipboardHistoryStore
{
    private const int CurrentVersion = 2;
    private bool _probed;
    private bool _lastAvailable;
    private bool _diskFormatReady;
    private string? _expectedRelay;

    /// <summary>
    /// True when the last read found a history this version can write to (an absent file
    /// counts). Probes the disk once if nothing was read yet.
    /// </summary>
    public bool Writable
    {
        get
        {
            lock (_gate)
            {
                if (!_probed) Load();
                return _lastAvailable;
            }
        }
    }

    /// <summary>
    /// False while an older history file is still waiting to be carried over, or when the file on
    /// disk has a version this build does not know.
    /// </summary>
    public bool DiskFormatReady
    {
        get
        {
            lock (_gate)
            {
                if (!_probed) Load();
                return _diskFormatReady;
            }
        }
    }

    /// <summary>
    /// The relay origin the waiting older history belongs to, when all its rows name the same
    /// one; null when it names none, so it can only be adopted under an active account.
    /// </summary>
    public string? ExpectedRelay
    {
        get
        {
            lock (_gate)
            {
                if (!_probed) Load();
                return _expectedRelay;
            }
        }
    }

    /// <summary>
    /// Callers hold <c>_gate</c>. A missing file is an empty, available history unless an older
    /// history waits to be migrated; any IO, access, JSON or limit failure is unavailable.
    /// </summary>
    private Loaded Load()
    {
        var empty = new Loaded(false, [], new Dictionary<string, string>(StringComparer.Ordinal));
        _probed = true;
        _expectedRelay = null;
        try
        {
            RejectLink(_path);
            if (!File.Exists(_path))
            {
                var legacyWaiting = _legacyPath != null && File.Exists(_legacyPath);
                _diskFormatReady = !legacyWaiting;
                if (legacyWaiting) _expectedRelay = ReadLegacyRelay(_legacyPath!);
                _lastAvailable = !legacyWaiting;
                return empty with { Available = _lastAvailable };
            }

            var length = new FileInfo(_path).Length;
            if (length > MaxBytes) return Unavailable(empty, formatReady: true);
            var document = JsonSerializer.Deserialize<Document>(File.ReadAllBytes(_path));
            if (document is null || document.Version != CurrentVersion)
                return Unavailable(empty, formatReady: false);
            _diskFormatReady = true;

            var items = document.Items ?? [];
            var contents = document.Contents is null
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : new Dictionary<string, string>(document.Contents, StringComparer.Ordinal);
            // The whole file is refused when any row or content entry breaks a rule, rather than
            // silently dropping the parts that do.
            if (items.Count > MaxRecords || items.Any(row => row is null || !Valid(row)))
                return Unavailable(empty, formatReady: true);
            var ids = items.Select(ContentId).ToHashSet(StringComparer.Ordinal);
            if (ids.Count != items.Count ||
                contents.Any(pair => !ids.Contains(pair.Key) || pair.Value is null ||
                    pair.Value.Length > MaxEncodedContent) ||
                contents.Values.Sum(value => (long)value.Length) > MaxContentCharacters)
                return Unavailable(empty, formatReady: true);

            _lastAvailable = true;
            return new Loaded(true, items, contents);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            JsonException or InvalidDataException or NotSupportedException)
        {
            return Unavailable(empty, formatReady: _diskFormatReady);
        }
    }

    private Loaded Unavailable(Loaded empty, bool formatReady)
    {
        _diskFormatReady = formatReady;
        _lastAvailable = false;
        return empty;
    }

    /// <summary>
    /// A row is kept only with a canonical relay origin, non-blank account, device, digest,
    /// status and text key, non-empty ids and non-negative revision and generation.
    /// </summary>
    private static bool Valid(ContactClipboardHistoryRecord row)
    {
        if (string.IsNullOrWhiteSpace(row.Relay) || string.IsNullOrWhiteSpace(row.Account) ||
            string.IsNullOrWhiteSpace(row.Device) || string.IsNullOrWhiteSpace(row.Digest) ||
            string.IsNullOrWhiteSpace(row.Status) || string.IsNullOrWhiteSpace(row.TextKey) ||
            row.SenderLabel is null ||
            row.Participant == Guid.Empty || row.OfferId == Guid.Empty ||
            row.Revision < 0 || row.Generation < 0)
            return false;
        try
        {
            return string.Equals(
                ContactClipboardCanonical.NormalizeRelayOrigin(row.Relay), row.Relay, StringComparison.Ordinal);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The one relay origin every row of the older history names, or null.
    /// </summary>
    private static string? ReadLegacyRelay(string legacyPath)
    {
        try
        {
            if ((File.GetAttributes(legacyPath) & FileAttributes.ReparsePoint) != 0 ||
                new FileInfo(legacyPath).Length > MaxMetadataBytes)
                return null;
            using var document = JsonDocument.Parse(File.ReadAllBytes(legacyPath));
            var rows = document.RootElement.ValueKind switch
            {
                JsonValueKind.Array => document.RootElement,
                JsonValueKind.Object when document.RootElement.TryGetProperty("Items", out var items) &&
                    items.ValueKind == JsonValueKind.Array => items,
                _ => default,
            };
            if (rows.ValueKind != JsonValueKind.Array) return null;
            string? relay = null;
            foreach (var row in rows.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object ||
                    !row.TryGetProperty("Relay", out var value) || value.ValueKind != JsonValueKind.String)
                    return null;
                var normalized = ContactClipboardCanonical.NormalizeRelayOrigin(value.GetString());
                if (relay != null && !string.Equals(relay, normalized, StringComparison.Ordinal)) return null;
                relay = normalized;
            }
            return relay;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            JsonException or FormatException or CryptographicException)
        {
            return null;
        }
    }
}
