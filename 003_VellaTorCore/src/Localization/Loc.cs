using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text.Json;

namespace VellaTor.Core.Localization;

/// <summary>
/// User-facing strings by key. The English table (Loc.resx beside this file) ships inside
/// VellaTor.Core; other languages are satellite resource assemblies (Loc.de.resx, ...). A key missing
/// from the current language falls back to English and then to the key itself, so an unknown key
/// shows up as its name instead of throwing.
/// Plural texts (<see cref="TP"/>) are looked up as "Key_One", "Key_Few", "Key_Many" or "Key_Other"
/// by the language's plural rule, then "Key_Other", then "Key".
/// The chosen language is kept in "language.json" in the settings directory given to
/// <see cref="Initialize"/>.
/// </summary>
public sealed class Loc
{
    public const string DefaultCode = "en";
    private const string SettingsFileName = "language.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly object _gate = new();
    private readonly ResourceManager _resources = new(typeof(Loc));
    private CultureInfo _culture;
    private string? _settingsDirectory;
    private IReadOnlyList<LanguageInfo>? _languages;

    /// <summary>One instance per process: <see cref="Instance"/>.</summary>
    private Loc() => _culture = CultureInfo.GetCultureInfo(DefaultCode);

    public static Loc Instance { get; } = new();

    /// <summary>Raised after the language changed; handlers re-read their texts.</summary>
    public event Action? CultureChanged;

    /// <summary>The current language code, for example "en" or "de".</summary>
    public string CurrentCode
    {
        get { lock (_gate) return _culture.Name; }
    }

    /// <summary>True when the current language is written right to left.</summary>
    public bool IsRightToLeft
    {
        get { lock (_gate) return _culture.TextInfo.IsRightToLeft; }
    }

    /// <summary>Languages this build ships: English plus every satellite resource assembly found.</summary>
    public IReadOnlyList<LanguageInfo> AvailableLanguages
    {
        get
        {
            lock (_gate) return _languages ??= DiscoverLanguages();
        }
    }

    /// <summary>The text for <paramref name="key"/> in the current language.</summary>
    public string this[string key] => Lookup(key) ?? key;

    /// <summary>
    /// Picks the language: the one saved in <paramref name="settingsDirectory"/>, else the first of
    /// <paramref name="preferredLanguages"/> (or its neutral parent) that is available, else English.
    /// </summary>
    public void Initialize(string? settingsDirectory, IEnumerable<string>? preferredLanguages)
    {
        lock (_gate) _settingsDirectory = string.IsNullOrWhiteSpace(settingsDirectory) ? null : settingsDirectory;
        var code = ReadSavedCode() is { } saved && Resolve(saved) is { } savedMatch
            ? savedMatch
            : preferredLanguages?.Select(Resolve).FirstOrDefault(match => match is not null) ?? DefaultCode;
        SetCulture(code, persist: false);
    }

    /// <summary>
    /// Switches to <paramref name="code"/> (or its neutral parent when only that is available, else
    /// English), raises <see cref="CultureChanged"/> when the language changed, and saves the choice
    /// when <paramref name="persist"/> is true.
    /// </summary>
    public void SetCulture(string code, bool persist)
    {
        var resolved = Resolve(code) ?? DefaultCode;
        var culture = CultureInfo.GetCultureInfo(resolved);
        bool changed;
        lock (_gate)
        {
            changed = !string.Equals(_culture.Name, culture.Name, StringComparison.OrdinalIgnoreCase);
            _culture = culture;
        }
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        if (persist) SaveCode(culture.Name);
        if (changed) CultureChanged?.Invoke();
    }

    /// <summary>The text for <paramref name="key"/> with <paramref name="args"/> put into its placeholders.</summary>
    public string Format(string key, params object?[] args) => FormatTemplate(this[key], args);

    public static string T(string key) => Instance[key];

    /// <summary>The current UTC time in unix milliseconds, the clock relative times are shown against.</summary>
    public static long NowUnixMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static string TF(string key, params object?[] args) => Instance.Format(key, args);

    public static string F(string key, params object?[] args) => Instance.Format(key, args);

    /// <summary>The plural form of <paramref name="key"/> for <paramref name="count"/>, with the count as {0}.</summary>
    public static string TP(string key, long count) => Instance.Plural(key, count, [count]);

    /// <summary>The plural form chosen by <paramref name="count"/>, formatted with the count as {0} and <paramref name="args"/> after it.</summary>
    public static string TPF(string key, long count, params object?[] args) =>
        Instance.Plural(key, count, [count, .. args]);

