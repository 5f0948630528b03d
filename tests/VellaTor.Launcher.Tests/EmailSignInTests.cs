using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Tests;

/// <summary>
/// Sign-in by e-mail code through the launcher's sign-in view against the real server (the code is
/// read from the server's log, where it goes without SMTP), and the token kept in the launcher's
/// file token store of an isolated Linux profile.
/// </summary>
public sealed class EmailSignInTests
{
    [AvaloniaFact]
    public async Task The_sign_in_view_signs_in_by_e_mail_code_and_the_token_is_kept_in_the_profile_store()
    {
        using var profile = new LauncherProfile();
        await using var server = await RunningServer.StartAsync();
        var deviceId = "dev-" + Guid.NewGuid().ToString("N")[..12];
        var view = new EmailSignInView
        {
            ServerUrl = server.Url, DeviceId = deviceId, DeviceName = "Test PC", PlatformName = "linux", PublicKey = "pk-" + deviceId,
        };
        var window = new Window { Content = view };
        window.Show();
        EmailVerifyOutcome? signedIn = null;
        view.SignedIn += (_, outcome) => signedIn = outcome;
        var email = view.FindControl<TextBox>("EmailTextBox")!;
        var code = view.FindControl<TextBox>("CodeTextBox")!;
        var codePanel = view.FindControl<StackPanel>("CodePanel")!;
        var status = view.FindControl<TextBlock>("StatusTextBlock")!;
        void Click(string button) => view.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The view's texts come from the English table, not the key names Loc falls back to.
        var sendText = view.FindControl<Button>("SendCodeButton")!.Content as string;
        Assert.Equal(Loc.T("SignIn_SendCode"), sendText);
        Assert.NotEqual("SignIn_SendCode", sendText);

        email.Text = "carol@example.com";
        Click("SendCodeButton");
        await UntilAsync(() => codePanel.IsVisible, () => "the code field; status: " + status.Text);
        var sent = await server.WaitForSignInCodeAsync("carol@example.com");

        // A wrong code is refused in the view and signs nobody in.
        code.Text = sent == "000000" ? "111111" : "000000";
        Click("VerifyButton");
        await UntilAsync(() => status.Text == Loc.T("SignIn_Error_InvalidCode") && view.FindControl<Button>("VerifyButton")!.IsEnabled,
            () => "the wrong code's refusal; status: " + status.Text);
        Assert.Null(signedIn);

        code.Text = sent;
        Click("VerifyButton");
        await UntilAsync(() => signedIn is not null, () => "SignedIn; status: " + status.Text);
        Assert.Equal("carol@example.com", signedIn!.Email);
        Assert.Equal(deviceId, signedIn.DeviceId);
        window.Close();

        // The launcher keeps the bearer in its token store (a file store in an isolated profile),
        // never in the settings file, and finds it again at the next start.
        var settings = new SettingsService();
        await settings.LoadAsync();
        await settings.SaveAsync(LauncherSettingsSnapshot.Empty with { ServerUrl = server.Url, DeviceId = deviceId, UserId = signedIn.UserId });
        await settings.SaveRawAsync(settings.Raw! with { Token = signedIn.AccessToken });
        var next = new SettingsService();
        await next.LoadAsync();
        Assert.Equal(signedIn.AccessToken, next.Raw!.Token);
        Assert.Equal(signedIn.UserId, next.Current.UserId);
        var settingsFile = File.ReadAllText(Path.Combine(profile.AppData, "VellaTor", "launcher-settings.json"));
        Assert.DoesNotContain(signedIn.AccessToken, settingsFile);
    }

    private static async Task UntilAsync(Func<bool> done, Func<string> what, int timeoutSeconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Not reached: " + what());
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(100);
        }
    }
}
