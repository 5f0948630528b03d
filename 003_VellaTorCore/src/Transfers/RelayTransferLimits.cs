using System.Globalization;
using System.Text.Json;

namespace VellaTor.Core.Transfers;

public static class RelayTransferLimits
{
    /// <summary>
    /// This is the fallback request ceiling, 1,073,741,824 bytes, used for any relay with nothing
    /// learned.
    /// </summary>
    public const long DefaultMaxUploadBytes = 1L * 1024 * 1024 * 1024; // 1 GB

    // Learned ceilings: the value the relay last advertised on its transfer endpoints, keyed
    // per relay URL, with the time it was learned. An unknown relay uses the restrictive
    // DefaultMaxUploadBytes.
    private static readonly object Sync = new();
    /// <summary>
    /// Keys compare case-insensitively, matching the checks against _currentRelay.
    /// </summary>
    private static readonly Dictionary<string, (long MaxBytes, DateTimeOffset LearnedAt)> LearnedCeilings = new(StringComparer.OrdinalIgnoreCase);

    public static readonly TimeSpan LearnedCeilingLifetime = TimeSpan.FromMinutes(15);

    // The single clock every learned-ceiling decision reads.
    internal static Func<DateTimeOffset> Clock = () => DateTimeOffset.UtcNow;

    // Absence (never learned, or removed) holds the restrictive default; the age of a learned
    // entry is not considered here.
    private static long LearnedOrDefault(string key) =>
        LearnedCeilings.TryGetValue(key, out var learned)
            ? learned.MaxBytes
            : DefaultMaxUploadBytes;

    // User transfers: a learned ceiling older than LearnedCeilingLifetime falls back to the
    // restrictive default.
    private static long LearnedOrDefaultForUserTransfer(string key) =>
        LearnedCeilings.TryGetValue(key, out var learned)
                && Clock() - learned.LearnedAt < LearnedCeilingLifetime
            ? learned.MaxBytes
            : DefaultMaxUploadBytes;

    /// <summary>
    /// Restarting the age postpones ProbeDue by another lifetime. A blank or never-learned relay
    /// gets no entry.
    /// </summary>
    public static void RearmProbe(string relayBaseUrl)
    {
        var key = NormalizeRelay(relayBaseUrl);
        if (key is null)
        {
            return;
        }

        lock (Sync)
        {
            if (LearnedCeilings.TryGetValue(key, out var learned))
            {
                // Keep the last learned ceiling and restart its age.
                LearnedCeilings[key] = (learned.MaxBytes, Clock());
            }
        }
    }

    /// <summary>
    /// True only for a learned entry at least LearnedCeilingLifetime old. A relay never learned is
    /// never due.
    /// </summary>
    public static bool ProbeDue(string relayBaseUrl)
    {
        var key = NormalizeRelay(relayBaseUrl);
        if (key is null)
        {
            return false;
        }

        lock (Sync)
        {
            return LearnedCeilings.TryGetValue(key, out var learned)
                && Clock() - learned.LearnedAt >= LearnedCeilingLifetime;
        }
    }

    /// <summary>
    /// A blank relay resets only the process ceiling. A named relay loses its entry, and the
    /// process ceiling resets only if that relay is current.
    /// </summary>
    public static void ForgetLearned(string? relayBaseUrl)
    {
        var key = NormalizeRelay(relayBaseUrl);
        lock (Sync)
        {
            if (key is null)
            {
                _maxUploadBytes = DefaultMaxUploadBytes;
                return;
            }

            LearnedCeilings.Remove(key);
            if (string.Equals(_currentRelay, key, StringComparison.OrdinalIgnoreCase))
            {
                _maxUploadBytes = DefaultMaxUploadBytes;
            }
        }
    }

    private static long _maxUploadBytes = DefaultMaxUploadBytes;

    public static long MaxUploadBytes
    {
        // Reads take the lock too, since the setter updates the process value and the learned
        // entry together.
        get { lock (Sync) return _maxUploadBytes; }
        set
        {
            // Zero or negative values are ignored and leave the ceiling unchanged.
            if (value <= 0) return;
            lock (Sync)
            {
                _maxUploadBytes = value;
                if (_currentRelay is not null)
                {
                    // Setting also records the value as the current relay's learned ceiling with a
                    // fresh age.
                    LearnedCeilings[_currentRelay] = (value, Clock());
                }
            }
        }
    }

    private static string? _currentRelay;

    /// <summary>
    /// Switching relay loads that relay's learned value, or the default, with no age check. A blank
    /// URL keeps the current relay.
    /// </summary>
    public static void NoteRelay(string? relayBaseUrl)
    {
        var key = NormalizeRelay(relayBaseUrl);
        if (key is null)
        {
            return;
        }

        lock (Sync)
        {
            _currentRelay = key;
            _maxUploadBytes = LearnedOrDefault(key);
        }
    }

    private static string? NormalizeRelay(string? relayBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(relayBaseUrl))
        {
            return null;
        }

