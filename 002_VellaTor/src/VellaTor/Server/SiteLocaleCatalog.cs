/*
 * Indexes a site's locales and per-locale core pages, then renders head metadata, a language
 * switcher, localized text and sitemap entries from them. The constructor validates everything
 * once: exactly one default locale with an empty path prefix, every page naming a registered
 * locale, and unique routes. It then groups pages by page key into clusters sorted by locale
 * registration order, which later rendering relies on. Attribute values in rendered HTML pass
 * through HTML encoding.
 */
using System.Net;

namespace VellaTor.Server;

public sealed record SiteLocale(
    string Code,
    string HtmlLang,
    string Hreflang,
    string PathPrefix,
    string NativeName,
    string SwitcherLabel,
    bool IsDefault);

public sealed record SiteCorePage(
    string PageKey,
    string LocaleCode,
    string Route,
    IReadOnlyDictionary<string, string> Strings);

public sealed class SiteLocaleCatalog
{
    public const string Site = "https://shareport.example";
    private readonly Dictionary<string, SiteLocale> _byCode;
    private readonly Dictionary<string, SiteCorePage> _byRoute;
    private readonly Dictionary<string, List<SiteCorePage>> _byPageKey;
    private readonly List<SiteLocale> _order;

    public SiteLocaleCatalog(
        IReadOnlyList<SiteLocale> locales,
        IReadOnlyList<SiteCorePage> corePages)
    {
        ArgumentNullException.ThrowIfNull(locales);
        ArgumentNullException.ThrowIfNull(corePages);
        if (locales.Count == 0)
            throw new ArgumentException("at least one locale is required", nameof(locales));
        _order = locales.ToList();
        // Duplicate locale codes make ToDictionary throw, so codes are unique under case-sensitive
        // ordinal comparison.
        _byCode = locales.ToDictionary(locale => locale.Code, StringComparer.Ordinal);
        // SingleOrDefault yields null when no locale is marked default, which becomes this
        // ArgumentException; two or more defaults make SingleOrDefault itself throw
        // InvalidOperationException.
        Default = locales.SingleOrDefault(locale => locale.IsDefault)
            ?? throw new ArgumentException("exactly one locale must be the default", nameof(locales));
        if (Default.PathPrefix.Length != 0)
            throw new ArgumentException("the default locale keeps the unprefixed URLs", nameof(locales));
        _byRoute = new Dictionary<string, SiteCorePage>(StringComparer.Ordinal);
        _byPageKey = new Dictionary<string, List<SiteCorePage>>(StringComparer.Ordinal);
        foreach (var page in corePages)
        {
            if (!_byCode.ContainsKey(page.LocaleCode))
                throw new ArgumentException($"core page {page.PageKey} names unregistered locale {page.LocaleCode}", nameof(corePages));
            // A second page with the same route is rejected, so a route identifies exactly one
            // page and locale.
            if (!_byRoute.TryAdd(page.Route, page))
                throw new ArgumentException($"duplicate core route {page.Route}", nameof(corePages));
            if (!_byPageKey.TryGetValue(page.PageKey, out var cluster))
                _byPageKey[page.PageKey] = cluster = [];
            cluster.Add(page);
        }
        // Pages are ordered by their locale's registration index: with locales en, de, fr and
        // pages added as fr, en, the cluster becomes en, fr. Every page's locale was checked
        // above, so the index is never -1 here.
        foreach (var cluster in _byPageKey.Values)
            cluster.Sort((left, right) => IndexOf(left.LocaleCode).CompareTo(IndexOf(right.LocaleCode)));
    }

    public SiteLocale Default { get; }
    public IReadOnlyList<SiteLocale> Locales => _order;
    /// <summary>
    /// A new list is built on each call, ordered by dictionary enumeration rather than by locale.
    /// </summary>
    public IReadOnlyList<SiteCorePage> CorePages => _byRoute.Values.ToList();

    public SiteLocale Locale(string code) => _byCode[code];

    public bool TryGetRoute(string route, out SiteCorePage page) =>
        _byRoute.TryGetValue(route, out page!);

