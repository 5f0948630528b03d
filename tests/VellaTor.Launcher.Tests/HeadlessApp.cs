using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(VellaTor.Launcher.Tests.HeadlessApp))]

namespace VellaTor.Launcher.Tests;

/// <summary>
/// The Avalonia application the view tests run in, headless (no X): the Fluent theme the launcher
/// uses, without the launcher's own App (App.axaml is not built yet).
/// </summary>
public sealed class HeadlessApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