        // Trailing slashes are dropped, so a base URL written with and without one shares a single
        // entry.
        return relayBaseUrl.Trim().TrimEnd('/');
    }

    // The relay measures the full multipart request body against its body cap, so upload
    // sites pre-check this file ceiling, never the raw cap.
    public static long EffectiveMaxUploadBytes => FileCeilingFor(MaxUploadBytes);

    // The same ceiling for one destination. An unknown relay falls back to the process value.
    public static long EffectiveMaxUploadBytesFor(string? relayBaseUrl)
    {
        var key = NormalizeRelay(relayBaseUrl);
        lock (Sync)
        {
            return FileCeilingFor(key is null ? _maxUploadBytes : LearnedOrDefault(key));
        }
    }

    public static long EffectiveMaxUploadBytesForUserTransfer(string? relayBaseUrl)
    {
        var key = NormalizeRelay(relayBaseUrl);
        lock (Sync)
        {
            // Unlike EffectiveMaxUploadBytesFor, an expired learned ceiling counts as unknown here
            // and yields the default's file ceiling.
            return FileCeilingFor(key is null ? _maxUploadBytes : LearnedOrDefaultForUserTransfer(key));
        }
    }

    public static long EffectiveMaxUploadBytesForUserTransfer()
    {
        lock (Sync)
        {
            // With no current relay, the process value is used as is, with no age check.
            return FileCeilingFor(_currentRelay is null
                ? _maxUploadBytes
                : LearnedOrDefaultForUserTransfer(_currentRelay));
        }
    }

    // The raw request ceiling for one destination.
    public static long MaxUploadBytesFor(string? relayBaseUrl)
    {
        var key = NormalizeRelay(relayBaseUrl);
        lock (Sync)
        {
            return key is null ? _maxUploadBytes : LearnedOrDefault(key);
        }
    }

    // The relay body cap minus the envelope overhead, rounded DOWN to whole MiB: the ceiling
    // a FILE can carry with its multipart wrapper still inside the cap. Fail closed: a cap at
    // or below the reserve yields 0 — nothing is a valid file.
    internal static long FileCeilingFor(long requestCeiling)
    {
        if (requestCeiling <= MultipartEnvelopeReserveBytes)
        {
            return 0;
        }

        var headroom = requestCeiling - MultipartEnvelopeReserveBytes;
        // For example, a 100 MiB cap of 104,857,600 less 65,536 leaves 104,792,064. That rounds
        // down to 99 MiB, or 103,809,024. The 1 GiB default gives 1,023 MiB.
        var rounded = headroom / (1024 * 1024) * (1024 * 1024);
        // With under one MiB of headroom, rounding would give 0, so the unrounded headroom is
        // kept.
        return rounded > 0 ? rounded : headroom;
    }

    // Learn the ceiling the relay actually advertises (maxUploadBytes).
    public static bool LearnFromRelayResponse(string responseBody) =>
        LearnFromRelayResponse(responseBody, relayBaseUrl: null);

    public static bool LearnFromRelayResponse(string responseBody, string? relayBaseUrl)
    {
        var learned = ParseAdvertisedCeiling(responseBody);
        if (learned is null)
        {
            return false;
        }

        var key = NormalizeRelay(relayBaseUrl);
        lock (Sync)
        {
            // The old value is read before the write, so the result can tell a changed ceiling
            // from a repeat.
            var before = key is null ? _maxUploadBytes : LearnedOrDefault(key);
            if (key is null)
            {
                _maxUploadBytes = learned.Value;
            }
            else
            {
                LearnedCeilings[key] = (learned.Value, Clock());
                // Learning for a named relay moves the process ceiling only when that relay is
                // current.
                if (string.Equals(_currentRelay, key, StringComparison.OrdinalIgnoreCase))
                {
                    _maxUploadBytes = learned.Value;
                }
            }

            // Report whether the ceiling changed.
            return before != learned.Value;
        }
    }

    // Strict: a non-numeric, non-positive, or JSON-string value is "not advertised", never 0
    // or a partial number.
    internal static long? ParseAdvertisedCeiling(string responseBody)
    {
        // The substring test skips JSON parsing for bodies that cannot hold the field. Both this
        // test and the property lookup are case-sensitive.
        if (string.IsNullOrWhiteSpace(responseBody)
            || !responseBody.Contains("maxUploadBytes", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            // TryGetInt64 rejects fractions and values outside long range, so those read as not
            // advertised.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("maxUploadBytes", out var value)
                || value.ValueKind != JsonValueKind.Number
                || !value.TryGetInt64(out var bytes)
                || bytes <= 0)
            {
                return null;
            }

            return bytes;
        }
        catch (JsonException)
        {
            // Malformed JSON counts as not advertised rather than being thrown to the caller.
            return null;
        }
    }

    public static string Describe(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        // For example, 1,536 bytes gives "1.5 KB" and 150 MiB gives "150 MB", because values of
        // 100 or more drop the decimal. Anything larger stays in TB.
        var units = new[] { "KB", "MB", "GB", "TB" };
        double value = bytes;
        var unit = -1;
        do
        {
            value /= 1024.0;
            unit++;
        } while (value >= 1024 && unit < units.Length - 1);

        return (value >= 100
            ? value.ToString("0", CultureInfo.InvariantCulture)
            : value.ToString("0.#", CultureInfo.InvariantCulture)) + " " + units[unit];
    }

    // Multipart/form-data envelope reserve subtracted from the relay body cap to derive the
    // user-file ceiling, so the request cannot cross the cap. The reserve is 64 KiB.
    public const long MultipartEnvelopeReserveBytes = 64 * 1024;
}
