using Avalonia.Styling;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>One look of the launcher: its name ("light" or "dark"), its theme variant and its code font.</summary>
public sealed record ThemeSkin(string Name, ThemeVariant Variant, string FontFamily);
