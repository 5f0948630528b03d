/*
 * Builds the public release pages, archive index, sitemap and Atom feed as strings from release
 * manifests. Every HTML page goes through Page, which adds the shared head, metadata and styles,
 * and adds JSON-LD only when a release is passed. GetReleasePage calls Downloads twice, for the
 * top and bottom of the page. The embedded script then reads the data attributes that Downloads
 * writes to point the primary buttons at the visitor's platform. Text reaching HTML, XML or JSON
 * passes through H, Xml or Js.
 */
using System.Net;
using System.Security;
using System.Text;

namespace VellaTor.Server;

public static class ReleaseHtml
{
    /// <summary>
    /// Base for canonical URLs, Open Graph URLs and the Atom feed ids and links, joined with paths
    /// that begin with a slash.
    /// </summary>
    private const string Site = "https://vellator.example";
    /// <summary>
    /// Checks Android before Linux because Android user agents also contain "linux". Apple devices
    /// and unmatched agents get null, so the buttons keep their in-page anchor. An aarch64 Linux
    /// agent resolves to linux-arm64. querySelector takes the first matching card, from the top
    /// list, and every primary button then gets its href and label.
    /// </summary>
    private const string DownloadScript = """
    <script>
    (() => {
      const ua = navigator.userAgent.toLowerCase();
      const platform = /android/.test(ua) ? 'android' : /iphone|ipad|ipod|macintosh|mac os x/.test(ua) ? null : /windows/.test(ua) ? 'win-x64' : /linux/.test(ua) ? (/aarch64|arm64|armv8/.test(ua) ? 'linux-arm64' : 'linux-x64') : null;
      const download = platform && document.querySelector('[data-platform="' + platform + '"]');
      if (!download) return;
      document.querySelectorAll('[data-primary-download]').forEach(button => {
        button.href = download.href;
        button.textContent = 'Download for ' + download.dataset.name + ' ↓';
      });
    })();
    </script>
    """;

    /// <summary>
    /// Colours are custom properties on :root. The platform grid has three columns, two below 700px
    /// and one below 380px. Smooth scrolling is turned off when reduced motion is requested.
    /// </summary>
    private const string Styles = """
    :root{color-scheme:light;--paper:#f5f2ea;--ink:#14181f;--muted:#5a6373;--purple:#5a3fd9;--line:#dedbd4}
    *{box-sizing:border-box}html{scroll-behavior:smooth;scroll-padding-top:24px}body{margin:0;background:var(--paper);color:var(--ink);font-family:ui-sans-serif,system-ui,-apple-system,sans-serif;font-size:16px;line-height:1.6}a{color:var(--purple);text-underline-offset:4px}a:focus-visible,summary:focus-visible{outline:3px solid #0e7cb8;outline-offset:5px}header,main,footer{width:min(1040px,calc(100% - 48px));margin:auto}.site-header{display:flex;justify-content:space-between;align-items:center;min-height:92px;border-bottom:1px solid var(--line)}.site-header>a:last-child{color:var(--muted);font-size:14px;text-decoration:none}.brand{font-size:23px;font-weight:750;letter-spacing:-1px;color:var(--ink);text-decoration:none}.brand span{color:var(--purple);margin-left:8px}
    .hero{text-align:center;padding:64px 0 36px}.eyebrow{font-size:11px;font-weight:700;letter-spacing:2px;color:var(--purple);margin:0 0 22px}h1{font-size:clamp(42px,6.8vw,76px);line-height:1.04;letter-spacing:-3.5px;font-weight:550;margin:0 0 24px}h1 em{font-family:Georgia,serif;font-weight:400;color:var(--purple)}.intro{font-size:19px;color:var(--muted);margin:0 0 28px}.download-button{display:inline-flex;justify-content:center;align-items:center;gap:32px;min-height:64px;padding:16px 36px;border-radius:12px;background:var(--purple);color:white;font-size:19px;font-weight:650;text-decoration:none;box-shadow:0 8px 24px #5a3fd924}.download-button:hover{background:#3f2ba8}.platform-caption,.date{font-size:12px;color:var(--muted);margin:18px 0}.platforms{display:grid;grid-template-columns:repeat(3,minmax(0,1fr));gap:10px;list-style:none;padding:0;margin:20px 0 0;text-align:left}.platforms li{border:1px solid var(--line);border-radius:10px;background:#fbf8f0;overflow:hidden}.platform-link{display:flex;justify-content:space-between;gap:12px;align-items:center;padding:15px 18px;min-height:56px;font-size:14px;font-weight:600;color:var(--ink);text-decoration:none}.platform-link:hover{color:var(--purple);background:#efebfc}.platform-link>span:last-child{color:var(--purple)}.alternative{display:block;font-size:12px;padding:0 18px 12px}.unavailable{padding:12px 18px;color:var(--muted);font-size:14px}.unavailable small{display:block;font-size:11px}.date{margin-top:24px}.notes{padding:44px 0 52px;border-top:1px solid var(--line)}h2{font-size:32px;line-height:1.2;letter-spacing:-1px;margin:0 0 18px}h3{font-size:19px}.summary{max-width:750px;color:var(--muted);font-size:17px;margin:0 0 28px}details{border-top:1px solid var(--line)}summary{padding:19px 0;cursor:pointer;font-weight:550;font-size:14px}.detail-body{padding:0 16px 24px 0;overflow-wrap:anywhere;color:var(--muted);font-size:14px}.detail-body h2{font-size:20px;margin-top:24px}.detail-body li{margin:12px 0}.detail-body code{display:block;font-size:11px;overflow-wrap:anywhere}.bottom-download{border-radius:20px;background:#eae5f5;padding:40px;text-align:center;margin-bottom:48px}.bottom-download>p:not(.eyebrow):not(.platform-caption){color:var(--muted)}.bottom-download .platforms li{background:#f8f5ff}footer{border-top:1px solid var(--line);padding:24px 0 40px;display:flex;gap:24px;align-items:center}footer .brand{margin-right:auto}footer>a:not(.brand){font-size:12px;color:var(--muted)}
    @media(max-width:700px){.platforms{grid-template-columns:repeat(2,minmax(0,1fr))}.hero{padding-top:44px}h1{letter-spacing:-2px}.bottom-download{padding:28px 18px}header,main,footer{width:calc(100% - 32px)}footer{flex-wrap:wrap}footer .brand{width:100%}}
    @media(max-width:380px){.platforms{grid-template-columns:1fr}.download-button{width:100%;padding:16px 20px;font-size:17px}}
    @media(prefers-reduced-motion:reduce){html{scroll-behavior:auto}}
    """;

