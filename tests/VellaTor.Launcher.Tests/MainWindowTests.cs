/*
 * Checks the main window as the app itself builds it, starting with no stored session. Each test
 * sets up an isolated profile, a running server and a LaunchEnvironment, then calls OpenWindow.
 * OpenWindow bootstraps the service locator and localization before constructing and showing the
 * window, so the environment must already be in place. The tests then poll with UntilAsync, which
 * pumps the UI dispatcher, for one of three things. These are the sign-in overlay, the landing on
 * home after an e-mail code sign-in, or an update banner fed by a release written into the
 * server's storage.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Tests;

/// <summary>
/// The launcher's main window built as App builds it (ServiceLocator.Bootstrap, Loc, then
/// new MainWindow()) in an isolated profile, against the real server: it opens on the sign-in
/// view (UI automation mode, which shows the sign-in gate instead of minting an anonymous
/// session), and signing in there by e-mail code lands on the home screen.
/// </summary>
public sealed class MainWindowTests
{
    [AvaloniaFact]
    public async Task The_window_opens_on_the_sign_in_view()
    {
        using var profile = new LauncherProfile();
        await using var server = await RunningServer.StartAsync();
        // Set before OpenWindow so the bootstrap and the window see the test server, automation
        // mode and the profile's HOME; being declared after the server, it is restored before the
        // server stops.
        using var launch = new LaunchEnvironment(server.Url, profile.Root);
        var window = OpenWindow();

        var overlay = window.FindControl<Border>("OnboardingOverlay")!;
        await UntilAsync(() => overlay.IsVisible, () => "the sign-in overlay");
        var signIn = window.FindControl<EmailSignInView>("OnboardingSignInView")!;
        Assert.True(signIn.IsEffectivelyVisible);
        // Compared with the localized text so the check doesn't depend on the language Loc picked.
        Assert.Equal(Loc.T("SignIn_SendCode"), signIn.FindControl<Button>("SendCodeButton")!.Content as string);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Signing_in_by_e_mail_code_in_the_window_lands_on_the_home_screen()
    {
        using var profile = new LauncherProfile();
        await using var server = await RunningServer.StartAsync();
        using var launch = new LaunchEnvironment(server.Url, profile.Root);
        var window = OpenWindow();
        var overlay = window.FindControl<Border>("OnboardingOverlay")!;
        await UntilAsync(() => overlay.IsVisible, () => "the sign-in overlay");
        var view = window.FindControl<EmailSignInView>("OnboardingSignInView")!;
        var status = view.FindControl<TextBlock>("StatusTextBlock")!;
        void Click(string button) => view.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        view.FindControl<TextBox>("EmailTextBox")!.Text = "dana@example.com";
        Click("SendCodeButton");
        // The status text goes into the timeout message to show why the code field never appeared.
        await UntilAsync(() => view.FindControl<StackPanel>("CodePanel")!.IsVisible, () => "the code field; status: " + status.Text);
        view.FindControl<TextBox>("CodeTextBox")!.Text = await server.WaitForSignInCodeAsync("dana@example.com");
        Click("VerifyButton");

        var shell = window.FindControl<AppShell>("Shell")!;
        // All three must hold at once: the overlay gone, the route home, and the home view
        // actually visible.
        await UntilAsync(() => !overlay.IsVisible && shell.CurrentRoute == "home" && shell.GetRouteView<SyncDashboardView>("home") is { IsEffectivelyVisible: true },
            () => $"home; overlay {overlay.IsVisible}, route {shell.CurrentRoute}, status: {status.Text}");
        var settings = ServiceLocator.GetOptional<ISettingsService>()!;
        // The user id is awaited on its own, since reaching home doesn't by itself show that the
        // settings have the signed-in user.
        await UntilAsync(() => !string.IsNullOrEmpty(settings.Current.UserId), () => "the signed-in user in the settings");
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_published_release_shows_the_update_banner()
    {
        using var profile = new LauncherProfile();
        await using var server = await RunningServer.StartAsync();
        // Written before the window opens, so the server's catalog already names the release when
        // the first update check runs.
        PublishRelease(server.StorageRoot, "99.1.0");
        using var launch = new LaunchEnvironment(server.Url, profile.Root);
        var window = OpenWindow();

        // UpdateChecker asks /update/check; its answer shows in the banner slot above the shell.
        var banner = window.FindControl<UpdateBanner>("UpdateBannerControl")!;
        await UntilAsync(() => banner.IsEffectivelyVisible, () => "the update banner (shown: " + banner.IsVisible + ")");
        Assert.Contains("99.1.0", banner.BannerTextBlock.Text);
        window.Close();
    }

    /// <summary>A release the server's catalog serves for Linux: releases/{version}.json (approved) named by latest.json.</summary>
    private static void PublishRelease(string storageRoot, string version)
    {
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // The same artifact is listed for both Linux platforms; its sha256 is 64 hex characters,
        // the length of a SHA-256 hex digest.
        var artifact = $$"""{"fileName":"VellaTor-{{version}}.tar.gz","url":"https://vellator.example/downloads/VellaTor-{{version}}.tar.gz","sha256":"{{new string('a', 64)}}","sizeBytes":7}""";
        Directory.CreateDirectory(Path.Combine(storageRoot, "releases"));
        // The release is marked approved and each platform published, the form the summary above
        // gives for a release the catalog serves.
        File.WriteAllText(Path.Combine(storageRoot, "releases", version + ".json"), $$"""
            {"schemaVersion":1,"version":"{{version}}","channel":"stable","datePublished":"{{today}}","dateModified":"{{today}}","summary":"Faster sync.",
             "compatibility":{"minimumClientVersion":"0.1.0","protocolMinimum":1,"protocolMaximum":2,"mandatory":false},"source":{"gitCommit":"0123456789abcdef"},
             "platforms":[{"id":"linux-x64","status":"published","artifact":{{artifact}} },{"id":"linux-arm64","status":"published","artifact":{{artifact}} }],
             "approval":{"status":"approved","reviewer":"release-review","approvedAt":"{{today}}T00:00:00Z"} }
            """);
        // latest.json holds only the version as a JSON string, quotes included, for example
        // "99.1.0".
        File.WriteAllText(Path.Combine(storageRoot, "releases", "latest.json"), $"\"{version}\"");
    }

    private static MainWindow OpenWindow()
    {
        // Same order as App: services first, then localization from the settings directory and the
        // system's preferred languages, then the window.
        ServiceLocator.Bootstrap();
        Loc.Instance.Initialize(LauncherRuntimeOptions.GetLocalizationSettingsDirectory(), LauncherHelpers.GetSystemPreferredLanguages());
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Shared with other test classes; its default timeout is 60 seconds, twice that of
    /// MainWindowScreenTests' own helper.
    /// </summary>
    internal static async Task UntilAsync(Func<bool> done, Func<string> what, int timeoutSeconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Not reached: " + what());
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// VELLATOR_SERVER_URL at the test server, UI automation on, and HOME inside the profile (the
    /// starter folder a sign-in creates goes to ~/VellaTor); restored at dispose.
    /// </summary>
    internal sealed class LaunchEnvironment : IDisposable
    {
        private static readonly string[] Variables = ["VELLATOR_SERVER_URL", "VELLATOR_UI_AUTOMATION", "HOME"];
        /// <summary>
        /// Field initializers run before the constructor body, so the previous values are captured
        /// before being overwritten; a variable that was unset is recorded as null.
        /// </summary>
        private readonly Dictionary<string, string?> _previous = Variables.ToDictionary(name => name, Environment.GetEnvironmentVariable);

        public LaunchEnvironment(string serverUrl, string profileRoot)
        {
            Environment.SetEnvironmentVariable("VELLATOR_SERVER_URL", serverUrl);
            Environment.SetEnvironmentVariable("VELLATOR_UI_AUTOMATION", "1");
            // HOME points at a home directory created inside the profile root.
            Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(profileRoot, "home")).FullName);
        }

        public void Dispose()
        {
            // Setting a variable to null removes it, so variables that were unset before are unset
            // again.
            foreach (var (name, value) in _previous) Environment.SetEnvironmentVariable(name, value);
        }
    }
}
