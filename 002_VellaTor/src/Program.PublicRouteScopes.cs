using System.Text.Json;
using Microsoft.Extensions.Logging;
using VellaTor.Core.Contact;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Email;
using VellaTor.Server;

// The public routes' handler scopes, moved out of the held Program.RecordAndInviteScopes.cs (which keeps the
// batch-package and invite-consume scopes): the download and Android install pages, the contact
// e-mail and the funnel, over Program.PublicRoutes.cs's RouteScope.
internal partial class Program
{
    private sealed record ContactSubmission(
        string Id,
        string Name,
        string Email,
        string Subject,
        string Message,
        string Ip,
        string ReceivedUtc);

    private sealed class DownloadPageScope
    {
        public SiteCorePage localized = null!;
        public RouteScope routes = null!;

        internal IResult RenderDownloadPage(HttpRequest request, string downloadId)
        {
            // With no release manifest there is nothing to link to, so the page answers 503 with
            // the catalog's error text rather than rendering without downloads.
            if (!routes.releaseCatalog.TryGetLatest(out var manifest, out var error))
            {
                return Results.Problem(error, statusCode: 503);
            }
            // Only the validity check runs here and its result is discarded, so an unknown
            // download id never blocks the page.
            AcquisitionContext.IsValidDownloadId(downloadId);
            var userAgent = request.Headers["User-Agent"].FirstOrDefault() ?? string.Empty;
            // A set, non-blank VELLATOR_DOWNLOADS_DIR wins; a blank or whitespace value falls back
            // to "downloads" under the storage root.
            var downloadsDir = Environment.GetEnvironmentVariable("VELLATOR_DOWNLOADS_DIR")?.Trim();
            if (string.IsNullOrWhiteSpace(downloadsDir))
            {
                downloadsDir = Path.Combine(routes.storageRoot, "downloads");
            }
            var html = ServerHtml.GetDownloadPage(request.HttpContext, userAgent, downloadsDir, manifest, localized, SiteLocales.Catalog, WindowsStoreChannel.FromEnvironment());
            return Results.Content(html, "text/html; charset=utf-8");
        }
    }

    private sealed class ContactEmailScope
    {
        public ContactSubmission submission = null!;
        public ContactNotificationDecision notification = null!;
        public RouteScope routes = null!;

        /// <summary>
        /// Send failures are logged and reported, never thrown, so a mail outage does not fail the
        /// contact submission.
        /// </summary>
        internal async Task SendContactEmailAsync()
        {
            try
            {
                var subject = string.IsNullOrWhiteSpace(submission.Subject)
                    ? "[VellaTor] Contact form from " + (string.IsNullOrWhiteSpace(submission.Name) ? "anonymous" : submission.Name)
                    : "[VellaTor] " + submission.Subject;
                var body = $"Name: {submission.Name}\nEmail: {submission.Email}\nSubject: {submission.Subject}\nIP: {submission.Ip}\nTime: {submission.ReceivedUtc}\n\n---\n\n{submission.Message}";
                // The server's e-mail sender: SMTP when it is configured, the log otherwise.
                await routes.emailSender.SendAsync(new EmailMessage(notification.ToAddress!, subject, body, ReplyTo: notification.ReplyToAddress));
                // Only the first 8 characters of the submission id go to logs and telemetry;
                // Substring throws if the id is shorter than 8.
                routes.app.Logger.LogInformation("Contact email sent for submission {Id}", submission.Id.Substring(0, 8));
            }
            catch (Exception ex)
            {
                routes.app.Logger.LogWarning(ex, "Failed to send contact email for submission {Id}", submission.Id.Substring(0, 8));
                Telemetry.CaptureError("contact-email send failed submissionId=" + submission.Id.Substring(0, 8), ex);
            }
        }
    }

    private sealed class FunnelScope
    {
        public HashSet<string> _funnelAllowed = null!;
        public object _funnelGate = null!;
        public FunnelAnalyticsForwarder funnelAnalytics = null!;
        public RouteScope routes = null!;