    public IReadOnlyList<SiteCorePage> Cluster(string pageKey) =>
        _byPageKey.TryGetValue(pageKey, out var cluster)
            ? cluster
            : Array.Empty<SiteCorePage>();

    /// <summary>
    /// Returns null despite the suppression operator when the page key or locale has no page.
    /// </summary>
    public SiteCorePage Page(string pageKey, string localeCode) =>
        Cluster(pageKey).FirstOrDefault(page => page.LocaleCode == localeCode)!;

    public static string Canonical(SiteCorePage page) => Site + page.Route;

    /// <summary>
    /// Each {name} placeholder is replaced ordinally in argument order, so "Hi {user}" with
    /// ("user", "Ana") gives "Hi Ana"; values are not HTML-encoded here.
    /// </summary>
    public string Text(
        SiteCorePage page,
        string key,
        params (string Name, string Value)[] values)
    {
        if (!page.Strings.TryGetValue(key, out var template))
            throw new KeyNotFoundException($"core page {page.PageKey}/{page.LocaleCode} has no string {key}");
        foreach (var (name, value) in values)
            template = template.Replace("{" + name + "}", value, StringComparison.Ordinal);
        return template;
    }

    public string HeadLinks(SiteCorePage page)
    {
        var cluster = Cluster(page.PageKey);
        var metadata = $"<meta name=\"vellator:locale\" content=\"{E(page.LocaleCode)}\">" +
            $"<meta name=\"vellator:page-key\" content=\"{E(page.PageKey)}\">" +
            $"<link rel=\"canonical\" href=\"{E(Canonical(page))}\">";
        // A page without translations gets only its locale, page-key and canonical tags.
        if (cluster.Count < 2)
            return metadata;
        // x-default must point at the default locale's page, so any cluster of two or more lacking
        // one fails at render time.
        var fallback = cluster.FirstOrDefault(item => item.LocaleCode == Default.Code)
            ?? throw new InvalidOperationException($"cluster {page.PageKey} has no {Default.Code} page for x-default");
        // Alternates include the page itself and follow locale registration order from the sorted
        // cluster.
        foreach (var item in cluster)
            metadata += $"<link rel=\"alternate\" hreflang=\"{E(Locale(item.LocaleCode).Hreflang)}\" href=\"{E(Canonical(item))}\">";
        return metadata + "<link rel=\"alternate\" hreflang=\"x-default\" href=\"" + E(Canonical(fallback)) + "\">";
    }

    public string LanguageSwitcher(SiteCorePage page)
    {
        var cluster = Cluster(page.PageKey);
        if (cluster.Count < 2)
            return string.Empty;
        var current = Locale(page.LocaleCode).SwitcherLabel;
        var items = string.Concat(cluster.Select(item =>
        {
            var locale = Locale(item.LocaleCode);
            // Route comparison is enough to spot the current item because routes are unique.
            var currentAttribute = item.Route == page.Route
                ? " class=\"is-current\" aria-current=\"true\""
                : string.Empty;
            return $"<li><a{currentAttribute} href=\"{E(item.Route)}\" hreflang=\"{E(locale.Hreflang)}\" lang=\"{E(locale.HtmlLang)}\">{E(locale.NativeName)}</a></li>";
        }));
        return $"<nav class=\"language-switcher\" aria-label=\"{E(current)}\"><ul>{items}</ul></nav>";
    }

    /// <summary>
    /// Entries come grouped by locale registration order, all first-locale pages before the next;
    /// every entry shares the same modified value.
    /// </summary>
    public IEnumerable<(string Loc, string Modified)> SitemapEntries(string modified) =>
        _order.SelectMany(locale => _byPageKey.Values
            .SelectMany(cluster => cluster.Where(page => page.LocaleCode == locale.Code))
            .Select(page => (Canonical(page), modified)));

    /// <summary>
    /// Returns -1 for a code not in the registered order.
    /// </summary>
    private int IndexOf(string code) => _order.FindIndex(locale => locale.Code == code);
    private static string E(string value) => WebUtility.HtmlEncode(value);
}
