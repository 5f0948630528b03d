using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The launcher's look as it stands now: the theme variant the app shows (the shell's light/dark
/// toggle sets it) and the code font of the app's styles (FontMono), for windows built in code.
/// </summary>
public sealed class ThemeService
{
    private const string FontMonoKey = "FontMono";
    private const string FallbackMonoFont = "Consolas,Menlo,DejaVu Sans Mono,monospace";

    private readonly Func<Application?> _application;

    public ThemeService()
        : this(() => Application.Current)
    {
    }

    internal ThemeService(Func<Application?> application)
    {
        _application = application ?? throw new ArgumentNullException(nameof(application));
    }

    /// <summary>The current skin; null before the app exists.</summary>
    public ThemeSkin? CurrentSkin
    {
        get
        {
            if (_application() is not { } app) return null;
            var variant = app.ActualThemeVariant;
            var font = app.TryGetResource(FontMonoKey, variant, out var value) && value is FontFamily family
                ? string.Join(",", family.FamilyNames)
                : FallbackMonoFont;
            return new ThemeSkin(variant == ThemeVariant.Light ? "light" : "dark", variant, font);
        }
    }
}