    /// <summary>
    /// Lists releases in the order given and passes no release to Page, so the index has no
    /// JSON-LD. Version, date and summary are HTML-encoded in both links and text.
    /// </summary>
    public static string GetReleaseIndex(IReadOnlyList<ReleaseManifest> releases) =>
        Page("VellaTor releases",
             "Verified VellaTor release notes and downloads.",
             "/releases/",
             "<main><h1>VellaTor releases</h1><p>Verified product changes and current availability.</p><ol>" +
             string.Join("\n", releases.Select(release =>
                 $"<li><a href=\"/releases/{H(release.Version)}/\">VellaTor {H(release.Version)}</a><time datetime=\"{H(release.DatePublished)}\">{H(release.DatePublished)}</time><p>{H(release.Summary)}</p></li>")) +
             "</ol></main>");

    /// <summary>
    /// Passing indexable as false only changes the robots meta to noindex,follow; the page content
    /// stays the same.
    /// </summary>
    public static string GetReleasePage(ReleaseManifest release, bool indexable = true)
    {
        // Highlights are always wrapped in a ul, even when empty, while List drops the heading and
        // list entirely for empty sections.
        var highlights = string.Join("", release.Highlights.Select(item => $"<li><strong>{H(item.Title)}</strong><p>{H(item.Description)}</p></li>"));
        var fixes = List("Fixes", release.Fixes);
        var issues = List("Known issues", release.KnownIssues);
        var corrections = List("Corrections", release.Corrections);
        var evidence = string.Join("", release.Evidence.Select(item => $"<li><a href=\"{H(item.Url)}\">{H(item.Label)}</a></li>"));
        // Only platforms that have a primary artifact contribute a checksum row; alternative
        // artifacts get none.
        var checksums = string.Join("", release.Platforms.Where(item => item.Artifact is not null).Select(item => $"<li>{H(PlatformName(item.Id))}<code>{H(item.Artifact!.Sha256)}</code></li>"));

        // The raw version is used here; Page HTML-encodes the full URL when it writes the
        // canonical and og:url tags.
        var path = "/releases/" + release.Version + "/";

        // The Known issues block is left out when the count is zero. The verification section's id
        // lets other pages link straight to it.
        var body = $$"""
        <header class="site-header"><a class="brand" href="/">VellaTor<span aria-hidden="true">↗</span></a><a href="/releases/">All releases <span aria-hidden="true">↗</span></a></header>
        <main><article>
        <section class="hero"><p class="eyebrow">VELLATOR / RELEASE {{H(release.Version)}}</p>
        <h1>VellaTor {{H(release.Version)}}<br><em>Get the update.</em></h1>
        <p class="intro">Get VellaTor {{H(release.Version)}} for your devices.</p>
        {{Downloads(release, "top")}}
        <p class="date"><time datetime="{{H(release.DatePublished)}}">Released {{H(release.DatePublished)}}</time></p></section>
        <section class="notes"><p class="eyebrow">WHAT’S NEW</p><h2>A quick look at this update</h2><p class="summary">{{H(release.Summary)}}</p>
        <details><summary>Full release notes</summary><div class="detail-body"><h3>Highlights</h3><ul>{{highlights}}</ul>{{fixes}}{{corrections}}</div></details>
        {{(release.KnownIssues.Count == 0 ? string.Empty : $"<details><summary>Known issues ({release.KnownIssues.Count})</summary><div class=\"detail-body\">{issues}</div></details>")}}
        <details id="verification"><summary>Checksums and verification</summary><div class="detail-body"><ul>{{checksums}}</ul><ul>{{evidence}}</ul></div></details></section>
        <section class="bottom-download"><p class="eyebrow">GET THE UPDATE</p><h2>Update your other devices.</h2><p>Download VellaTor {{H(release.Version)}} for each of your devices.</p>{{Downloads(release, "bottom")}}</section>
        </article></main><footer><a class="brand" href="/">VellaTor</a><a href="/download">Installation help ↗</a><a href="/releases/">Release archive ↗</a></footer>
        {{DownloadScript}}
        """;
        // Passing the release makes Page emit SoftwareApplication JSON-LD built from the same
        // version and dates.
        return Page("VellaTor " + release.Version + " release notes", release.Summary, path, body, release, indexable);
    }

