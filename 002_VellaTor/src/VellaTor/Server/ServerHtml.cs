/*
 * Builds the relay's public HTML and serves its static pages. Prebuilt pages are read from the
 * app's web folder. The download page guesses the visitor's platform from the User-Agent and
 * architecture client hints. Install pages cover one platform each. The changelog is rendered from
 * markdown, and a fixed account-deletion page is returned as a string. The download and install
 * pages share the same steps: an availability check decides whether a direct download exists, a
 * WindowsStoreChannel decides whether a Store button is added, FirstLaunchCard adds platform
 * instructions, and CopyScript wires the copy buttons. Localized text comes from a
 * SiteLocaleCatalog page, wrapped for the instruction builders in InstructionText.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.AspNetCore.Http;
using VellaTor.Core;
using static VellaTor.Server.ServerHelpers;

namespace VellaTor.Server;

/// <summary>HTML pages served by the relay: download, install, and changelog.</summary>
internal static class ServerHtml
{
    /// <summary>
    /// A plain verbatim string, not interpolated, so its CSS braces are single; it is inserted into
    /// the interpolated pages as a value, where they are not parsed again. The install-page chooser
    /// repeats this CSS inline, so a style change has to be made in both places.
    /// </summary>
    private const string PageStyles = @"<style>
  *, *::before, *::after { box-sizing: border-box; margin: 0; padding: 0; }
  :root {
    --bg: #0d0f12;
    --surface: #161a1f;
    --border: #252a31;
    --accent: #4f8ef7;
    --accent-hover: #3a7ae8;
    --text: #e2e6ea;
    --muted: #8b95a1;
    --radius: 10px;
  }
  body {
    background: var(--bg);
    color: var(--text);
    font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
    min-height: 100vh;
    display: flex;
    flex-direction: column;
    align-items: center;
    padding: 48px 16px 64px;
  }
  .logo { font-size: 1.6rem; font-weight: 700; letter-spacing: -0.5px; color: var(--text); margin-bottom: 8px; }
  .logo a { color: inherit; text-decoration: none; }
  .logo span { color: var(--accent); }
  .tagline { color: var(--muted); font-size: 0.95rem; font-weight: 400; margin-top: 0; margin-bottom: 48px; text-align: center; }
  .card {
    background: var(--surface);
    border: 1px solid var(--border);
    border-radius: var(--radius);
    padding: 36px 32px;
    width: 100%;
    max-width: 520px;
    margin-bottom: 24px;
  }
  .version-badge {
    display: inline-block;
    background: #1e2a3a;
    color: var(--accent);
    font-size: 0.78rem;
    font-weight: 600;
    padding: 3px 10px;
    border-radius: 20px;
    margin-bottom: 20px;
    border: 1px solid #2a3f5f;
  }
  .platform-label { font-size: 0.8rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.8px; margin-bottom: 12px; }
  .btn-primary {
    display: block;
    width: 100%;
    padding: 14px 24px;
    background: var(--accent);
    color: #fff;
    font-size: 1rem;
    font-weight: 600;
    text-decoration: none;
    border-radius: var(--radius);
    text-align: center;
    transition: background 0.15s;
  }
  .btn-primary:hover { background: var(--accent-hover); }
  .btn-secondary {
    display: block; width: 100%; padding: 12px 24px; margin-top: 10px;
    color: var(--accent); border: 1px solid var(--accent); border-radius: var(--radius);
    text-align: center; text-decoration: none; font-weight: 600;
  }
  .btn-secondary:hover { background: #15243a; }
  .btn-disabled, .btn-disabled:hover {
    background: #1b2128; color: var(--muted);
    border: 1px dashed var(--border); cursor: not-allowed;
  }
  .note { color: var(--muted); font-size: 0.85rem; margin-top: 12px; }
  .release-notes { margin-top: 20px; padding-top: 20px; border-top: 1px solid var(--border); }
  .release-notes h3 { font-size: 0.85rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.8px; margin-bottom: 8px; }
  .release-notes p { font-size: 0.9rem; color: var(--text); line-height: 1.55; white-space: pre-line; }
  .other-card h2 { font-size: 0.85rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.8px; margin-bottom: 14px; }
  .other-card ul { list-style: none; }
  .other-card li { margin-bottom: 10px; }
  .other-link { color: var(--accent); text-decoration: none; font-size: 0.95rem; }
  .other-link:hover { text-decoration: underline; }
  .other-link .muted { color: var(--muted); }
  .other-unavailable { color: var(--muted); cursor: default; }
  .other-unavailable:hover { text-decoration: none; }
  .steps-heading { font-size: 0.85rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.8px; margin-bottom: 20px; }
  .steps { list-style: none; display: flex; flex-direction: column; gap: 16px; }
  .step { display: flex; align-items: flex-start; gap: 16px; }
  .step-num {
    flex-shrink: 0;
    width: 28px; height: 28px;
    border-radius: 50%;
    background: #1e2a3a;
    border: 1px solid #2a3f5f;
    color: var(--accent);
    font-size: 0.82rem;
    font-weight: 700;
    display: flex; align-items: center; justify-content: center;
  }
  .step-body { padding-top: 4px; }
  .step-title { font-size: 0.95rem; font-weight: 600; color: var(--text); margin-bottom: 2px; }
  .step-desc { font-size: 0.85rem; color: var(--muted); line-height: 1.5; }
  .step-desc strong { color: var(--text); }
  .steps-note { margin-top: 18px; padding-top: 16px; border-top: 1px solid var(--border); font-size: 0.83rem; color: var(--muted); line-height: 1.5; }
  .footer { color: var(--muted); font-size: 0.82rem; margin-top: 24px; text-align: center; }
  .footer a { color: var(--accent); text-decoration: none; }
  .footer a:hover { text-decoration: underline; }
  .mac-note { border-color: #3a3320; background: linear-gradient(180deg, #1a1710 0%, var(--surface) 70%); }
  .mac-desc { font-size: 0.85rem; color: var(--muted); line-height: 1.5; margin-bottom: 18px; }
  /* Ordinary links, laid out as a row. Without this the switcher
     inherits the default <ul> and renders as overlapping bullets. */
  .language-switcher { margin: 0 0 22px; }
  .language-switcher ul { list-style: none; margin: 0; padding: 0; display: flex; gap: 14px; justify-content: center; flex-wrap: wrap; }
  .language-switcher a { font-size: 0.85rem; color: var(--muted); text-decoration: none; }
  .language-switcher a:hover { text-decoration: underline; }
  .language-switcher a.is-current { color: var(--text); font-weight: 600; }
  /* A disclosure, not decoration: it marks copy whose language
     differs from the page, or a boundary the beta cannot promise. */
  .lang-note { font-size: 0.8rem; color: var(--muted); font-style: italic; }
  .beta-note { border-left: 2px solid var(--muted); padding-left: 10px; }
  .beta-note a, .lang-note a { color: inherit; }
  .mac-desc strong { color: var(--text); }
  .mac-cmd {
    display: block; margin-top: 8px; padding: 9px 12px;
    background: #0d0f12; border: 1px solid var(--border); border-radius: 7px;
    font-family: ui-monospace, SFMono-Regular, Menlo, monospace;
    font-size: 0.8rem; color: #cdd6e0; word-break: break-all;
  }
  .oneliner-row { display: flex; gap: 8px; align-items: stretch; margin-top: 8px; }
  .oneliner-row .mac-cmd { flex: 1; margin-top: 0; }
  .copy-btn {
    flex-shrink: 0; padding: 0 14px; border-radius: 7px; cursor: pointer;
    border: 1px solid #2a3f5f; background: #1e2a3a; color: var(--accent);
    font-size: 0.8rem; font-weight: 600;
  }
  .copy-btn:hover { background: #24344a; }
  .copy-btn.copied { color: #7ee0a0; border-color: #2f5f3f; background: #16281c; }
  .install-back { display: inline-block; margin-top: 8px; color: var(--accent); text-decoration: none; font-size: 0.9rem; }
  .install-back:hover { text-decoration: underline; }
  @media (max-width: 540px) { .card { padding: 24px 18px; } }
</style>";

    /// <summary>
    /// Language of the manifest's release notes and summary. It is compared with the page's
    /// HtmlLang to decide whether notes get an English-only marker and whether structured data
    /// carries a description. The default download overload also uses it as its locale code.
    /// </summary>
    internal const string ReleaseNotesLanguage = "en";

    /// <summary>
    /// Fixed target of every Store button on the download and install pages; no version or locale
    /// is ever appended to it.
    /// </summary>
    internal const string StoreListingUrl = "https://apps.microsoft.com/detail/STORE_PRODUCT_ID";

    /// <summary>
    /// Markdown the changelog page falls back to when the changelog file is missing or cannot be
    /// read; it goes through the same ParseMarkdownToHtml as file contents.
    /// </summary>
    private const string FallbackChangelog = "# Changelog\n\n## v0.2.0-beta — 2026-05-28\n\n- Device-to-device file sync through a temporary relay\n- Resumable chunked uploads/downloads\n- Delta sync for bandwidth efficiency\n- Clipboard sync between devices\n- Remote file access from any device\n- One-time invite links for device pairing\n- Auto-update checking with in-app banner\n- Windows installer with protocol handler\n- Android app (beta)\n- Prometheus metrics and Grafana dashboards\n- SQLite migration framework\n- Server error tracking and diagnostics\n\n## v0.1.0-alpha\n\n- Initial prototype with basic file sync";

    /// <summary>
    /// Serves web/join/index.html from the application base directory as UTF-8 HTML, or a 404 whose
    /// JSON body names the missing page.
    /// </summary>
    internal static IResult GetJoinPage()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "web", "join", "index.html");
        // The existence check runs on every request, so the result follows whatever is on disk at
        // that moment rather than at start-up.
        return File.Exists(path)
            ? Results.File(path, "text/html; charset=utf-8")
            : Results.NotFound(new { error = "join_page_not_found" });
    }

    /// <summary>
    /// Same pattern as the join page, for the web/a folder, with its own error code in the 404
    /// body.
    /// </summary>
    internal static IResult GetAuthLinkPage()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "web", "a", "index.html");
        return File.Exists(path)
            ? Results.File(path, "text/html; charset=utf-8")
            : Results.NotFound(new { error = "auth_page_not_found" });
    }


    /// <summary>
    /// Same pattern for the waitlist page; only the folder and the error code differ.
    /// </summary>
    internal static IResult GetWaitlistPage()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "web", "waitlist", "index.html");
        return File.Exists(path)
            ? Results.File(path, "text/html; charset=utf-8")
            : Results.NotFound(new { error = "waitlist_page_not_found" });
    }

    /// <summary>
    /// Same pattern, one folder deeper (legal/privacy), reporting privacy_page_not_found when
    /// absent.
    /// </summary>
    internal static IResult GetWaitlistPrivacyPage()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "web", "legal", "privacy", "index.html");
        return File.Exists(path)
            ? Results.File(path, "text/html; charset=utf-8")
            : Results.NotFound(new { error = "privacy_page_not_found" });
    }

    /// <summary>
    /// Renders release notes as plain encoded text, never as markdown. The .release-notes p rule
    /// (white-space: pre-line) keeps the manifest's line breaks visible without any br tags.
    /// </summary>
    private static string ReleaseNotesBody(
        string releaseNotes,
        SiteLocale locale,
        InstructionText text)
    {
        string encoded = HttpUtility.HtmlEncode(releaseNotes);
        // HtmlLang is compared with ReleaseNotesLanguage by exact, case-sensitive string equality.
        if (locale.HtmlLang == ReleaseNotesLanguage)
        {
            return "<p>" + encoded + "</p>";
        }

        // Non-English pages get a localized note first, then the notes paragraph marked lang="en"
        // so browsers and screen readers treat it as English. For example, HtmlLang "de" yields
        // two paragraphs, while "en" yields the single plain paragraph above.
        return $"<p class=\"lang-note\">{text["releaseNotes.englishOnly"]}</p>" +
            "<p lang=\"" + ReleaseNotesLanguage + "\">" + encoded + "</p>";
    }

    // Structured data uses manifest text only in its single localized language.
    private static readonly IReadOnlyDictionary<string, string> StructuredDataOperatingSystems =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["win-x64"] = "Windows",
            ["osx-arm64"] = "macOS",
            ["osx-x64"] = "macOS",
            ["linux-x64"] = "Linux",
            ["linux-arm64"] = "Linux",
            ["android"] = "Android"
        };

    /// <summary>
    /// Produces a JSON-LD SoftwareApplication script element for the download page head, or an
    /// empty string when none of the available platforms maps to an operating system name.
    /// </summary>
    internal static string SoftwareApplicationJsonLd(
        ReleaseManifest release,
        IReadOnlyList<string> availablePlatformIds,
        string language,
        string canonical)
    {
        // RIDs missing from the table are dropped, then names are deduplicated and sorted
        // ordinally. For example, win-x64, osx-arm64 and osx-x64 give Windows, macOS, macOS;
        // Distinct leaves two names. Ordinal order puts Windows first because uppercase letters
        // sort before lowercase.
        string[] operatingSystems = availablePlatformIds
            .Where(StructuredDataOperatingSystems.ContainsKey)
            .Select(id => StructuredDataOperatingSystems[id])
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();

        // Anonymous property names become JSON keys as written. C# identifiers cannot hold '@', so
        // context and type are renamed after serialization. description is null unless the page
        // language is English, which keeps the English summary from being labelled with another
        // inLanguage.
        var data = new
        {
            context = "https://schema.org",
            type = "SoftwareApplication",
            name = "Pelverel",
            applicationCategory = "UtilitiesApplication",
            softwareVersion = release.Version,
            datePublished = release.DatePublished,
            dateModified = release.DateModified,
            inLanguage = language,
            url = canonical,
            operatingSystem = operatingSystems,
            description = language == ReleaseNotesLanguage ? release.Summary : null,
            Offer = new { type = "Offer", price = "0", priceCurrency = "USD" }
        };

        // With WhenWritingNull, a null description (and any null date) is left out of the JSON
        // instead of being written as null.
        var options = new System.Text.Json.JsonSerializerOptions
        {
            DefaultIgnoreCondition =
                System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
        string json = System.Text.Json.JsonSerializer
            .Serialize(data, options)
            .Replace("\"context\":", "\"@context\":", StringComparison.Ordinal)
            .Replace("\"type\":", "\"@type\":", StringComparison.Ordinal)
            .Replace("<", "\\u003c", StringComparison.Ordinal);
        // An empty operating system list suppresses the whole element even though the JSON was
        // already built.
        return operatingSystems.Length == 0
            ? string.Empty
            : "<script type=\"application/ld+json\">" + json + "</script>";
    }

    /// <summary>
    /// Default overload: the English download page from the shared catalog, with no Store channel
    /// given. The null-forgiving operator assumes the catalog has that page; if it returns null,
    /// the first use of page in the main overload throws.
    /// </summary>
    internal static string GetDownloadPage(
        HttpContext context,
        string userAgent,
        string downloadsDir,
        ReleaseManifest release)
        => GetDownloadPage(
            context,
            userAgent,
            downloadsDir,
            release,
            SiteLocales.Catalog.Page("download", ReleaseNotesLanguage)!,
            SiteLocales.Catalog,
            null);

    /// <summary>
    /// Builds the download page for one request. It detects the platform, checks availability and
    /// picks the primary button, which the Store offer may then rearrange. It then adds the
    /// first-launch card, release notes, the all-platforms list, structured data and the arm64
    /// upgrade script. It also sets the Accept-CH response header, so it has to run before the
    /// response starts.
    /// </summary>
    internal static string GetDownloadPage(
        HttpContext context,
        string userAgent,
        string downloadsDir,
        ReleaseManifest release,
        SiteCorePage page,
        SiteLocaleCatalog catalog,
        WindowsStoreChannel? storeChannel = null)
    {
        // The locale supplies the html lang attribute and decides how release notes are marked.
        SiteLocale locale = catalog.Locale(page.LocaleCode);
        // Read on every request and passed, possibly null, to every availability and URL helper
        // below, so all of them see the same setting.
        string downloadUrlTemplate =
            Environment.GetEnvironmentVariable("VELLATOR_DOWNLOAD_URL_TEMPLATE");
        // Version and notes come from the same manifest instance, so the badge, URLs and notes
        // always describe one release.
        string latestVersion = release.Version;
        string releaseNotes = release.ReleaseNotes;
        // Browsers on Apple Silicon still report an Intel Mac in the UA string,
        // so the architecture hint decides the card. A missing hint leaves the
        // UA fallback in place.
        context.Response.Headers["Accept-CH"] = DownloadClientHintsHeader;
        // Lowercased once so every substring test below is case-insensitive.
        string ua = userAgent.ToLowerInvariant();

        // The label is shown to the visitor; the id is a RID that drives availability checks,
        // download URLs, the first-launch card and the upgrade script.
        string platformLabel;
        string platformId;
        // Android is tested first because Android user agents also contain "linux"; in the other
        // order they would get the Linux card.
        if (ua.Contains("android"))
        {
            platformLabel = "Android";
            platformId = "android";
        }
        else if (ua.Contains("iphone") || ua.Contains("ipad") || ua.Contains("ios"))
        {
            // iPhone and iPad agents contain "like Mac OS X", so this test has to come before the
            // macOS branch.
            platformLabel = "iOS";
            platformId = "ios";
        }
        else if (ua.Contains("mac os x") || ua.Contains("macintosh"))
        {
            // Worked cases: hint arch "arm" with bitness "64" gives Apple Silicon. An "x86" hint
            // sets macHint, so the UA is ignored and the card is Intel. With no hint, a UA
            // containing "arm" gives Apple Silicon. With no hint and no "arm", the card is Intel.
            bool arm = IsArm64ClientHint(context, out bool macHint)
                || (!macHint && ua.Contains("arm"));
            // Label and RID are chosen from the same flag so they cannot disagree.
            platformLabel = arm ? "macOS (Apple Silicon)" : "macOS (Intel)";
            platformId = arm ? "osx-arm64" : "osx-x64";
        }
        else if (ua.Contains("linux"))
        {
            // .NET runs on linux-arm64 hosts (Raspberry Pi, ARM servers); the card
            // must follow the architecture the page was opened on, like macOS above.
            bool arm = IsArm64ClientHint(context, out bool linuxHint)
                || (!linuxHint && (ua.Contains("aarch64") || ua.Contains("arm64") || ua.Contains("armv8")));
            // Same rule as macOS: an x86 hint overrides the UA. Without hints, only "aarch64",
            // "arm64" or "armv8" select arm64, so a 32-bit "armv7l" agent falls through to the x64
            // card.
            platformLabel = arm ? "Linux (arm64)" : "Linux (x64)";
            platformId = arm ? "linux-arm64" : "linux-x64";
        }
        else
        {
            // Anything that matched none of the tests above, including empty agents and crawlers,
            // gets the Windows card.
            platformLabel = "Windows";
            platformId = "win-x64";
        }

        // Encoded once here and reused as placeholder values. catalog.Text results are
        // interpolated into the markup as they are returned.
        string encodedVersion = HttpUtility.HtmlEncode(latestVersion);
        string encodedPlatform = HttpUtility.HtmlEncode(platformLabel);

        // iOS is decided before availability: the coming-soon branch wins whatever hasDownload
        // says.
        bool isIos = platformId == "ios";
        // True only when the manifest publishes an artifact for this RID and the download itself
        // can be served.
        bool hasDownload = IsPlatformAvailable(release, downloadUrlTemplate, downloadsDir, platformId);

        string primaryButton;
        // Three outcomes: iOS gets a disabled coming-soon button, an available platform gets a
        // real link, and anything else gets a disabled unavailable button with a note.
        if (isIos)
        {
            // A span rather than a link, so nothing on the main card is clickable for iOS.
            primaryButton = $"<span class=\"btn-primary btn-disabled\">{catalog.Text(page, "primary.comingSoon", ("platform", encodedPlatform))}</span>" +
                $"<p class=\"note\">{catalog.Text(page, "primary.comingSoonNote")}</p>";
        }
        else if (hasDownload)
        {
            // This page uses the request-aware resolver with the HttpContext; the install page
            // uses ResolveDownloadUrl without a context.
            primaryButton = $"<a href=\"{ResolveDownloadUrlForRequest(context, downloadUrlTemplate, platformId, latestVersion)}\" class=\"btn-primary\">{catalog.Text(page, "primary.download", ("platform", encodedPlatform))}</a>";
        }
        else
        {
            // Both texts receive the platform and the version, so the note can name the release
            // that has no build.
            primaryButton = $"<span class=\"btn-primary btn-disabled\">{catalog.Text(page, "primary.unavailable", ("platform", encodedPlatform), ("version", encodedVersion))}</span>" +
                $"<p class=\"note\">{catalog.Text(page, "primary.unavailableNote", ("platform", encodedPlatform), ("version", encodedVersion))}</p>";
        }

        // Offer the Store listing where one exists. When the Store is preferred
        // or no direct download exists it leads; otherwise it is a secondary link
        // beside the direct download.
        WindowsStoreChannel channel = storeChannel ?? WindowsStoreChannel.FromLiveVersion(null);
        // A fixed current version of 0.0.0 is passed because a page visitor has no installed copy
        // to compare against.
        WindowsStoreUpdateChoice storeOffer = channel.Evaluate(platformId, currentVersion: "0.0.0", latestVersion);
        // When no Store is offered, the primary button chosen above is left exactly as built.
        if (storeOffer.OfferStore)
        {
            // HtmlEncode returns null for null input, so a missing Store version becomes empty
            // text rather than null.
            string storeVersion = HttpUtility.HtmlEncode(storeOffer.StoreVersion) ?? string.Empty;
            // The Store button is always built here, but it is used only when the Store leads.
            string storeButton =
                $"<a href=\"{StoreListingUrl}\" class=\"btn-primary\">{catalog.Text(page, "primary.microsoftStore")}</a>";
            // The direct installer link appears only when a direct download exists.
            string directButton = hasDownload
                ? $"<a href=\"{ResolveDownloadUrlForRequest(context, downloadUrlTemplate, platformId, latestVersion)}\" class=\"btn-secondary\">{catalog.Text(page, "primary.directInstaller")}</a>"
                : string.Empty;
            // Store preferred gives the Store button first, with the direct link below it and a
            // choice note. No direct download gives the Store button alone with the note,
            // replacing the unavailable message built above. Otherwise the direct download keeps
            // the lead and the Store follows as a secondary link.
            if (storeOffer.PreferStore || !hasDownload)
            {
                // Assignment, not append: the earlier primary markup is replaced entirely.
                primaryButton = storeButton + directButton +
                    "<p class=\"note\">" + catalog.Text(page, "primary.windowsChoiceNote") + "</p>";
            }
            else
            {
                // Appended after the existing direct button, with a note that compares the Store
                // and direct versions.
                primaryButton +=
                    $"<a href=\"{StoreListingUrl}\" class=\"btn-secondary\">{catalog.Text(page, "primary.microsoftStoreVersion", ("version", storeVersion))}</a>" +
                    $"<p class=\"note\">{catalog.Text(page, "primary.storeBehindNote", ("storeVersion", storeVersion), ("directVersion", encodedVersion))}</p>";
            }
        }

        // Built from the same page as the rest of the download page, so the instruction cards use
        // the page's locale.
        InstructionText instructionText = new(catalog, page);
        // Requests through the fallback ingress get a different base URL for the one-liner
        // installer commands in the macOS and Windows cards.
        string relayBase = ServerHelpers.IsFallbackIngressRequest(context)
            ? "https://sync.fallback-relay.example"
            : "https://vellator.com";
        // Built only when a direct download exists, so the instructions never describe an artifact
        // the visitor cannot get. The .deb link is computed for any platform, but only the Linux
        // cards use it.
        string firstLaunchCard = hasDownload
            ? FirstLaunchCard(platformId, latestVersion, DebHref(downloadUrlTemplate, downloadsDir, platformId, latestVersion), instructionText, relayBase)
            : string.Empty;

        // Null, empty or whitespace-only notes drop the whole section, heading included.
        string releaseNotesSection = string.IsNullOrWhiteSpace(releaseNotes)
            ? string.Empty
            : $"<div class=\"release-notes\"><h3>{catalog.Text(page, "releaseNotes.heading")}</h3>{ReleaseNotesBody(releaseNotes, locale, instructionText)}</div>";

        // RIDs in DownloadPlatforms order; this list feeds only the structured data. The loop
        // below checks each platform's availability again on its own.
        string[] availablePlatformIds = DownloadPlatforms
            .Where(item => IsPlatformAvailable(release, downloadUrlTemplate, downloadsDir, item.Rid))
            .Select(item => item.Rid)
            .ToArray();

        // Holds one list item per DownloadPlatforms entry, in table order.
        var otherLinks = new System.Text.StringBuilder();
        // Unavailable platforms still get a link; the difference is a muted suffix that names the
        // version.
        foreach (var (name, pid) in DownloadPlatforms)
        {
            // The name is encoded before the raw suffix markup is concatenated, so only the name
            // is escaped and the span stays real HTML.
            string encodedName = HttpUtility.HtmlEncode(name);
            otherLinks.Append(IsPlatformAvailable(release, downloadUrlTemplate, downloadsDir, pid)
                ? OtherLink(pid, encodedName, page, catalog, instructionText)
                : OtherLink(pid, encodedName + " <span class=\"muted\">&#8212; " + catalog.Text(page, "otherPlatformUnavailable", ("version", encodedVersion)) + "</span>", page, catalog, instructionText));
        }

        // Home route for the page's locale, falling back to the site root when the catalog has no
        // home page for it.
        string startChatHref = catalog.Page("home", page.LocaleCode)?.Route ?? "/";
        // Canonical URL and language come from the same page and locale as the visible text, so
        // the structured data describes this exact page.
        string structuredData = SoftwareApplicationJsonLd(
            release,
            availablePlatformIds,
            locale.HtmlLang,
            SiteLocaleCatalog.Canonical(page));
        string languageSwitcher = catalog.LanguageSwitcher(page);

        // Only an x64 card whose arm64 counterpart is also available gets the browser-side upgrade
        // script. Every other platform, including the arm64 ones, gets none. The platform text
        // here is a literal, so it is passed without encoding.
        string archMismatchScript = platformId switch
        {
            "osx-x64" when IsPlatformAvailable(release, downloadUrlTemplate, downloadsDir, "osx-arm64") =>
                Arm64UpgradeScript(
                    ResolveDownloadUrlForRequest(context, downloadUrlTemplate, "osx-arm64", latestVersion),
                    catalog.Text(page, "primary.download", ("platform", "macOS (Apple Silicon)")),
                    isLinux: false), // macOS labels ride on the href; Linux tabs need a command switch too
            "linux-x64" when IsPlatformAvailable(release, downloadUrlTemplate, downloadsDir, "linux-arm64") =>
                Arm64UpgradeScript(
                    ResolveDownloadUrlForRequest(context, downloadUrlTemplate, "linux-arm64", latestVersion),
                    catalog.Text(page, "primary.download", ("platform", "Linux (arm64)")),
                    isLinux: true),
            _ => string.Empty
        };

        // An interpolated verbatim string: literal quotes are doubled and every braced part is a
        // C# expression. The iOS item is always added after the platform list with href "#". The
        // scripts sit at the end of body, so the markup exists when they run. The upgrade script's
        // querySelector finds the main card's button because that card comes before any
        // first-launch card.
        return $@"<!DOCTYPE html>
<html lang=""{locale.HtmlLang}"">
<head>
  <meta charset=""utf-8"">
  <meta name=""viewport"" content=""width=device-width, initial-scale=1"">
  <title>{catalog.Text(page, "page.title", ("version", encodedVersion))}</title>
  <meta name=""description"" content=""{catalog.Text(page, "page.description")}"">
  <meta name=""robots"" content=""index, follow"">
  {catalog.HeadLinks(page)}
  <meta property=""og:type"" content=""website"">
  <meta property=""og:title"" content=""{catalog.Text(page, "page.socialTitle", ("version", encodedVersion))}"">
  <meta property=""og:description"" content=""{catalog.Text(page, "page.socialDescription")}"">
  <meta property=""og:url"" content=""{SiteLocaleCatalog.Canonical(page)}"">
  <meta property=""og:site_name"" content=""Pelverel"">
  <meta name=""twitter:card"" content=""summary"">
  <meta name=""twitter:title"" content=""{catalog.Text(page, "page.socialTitle", ("version", encodedVersion))}"">
  <meta name=""twitter:description"" content=""{catalog.Text(page, "page.socialDescription")}"">
  {structuredData}
  {PageStyles}
</head>
<body>
  <p class=""logo"">Tether<span>Bay</span></p>
  <p class=""tagline"">{catalog.Text(page, "tagline")}</p>
  {languageSwitcher}
  <div class=""card"">
    <span class=""version-badge"">v{encodedVersion}</span>
    <p class=""platform-label"">{catalog.Text(page, "platformLabel")}</p>
    {primaryButton}
    {releaseNotesSection}
  </div>
  {firstLaunchCard}
  <div class=""card"">
    <p class=""steps-heading"">{catalog.Text(page, "steps.heading")}</p>
    <ol class=""steps"">
      <li class=""step"">
        <span class=""step-num"">1</span>
        <div class=""step-body"">
          <p class=""step-title"">{catalog.Text(page, "steps.1.title")}</p>
          <p class=""step-desc"">{catalog.Text(page, "steps.1.description")}</p>
        </div>
      </li>
      <li class=""step"">
        <span class=""step-num"">2</span>
        <div class=""step-body"">
          <p class=""step-title"">{catalog.Text(page, "steps.2.title")}</p>
          <p class=""step-desc"">{catalog.Text(page, "steps.2.description")}</p>
        </div>
      </li>
      <li class=""step"">
        <span class=""step-num"">3</span>
        <div class=""step-body"">
          <p class=""step-title"">{catalog.Text(page, "steps.3.title")}</p>
          <p class=""step-desc"">{catalog.Text(page, "steps.3.description")}</p>
        </div>
      </li>
    </ol>
    <p class=""steps-note"">{catalog.Text(page, "steps.note")}</p>
  </div>
  <div class=""card other-card"">
    <h2>{catalog.Text(page, "allPlatforms.heading")}</h2>
    <ul>
      {otherLinks}
      <li><a href=""#"" class=""other-link"" style=""color:var(--muted);cursor:default;"">{catalog.Text(page, "ios.comingSoon")}</a></li>
    </ul>
  </div>
  <p class=""footer"">
    <a href=""/changelog"">{catalog.Text(page, "footer.changelog")}</a> &nbsp;&middot;&nbsp;
    <a href=""{startChatHref}"">{catalog.Text(page, "footer.home")}</a>
  </p>
  <script src=""/assets/acquisition.js""></script>
  <script>if (window.VellaTorAcquisition) window.VellaTorAcquisition.init(window);</script>
  {CopyScript(instructionText)}
  {archMismatchScript}
</body>
</html>";
    }

    // A platform counts as available when the manifest publishes an artifact
    // for it and the download itself can be served.
    private static bool IsPlatformAvailable(
        ReleaseManifest release,
        string? downloadUrlTemplate,
        string downloadsDir,
        string platformId)
        => release.Platforms.Any(item => item.Id == platformId && item.Status == "published" && item.Artifact is not null)
            && IsDownloadAvailable(downloadUrlTemplate, downloadsDir, platformId, release.Version);

    // Client Hints for the download page, sent via Accept-CH.
    internal const string DownloadClientHintsHeader = "Sec-CH-UA-Arch, Sec-CH-UA-Bitness, Sec-CH-UA-Platform";

    // True only when a client-hint architecture value positively identifies a
    // 64-bit ARM client. Arch "arm" can occur on 32-bit ARM (armv7l), where the
    // UA fallback's "arm" check would wrongly pick the Apple Silicon install.
    private static bool IsArm64ClientHint(HttpContext context, out bool hintPresent)
    {
        // Set before any check so every return leaves a defined value.
        hintPresent = false;
        var headers = context.Request.Headers;
        // Hint values arrive as quoted strings, for example "arm" with its quotes; trimming spaces
        // and quotes gives arm. A missing header becomes an empty string.
        string arch = headers["Sec-CH-UA-Arch"].FirstOrDefault()?.Trim().Trim('"').Trim().ToLowerInvariant() ?? string.Empty;
        // Bitness is normalised the same way, so a quoted "64" compares equal to 64.
        string bitness = headers["Sec-CH-UA-Bitness"].FirstOrDefault()?.Trim().Trim('"').Trim().ToLowerInvariant() ?? string.Empty;
        // Example: arch "arm" with bitness "32" marks the hint present and returns false, so
        // callers also skip the UA fallback. An absent bitness counts as 64-bit.
        if (arch is "arm" or "arm64" or "aarch64")
        {
            hintPresent = true;
            return string.IsNullOrEmpty(bitness) || bitness == "64";
        }

        // A recognised x86 hint is a present but negative answer; it stops callers from falling
        // back to an "arm" match in the UA.
        if (arch is "x86" or "x86_64" or "amd64")
        {
            hintPresent = true;
            return false;
        }

        // A missing or unrecognised arch leaves hintPresent false, so callers fall back to the
        // User-Agent.
        return false;
    }

    // Without a client hint the server falls back to the x64 card, so the page
    // refines it in the browser via User-Agent Client Hints. Browsers without
    // the JavaScript API simply keep the server-detected label.
    private static string Arm64UpgradeScript(string armUrl, string armLabelHtml, bool isLinux)
    {
        // The label comes back from the catalog as HTML. It is decoded because the script assigns
        // it through textContent, which would show entities such as &amp; literally.
        string armLabel = HttpUtility.HtmlDecode(armLabelHtml);
        // JSON serialization turns the URL and label into valid JavaScript string literals, so
        // quotes or backslashes in them cannot break the script.
        string jsUrl = System.Text.Json.JsonSerializer.Serialize(armUrl);
        string jsLabel = System.Text.Json.JsonSerializer.Serialize(armLabel);

        // The Linux cards show x64 commands, so an upgrade must rewrite them or
        // the primary button would download an arm64 package while the visible
        // command stays x86_64.
        string commandSwitch = isLinux
            ? "document.querySelectorAll('.mac-cmd').forEach(function(el){if(el.textContent){el.textContent=el.textContent.replace(/linux-x64/g,'linux-arm64').replace(/_amd64\\.deb/g,'_arm64.deb');}});"
            : string.Empty;

        // The script returns at once when the high-entropy hints API is missing. Otherwise it asks
        // for architecture and bitness, and on ARM with 64 or empty bitness it rewrites the first
        // primary button's href and text, then runs the Linux command rewrite. A rejected promise
        // is swallowed, leaving the server's card. Braces are doubled because the string is
        // interpolated.
        return $@"<script>
  (function () {{
    if (!navigator.userAgentData || typeof navigator.userAgentData.getHighEntropyValues !== 'function') return;
    navigator.userAgentData.getHighEntropyValues(['architecture', 'bitness']).then(function (v) {{
      if (!v) return;
      var arch = (v.architecture || '').toLowerCase();
      var bitness = (v.bitness || '').toLowerCase();
      if ((arch === 'arm' || arch === 'arm64' || arch === 'aarch64') && (!bitness || bitness === '64')) {{
        var btn = document.querySelector('.card a.btn-primary');
        if (btn) {{
          btn.setAttribute('href', {jsUrl});
          btn.textContent = {jsLabel};
        }}
        {commandSwitch}
      }}
    }}).catch(function () {{}});
  }})();
</script>";
    }


    /// <summary>Maps an install slug/platform id to a (RID, label) pair.</summary>
    private static (string platformId, string platformLabel) ResolvePlatform(string slug) =>
        (slug ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "windows" or "win-x64" or "win" or "win64" =>
                ("win-x64", "Windows"),
            "mac" or "osx" or "macos" or "osx-arm64" or "macos-arm64" or "apple-silicon" =>
                ("osx-arm64", "macOS (Apple Silicon)"),
            "osx-x64" or "mac-intel" or "macos-intel" =>
                ("osx-x64", "macOS (Intel)"),
            "linux" or "linux-x64" =>
                ("linux-x64", "Linux (x64)"),
            "linux-arm64" or "linux-aarch64" or "arm64" or "aarch64" =>
                ("linux-arm64", "Linux (arm64)"),
            "android" or "apk" =>
                ("android", "Android"),
            "ios" or "iphone" or "ipad" =>
                ("ios", "iOS"),
            _ =>
                (string.Empty, string.Empty)
        };

    /// <summary>
    /// Builds the Linux instructions: a one-liner card, then manual tarball steps whose file names
    /// embed the version and RID. When a .deb link exists, a third card with the package button and
    /// apt command follows.
    /// </summary>
    private static string LinuxCard(string rid, string version, string debHref, InstructionText text)
    {
        // Get fills the brand and destination placeholders in the localized description.
        string fastDescription = text.Get(
            "firstLaunch.linux.fast.description",
            ("brand", "Pelverel"),
            ("destination", "~/.local/opt/Pelverel"));

        // The code element's id "oneliner" is what the copy button passes to tbCopy. Only one
        // first-launch card is rendered per page, so the id is unique. A version of 0.2.0-beta on
        // linux-x64 gives an archive name ending in -0.2.0-beta-linux-x64.tar.gz.
        string manualSection = $@"<div class=""card mac-note"">
  <p class=""steps-heading"">{text["firstLaunch.linux.fast.heading"]}</p>
  <p class=""mac-desc"">{fastDescription}</p>
  <div class=""oneliner-row"">
    <code class=""mac-cmd"" id=""oneliner"">curl -fsSL https://vellator.com/get.sh | sh</code>
    <button type=""button"" class=""copy-btn"" onclick=""tbCopy('oneliner', this)"">{text["ui.copy"]}</button>
  </div>
  <p class=""mac-desc"" style=""margin-top:14px;margin-bottom:0;"">{text["firstLaunch.linux.fast.manualHint"]}</p>
</div>
<div class=""card mac-note"">
  <p class=""steps-heading"">{text["firstLaunch.linux.manual.heading"]}</p>
  <p class=""mac-desc"">{text["firstLaunch.linux.manual.description"]}</p>
  <ol class=""steps"">
    <li class=""step"">
      <span class=""step-num"">A</span>
      <div class=""step-body"">
        <p class=""step-title"">{text["firstLaunch.linux.a.title"]}</p>
        <p class=""step-desc"">{text["firstLaunch.linux.a.description"]}</p>
        <code class=""mac-cmd"">tar -xzf Pelverel-{version}-{rid}.tar.gz</code>
      </div>
    </li>
    <li class=""step"">
      <span class=""step-num"">B</span>
      <div class=""step-body"">
        <p class=""step-title"">{text["firstLaunch.linux.b.title"]}</p>
        <p class=""step-desc"">{text["firstLaunch.linux.b.description"]}</p>
        <code class=""mac-cmd"">./Pelverel-{version}-{rid}/Pelverel</code>
      </div>
    </li>
  </ol>
</div>";

        // Without a .deb link only the one-liner and tarball cards are returned.
        if (string.IsNullOrEmpty(debHref))
        {
            return manualSection;
        }

        // Debian names the x64 architecture amd64. For example, version 0.2.0-beta gives
        // pelverel_0.2.0-beta_amd64.deb on linux-x64 and pelverel_0.2.0-beta_arm64.deb on
        // linux-arm64.
        string arch = rid == "linux-arm64" ? "arm64" : "amd64";
        // The button label and the apt command use the same arch value, so they cannot disagree.
        string debSection = $@"<div class=""card mac-note"">
  <p class=""steps-heading"">{text["firstLaunch.linux.deb.heading"]}</p>
  <p class=""mac-desc"">{text["firstLaunch.linux.deb.description"]}</p>
  <a href=""{debHref}"" class=""btn-primary"" style=""margin-top:4px;"">{text.Get("firstLaunch.linux.deb.button", ("arch", arch))}</a>
  <code class=""mac-cmd"" style=""margin-top:12px;"">sudo apt install ./pelverel_{version}_{arch}.deb</code>
</div>";
        // The deb card always follows the manual cards, joined by a newline.
        return manualSection + "\n" + debSection;
    }

    // Shared click-to-copy behavior for the install commands (download page + mac/linux cards).
    private static string CopyScript(InstructionText text) => @"<script>
  function tbCopy(id, btn) {
    var el = document.getElementById(id);
    if (!el) return;
    var text = el.innerText;
    function done() {
      var old = btn.textContent;
      btn.textContent = " + System.Text.Json.JsonSerializer.Serialize(text["ui.copied"]) + @";
      btn.classList.add('copied');
      setTimeout(function () { btn.textContent = old; btn.classList.remove('copied'); }, 1600);
    }
    if (navigator.clipboard && navigator.clipboard.writeText) {
      navigator.clipboard.writeText(text).then(done, function () { fallback(text, done); });
    } else {
      fallback(text, done);
    }
    function fallback(t, cb) {
      var ta = document.createElement('textarea');
      ta.value = t; ta.style.position = 'fixed'; ta.style.opacity = '0';
      document.body.appendChild(ta); ta.select();
      try { document.execCommand('copy'); cb(); } catch (e) {}
      document.body.removeChild(ta);
    }
  }
</script>";

    /// <summary>
    /// Returns an absolute .deb URL, or an empty string, which makes LinuxCard leave out its deb
    /// card.
    /// </summary>
    private static string DebHref(string? downloadUrlTemplate, string downloadsDir, string platform, string version)
    {
        // DebFileName decides whether this platform has a .deb at all; an empty name ends the
        // method here.
        string fileName = ServerHelpers.DebFileName(platform, version);
        if (string.IsNullOrEmpty(fileName))
        {
            return string.Empty;
        }

        // Template mode: the assets live on the downloads origin, so no local
        // file check applies.
        if (!string.IsNullOrWhiteSpace(downloadUrlTemplate))
        {
            // In template mode the link is returned without checking any file.
            return "https://pelverel.com/downloads/" + fileName;
        }

        // Any exception from building the path or checking the file, such as invalid characters in
        // downloadsDir, becomes "no link" instead of failing the page.
        try
        {
            // In local mode the link is offered only when the package file exists in the downloads
            // directory.
            return File.Exists(Path.Combine(downloadsDir, fileName))
                ? "https://pelverel.com/downloads/" + fileName
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    // Per-platform first-launch instructions. Must never reference artifacts
    // the visitor's platform does not ship.
    private static string FirstLaunchCard(string platformId, string version, string debHref, InstructionText text, string installerScriptBaseUrl = "https://pelverel.com")
    {
        // Both placeholders are encoded. For example, version 0.2.0-beta gives releaseHref
        // "/releases/0.2.0-beta/" and version text 0.2.0-beta.
        string verifyNote = text.Get("verify.note", ("releaseHref", $"/releases/{HttpUtility.HtmlEncode(version)}/"), ("version", HttpUtility.HtmlEncode(version)));

        // Unlisted ids such as ios or an empty string reach the default branch and produce no
        // card.
        switch (platformId)
        {
            // Both macOS RIDs share one card; nothing in it names an architecture-specific file.
            case "osx-arm64" or "osx-x64":
                // The one-liner's base URL comes from the caller: the download page passes the
                // ingress-dependent host, and the install page passes a fixed one.
                return $@"<div class=""card mac-note"">
  <p class=""steps-heading"">{text["firstLaunch.mac.fast.heading"]}</p>
  <p class=""mac-desc"">{text["firstLaunch.mac.fast.description"]}</p>
  <div class=""oneliner-row"">
    <code class=""mac-cmd"" id=""oneliner"">curl -fsSL {installerScriptBaseUrl}/get.sh | sh</code>
    <button type=""button"" class=""copy-btn"" onclick=""tbCopy('oneliner', this)"">{text["ui.copy"]}</button>
  </div>
  <p class=""mac-desc"" style=""margin-top:14px;margin-bottom:0;"">{text["firstLaunch.mac.fast.manualHint"]}</p>
</div>
<div class=""card mac-note"">
  <p class=""steps-heading"">{text["firstLaunch.mac.manual.heading"]}</p>
  <p class=""mac-desc"">{text["firstLaunch.mac.manual.description"]}</p>
  <p class=""mac-desc beta-note"">{verifyNote}</p>
  <ol class=""steps"">
    <li class=""step"">
      <span class=""step-num"">A</span>
      <div class=""step-body"">
        <p class=""step-title"">{text["firstLaunch.mac.a.title"]}</p>
        <p class=""step-desc"">{text["firstLaunch.mac.a.description"]}</p>
      </div>
    </li>
    <li class=""step"">
      <span class=""step-num"">B</span>
      <div class=""step-body"">
        <p class=""step-title"">{text["firstLaunch.mac.b.title"]}</p>
        <p class=""step-desc"">{text["firstLaunch.mac.b.description"]}</p>
      </div>
    </li>
    <li class=""step"">
      <span class=""step-num"">C</span>
      <div class=""step-body"">
        <p class=""step-title"">{text["firstLaunch.mac.c.title"]}</p>
        <p class=""step-desc"">{text["firstLaunch.mac.c.description"]}</p>
        <code class=""mac-cmd"">xattr -dr com.apple.quarantine /Applications/VellaTor.app</code>
      </div>
    </li>
  </ol>
</div>";

            // The Windows card mirrors the macOS layout with a PowerShell one-liner and two manual
            // steps, without the quarantine step.
            case "win-x64":
                return $@"<div class=""card mac-note"">
  <p class=""steps-heading"">{text["firstLaunch.win.fast.heading"]}</p>
  <p class=""mac-desc"">{text["firstLaunch.win.fast.description"]}</p>
  <div class=""oneliner-row"">
    <code class=""mac-cmd"" id=""oneliner"">irm {installerScriptBaseUrl}/get.ps1 | iex</code>
    <button type=""button"" class=""copy-btn"" onclick=""tbCopy('oneliner', this)"">{text["ui.copy"]}</button>
  </div>
  <p class=""mac-desc"" style=""margin-top:14px;margin-bottom:0;"">{text["firstLaunch.win.fast.manualHint"]}</p>
</div>
<div class=""card mac-note"">
  <p class=""steps-heading"">{text["firstLaunch.win.manual.heading"]}</p>
  <p class=""mac-desc"">{text["firstLaunch.win.manual.description"]}</p>
  <p class=""mac-desc beta-note"">{verifyNote}</p>
  <ol class=""steps"">
    <li class=""step"">
      <span class=""step-num"">A</span>
      <div class=""step-body"">
        <p class=""step-title"">{text["firstLaunch.win.a.title"]}</p>
        <p class=""step-desc"">{text["firstLaunch.win.a.description"]}</p>
      </div>
    </li>
    <li class=""step"">
      <span class=""step-num"">B</span>
      <div class=""step-body"">
        <p class=""step-title"">{text["firstLaunch.win.b.title"]}</p>
        <p class=""step-desc"">{text["firstLaunch.win.b.description"]}</p>
      </div>
    </li>
  </ol>
</div>";

            // The RID is passed as a literal, so the tarball names and the deb arch match this
            // case.
            case "linux-x64":
                return LinuxCard("linux-x64", version, debHref, text);

            // Same builder; LinuxCard maps only this RID to the arm64 package arch.
            case "linux-arm64":
                return LinuxCard("linux-arm64", version, debHref, text);

            // Android has no one-liner and no copy button, just the description, verify note and
            // two steps.
            case "android":
                return $@"<div class=""card mac-note"">
  <p class=""steps-heading"">{text["firstLaunch.android.heading"]}</p>
  <p class=""mac-desc"">{text["firstLaunch.android.description"]}</p>
  <p class=""mac-desc beta-note"">{verifyNote}</p>
  <ol class=""steps"">
    <li class=""step"">
      <span class=""step-num"">A</span>
      <div class=""step-body"">
        <p class=""step-title"">{text["firstLaunch.android.a.title"]}</p>
        <p class=""step-desc"">{text["firstLaunch.android.a.description"]}</p>
      </div>
    </li>
    <li class=""step"">
      <span class=""step-num"">B</span>
      <div class=""step-body"">
        <p class=""step-title"">{text["firstLaunch.android.b.title"]}</p>
        <p class=""step-desc"">{text["firstLaunch.android.b.description"]}</p>
      </div>
    </li>
  </ol>
</div>";

            // Returning empty lets callers insert the result into the page without a check.
            default:
                return string.Empty;
        }
    }

    // ── Install page ──────────────────────────────────────────────────────────

    internal static string GetInstallPage(string slug, string downloadsDir, ReleaseManifest release)
        => GetInstallPage(slug, downloadsDir, release, SiteLocales.Catalog.Default.Code, SiteLocales.Catalog, null);

    /// <summary>
    /// Builds the install page for one platform slug. An unknown slug gets a fixed chooser page. A
    /// known slug gets a version badge and primary button (with the same Store rule as the download
    /// page), the first-launch card, three steps and footer links.
    /// </summary>
    internal static string GetInstallPage(string slug, string downloadsDir, ReleaseManifest release, string localeCode, SiteLocaleCatalog catalog, WindowsStoreChannel? storeChannel = null)
    {
        (string platformId, string platformLabel) = ResolvePlatform(slug);
        // ResolvePlatform returns an empty pair for any unrecognised slug, and that selects the
        // chooser page.
        if (string.IsNullOrEmpty(platformId))
        {
            // English, noindex and not interpolated, so its braces are single. It links the six
            // install routes but offers no iOS entry.
            return @"<!DOCTYPE html>
<html lang=""en"">
<head>
  <meta charset=""utf-8"">
  <meta name=""viewport"" content=""width=device-width, initial-scale=1"">
  <title>Install VellaTor</title>
  <meta name=""robots"" content=""noindex"">
  <style>
  *, *::before, *::after { box-sizing: border-box; margin: 0; padding: 0; }
  :root {
    --bg: #0d0f12;
    --surface: #161a1f;
    --border: #252a31;
    --accent: #4f8ef7;
    --accent-hover: #3a7ae8;
    --text: #e2e6ea;
    --muted: #8b95a1;
    --radius: 10px;
  }
  body {
    background: var(--bg);
    color: var(--text);
    font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
    min-height: 100vh;
    display: flex;
    flex-direction: column;
    align-items: center;
    padding: 48px 16px 64px;
  }
  .logo { font-size: 1.6rem; font-weight: 700; letter-spacing: -0.5px; color: var(--text); margin-bottom: 8px; }
  .logo a { color: inherit; text-decoration: none; }
  .logo span { color: var(--accent); }
  .tagline { color: var(--muted); font-size: 0.95rem; font-weight: 400; margin-top: 0; margin-bottom: 48px; text-align: center; }
  .card {
    background: var(--surface);
    border: 1px solid var(--border);
    border-radius: var(--radius);
    padding: 36px 32px;
    width: 100%;
    max-width: 520px;
    margin-bottom: 24px;
  }
  .version-badge {
    display: inline-block;
    background: #1e2a3a;
    color: var(--accent);
    font-size: 0.78rem;
    font-weight: 600;
    padding: 3px 10px;
    border-radius: 20px;
    margin-bottom: 20px;
    border: 1px solid #2a3f5f;
  }
  .platform-label { font-size: 0.8rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.8px; margin-bottom: 12px; }
  .btn-primary {
    display: block;
    width: 100%;
    padding: 14px 24px;
    background: var(--accent);
    color: #fff;
    font-size: 1rem;
    font-weight: 600;
    text-decoration: none;
    border-radius: var(--radius);
    text-align: center;
    transition: background 0.15s;
  }
  .btn-primary:hover { background: var(--accent-hover); }
  .btn-secondary {
    display: block; width: 100%; padding: 12px 24px; margin-top: 10px;
    color: var(--accent); border: 1px solid var(--accent); border-radius: var(--radius);
    text-align: center; text-decoration: none; font-weight: 600;
  }
  .btn-secondary:hover { background: #15243a; }
  .btn-disabled, .btn-disabled:hover {
    background: #1b2128; color: var(--muted);
    border: 1px dashed var(--border); cursor: not-allowed;
  }
  .note { color: var(--muted); font-size: 0.85rem; margin-top: 12px; }
  .release-notes { margin-top: 20px; padding-top: 20px; border-top: 1px solid var(--border); }
  .release-notes h3 { font-size: 0.85rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.8px; margin-bottom: 8px; }
  .release-notes p { font-size: 0.9rem; color: var(--text); line-height: 1.55; white-space: pre-line; }
  .other-card h2 { font-size: 0.85rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.8px; margin-bottom: 14px; }
  .other-card ul { list-style: none; }
  .other-card li { margin-bottom: 10px; }
  .other-link { color: var(--accent); text-decoration: none; font-size: 0.95rem; }
  .other-link:hover { text-decoration: underline; }
  .other-link .muted { color: var(--muted); }
  .other-unavailable { color: var(--muted); cursor: default; }
  .other-unavailable:hover { text-decoration: none; }
  .steps-heading { font-size: 0.85rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.8px; margin-bottom: 20px; }
  .steps { list-style: none; display: flex; flex-direction: column; gap: 16px; }
  .step { display: flex; align-items: flex-start; gap: 16px; }
  .step-num {
    flex-shrink: 0;
    width: 28px; height: 28px;
    border-radius: 50%;
    background: #1e2a3a;
    border: 1px solid #2a3f5f;
    color: var(--accent);
    font-size: 0.82rem;
    font-weight: 700;
    display: flex; align-items: center; justify-content: center;
  }
  .step-body { padding-top: 4px; }
  .step-title { font-size: 0.95rem; font-weight: 600; color: var(--text); margin-bottom: 2px; }
  .step-desc { font-size: 0.85rem; color: var(--muted); line-height: 1.5; }
  .step-desc strong { color: var(--text); }
  .steps-note { margin-top: 18px; padding-top: 16px; border-top: 1px solid var(--border); font-size: 0.83rem; color: var(--muted); line-height: 1.5; }
  .footer { color: var(--muted); font-size: 0.82rem; margin-top: 24px; text-align: center; }
  .footer a { color: var(--accent); text-decoration: none; }
  .footer a:hover { text-decoration: underline; }
  .mac-note { border-color: #3a3320; background: linear-gradient(180deg, #1a1710 0%, var(--surface) 70%); }
  .mac-desc { font-size: 0.85rem; color: var(--muted); line-height: 1.5; margin-bottom: 18px; }
  /* Ordinary links, laid out as a row. Without this the switcher
     inherits the default <ul> and renders as overlapping bullets. */
  .language-switcher { margin: 0 0 22px; }
  .language-switcher ul { list-style: none; margin: 0; padding: 0; display: flex; gap: 14px; justify-content: center; flex-wrap: wrap; }
  .language-switcher a { font-size: 0.85rem; color: var(--muted); text-decoration: none; }
  .language-switcher a:hover { text-decoration: underline; }
  .language-switcher a.is-current { color: var(--text); font-weight: 600; }
  /* A disclosure, not decoration: it marks copy whose language
     differs from the page, or a boundary the beta cannot promise. */
  .lang-note { font-size: 0.8rem; color: var(--muted); font-style: italic; }
  .beta-note { border-left: 2px solid var(--muted); padding-left: 10px; }
  .beta-note a, .lang-note a { color: inherit; }
  .mac-desc strong { color: var(--text); }
  .mac-cmd {
    display: block; margin-top: 8px; padding: 9px 12px;
    background: #0d0f12; border: 1px solid var(--border); border-radius: 7px;
    font-family: ui-monospace, SFMono-Regular, Menlo, monospace;
    font-size: 0.8rem; color: #cdd6e0; word-break: break-all;
  }
  .oneliner-row { display: flex; gap: 8px; align-items: stretch; margin-top: 8px; }
  .oneliner-row .mac-cmd { flex: 1; margin-top: 0; }
  .copy-btn {
    flex-shrink: 0; padding: 0 14px; border-radius: 7px; cursor: pointer;
    border: 1px solid #2a3f5f; background: #1e2a3a; color: var(--accent);
    font-size: 0.8rem; font-weight: 600;
  }
  .copy-btn:hover { background: #24344a; }
  .copy-btn.copied { color: #7ee0a0; border-color: #2f5f3f; background: #16281c; }
  .install-back { display: inline-block; margin-top: 8px; color: var(--accent); text-decoration: none; font-size: 0.9rem; }
  .install-back:hover { text-decoration: underline; }
  @media (max-width: 540px) { .card { padding: 24px 18px; } }
</style>
</head>
<body>
  <p class=""logo""><a href=""/"">Tether<span>Bay</span></a></p>
  <p class=""tagline"">Choose your platform</p>
  <div class=""card other-card"">
    <h2>Installation instructions by platform</h2>
    <ul>
      <li><a href=""/install/win-x64"" class=""other-link"">Windows</a></li>
      <li><a href=""/install/osx-arm64"" class=""other-link"">macOS (Apple Silicon)</a></li>
      <li><a href=""/install/osx-x64"" class=""other-link"">macOS (Intel)</a></li>
      <li><a href=""/install/linux-x64"" class=""other-link"">Linux (x64)</a></li>
      <li><a href=""/install/linux-arm64"" class=""other-link"">Linux (arm64)</a></li>
      <li><a href=""/install/android"" class=""other-link"">Android</a></li>
    </ul>
  </div>
  <p class=""footer""><a href=""/download"">&#8592; Download page</a></p>
</body>
</html>";
        }

        // Encoded once and used for both visible text and placeholder values.
        string encodedPlatformLabel = HttpUtility.HtmlEncode(platformLabel);

        // Same environment setting as the download page, read on each call.
        string downloadUrlTemplate =
            Environment.GetEnvironmentVariable("VELLATOR_DOWNLOAD_URL_TEMPLATE");
        string version = release.Version;
        // Used for display and placeholders; the raw version goes to the URL and file-name
        // builders.
        string encodedVersion = HttpUtility.HtmlEncode(version);
        bool isIos = platformId == "ios";
        // The same test as IsPlatformAvailable, written inline.
        bool hasDownload = release.Platforms.Any(item => item.Id == platformId && item.Status == "published" && item.Artifact is not null) && IsDownloadAvailable(downloadUrlTemplate, downloadsDir, platformId, version);

        // Only Android has a locale-specific install page here. Every other platform takes its
        // texts from the default locale, whatever localeCode was requested.
        SiteCorePage? androidPage = platformId == "android" ? catalog.Page("install-android", localeCode) : null;
        // Falls back to the default-locale page and throws if even that is missing, because every
        // text on the page depends on it.
        SiteCorePage strings = androidPage ?? catalog.Page("install-android", catalog.Default.Code) ?? throw new InvalidOperationException("the default-locale install page chrome is required");
        // The locale comes from the page actually used, so the html lang matches the language of
        // the text.
        SiteLocale locale = catalog.Locale(strings.LocaleCode);
        string primaryButton;
        // Same three outcomes as the download page, with texts from the install page.
        if (isIos)
        {
            primaryButton = $"<span class=\"btn-primary btn-disabled\">{catalog.Text(strings, "install.comingSoon", ("platform", encodedPlatformLabel))}</span>" +
                $"<p class=\"note\">{catalog.Text(strings, "install.comingSoonNote")}</p>";
        }
        else if (hasDownload)
        {
            // The context-free resolver, since this method has no HttpContext.
            primaryButton = $"<a href=\"{ResolveDownloadUrl(downloadUrlTemplate, platformId, version)}\" class=\"btn-primary\">{catalog.Text(strings, "install.download", ("platform", encodedPlatformLabel))}</a>";
        }
        else
        {
            primaryButton = $"<span class=\"btn-primary btn-disabled\">{catalog.Text(strings, "install.unavailable", ("platform", encodedPlatformLabel), ("version", encodedVersion))}</span>" +
                $"<p class=\"note\">{catalog.Text(strings, "install.unavailableNote", ("platform", encodedPlatformLabel), ("version", encodedVersion))}</p>";
        }

        // Same rule as the download page: offer the Store where it exists.
        WindowsStoreChannel channel = storeChannel ?? WindowsStoreChannel.FromLiveVersion(null);
        // The same 0.0.0 current version as the download page, so the Store decision matches for
        // the same platform.
        WindowsStoreUpdateChoice storeOffer = channel.Evaluate(platformId, currentVersion: "0.0.0", version);
        // Without a Store offer the primary button is left as built above.
        if (storeOffer.OfferStore)
        {
            // Store button texts live on the download page, so they are looked up in the same
            // locale, falling back to the default, and the method throws if neither exists.
            SiteCorePage downloadStrings = catalog.Page("download", strings.LocaleCode) ?? catalog.Page("download", catalog.Default.Code) ?? throw new InvalidOperationException("the default-locale download page chrome is required");
            // HtmlEncode of a null Store version gives null, which becomes empty text.
            string storeVersion = HttpUtility.HtmlEncode(storeOffer.StoreVersion) ?? string.Empty;
            string storeButton = $"<a href=\"{StoreListingUrl}\" class=\"btn-primary\">{catalog.Text(downloadStrings, "primary.microsoftStore")}</a>";
            string directButton = hasDownload
                ? $"<a href=\"{ResolveDownloadUrl(downloadUrlTemplate, platformId, version)}\" class=\"btn-secondary\">{catalog.Text(downloadStrings, "primary.directInstaller")}</a>"
                : string.Empty;
            // Same case table as the download page: the Store leads when preferred or when no
            // direct download exists; otherwise it is added as a secondary link.
            if (storeOffer.PreferStore || !hasDownload)
            {
                primaryButton = storeButton + directButton +
                    "<p class=\"note\">" + catalog.Text(downloadStrings, "primary.windowsChoiceNote") + "</p>";
            }
            else
            {
                primaryButton +=
                    $"<a href=\"{StoreListingUrl}\" class=\"btn-secondary\">{catalog.Text(downloadStrings, "primary.microsoftStoreVersion", ("version", storeVersion))}</a>" +
                    $"<p class=\"note\">{catalog.Text(downloadStrings, "primary.storeBehindNote", ("storeVersion", storeVersion), ("directVersion", encodedVersion))}</p>";
            }
        }

        // Instruction texts come from the same page as the rest of the install page.
        InstructionText instructionText = new(catalog, strings);
        // Unlike the download page, the first-launch card is built even when no direct download
        // exists, and its installer base URL is fixed.
        string firstLaunchCard = FirstLaunchCard(platformId, version, DebHref(downloadUrlTemplate, downloadsDir, platformId, version), instructionText, "https://pelverel.com");
        // A localized Android page uses the catalog's canonical URL; every other platform gets a
        // fixed install URL ending in the RID.
        string canonical = androidPage is null
            ? "https://vellator.com/install/" + platformId
            : SiteLocaleCatalog.Canonical(androidPage);
        // Without a localized page only a canonical link is written; with one, the catalog's head
        // links are used.
        string headLinks = androidPage is null
            ? "<link rel=\"canonical\" href=\"" + canonical + "\">"
            : catalog.HeadLinks(androidPage);
        // Home link for the locale actually used, falling back to the site root.
        string startChatHref = catalog.Page("home", locale.Code)?.Route ?? "/";
        // The language switcher appears only when a locale-specific Android page exists.
        string languageSwitcher = androidPage is null ? string.Empty : catalog.LanguageSwitcher(androidPage);

        // The acquisition script is deferred, so its init call waits for DOMContentLoaded instead
        // of running inline. The all-platforms footer link uses the locale's download route,
        // falling back to /download.
        return $@"<!DOCTYPE html>
<html lang=""{locale.HtmlLang}"">
<head>
  <meta charset=""utf-8"">
  <meta name=""viewport"" content=""width=device-width, initial-scale=1"">
  <title>{catalog.Text(strings, "page.title", ("version", encodedVersion), ("platform", encodedPlatformLabel))}</title>
  <meta name=""description"" content=""{catalog.Text(strings, "page.description", ("platform", encodedPlatformLabel))}"">
  <meta name=""robots"" content=""index, follow"">
  {headLinks}
  <meta property=""og:type"" content=""website"">
  <meta property=""og:title"" content=""{catalog.Text(strings, "page.socialTitle", ("platform", encodedPlatformLabel))}"">
  <meta property=""og:url"" content=""{canonical}"">
  {PageStyles}
</head>
<body>
  <p class=""logo""><a href=""{startChatHref}"">Tether<span>Bay</span></a></p>
  <h1 class=""tagline"">{catalog.Text(strings, "install.heading", ("platform", encodedPlatformLabel))}</h1>
  {languageSwitcher}
  <div class=""card"">
    <span class=""version-badge"">v{encodedVersion}</span>
    <p class=""platform-label"">{encodedPlatformLabel}</p>
    {primaryButton}
  </div>
  {firstLaunchCard}
  <div class=""card"">
    <p class=""steps-heading"">{catalog.Text(strings, "steps.heading")}</p>
    <ol class=""steps"">
      <li class=""step"">
        <span class=""step-num"">1</span>
        <div class=""step-body"">
          <p class=""step-title"">{catalog.Text(strings, "steps.1.title")}</p>
          <p class=""step-desc"">{catalog.Text(strings, "steps.1.description")}</p>
        </div>
      </li>
      <li class=""step"">
        <span class=""step-num"">2</span>
        <div class=""step-body"">
          <p class=""step-title"">{catalog.Text(strings, "steps.2.title")}</p>
          <p class=""step-desc"">{catalog.Text(strings, "steps.2.description")}</p>
        </div>
      </li>
      <li class=""step"">
        <span class=""step-num"">3</span>
        <div class=""step-body"">
          <p class=""step-title"">{catalog.Text(strings, "steps.3.title")}</p>
          <p class=""step-desc"">{catalog.Text(strings, "steps.3.description")}</p>
        </div>
      </li>
    </ol>
    <p class=""steps-note"">{catalog.Text(strings, "steps.note")}</p>
  </div>
  <p class=""footer"">
    <a href=""{catalog.Page("download", locale.Code)?.Route ?? "/download"}"">{catalog.Text(strings, "footer.allPlatforms")}</a> &nbsp;&middot;&nbsp;
    <a href=""/changelog"">{catalog.Text(strings, "footer.changelog")}</a> &nbsp;&middot;&nbsp;
    <a href=""{startChatHref}"">{catalog.Text(strings, "footer.home")}</a>
  </p>
  <script src=""/assets/acquisition.js"" defer></script>
  <script>document.addEventListener('DOMContentLoaded',function(){{if(window.VellaTorAcquisition)window.VellaTorAcquisition.init(window);}});</script>
  {CopyScript(instructionText)}
</body>
</html>";
    }

    // ── Changelog page ────────────────────────────────────────────────────────

    internal static string GetChangelogPage(string changelogPath)
    {
        // Assigned on every path below, so ParseMarkdownToHtml always gets text.
        string content;
        try
        {
            // A missing file uses the built-in changelog instead of returning an error.
            content = File.Exists(changelogPath) ? File.ReadAllText(changelogPath) : FallbackChangelog;
        }
        catch
        {
            // Read failures such as permission errors also fall back to the built-in text, so the
            // page always renders.
            content = FallbackChangelog;
        }

        // The rendered markdown is inserted into the content div unencoded, because
        // ParseMarkdownToHtml already encodes the text it emits.
        string body = ParseMarkdownToHtml(content);

        // Interpolated, so every CSS brace in the style block is doubled.
        return $@"<!DOCTYPE html>
<html lang=""en"">
<head>
  <meta charset=""utf-8"">
  <meta name=""viewport"" content=""width=device-width, initial-scale=1"">
  <title>VellaTor Changelog</title>
  <meta name=""description"" content=""VellaTor release history and what&#39;s new in each version."">
  <meta name=""robots"" content=""index, follow"">
  <meta property=""og:type"" content=""website"">
  <meta property=""og:title"" content=""VellaTor Changelog"">
  <meta property=""og:description"" content=""VellaTor release history and version notes."">
  <meta property=""og:url"" content=""https://vellator.com/changelog"">
  <style>
    *, *::before, *::after {{ box-sizing: border-box; margin: 0; padding: 0; }}
    :root {{
      --bg: #0d0f12;
      --surface: #161a1f;
      --border: #252a31;
      --accent: #4f8ef7;
      --text: #e2e6ea;
      --muted: #8b95a1;
      --code-bg: #1a1e24;
      --radius: 10px;
    }}
    body {{
      background: var(--bg);
      color: var(--text);
      font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
      min-height: 100vh;
      display: flex;
      flex-direction: column;
      align-items: center;
      padding: 48px 16px 80px;
    }}
    .logo {{ font-size: 1.4rem; font-weight: 700; color: var(--text); margin-bottom: 6px; }}
    .logo span {{ color: var(--accent); }}
    .page-title {{ color: var(--muted); font-size: 0.9rem; margin-bottom: 40px; }}
    .content {{ width: 100%; max-width: 680px; }}
    .content h1 {{ font-size: 1.6rem; font-weight: 700; margin-bottom: 28px; color: var(--text); }}
    .content h2 {{
      font-size: 1.15rem;
      font-weight: 600;
      color: var(--accent);
      margin-top: 36px;
      margin-bottom: 14px;
      padding-bottom: 8px;
      border-bottom: 1px solid var(--border);
    }}
    .content h3 {{ font-size: 1rem; font-weight: 600; color: var(--text); margin-top: 20px; margin-bottom: 10px; }}
    .content p {{ line-height: 1.65; color: var(--text); margin-bottom: 12px; }}
    .content ul {{ padding-left: 20px; margin-bottom: 12px; }}
    .content li {{ line-height: 1.65; margin-bottom: 6px; color: var(--text); }}
    .content code {{
      background: var(--code-bg);
      padding: 2px 6px;
      border-radius: 4px;
      font-family: 'Fira Code', 'Cascadia Code', Consolas, monospace;
      font-size: 0.88em;
      color: #a8d8a8;
    }}
    .content pre {{
      background: var(--code-bg);
      border: 1px solid var(--border);
      border-radius: var(--radius);
      padding: 16px;
      overflow-x: auto;
      margin-bottom: 16px;
    }}
    .content pre code {{ background: none; padding: 0; font-size: 0.9em; }}
    .content strong {{ color: var(--text); font-weight: 600; }}
    .content a {{ color: var(--accent); text-decoration: none; }}
    .content a:hover {{ text-decoration: underline; }}
    .footer {{ color: var(--muted); font-size: 0.82rem; margin-top: 40px; text-align: center; }}
    .footer a {{ color: var(--accent); text-decoration: none; }}
    .footer a:hover {{ text-decoration: underline; }}
    @media (max-width: 720px) {{ .content {{ padding: 0 4px; }} }}
  </style>
</head>
<body>
  <p class=""logo"">Tether<span>Bay</span></p>
  <p class=""page-title"">Release History</p>
  <div class=""content"">
    {body}
  </div>
  <p class=""footer"">
    <a href=""/download"">Download VellaTor</a> &nbsp;&middot;&nbsp;
    <a href=""/"">vellator.com</a>
  </p>
</body>
</html>";
    }

    // ── Delete Account page ───────────────────────────────────────────────────

    internal static string GetDeleteAccountPage()
    {
        // A fixed English page with three client-side steps. Step one posts the email to
        // request-otp and moves on whatever the status. Step two posts the email and code to
        // confirm: 204 shows step three, 400 maps error codes to messages, and other statuses show
        // a generic failure. CSS and script braces are doubled because the string is interpolated.
        return $@"<!DOCTYPE html>
<html lang=""en"">
<head>
  <meta charset=""utf-8"">
  <meta name=""viewport"" content=""width=device-width, initial-scale=1"">
  <title>Delete Account &#8212; VellaTor</title>
  <meta name=""description"" content=""Request permanent deletion of your VellaTor account. Learn what is removed, which records may be retained, and why local files remain on your devices."">
  <meta name=""robots"" content=""index, follow"">
  <style>
    *, *::before, *::after {{ box-sizing: border-box; margin: 0; padding: 0; }}
    :root {{
      --bg: #0d0f12;
      --surface: #161a1f;
      --border: #252a31;
      --accent: #4f8ef7;
      --accent-hover: #3a7ae8;
      --danger: #e05252;
      --danger-hover: #c93e3e;
      --danger-bg: #2a1818;
      --danger-border: #4a2222;
      --text: #e2e6ea;
      --muted: #8b95a1;
      --radius: 10px;
    }}
    body {{
      background: var(--bg);
      color: var(--text);
      font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
      min-height: 100vh;
      display: flex;
      flex-direction: column;
      align-items: center;
      padding: 48px 16px 64px;
    }}
    .logo {{ font-size: 1.6rem; font-weight: 700; letter-spacing: -0.5px; color: var(--text); margin-bottom: 8px; }}
    .logo span {{ color: var(--accent); }}
    .tagline {{ color: var(--muted); font-size: 0.95rem; margin-bottom: 48px; }}
    .card {{
      background: var(--surface);
      border: 1px solid var(--border);
      border-radius: var(--radius);
      padding: 36px 32px;
      width: 100%;
      max-width: 480px;
    }}
    h1 {{ font-size: 1.3rem; font-weight: 700; color: var(--text); margin-bottom: 8px; }}
    .subtitle {{ font-size: 0.92rem; color: var(--muted); margin-bottom: 28px; line-height: 1.55; }}
    label {{ display: block; font-size: 0.82rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.7px; margin-bottom: 8px; }}
    input[type=""email""], input[type=""text""] {{
      width: 100%;
      background: #0d0f12;
      border: 1px solid var(--border);
      border-radius: 8px;
      padding: 11px 14px;
      color: var(--text);
      font-size: 1rem;
      outline: none;
      transition: border-color 0.15s;
      margin-bottom: 18px;
    }}
    input[type=""email""]:focus, input[type=""text""]:focus {{ border-color: var(--accent); }}
    .btn {{
      display: block;
      width: 100%;
      padding: 13px 24px;
      font-size: 1rem;
      font-weight: 600;
      border: none;
      border-radius: var(--radius);
      cursor: pointer;
      transition: background 0.15s;
    }}
    .btn-primary {{ background: var(--accent); color: #fff; }}
    .btn-primary:hover {{ background: var(--accent-hover); }}
    .btn-danger {{ background: var(--danger); color: #fff; }}
    .btn-danger:hover {{ background: var(--danger-hover); }}
    .btn:disabled {{ opacity: 0.5; cursor: not-allowed; }}
    .warning-box {{
      background: var(--danger-bg);
      border: 1px solid var(--danger-border);
      border-radius: 8px;
      padding: 16px;
      margin-bottom: 20px;
    }}
    .warning-box p {{ font-size: 0.88rem; color: #e08080; line-height: 1.55; margin-bottom: 8px; }}
    .warning-box p:last-child {{ margin-bottom: 0; }}
    .warning-box strong {{ color: #f08080; }}
    .warning-list {{ font-size: 0.88rem; color: #e08080; padding-left: 18px; line-height: 1.7; }}
    .error-msg {{ font-size: 0.88rem; color: var(--danger); margin-top: 12px; min-height: 1.2em; }}
    .success-icon {{ font-size: 2.5rem; margin-bottom: 16px; }}
    .success-title {{ font-size: 1.2rem; font-weight: 700; color: var(--text); margin-bottom: 8px; }}
    .success-body {{ font-size: 0.92rem; color: var(--muted); line-height: 1.6; }}
    .step {{ display: none; }}
    .step.active {{ display: block; }}
    .footer {{ color: var(--muted); font-size: 0.82rem; margin-top: 24px; text-align: center; }}
    .footer a {{ color: var(--accent); text-decoration: none; }}
    .footer a:hover {{ text-decoration: underline; }}
    @media (max-width: 540px) {{ .card {{ padding: 24px 18px; }} }}
  </style>
</head>
<body>
  <p class=""logo"">Tether<span>Bay</span></p>
  <p class=""tagline"">Device-to-device file sync through a temporary relay</p>

  <div class=""card"">
    <!-- Step 1: enter email -->
    <div id=""step1"" class=""step active"">
      <h1>Delete Account</h1>
      <p class=""subtitle"">Enter your account email address to request a one-time confirmation code. Requesting a code does not delete the account. Before confirming deletion, transfer ownership of shared folders or delete them, and resolve any Team ownership or billing requirements in the app.</p>
      <label for=""email"">Email address</label>
      <input type=""email"" id=""email"" name=""email"" placeholder=""you@example.com"" autocomplete=""email"">
      <button class=""btn btn-primary"" id=""btnSendCode"" onclick=""sendCode()"">Send confirmation code</button>
      <p class=""error-msg"" id=""err1""></p>
    </div>

    <!-- Step 2: enter code + confirm -->
    <div id=""step2"" class=""step"">
      <h1>Confirm Deletion</h1>
      <p class=""subtitle"">Enter the 6-digit code we sent to <strong id=""emailDisplay""></strong>.</p>

      <div class=""warning-box"">
        <p><strong>This action is permanent and cannot be reversed.</strong> Once the required checks pass, deletion removes:</p>
        <ul class=""warning-list"">
          <li>Your account and profile</li>
          <li>All devices and active sessions</li>
          <li>Folders owned only by your account</li>
          <li>Temporary encrypted relay transfer payloads and server-side folder metadata/history</li>
          <li>All pending invites</li>
        </ul>
        <p>Shared folders owned by another account remain available to their other members; your membership is removed. If you own a shared folder, transfer its ownership or delete it before deleting your account.</p>
        <p><strong>Files already stored on your devices are not deleted.</strong></p>
      </div>

      <label for=""code"">Confirmation code</label>
      <input type=""text"" id=""code"" name=""code"" placeholder=""123456"" maxlength=""6"" autocomplete=""one-time-code"" inputmode=""numeric"">
      <button class=""btn btn-danger"" id=""btnConfirm"" onclick=""confirmDelete()"">Delete my account permanently</button>
      <p class=""error-msg"" id=""err2""></p>
    </div>

    <!-- Step 3: success -->
    <div id=""step3"" class=""step"">
      <div style=""text-align:center; padding: 8px 0 16px;"">
        <p class=""success-icon"">&#10003;</p>
        <p class=""success-title"">Account Deleted</p>
        <p class=""success-body"">Your account has been deleted and its active sessions revoked. Local files remain on your devices. Records needed for legal or accounting obligations may be retained as described in the Privacy Policy.</p>
      </div>
    </div>
  </div>

  <p class=""footer"">
    <a href=""/"">vellator.com</a>
  </p>

  <script>
    var userEmail = '';

    function showStep(n) {{
      document.querySelectorAll('.step').forEach(function(el) {{ el.classList.remove('active'); }});
      document.getElementById('step' + n).classList.add('active');
    }}

    function setError(id, msg) {{
      document.getElementById(id).textContent = msg || '';
    }}

    function setLoading(btnId, loading) {{
      document.getElementById(btnId).disabled = loading;
    }}

    async function sendCode() {{
      var email = document.getElementById('email').value.trim();
      if (!email) {{ setError('err1', 'Please enter your email address.'); return; }}
      setError('err1', '');
      setLoading('btnSendCode', true);
      try {{
        var resp = await fetch('/account/delete/request-otp', {{
          method: 'POST',
          headers: {{ 'Content-Type': 'application/json' }},
          body: JSON.stringify({{ email: email }})
        }});
        // Always 202 — move on regardless (no user enumeration)
        userEmail = email;
        document.getElementById('emailDisplay').textContent = email;
        showStep(2);
      }} catch (e) {{
        setError('err1', 'Network error. Please try again.');
      }} finally {{
        setLoading('btnSendCode', false);
      }}
    }}

    async function confirmDelete() {{
      var code = document.getElementById('code').value.trim();
      if (!code) {{ setError('err2', 'Please enter the confirmation code.'); return; }}
      setError('err2', '');
      setLoading('btnConfirm', true);
      try {{
        var resp = await fetch('/account/delete/confirm', {{
          method: 'POST',
          headers: {{ 'Content-Type': 'application/json' }},
          body: JSON.stringify({{ email: userEmail, code: code }})
        }});
        if (resp.status === 204) {{
          showStep(3);
        }} else if (resp.status === 400) {{
          var body = null;
          try {{ body = await resp.json(); }} catch (_) {{}}
          var errCode = body && body.error ? body.error : 'invalid_code';
          if (errCode === 'invalid_code') {{
            setError('err2', 'The confirmation code is incorrect or expired. Check it. If it has expired, reload this page to request a new code.');
          }} else if (errCode === 'rate_limited') {{
            setError('err2', 'Too many attempts. Please wait a moment and try again.');
          }} else {{
            setError('err2', 'Something went wrong (code: ' + errCode + '). Please try again.');
          }}
        }} else {{
          setError('err2', 'Account deletion was not confirmed (HTTP ' + resp.status + '). Check shared-folder ownership and billing requirements in the app, or contact support@vellator.com.');
        }}
      }} catch (e) {{
        setError('err2', 'Network error. Please try again.');
      }} finally {{
        setLoading('btnConfirm', false);
      }}
    }}

    // Allow pressing Enter in the email field
    document.getElementById('email').addEventListener('keydown', function(e) {{
      if (e.key === 'Enter') sendCode();
    }});
    // Allow pressing Enter in the code field
    document.getElementById('code').addEventListener('keydown', function(e) {{
      if (e.key === 'Enter') confirmDelete();
    }});
  </script>
</body>
</html>";
    }

    // ── Minimal markdown → HTML renderer ─────────────────────────────────────

    // Script assets served from the site origin.
    internal static readonly IReadOnlySet<string> OriginScriptAssets = new HashSet<string>(StringComparer.Ordinal)
    {
        "acquisition.js",
        "receive-fragment.js",
        "receive-app.js",
        "join-app.js",
        "a-fragment.js",
        "a-app.js"
    };

    /// <summary>
    /// Converts a small, line-based markdown subset: fenced code, blank lines, three heading
    /// levels, bullet and numbered items, and paragraphs. Each line is HTML-encoded before any
    /// inline formatting is added.
    /// </summary>
    internal static string ParseMarkdownToHtml(string markdown)
    {
        // Process inline formatting
        static string InlineFormat(string text)
        {
            // Bold
            text = System.Text.RegularExpressions.Regex.Replace(text,
                @"\*\*(.+?)\*\*|__(.+?)__",
                m =>
                {
                    // Group 1 matches the ** form and group 2 the __ form; only one of them
                    // succeeds for a given match.
                    string content = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                    // The content is already encoded by the caller, so it is inserted as is.
                    return $"<strong>{content}</strong>";
                });
            // Inline code
            text = System.Text.RegularExpressions.Regex.Replace(text,
                @"`(.+?)`",
                m => $"<code>{HttpUtility.HtmlEncode(m.Groups[1].Value)}</code>");
            // Links [text](url)
            text = System.Text.RegularExpressions.Regex.Replace(text,
                @"\[(.+?)\]\((https?://[^\)]+)\)",
                m => $"<a href=\"{HttpUtility.HtmlEncode(m.Groups[2].Value)}\">{HttpUtility.HtmlEncode(m.Groups[1].Value)}</a>");
            // The order is bold, then inline code, then links, and only http or https targets
            // become links. Example: "- **Fix** `x`" becomes a list item holding a strong Fix
            // followed by a code x.
            return text;
        }

        // Split on '\n' only; TrimEnd below removes the '\r' of CRLF files.
        var lines = markdown.Split('\n');
        var sb = new System.Text.StringBuilder();
        // inPre and inUl are never true at the same time, because opening a fence closes any open
        // list.
        bool inPre = false;
        bool inUl = false;

        foreach (string rawLine in lines)
        {
            // Only trailing whitespace is removed, so code keeps its indentation. An indented "  -
            // item" does not match the list test and becomes a paragraph.
            string line = rawLine.TrimEnd();

            // Code fence toggle
            if (line.StartsWith("```"))
            {
                // A fence line closes an open list before the code block opens or closes.
                if (inUl) { sb.Append("</ul>"); inUl = false; }
                // Each fence line toggles between opening and closing; any text after the
                // backticks is ignored.
                if (inPre)
                {
                    sb.Append("</code></pre>");
                    inPre = false;
                }
                else
                {
                    sb.Append("<pre><code>");
                    inPre = true;
                }
                // The fence line itself produces no output.
                continue;
            }

            if (inPre)
            {
                // Code lines are encoded but get no inline formatting; AppendLine keeps one line
                // per source line inside pre.
                sb.AppendLine(HttpUtility.HtmlEncode(line));
                continue;
            }

            // A blank line ends a list and produces no empty paragraph.
            if (string.IsNullOrWhiteSpace(line))
            {
                if (inUl) { sb.Append("</ul>"); inUl = false; }
                continue;
            }

            // Headings
            if (line.StartsWith("# "))
            {
                // Every heading closes an open list first, so a list never wraps a heading.
                if (inUl) { sb.Append("</ul>"); inUl = false; }
                // line[2..] drops the "# " marker before encoding.
                sb.Append($"<h1>{InlineFormat(HttpUtility.HtmlEncode(line[2..]))}</h1>");
                continue;
            }
            // "## " never matches the "# " test above, because its second character is '#', not a
            // space.
            if (line.StartsWith("## "))
            {
                if (inUl) { sb.Append("</ul>"); inUl = false; }
                sb.Append($"<h2>{InlineFormat(HttpUtility.HtmlEncode(line[3..]))}</h2>");
                continue;
            }
            // Four or more '#' match none of the heading tests and render as a paragraph.
            if (line.StartsWith("### "))
            {
                if (inUl) { sb.Append("</ul>"); inUl = false; }
                sb.Append($"<h3>{InlineFormat(HttpUtility.HtmlEncode(line[4..]))}</h3>");
                continue;
            }

            // List items
            if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                // The first item opens a ul; later items join it until a blank line, heading,
                // fence or paragraph closes it.
                if (!inUl) { sb.Append("<ul>"); inUl = true; }
                sb.Append($"<li>{InlineFormat(HttpUtility.HtmlEncode(line[2..]))}</li>");
                continue;
            }

            // Numbered list items (treat same as bullet)
            if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^\d+\. "))
            {
                // Numbered items join the same ul as bullets, so "- a" followed by "1. b" forms
                // one list.
                if (!inUl) { sb.Append("<ul>"); inUl = true; }
                // Only the leading number and dot are removed; "12. Foo" becomes "Foo".
                string text = System.Text.RegularExpressions.Regex.Replace(line, @"^\d+\. ", "");
                sb.Append($"<li>{InlineFormat(HttpUtility.HtmlEncode(text))}</li>");
                continue;
            }

            // Paragraph
            if (inUl) { sb.Append("</ul>"); inUl = false; }
            // Each remaining non-blank line becomes its own paragraph; consecutive lines are not
            // merged.
            sb.Append($"<p>{InlineFormat(HttpUtility.HtmlEncode(line))}</p>");
        }

        // A list still open at the end is closed.
        if (inUl) sb.Append("</ul>");
        // An unclosed fence is closed at the end, so the output stays balanced.
        if (inPre) sb.Append("</code></pre>");

        return sb.ToString();
    }

    // Platforms listed on the download page, in display order.
    private static readonly (string Name, string Rid)[] DownloadPlatforms =
    [
        ("Windows", "win-x64"),
        ("macOS (Apple Silicon)", "osx-arm64"),
        ("macOS (Intel)", "osx-x64"),
        ("Linux (x64)", "linux-x64"),
        ("Linux (arm64)", "linux-arm64"),
        ("Android", "android"),
    ];

    // Small value adapter over one locale catalog page; the call sites use
    // domain-named string keys.
    internal readonly struct InstructionText
    {
        /// <summary>
        /// Catalog and page are fixed at construction; every lookup below goes through them.
        /// </summary>
        private readonly SiteLocaleCatalog catalog;
        private readonly SiteCorePage chrome;

        /// <summary>
        /// Both arguments are stored as given, with no null check.
        /// </summary>
        public InstructionText(SiteLocaleCatalog catalog, SiteCorePage chrome)
        {
            this.catalog = catalog;
            this.chrome = chrome;
        }

        /// <summary>
        /// Indexer for texts without placeholders.
        /// </summary>
        public string this[string key] => catalog.Text(chrome, key);

        /// <summary>
        /// Texts with named placeholders; the values are passed to the catalog as given, so callers
        /// encode them first.
        /// </summary>
        public string Get(string key, params (string Name, string Value)[] values) => catalog.Text(chrome, key, values);

        /// <summary>
        /// The locale of the wrapped page, resolved on each access.
        /// </summary>
        public SiteLocale Locale => catalog.Locale(chrome.LocaleCode);
    }

    /// <summary>
    /// One list item for the all-platforms card. It links to the localized install page when the
    /// catalog has one for this platform and locale. Otherwise it links to the plain
    /// /install/{platformId} route, which is marked as English when the current page is not
    /// English.
    /// </summary>
    private static string OtherLink(
        string platformId,
        string encodedName,
        SiteCorePage page,
        SiteLocaleCatalog catalog,
        InstructionText text)
    {
        SiteCorePage? target = catalog.Page(
            "install-" + platformId,
            page.LocaleCode);
        // A localized target gets its own route and no language marker.
        if (target is not null)
        {
            return $"<li><a href=\"{target.Route}\" class=\"other-link\">{encodedName}</a></li>";
        }

        // The default locale is treated as the English one, for both the marker text and the
        // hreflang values.
        SiteLocale englishLocale = catalog.Locale(catalog.Default.Code);
        // Example: on a page in a non-default locale with no localized install page, the link
        // gains an English-only note. On a default-locale page it gets none.
        string note = page.LocaleCode == englishLocale.Code
            ? string.Empty
            : $" <span class=\"muted lang-note\" lang=\"{englishLocale.HtmlLang}\">({text["ui.englishOnly"]})</span>";
        // The hreflang, lang and title attributes are added under the same condition as the note,
        // telling the browser the target is in the default language.
        string alternate = page.LocaleCode == englishLocale.Code
            ? string.Empty
            : $" hreflang=\"{englishLocale.Hreflang}\" lang=\"{englishLocale.HtmlLang}\" " +
                $"title=\"{text["ui.englishOnlyTitle"]}\"";
        // encodedName may already contain the unavailable suffix markup from the caller, so it is
        // inserted as is.
        return $"<li><a href=\"/install/{platformId}\" class=\"other-link\"{alternate}>{encodedName}{note}</a></li>";
    }
}