        /// <summary>
        /// Always answers 202, whether or not the event is known or the write works, so callers get
        /// no signal about dropped events.
        /// </summary>
        internal IResult RecordFunnelEvent(FunnelEventRequest body)
        {
            var eventName = (body.Event ?? string.Empty).Trim();
            var os = (body.Os ?? string.Empty).Trim();
            var src = (body.Src ?? string.Empty).Trim();
            var state = (body.State ?? string.Empty).Trim();
            var landingPath = NormalizeLandingPath(body.LandingPath);
            var referrerClass = NormalizeReferrerClass(body.ReferrerClass);
            var utmSource = NormalizeFunnelToken(body.UtmSource);
            var utmMedium = NormalizeFunnelToken(body.UtmMedium);
            var utmCampaign = NormalizeFunnelToken(body.UtmCampaign);
            var utmContent = NormalizeFunnelToken(body.UtmContent);
            var utmTerm = NormalizeFunnelToken(body.UtmTerm);
            var locale = NormalizeFunnelLocale(body.Locale);
            var pageKey = NormalizeFunnelToken(body.PageKey);
            var contentCluster = NormalizeContentCluster(body.ContentCluster);
            // A download id that fails validation is stored as null and logged as "-".
            var downloadId = AcquisitionContext.IsValidDownloadId(body.DownloadId) ? body.DownloadId : null;
            if (eventName.Length > 64)
            {
                eventName = eventName.Substring(0, 64);
            }
            if (os.Length > 64)
            {
                os = os.Substring(0, 64);
            }
            if (state.Length > 64)
            {
                state = state.Substring(0, 64);
            }
            // Truncating src is moot because anything other than exactly "app" becomes "web".
            if (src.Length > 16)
            {
                src = src.Substring(0, 16);
            }
            if (src != "app")
            {
                src = "web";
            }
            var deviceId = (body.DeviceId ?? string.Empty).Trim();
            if (deviceId.Length > 64)
            {
                deviceId = deviceId.Substring(0, 64);
            }
            // Only allow-listed event names reach the log and the analytics forwarder; others are
            // dropped silently.
            if (_funnelAllowed.Contains(eventName))
            {
                try
                {
                    var logPath = Path.Combine(routes.storageRoot, "funnel.log");
                    var osLabel = string.IsNullOrWhiteSpace(os) ? "-" : os;
                    var stateLabel = string.IsNullOrWhiteSpace(state) ? "-" : state;
                    var line = JsonSerializer.Serialize(new
                    {
                        ts = DateTime.UtcNow.ToString("O"),
                        src,
                        ev = eventName,
                        os = osLabel,
                        state = stateLabel,
                        landing = landingPath ?? "-",
                        referrer = referrerClass,
                        utm_source = utmSource ?? "-",
                        utm_medium = utmMedium ?? "-",
                        utm_campaign = utmCampaign ?? "-",
                        utm_content = utmContent ?? "-",
                        utm_term = utmTerm ?? "-",
                        locale = locale ?? "-",
                        page = pageKey ?? "-",
                        cluster = contentCluster ?? "-",
                        download_id = downloadId ?? "-",
                    }) + Environment.NewLine;
                    // The gate covers rotation and append together so no line is written into a
                    // file that is being rotated by another request.
                    lock (_funnelGate)
                    {
                        RotateFunnelLogIfNeeded(logPath);
                        File.AppendAllText(logPath, line);
                    }
                    routes.app.Logger.LogInformation("[funnel] {Event} os={Os} state={State}", eventName, osLabel, stateLabel);
                    // Forwarding is queued after the local write, so a file IO error also keeps
                    // the event from the forwarder.
                    funnelAnalytics.Queue(new FunnelAnalyticsEvent(eventName, src, osLabel, stateLabel, downloadId, deviceId, landingPath, referrerClass, locale, pageKey, contentCluster, utmSource, utmMedium, utmCampaign, utmContent, utmTerm));
                }
                catch (Exception ex)
                {
                    routes.app.Logger.LogWarning(ex, "[funnel] IO error writing funnel.log — event dropped");
                    Telemetry.CaptureError("funnel.log IO error — event dropped", ex);
                }
            }
            return Results.Accepted("/funnel", new { });
        }
    }

    private sealed class AndroidStoreScope
    {
        public string localeCode = null!;
        public RouteScope routes = null!;

        internal IResult AndroidStorePage()
        {
            return routes.StorePage("android", localeCode);
        }
    }
}