    private string Plural(string key, long count, object?[] args)
    {
        CultureInfo culture;
        lock (_gate) culture = _culture;
        var template = Lookup(key + "_" + PluralCategory(culture, count))
            ?? Lookup(key + "_Other")
            ?? Lookup(key)
            ?? key;
        return FormatTemplate(template, args);
    }

    private string? Lookup(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        CultureInfo culture;
        lock (_gate) culture = _culture;
        try
        {
            // ResourceManager falls back from the culture to its parent and then to English.
            return _resources.GetString(key, culture);
        }
        catch (MissingManifestResourceException)
        {
            return null;
        }
    }

    private string FormatTemplate(string template, object?[] args)
    {
        CultureInfo culture;
        lock (_gate) culture = _culture;
        if (args.Length == 0) return template;
        try
        {
            return string.Format(culture, template, args);
        }
        catch (FormatException)
        {
            // A translation with a broken placeholder still shows its text.
            return template;
        }
    }

    /// <summary>CLDR cardinal category of <paramref name="count"/> for the language families the table may hold.</summary>
    private static string PluralCategory(CultureInfo culture, long count)
    {
        var n = Math.Abs(count);
        var language = culture.TwoLetterISOLanguageName;
        switch (language)
        {
            case "ru" or "uk" or "be" or "sr" or "hr" or "bs":
                if (n % 10 == 1 && n % 100 != 11) return "One";
                if (n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14) return "Few";
                return "Many";
            case "pl":
                if (n == 1) return "One";
                if (n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14) return "Few";
                return "Many";
            case "cs" or "sk":
                if (n == 1) return "One";
                return n is >= 2 and <= 4 ? "Few" : "Other";
            case "ja" or "zh" or "ko" or "vi" or "th" or "id" or "ms":
                return "Other";
            case "fr" or "pt":
                return n is 0 or 1 ? "One" : "Other";
            default:
                return n == 1 ? "One" : "Other";
        }
    }

    /// <summary>The available code matching <paramref name="code"/> exactly or by its neutral language, or null.</summary>
    private string? Resolve(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var trimmed = code.Trim().Replace('_', '-');
        var languages = AvailableLanguages;
        var exact = languages.FirstOrDefault(l => string.Equals(l.Code, trimmed, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact.Code;
        var dash = trimmed.IndexOf('-');
        var neutral = dash < 0 ? trimmed : trimmed[..dash];
        return languages.FirstOrDefault(l => string.Equals(l.Code, neutral, StringComparison.OrdinalIgnoreCase))?.Code;
    }

    private static IReadOnlyList<LanguageInfo> DiscoverLanguages()
    {
        var languages = new List<LanguageInfo> { Describe(CultureInfo.GetCultureInfo(DefaultCode)) };
        var assembly = typeof(Loc).Assembly;
        var baseDirectory = Path.GetDirectoryName(assembly.Location);
        if (string.IsNullOrEmpty(baseDirectory)) baseDirectory = AppContext.BaseDirectory;
        var satelliteName = assembly.GetName().Name + ".resources.dll";
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(baseDirectory))
            {
                if (!File.Exists(Path.Combine(directory, satelliteName))) continue;
                CultureInfo culture;
                try { culture = CultureInfo.GetCultureInfo(Path.GetFileName(directory)); }
                catch (CultureNotFoundException) { continue; }
                if (languages.Any(l => string.Equals(l.Code, culture.Name, StringComparison.OrdinalIgnoreCase))) continue;
                languages.Add(Describe(culture));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An install folder that cannot be listed (fully) offers the languages found so far;
            // English is always among them.
        }
        return languages.OrderBy(l => l.Code == DefaultCode ? 0 : 1).ThenBy(l => l.Name, StringComparer.Ordinal).ToList();
    }

    private static LanguageInfo Describe(CultureInfo culture) =>
        new(culture.Name, culture.EnglishName, culture.NativeName, culture.TextInfo.IsRightToLeft);

    private string? ReadSavedCode()
    {
        var path = SettingsPath();
        if (path is null) return null;
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<LanguageSetting>(File.ReadAllText(path), JsonOptions)?.Code;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private void SaveCode(string code)
    {
        var path = SettingsPath();
        if (path is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(new LanguageSetting(code), JsonOptions));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The choice still applies for this run; it is asked again next time.
        }
    }

    private string? SettingsPath()
    {
        lock (_gate) return _settingsDirectory is null ? null : Path.Combine(_settingsDirectory, SettingsFileName);
    }

    private sealed record LanguageSetting(string Code);
}
