using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using VellaTor.Agent;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.NetworkFallback;
using VellaTor.Core.Sync;

internal partial class Program
{
    /// <summary>
    /// Executes an HTTP operation with a capped-backoff retry on transient failures: HTTP 5xx/408/425,
    /// network <see cref="HttpRequestException"/>/<see cref="IOException"/>, and per-attempt timeouts
    /// (a <see cref="TaskCanceledException"/> raised while the outer token is still alive, never a real cancellation).
    /// A 429 carrying the relay's quota code is returned to the caller; any other 429 is thrown without retry.
    /// The <paramref name="action"/> receives the CancellationToken and must produce a fresh <see cref="HttpResponseMessage"/>
    /// per attempt; callers dispose the returned response.
    /// Returns the final response for non-retryable statuses (including exhausted transient codes) so callers keep their own
    /// status-code error handling unchanged.
    /// </summary>
    internal static async Task<HttpResponseMessage> SendWithRetryAsync(Func<CancellationToken, Task<HttpResponseMessage>> action, int retryCount, TimeSpan retryBaseDelay, CancellationToken cancellationToken)
    {
        Exception? lastTransientException = null;

        for (int attempt = 1; attempt <= retryCount; attempt++)
        {
            // Cancellation is checked before every attempt, so a cancelled token ends the loop
            // with OperationCanceledException and not the exhaustion notice below.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The action gets a fresh call each attempt because a response whose content has
                // been read or disposed cannot be sent again.
                var response = await action(cancellationToken);
                // A quota denial is handed back to the caller; any other 429 is raised as an exception.
                if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    string payloadText;
                    try
                    {
                        // Reading the body here consumes it. A quota response is returned with its
                        // content already buffered, so the caller can still read it.
                        payloadText = await response.Content.ReadAsStringAsync(cancellationToken);
                    }
                    catch
                    {
                        // An unreadable body counts as a plain 429 and is thrown, because the
                        // quota code cannot be confirmed.
                        payloadText = string.Empty;
                    }

                    // This is a substring match over the raw body, so the code counts wherever it
                    // appears, not only in a status field.
                    if (payloadText.Contains("relay_quota_exceeded", StringComparison.OrdinalIgnoreCase))
                    {
                        return response;
                    }

                    // The response is disposed before throwing because the caller never receives
                    // it.
                    response.Dispose();
                    // The status is set to 429 so the transient catch below, which excludes 429,
                    // lets this escape without retry even though IsTransientStatusCode counts 429
                    // as transient.
                    throw new HttpRequestException(
                        "Rate limited: HTTP 429: " + payloadText,
                        null,
                        System.Net.HttpStatusCode.TooManyRequests);
                }

                // This must run before the transient-status check. A busy 503 becomes an exception
                // and is retried through the HttpRequestException catch. Any other 503 falls
                // through to the status-code path.
                await ThrowIfServerBusyAsync(response, cancellationToken);

                // On the last attempt a transient status is not retried. The response is returned
                // so callers keep their own status handling.
                if (IsTransientStatusCode(response.StatusCode) && attempt < retryCount)
                {
                    var delay = ComputeRetryDelay(retryBaseDelay, attempt);
                    // The failed response is disposed before the wait, so its connection is not
                    // held during the delay.
                    response.Dispose();
                    // The delay honours the outer token, so cancellation during a backoff surfaces
                    // as OperationCanceledException, not as a retry.
                    await Task.Delay(delay, cancellationToken);
                    continue;
                }

                if (IsTransientStatusCode(response.StatusCode))
                {
                    // This runs only after the final attempt still returned a transient status.
                    // The response is still returned after the notice.
                    var exhaust = RetryExhaustionNoticeBuilder.Create(response.StatusCode, retryCount);
                    // The gate decides between a captured notice and a breadcrumb, so repeated
                    // exhaustion does not flood telemetry.
                    if (RetryExhaustionNoticeGate.ShouldCapture(exhaust.Message))
                    {
                        Telemetry.CaptureNotice(exhaust.Message, exhaust.Category, exhaust.Fingerprint);
                    }
                    else
                    {
                        Telemetry.AddBreadcrumb(exhaust.Message, "agent-retry", Sentry.BreadcrumbLevel.Info);
                    }
                }

                return response;
            }
            catch (HttpRequestException ex) when (ex.StatusCode != System.Net.HttpStatusCode.TooManyRequests && IsTransientStatusCode(ex.StatusCode))
            {
                // A null StatusCode counts as transient, so network failures without a status are
                // retried here.
                lastTransientException = ex;
                if (attempt < retryCount)
                {
                    await Task.Delay(ComputeRetryDelay(retryBaseDelay, attempt), cancellationToken);
                }
            }
            catch (IOException ex)
            {
                lastTransientException = ex;
                if (attempt < retryCount)
                {
                    await Task.Delay(ComputeRetryDelay(retryBaseDelay, attempt), cancellationToken);
                }
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                lastTransientException = ex;
                if (attempt < retryCount)
                {
                    await Task.Delay(ComputeRetryDelay(retryBaseDelay, attempt), cancellationToken);
                }
            }
        }

        // The fallback exception is reached only if no attempt ran, which means retryCount is
        // below 1.
        var exception = lastTransientException ?? new InvalidOperationException("Retry operation failed.");
        var exhaustNotice = RetryExhaustionNoticeBuilder.Create(exception, retryCount);
        if (RetryExhaustionNoticeGate.ShouldCapture(exhaustNotice.Message))
        {
            Telemetry.CaptureNotice(exhaustNotice.Message, exhaustNotice.Category, exhaustNotice.Fingerprint);
        }
        else
        {
            Telemetry.AddBreadcrumb(exhaustNotice.Message, "agent-retry", Sentry.BreadcrumbLevel.Info);
        }

        // Rethrowing the stored exception resets its stack trace. The original type is kept, so
        // callers' catch filters still match.
        throw exception;
    }

    /// <summary>
    /// Turns a 503 whose body carries the relay's server-busy code into a retryable
    /// <see cref="HttpRequestException"/>; any other response is left untouched.
    /// </summary>
    internal static async Task ThrowIfServerBusyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Only 503 is inspected. Other statuses keep an unread body for the caller.
        if (response.StatusCode != System.Net.HttpStatusCode.ServiceUnavailable)
        {
            return;
        }

        string snippet;
        try
        {
            snippet = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch
        {
            snippet = string.Empty;
        }

        // Both quoted forms are accepted, so the bare word inside some other text does not count
        // as busy.
        if (!snippet.Contains("\"server_busy\"", StringComparison.OrdinalIgnoreCase) &&
            !snippet.Contains("'server_busy'", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The response is disposed here because the thrown exception replaces it for the caller.
        response.Dispose();
        throw new HttpRequestException($"Server temporarily busy: {snippet}", null, System.Net.HttpStatusCode.ServiceUnavailable);
    }

    internal static TimeSpan ComputeRetryDelay(TimeSpan baseDelay, int attempt)
    {
        // The delay doubles per attempt: attempt 1 is the base, attempt 3 is four times the base.
        var exponential = Math.Pow(2, attempt - 1);
        // The jitter factor is 0.875 to 1.125. With a 1s base, attempt 3 waits between 3.5s and
        // 4.5s.
        var jitter = Random.Shared.NextDouble() * 0.25 + 0.875;
        // The delay is capped at 30s no matter the attempt or the base.
        return TimeSpan.FromMilliseconds(Math.Min(baseDelay.TotalMilliseconds * exponential * jitter, 30_000));
    }

    internal static bool IsTransientStatusCode(System.Net.HttpStatusCode? statusCode)
    {
        if (statusCode is null)
        {
            // A missing status code means a network-level HttpRequestException, so it is treated
            // as transient.
            return true;
        }

        var code = (int)statusCode.Value;
        // 408, 425, 429 and server errors are treated as transient.
        return code == 408 || code == 425 || code == 429 || code >= 500;
    }

    /// <summary>
    /// Startup configuration errors must not crash-loop the agent under its supervisor, but they must also not be
    /// silent: every defaulted or malformed knob is stated once per key on the console and in telemetry.
    /// </summary>
    internal static void ReportInvalidEnvOverride(string key, string raw, string resolution)
    {
        // Reporting happens once per key, so repeated reads of a bad variable do not repeat the
        // console line and telemetry.
        if (!EnvOverrideReportLatch.ShouldReport(key))
        {
            return;
        }

        var message = $"[sync] {key}='{raw}' is not usable — {resolution}. Sync continues with the corrected value.";
        Console.WriteLine(message);
        Telemetry.CaptureNotice(message, "agent-config", "agent-config-invalid-env", key);
    }

    /// <summary>
    /// Environment-driven integer knob. Valid values within min/max pass through unchanged; out-of-range values clamp;
    /// unparsable values take the default. Both non-default outcomes are reported once per key instead of degrading
    /// silently to values an operator never asked for.
    /// </summary>
    internal static int ReadEnvInt(string key, int defaultValue, int min, int max)
    {
        var raw = Environment.GetEnvironmentVariable(key);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return defaultValue;
        }

        // Parsing uses the current culture and int.TryParse's default number style.
        if (!int.TryParse(raw, out var value))
        {
            ReportInvalidEnvOverride(key, raw, $"expected an integer, using the default {defaultValue}");
            return defaultValue;
        }

        if (value < min || value > max)
        {
            // Clamping keeps the operator's intent as close as allowed. For example, 0 with min 1
            // becomes 1.
            var clamped = Math.Clamp(value, min, max);
            ReportInvalidEnvOverride(key, raw, $"expected {min}..{max}, clamped to {clamped}");
            return clamped;
        }

        return value;
    }

    internal static async Task<FileStream?> AcquireInstanceLockAsync(string instanceLockPath, string folderPath, CancellationToken cancellationToken)
    {
        // 40 attempts 500ms apart give about 20s, which matches the figure in the give-up notice.
        const int maxAttempts = 40;
        var retryDelay = TimeSpan.FromMilliseconds(500);
        Exception? lastError = null;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The returned stream is the lock itself and must stay open for the agent's lifetime.
            if (TryOpenInstanceLock(instanceLockPath, ref lastError) is {} stream)
            {
                return stream;
            }

            int pid;
            // A lock is taken over only when a positive recorded PID belongs to no running
            // process. An unreadable or empty record is waited out instead.
            if (TryReadLockOwnerPid(instanceLockPath, out pid) && pid > 0 && !IsProcessAlive(pid))
            {
                try
                {
                    File.Delete(instanceLockPath);
                    Console.WriteLine($"[sync] Removed stale instance lock: {LogValue.Escape(instanceLockPath)} (owner PID {pid} is not running)");
                    // The loop retries at once after removing a stale lock, skipping the delay.
                    // This still uses up one attempt.
                    continue;
                }
                catch
                {
                    // Lost the race against another starter; fall through to the normal retry cadence.
                }
            }

            // There is no wait after the last attempt, because the final retake below waits on its
            // own.
            if (attempt < maxAttempts)
            {
                await Task.Delay(retryDelay, cancellationToken);
            }
        }

        // Final retake, skipped only when the recorded owner is known to be alive.
        await Task.Delay(retryDelay, cancellationToken);
        // An unknown owner still allows a final open attempt, but no deletion.
        var ownerKnown = TryReadLockOwnerPid(instanceLockPath, out var finalPid) && finalPid > 0;
        if (!(ownerKnown && IsProcessAlive(finalPid)))
        {
            if (ownerKnown)
            {
                try
                {
                    File.Delete(instanceLockPath);
                    Console.WriteLine($"[sync] Removed stale instance lock: {LogValue.Escape(instanceLockPath)} (owner PID {finalPid} is not running)");
                }
                catch
                {
                    // Lost the race; fall through to the acquisition attempt below.
                }
            }

            // A second starter may win this open. In that case it returns null here and reports
            // give-up below.
            if (TryOpenInstanceLock(instanceLockPath, ref lastError) is {} stream)
            {
                Console.WriteLine($"[sync] Instance lock acquired on the final retake: the previous owner released it as the ~{maxAttempts * retryDelay.TotalSeconds:0}s budget expired.");
                return stream;
            }
        }

        Console.WriteLine("[sync] Another agent is already running for folder: " + LogValue.Escape(folderPath));
        Console.WriteLine("[sync] Instance lock path: " + LogValue.Escape(instanceLockPath));
        // The owner is read again for the log, because it may have changed since the final retake.
        if (TryReadLockOwnerPid(instanceLockPath, out var knownOwner) && knownOwner>0)
        {
            Console.WriteLine($"[sync] Lock owner PID from file: {knownOwner} (alive={IsProcessAlive(knownOwner).ToString().ToLowerInvariant()})");
        }
        if (lastError is not null)
        {
            Console.WriteLine("[sync] Lock acquisition failed after retries: " + lastError.GetType().Name + ": " + lastError.Message);
        }

        // Without this notice the folder would simply stop syncing with no telemetry signal.
        var knownOwnerLabel = !(TryReadLockOwnerPid(instanceLockPath, out var knownOwnerPid) && knownOwnerPid > 0)
            ? "unknown"
            : IsProcessAlive(knownOwnerPid) ? "alive" : "gone";
        Telemetry.CaptureNotice(
            "[sync] Instance-lock acquisition gave up after ~20s and a final retake; another agent still "
            + $"holds the folder lock, so this instance exits and the folder stops syncing (owner={knownOwnerLabel}).",
            "agent-instance-lock",
            "agent-instance-lock-giveup-owner-" + knownOwnerLabel);
        return null;
    }

    /// <summary>
    /// One non-blocking attempt to take the lock-owning <see cref="FileStream"/>. Opened with
    /// <see cref="FileShare.None"/> so the returned stream IS the lock: the caller must keep it alive for the
    /// agent's lifetime and let it dispose on exit. Writes the owner identity (PID + ISO-8601 timestamp) as
    /// plain text so a stale instance can be detected and taken over.
    /// </summary>
    private static FileStream? TryOpenInstanceLock(string instanceLockPath, ref Exception? lastError)
    {
        try
        {
            // FileShare.None is what excludes a second instance. Any open by another process fails
            // while this stream lives.
            var stream = new FileStream(instanceLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // The file is truncated so a shorter new record never leaves trailing text from an
            // earlier owner.
            stream.SetLength(0);
            using var writer = new StreamWriter(stream, leaveOpen: true);
            // The PID must be the first line, because TryReadLockOwnerPid parses only that line.
            writer.WriteLine($"{Environment.ProcessId}");
            writer.WriteLine($"{DateTimeOffset.UtcNow:O}");
            writer.Flush();
            return stream;
        }
        catch (Exception ex)
        {
            lastError = ex;
            return null;
        }
    }

    /// <summary>
    /// Reads the owner PID recorded by <see cref="TryOpenInstanceLock"/> without needing the lock itself.
    /// Returns false and PID 0 when there is no parseable record (missing file, empty file, or torn write).
    /// </summary>
    internal static bool TryReadLockOwnerPid(string instanceLockPath, out int pid)
    {
        pid = 0;
        try
        {
            if (!File.Exists(instanceLockPath))
            {
                return false;
            }

            // Sharing ReadWrite and Delete allows reading while another process writes to or
            // deletes the file. The read still fails while the owner holds FileShare.None, and
            // that failure returns false.
            using var reader = new StreamReader(new FileStream(instanceLockPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            return int.TryParse(reader.ReadLine(), out pid) && pid > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Extracts the relay's advisory retry delay when one is present, clamped to 5..300 seconds; otherwise
    /// the fallback. The floor stops a pathological relay config (0/negative) from turning the resume loop
    /// into a hot poll.
    /// </summary>
    internal static int ReadRetryAfterSeconds(string body, int fallbackSeconds)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return fallbackSeconds;
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("retryAfterSeconds", out var retryAfterElement) && retryAfterElement.ValueKind == JsonValueKind.Number && retryAfterElement.TryGetInt32(out var parsed))
            {
                // The value is clamped to 5..300 seconds. A relay value of 0 becomes 5 and 900
                // becomes 300.
                return Math.Clamp(parsed, 5, 300);
            }
        }
        catch (JsonException)
        {
        }

        return fallbackSeconds;
    }

    /// <summary>
    /// Extracts the actionable code from a relay JSON error body ({"status":"&lt;code&gt;", ...}),
    /// returning null for a non-JSON/blank body or one without a string status.
    /// </summary>
    internal static string? ReadStatusCode(string body)
    {
        return ReadStringField(body, "status");
    }

    /// <summary>
    /// Same projection as <see cref="ReadStatusCode"/> for an arbitrary string field of a relay JSON object.
    /// </summary>
    internal static string? ReadStringField(string body, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            // A root that is not an object, or a field that is not a string such as a number or
            // null, yields null rather than throwing.
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(fieldName, out var statusElement) && statusElement.ValueKind == JsonValueKind.String)
            {
                return statusElement.GetString();
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>Env long with the same garbage/clamp disclosure contract as <see cref="ReadEnvInt"/>.</summary>
    internal static long ReadEnvLong(string key, long defaultValue, long min, long max)
    {
        var raw = Environment.GetEnvironmentVariable(key);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return defaultValue;
        }

        if (!long.TryParse(raw, out var value))
        {
            ReportInvalidEnvOverride(key, raw, $"expected an integer, using the default {defaultValue}");
            return defaultValue;
        }

        if (value < min || value > max)
        {
            var clamped = Math.Clamp(value, min, max);
            ReportInvalidEnvOverride(key, raw, $"expected {min}..{max}, clamped to {clamped}");
            return clamped;
        }

        return value;
    }

    /// <summary>
    /// Env boolean accepting true/false, 1/0, yes/no and on/off. Unknown tokens throw instead of being
    /// silently ignored.
    /// </summary>
    internal static bool ReadEnvBool(string key, bool defaultValue)
    {
        var raw = Environment.GetEnvironmentVariable(key);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return defaultValue;
        }

        // bool.TryParse accepts "true" and "false" in any case with surrounding whitespace. The
        // other tokens are matched after trimming and lowercasing.
        if (bool.TryParse(raw, out var value))
        {
            return value;
        }

        var normalized = raw.Trim().ToLowerInvariant();
        if (normalized is "1" or "yes" or "on")
        {
            return true;
        }

        if (normalized is "0" or "no" or "off")
        {
            return false;
        }

        // Unlike the integer readers, a bad boolean throws, which stops the caller at startup.
        throw new InvalidOperationException(key + " must be a boolean.");
    }

    /// <summary>
    /// Optional bounded integer knob: unlike <see cref="ReadEnvInt"/>, an unset or invalid variable stays unset
    /// rather than materializing a default.
    /// </summary>
    internal static int? ReadOptionalEnvInt(string key, int min, int max)
    {
        var raw = Environment.GetEnvironmentVariable(key);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        if (!int.TryParse(raw, out var value))
        {
            ReportInvalidEnvOverride(key, raw, "expected an integer, treating it as unset");
            return null;
        }

        // An out-of-range value is not clamped here. It is treated as unset.
        if (value < min || value > max)
        {
            ReportInvalidEnvOverride(key, raw, $"expected {min}..{max}, treating it as unset");
            return null;
        }

        return value;
    }

    /// <summary>Trimmed non-blank value or null; no validation.</summary>
    internal static string? ReadEnvString(string key)
    {
        var raw = Environment.GetEnvironmentVariable(key);
        return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
    }

    /// <summary>
    /// Stable device identity persisted in the state root so registration converges on the same device
    /// across restarts.
    /// </summary>
    internal static string LoadOrCreateDeviceId(string stateRoot)
    {
        var path = Path.Combine(stateRoot, "device-id");
        try
        {
            if (File.Exists(path))
            {
                // Surrounding whitespace is trimmed. A blank file is treated as missing and a new
                // id overwrites it.
                var existing = File.ReadAllText(path).Trim();
                if (!string.IsNullOrWhiteSpace(existing))
                {
                    return existing;
                }
            }

            var created = $"device-{Guid.NewGuid():N}";
            // The write is not atomic. A crash mid-write leaves a partial id, which is read back
            // as the id on the next run.
            File.WriteAllText(path, created);
            return created;
        }
        catch (Exception ex)
        {
            // A read/persist failure degrades to an ephemeral id minted fresh this run; it is reported because
            // every later run can re-register the device and orphan its auth session.
            var fallback = $"device-{Guid.NewGuid():N}";
            Console.WriteLine($"[sync][DEVICE_ID] Could not read/persist the stable device-id at {LogValue.Escape(path)}; using an " +
                $"ephemeral id for this run. {ex.GetType().Name}: {LogValue.Escape(ex.Message)}");
            Telemetry.CaptureError($"Device-id read/persist failed at '{path}' — falling back to an ephemeral id, which re-registers the device and can orphan its auth session / folder membership.", ex);
            return fallback;
        }
    }

    internal static string ComputeDeviceFingerprint(string deviceId)
    {
        // A blank id hashes a fixed placeholder, so all blank ids share one fingerprint.
        var material = string.IsNullOrWhiteSpace(deviceId) ? "unknown-device" : deviceId.Trim();
        // The prefix ties the hash to this purpose. The same id yields the same fingerprint on
        // every run.
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("vellator-device:" + material)));
    }

    internal static string ResolveApiBaseUrl(string serverUrl)
    {
        return RelayFallbackEndpoints.ResolvePrimaryApiBaseUrl(serverUrl);
    }

    internal static HttpClientHandler CreateHttpHandler()
    {
        // Redirects are not followed by the generic agent API client.
        return new HttpClientHandler
        {
            AllowAutoRedirect = false,
        };
    }

    /// <summary>
    /// Refuses unsafe production configurations at agent startup rather than at the first HTTP call: in a
    /// production environment (prod or production, case-insensitive) the default development token is rejected
    /// and the server URL must be a public HTTPS endpoint.
    /// </summary>
    internal static void ValidateProductionPosture(string serverUrl, string apiToken)
    {
        // A missing or any other environment name skips every check below.
        var environmentName = Environment.GetEnvironmentVariable("VELLATOR_ENVIRONMENT")?.Trim();
        if (!IsProductionEnvironment(environmentName))
        {
            return;
        }

        // The comparison is ordinal and exact, so a differently cased "Dev-Token" passes.
        if (string.Equals(apiToken, "dev-token", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Production agent must not run with the default development API token.");
        }

        // An unparsable or relative URL is refused the same way as a non-public one.
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var serverUri) || IsNonPublicEndpoint(serverUri))
        {
            throw new InvalidOperationException("Production agent ServerUrl must be a public HTTPS endpoint.");
        }
    }

    internal static bool IsProductionEnvironment(string? environmentName)
    {
        return string.Equals(environmentName, "prod", StringComparison.OrdinalIgnoreCase)
            || string.Equals(environmentName, "production", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsNonPublicEndpoint(Uri uri)
    {
        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // IPv6 hosts come bracketed from Uri.Host, so the brackets are stripped before comparison
        // and parsing.
        var host = uri.Host.Trim('[', ']');
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || host.Equals("0.0.0.0", StringComparison.OrdinalIgnoreCase)
            || host.Equals("::1", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".ts.net", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Hostnames other than those listed are not resolved. Only literal IP addresses are
        // checked for private ranges.
        return IPAddress.TryParse(host, out var address) && IsPrivateAddress(address);
    }

    internal static bool IsPrivateAddress(IPAddress address)
    {
        if (IPAddress.IsLoopback(address))
        {
            return true;
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal)
            {
                return true;
            }

            var bytes = address.GetAddressBytes();
            // This matches fc00::/7, the unique-local range.
            return (bytes[0] & 0xfe) == 0xfc;
        }

        var ipv4 = address.GetAddressBytes();
        // Any address that is neither IPv6 nor 4 bytes is treated as public.
        if (ipv4.Length != 4)
        {
            return false;
        }

        if (ipv4[0] == 10
            || (ipv4[0] == 172 && ipv4[1] is >= 16 and <= 31)
            || (ipv4[0] == 192 && ipv4[1] == 168)
            || (ipv4[0] == 100 && ipv4[1] is >= 64 and <= 127))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Watches the launching process and cancels the agent's outer <paramref name="cts"/> once it is gone, so the
    /// run loop exits and releases the folder lock. The launcher counts as gone when the agent was reparented away
    /// from it (trusted only when it was the parent at startup) or when it is no longer the live owner; the optional
    /// <paramref name="launcherStartTicks"/> lets the ownership check detect a reused PID.
    /// </summary>
    internal static async Task WatchLauncherAsync(int launcherPid, CancellationTokenSource cts, CancellationToken cancellationToken, long? launcherStartTicks = null)
    {
        // The parent is captured once at startup and compared on every poll.
        var initialParent = ParentProcess.CurrentParentId();
        // The reparent signal is only trusted when the launcher was the parent at startup.
        var trustReparent = initialParent == launcherPid;

        while (!cancellationToken.IsCancellationRequested)
        {
            var reparented = trustReparent && ParentProcess.CurrentParentId() != launcherPid;
            // With launcherStartTicks, a live PID whose start time differs counts as dead, which
            // catches PID reuse.
            bool ownerDead = !LauncherOwnership.IsOwnerAlive(launcherPid, launcherStartTicks, GetProcessStartTimeUtc);
            if (reparented || ownerDead)
            {
                var reason = reparented
                    ? "reparented away, launcher exited"
                    : (launcherStartTicks is not null && IsProcessAlive(launcherPid)
                        ? "PID reused by a different process"
                        : "PID no longer live");
                Console.WriteLine($"[sync] Launcher process {launcherPid} is gone ({reason}). Stopping agent.");
                Telemetry.CaptureNotice(
                    $"Agent self-stopping: launcher process {launcherPid} is gone ({reason}).",
                    "agent.launcher-watchdog",
                    "agent-launcher-gone");
                // Cancelling the outer source ends the run loop, which disposes the lock stream
                // and releases the folder.
                cts.Cancel();
                return;
            }

            try
            {
                // The poll runs every 2s, so the agent stops within about 2s of the launcher
                // exiting.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Creation time of a live process for the launcher watchdog's PID-recycling check, or null when the
    /// process does not exist / can no longer be queried.
    /// </summary>
    internal static DateTime? GetProcessStartTimeUtc(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // An exited process, or one whose start time cannot be read, returns null the same as
            // a missing one.
            return process.HasExited ? null : process.StartTime.ToUniversalTime();
        }
        catch
        {
            return null;
        }
    }

    internal static bool IsProcessAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // Any failure, including access denied on another user's process, reports the process
            // as not alive.
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Startup audit of the durable upload queue: records whose local source no longer exists are removed,
    /// records whose staged object is missing are reported as stuck, and the rest are counted as healthy.
    /// </summary>
    internal static void AuditUploadQueue(DurableUploadQueueStore queue, string rootFolder)
    {
        var pending = queue.ListPending();
        var now = DateTimeOffset.UtcNow;
        Console.WriteLine($"[sync][AUDIT] upload-queue pending={pending.Count}");

        int removedStale = 0, stuck = 0, healthy = 0;
        foreach (var entry in pending)
        {
            var age = now - entry.UpdatedAtUtc;
            var objectExists = File.Exists(entry.ObjectPath);
            var localExists = UploadQueueEntryHasLocalSource(entry, rootFolder);
            var hasSession = entry.UploadSessionId is not null;

            // A missing local source wins over every other state, so the record is dropped even if
            // its staged object still exists.
            if (!localExists)
            {
                // The record is removed by path and content hash, so other versions of the same
                // path stay queued.
                queue.RemovePending(entry.RelativePath, entry.ContentHash);
                removedStale++;
                Console.WriteLine($"[sync][IMPORTANT][AUDIT] REMOVED_STALE id={entry.OperationId} path={LogValue.Escape(entry.RelativePath)} age={age:d\\.hh\\:mm\\:ss} hasFile={objectExists} hasSession={hasSession}");
            }
            else if (!objectExists)
            {
                // Stuck records are only counted and logged. They remain queued until a rescan.
                stuck++;
                Console.WriteLine($"[sync][IMPORTANT][AUDIT] STUCK id={entry.OperationId} path={LogValue.Escape(entry.RelativePath)} age={age:d\\.hh\\:mm\\:ss} hasFile=false hasSession={hasSession}");
            }
            else
            {
                healthy++;
            }
        }

        Console.WriteLine($"[sync][AUDIT] upload-queue checked={pending.Count} healthy={healthy} stuck={stuck} removed_stale={removedStale}");
        // Telemetry fires only on lost or stranded work, so a clean audit stays silent.
        if (stuck > 0 || removedStale > 0)
        {
            Telemetry.CaptureNotice(
                $"Upload-queue startup audit stranded work: {stuck} stuck (staged object missing — will not "
                + $"upload until rescanned), {removedStale} removed (local source gone) of {pending.Count} pending.",
                "upload-queue-audit",
                "upload-queue-startup-stuck-or-dropped");
        }
    }

    /// <summary>
    /// Bounded cleanup of orphaned download workspaces, the counterpart to the bounded .part resume
    /// window. Only the staging artifact names listed below are touched; quarantined downloads are kept.
    /// </summary>
    internal static void CleanupDownloadArtifacts(string downloadsRoot)
    {
        if (!Directory.Exists(downloadsRoot))
        {
            return;
        }

        var ttl = TimeSpan.FromHours(24);
        // Patterns may overlap, for example *.pchunk* with other names. A file matched twice is
        // processed twice, and the second delete then fails or finds nothing.
        string[] artifactPatterns = ["*.part", "*.pchunk*", "*.delta-dl", "*.delta-reconstructed", "*.plain", "delta-*.tmp"];
        var now = DateTimeOffset.UtcNow;
        int orphaned = 0, resumable = 0;
        foreach (var pattern in artifactPatterns)
        {
            foreach (var path in Directory.EnumerateFiles(downloadsRoot, pattern, SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(path);
                // Size and age default to zero, so an unreadable *.part falls into the kept-resume
                // path only if its name and attributes check out.
                long fileSize = 0;
                TimeSpan age = TimeSpan.Zero;
                try
                {
                    var info = new FileInfo(path);
                    fileSize = info.Length;
                    age = now - new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero);
                }
                catch (IOException)
                {
                    // Evidence read failed: size and age stay zero.
                }
                catch (UnauthorizedAccessException)
                {
                }

                // A resumable .part is kept when its name matches the id-hash format, it is at
                // most 1 GiB, and it was last written within 24h. A future timestamp gives a
                // negative age and fails the check.
                if (string.Equals(pattern, "*.part", StringComparison.Ordinal) &&
                    IsResumablePartFile(path) && fileSize <= 1024L * 1024 * 1024 && age >= TimeSpan.Zero && age <= ttl)
                {
                    resumable++;
                    Console.WriteLine($"[sync][AUDIT] ORPHANED_PARTIAL file={name} size={fileSize} action=kept reason=valid-resume");
                    continue;
                }

                // This labels only the reason for deletion. A .part with a valid name that fails
                // the size or age check is still deleted.
                var classification = string.Equals(pattern, "*.part", StringComparison.Ordinal) && IsResumablePartFile(path)
                    ? (age > ttl ? "stale-resume" : (fileSize > 1024L * 1024 * 1024 ? "oversized-resume" : "invalid-resume-metadata"))
                    : "orphaned";

                orphaned++;
                try
                {
                    var mutationRelative = Path.GetRelativePath(downloadsRoot, path).Replace('\\', '/');
                    // Deletion goes through the rooted helper, which refuses paths resolving
                    // outside downloadsRoot.
                    RootedInboundMutation.DeleteStagedFile(downloadsRoot, mutationRelative);
                    Console.WriteLine($"[sync][IMPORTANT][AUDIT] ORPHANED_PARTIAL file={name} age={age:d\\.hh\\:mm\\:ss} size={fileSize} action=deleted reason={classification}");
                }
                catch (UnsafeInboundMutationPathException)
                {
                    Console.WriteLine($"[sync][IMPORTANT][AUDIT] ORPHANED_PARTIAL file={name} age={age:d\\.hh\\:mm\\:ss} size={fileSize} action=skipped reason=unsafe-root");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // File in use (a download started in the meantime, or antivirus) — leave it; never delete what we cannot prove is safe.
                    Console.WriteLine($"[sync][AUDIT] ORPHANED_PARTIAL file={name} age={age:d\\.hh\\:mm\\:ss} size={fileSize} action=skipped reason=locked");
                }
            }
        }

        foreach (var @tag in Directory.EnumerateFiles(downloadsRoot, "*.part.etag", SearchOption.TopDirectoryOnly))
        {
            // An etag sidecar is removed only when its .part no longer exists. Stripping ".etag"
            // gives the .part path.
            if (!File.Exists(@tag[..^".etag".Length]))
            {
                try
                {
                    // The name alone is passed because the enumeration is top-level only.
                    RootedInboundMutation.DeleteStagedFile(downloadsRoot, Path.GetFileName(@tag));
                    Console.WriteLine($"[sync][AUDIT] ORPHANED_RESUME_TAG file={Path.GetFileName(@tag)} action=deleted");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // Same as the .part cleanup above: a tag some process still holds open is left alone.
                }
            }
        }

        var quarantineRoot = Path.Combine(downloadsRoot, "quarantine");
        int quarantined = 0;
        if (Directory.Exists(quarantineRoot))
        {
            // Quarantined files are only listed and counted. Nothing is deleted from this folder.
            foreach (var path in Directory.EnumerateFiles(quarantineRoot, "*", SearchOption.TopDirectoryOnly))
            {
                quarantined++;
                var info = new FileInfo(path);
                var age = now - new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero);
                Console.WriteLine($"[sync][IMPORTANT][AUDIT] QUARANTINED_DOWNLOAD file={info.Name} age={age:d\\.hh\\:mm\\:ss} size={info.Length} action=kept");
            }
        }

        Console.WriteLine($"[sync][AUDIT] download-artifacts orphaned={orphaned} resumable={resumable} quarantined={quarantined}");
    }

    internal static bool IsResumablePartFile(string path)
    {
        // The expected name is 32 hex characters, a dash, 64 hex characters, then .part. The \A
        // and \z anchors reject any prefix, suffix or trailing newline.
        if (!Regex.IsMatch(Path.GetFileName(path),
            @"\A[0-9a-fA-F]{32}-[0-9a-fA-F]{64}\.part\z",
            RegexOptions.CultureInvariant))
        {
            return false;
        }
        try
        {
            var info = new FileInfo(path);
            // Directories, reparse points and links are rejected, so cleanup never keeps or
            // follows a link that leaves the root.
            return info.Exists
                && (info.Attributes & FileAttributes.Directory) == 0
                && (info.Attributes & FileAttributes.ReparsePoint) == 0
                && info.LinkTarget is null;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