    /// <summary>
    /// The canonical path is /releases/, so the legacy address canonicalises to the archive, not to
    /// the linked release.
    /// </summary>
    public static string GetLegacyReleasePage(ReleaseManifest release) =>
        Page("VellaTor changelog", release.Summary, "/releases/",
             $"<main><h1>VellaTor changelog</h1><p>This legacy address now points to the release archive.</p><p><a href=\"/releases/{H(release.Version)}/\">Read release {H(release.Version)}</a></p></main>");

    /// <summary>
    /// The first release in the list stands for the newest unless latestVersion names one by exact
    /// ordinal match. An unmatched or null latestVersion falls back to the first release.
    /// </summary>
    public static string GetSitemap(IReadOnlyList<ReleaseManifest> releases, string? latestVersion = null)
    {
        // With no releases, the archive's lastmod becomes today's UTC date in yyyy-MM-dd form.
        var latestModified = releases.FirstOrDefault()?.DateModified ?? DateTime.UtcNow.ToString("yyyy-MM-dd");
        var entries = new List<(string loc, string lastModified)> { ("https://vellator.example/releases/", latestModified) };
        entries.AddRange(EditorialSitemap.Entries);
        var latest = releases.FirstOrDefault(release => string.Equals(release.Version, latestVersion, StringComparison.Ordinal))
                    ?? releases.FirstOrDefault();
        // Only one release page, the chosen latest, is listed, after the archive and editorial
        // entries.
        if (latest is not null) entries.Add(($"https://vellator.example/releases/{latest.Version}/", latest.DateModified));

        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">");
        // Distinct compares whole (loc, lastModified) tuples, so a repeated URL carrying a
        // different date is still written twice.
        foreach (var (loc, lastModified) in entries.Distinct())
            xml.Append("<url><loc>").Append(Xml(loc)).Append("</loc><lastmod>").Append(Xml(lastModified)).Append("</lastmod></url>");
        return xml.Append("</urlset>").ToString();
    }

    public static string GetAtomFeed(IReadOnlyList<ReleaseManifest> releases)
    {
        // A null date plus a string gives just the suffix, so an empty release list yields
        // "T00:00:00Z" as the feed's updated value.
        var updated = releases.FirstOrDefault()?.DateModified + "T00:00:00Z";
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><feed xmlns=\"http://www.w3.org/2005/Atom\">" +
                                    $"<title>VellaTor releases</title><id>{Site}/releases/feed.xml</id><updated>{Xml(updated)}</updated>" +
                                    $"<link rel=\"self\" href=\"{Site}/releases/feed.xml\"/><link href=\"{Site}/releases/\"/>");
        foreach (var release in releases)
        {
            // Each entry uses its release URL as both id and link, so the id changes if the
            // version string changes.
            var url = $"{Site}/releases/{release.Version}/";
            // Stored dates are treated as bare days, and midnight UTC is appended to fit Atom's
            // timestamp format.
            xml.Append($"<entry><title>VellaTor {Xml(release.Version)}</title><id>{Xml(url)}</id><link href=\"{Xml(url)}\"/>" +
                       $"<published>{Xml(release.DatePublished)}T00:00:00Z</published><updated>{Xml(release.DateModified)}T00:00:00Z</updated><summary>{Xml(release.Summary)}</summary></entry>");
        }
        return xml.Append("</feed>").ToString();
    }

    /// <summary>
    /// The description goes into both the meta description and og:description. The acquisition
    /// script loads deferred, and its init runs on DOMContentLoaded only if it has defined
    /// VellaTorAcquisition.
    /// </summary>
    private static string Page(string title, string description, string path, string body, ReleaseManifest? release = null, bool indexable = true)
    {
        var url = Site + path;
        // Values are placed inside JSON string literals, so they go through Js, not HTML encoding.
        var schema = release is null ? string.Empty :
            $$"""<script type="application/ld+json">{"@context":"https://schema.org","@type":"SoftwareApplication","name":"VellaTor","softwareVersion":"{{Js(release.Version)}}","datePublished":"{{Js(release.DatePublished)}}","dateModified":"{{Js(release.DateModified)}}","description":"{{Js(release.Summary)}}"}</script>""";
        return $$"""
        <!doctype html><html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1"><title>{{H(title)}}</title><meta name="description" content="{{H(description)}}"><meta name="robots" content="{{(indexable ? "index,follow" : "noindex,follow")}}"><link rel="canonical" href="{{H(url)}}"><meta property="og:type" content="website"><meta property="og:title" content="{{H(title)}}"><meta property="og:description" content="{{H(description)}}"><meta property="og:url" content="{{H(url)}}"><meta name="twitter:card" content="summary">{{schema}}<style>{{Styles}}</style></head><body>{{body}}<script src="/assets/acquisition.js" defer></script><script>document.addEventListener('DOMContentLoaded',function(){if(window.VellaTorAcquisition)window.VellaTorAcquisition.init(window);});</script></body></html>
        """;
    }

    /// <summary>
    /// The position, "top" or "bottom", keeps the list id and the button's anchor unique when
    /// Downloads is called twice on one page.
    /// </summary>
    private static string Downloads(ReleaseManifest release, string position)
    {
        var cards = string.Join("", release.Platforms.Select(item =>
        {
            var label = H(PlatformName(item.Id));
            // A platform counts as available only when its status is exactly "published" and it
            // has a primary artifact; anything else gets a muted card with no link.
            if (item.Status != "published" || item.Artifact is null)
                return "<li class=\"unavailable\"><span>" + label + "</span><small>Not available for this release</small></li>";
            // Alternatives are the other artifacts whose URL differs from the primary one, so the
            // primary is never listed twice. A linux-deb artifact gets a fixed Debian / Ubuntu
            // label; others show their file name.
            var alternatives = string.Join("", item.Artifacts
                .Where(artifact => artifact.Url != item.Artifact.Url)
                .Select(artifact => $"<a class=\"alternative\" href=\"{H(artifact.Url)}\">{H(artifact.InstallKind == "linux-deb" ? "Debian / Ubuntu (.deb)" : artifact.FileName)} ↗</a>"));
            // data-platform holds the raw id the script matches against, and data-name holds the
            // readable label it puts into the button text.
            return $"<li><a class=\"platform-link\" data-platform=\"{H(item.Id)}\" data-name=\"{label}\" href=\"{H(item.Artifact.Url)}\"><span>{label}</span><span aria-hidden=\"true\">↓</span></a>{alternatives}</li>";
        }));
        // Without the script, the button only jumps to this list.
        return $$"""<a class="download-button" data-primary-download href="#downloads-{{position}}">Download VellaTor <span aria-hidden="true">↓</span></a><p class="platform-caption">Choose a platform · Version {{H(release.Version)}}</p><ul class="platforms" id="downloads-{{position}}" aria-label="Downloads for all platforms">{{cards}}</ul>""";
    }


    /// <summary>
    /// Unknown ids fall through unchanged, so a new platform shows its id until it is added here.
    /// </summary>
    private static string PlatformName(string id) => id switch
    {
        "win-x64" => "Windows",
        "osx-arm64" => "macOS · Apple Silicon",
        "osx-x64" => "macOS · Intel",
        "linux-x64" => "Linux · x64",
        "linux-arm64" => "Linux · ARM64",
        "android" => "Android",
        "ios" => "iPhone / iPad",
        _ => id
    };
    /// <summary>
    /// Returns an empty string for an empty list, so the section heading disappears with it.
    /// </summary>
    private static string List(string heading, IReadOnlyList<string> values) => values.Count == 0 ? string.Empty : $"<h2>{H(heading)}</h2><ul>{string.Join("", values.Select(value => "<li>" + H(value) + "</li>"))}</ul>";
    private static string H(string value) => WebUtility.HtmlEncode(value);
    /// <summary>
    /// SecurityElement.Escape returns null for null input, and the coalesce turns that into an
    /// empty string.
    /// </summary>
    private static string Xml(string value) => SecurityElement.Escape(value) ?? string.Empty;
    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
    /// not doubled again: a"b becomes a\"b. Carriage returns are dropped and line feeds become
    /// spaces so the JSON string stays on one line.
    /// </summary>
    private static string Js(string value) => value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal).Replace("\r", "", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);
}
