/*
 * Drives each route of the launcher's main window against a real server started for each test.
 * Every test goes through OnScreenAsync, which creates an isolated profile and signs an account in
 * through the sign-in view. It then seeds a folder, a second device and an accepted contact
 * through the server's routes, writes the settings and the verified session, and opens MainWindow.
 * After navigating to one route it polls the visible texts until a predicate holds, and an
 * optional act clicks that screen's action and checks the result in the window or on the server.
 * Clicks are raised as routed events and UntilAsync pumps the UI dispatcher, so no real input or
 * event loop is involved.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Core.Invites;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Tests;

/// <summary>
/// Each screen of the launcher window's shell against the real server: an account signed in by
/// e-mail code through the launcher's sign-in view, with a folder (bound on this device), a contact
/// and a second device put on the server through its routes; the window opens signed in, each
/// route shows them, and a screen's main action reaches its handler.
/// </summary>
public sealed class MainWindowScreenTests
{
    /// <summary>
    /// The account every test signs in with; the seeded second device signs in with the same
    /// address, so it belongs to this account.
    /// </summary>
    private const string Email = "dana@example.com";

    /// <summary>
    /// The seeded folder is bound in the saved profile, so the home screen can list it by its
    /// display name.
    /// </summary>
    [AvaloniaFact]
    public async Task Home_lists_the_folder_of_this_device() =>
        await OnScreenAsync("home", texts => texts.Contains("Photos"));

    [AvaloniaFact]
    public async Task Folders_lists_the_account_s_folder() =>
        await OnScreenAsync("folders", texts => texts.Contains("Photos"));

    /// <summary>
    /// The second device signed in through the API must appear among the send destinations.
    /// </summary>
    [AvaloniaFact]
    public async Task Send_lists_the_other_device_as_a_destination() =>
        await OnScreenAsync("send", texts => texts.Contains("Dana Laptop"));

    /// <summary>
    /// The contact is listed by its address once it has consumed the contact invite in SeedAsync.
    /// </summary>
    [AvaloniaFact]
    public async Task People_lists_the_contact() =>
        await OnScreenAsync("people", texts => texts.Contains("fay@example.com"));

    [AvaloniaFact]
    public async Task Devices_lists_the_second_device() =>
        await OnScreenAsync("devices", texts => texts.Contains("Dana Laptop"));

    /// <summary>
    /// The extra seed step leaves a pending join request; the name is matched as part of a longer
    /// text, hence Any with Contains.
    /// </summary>
    [AvaloniaFact]
    public async Task Devices_shows_the_pending_join_request_of_a_new_device() =>
        await OnScreenAsync("devices", texts => texts.Any(t => t.Contains("Dana Tablet")), seed: RequestJoinAsync);

    /// <summary>
    /// The address is matched inside a longer text, not as a whole text block.
    /// </summary>
    [AvaloniaFact]
    public async Task Settings_shows_the_signed_in_account() =>
        await OnScreenAsync("settings", texts => texts.Any(t => t.Contains(Email)));

    /// <summary>
    /// The third predicate waits for the agent lock file of the bound folder, which shows the
    /// window started that folder's agent without any click.
    /// </summary>
    [AvaloniaFact]
    public async Task Opening_the_window_resumes_the_agent_of_the_bound_folder() =>
        await OnScreenAsync("home", texts => texts.Contains("Photos"),
            photos => File.Exists(FolderRunnerService.GetAgentLockPath(photos)));

    [AvaloniaFact]
    public async Task Home_stop_stops_the_agent_and_the_log_panel_lists_it() =>
        await OnScreenAsync("home", texts => texts.Contains("Photos"),
            photos => File.Exists(FolderRunnerService.GetAgentLockPath(photos)),
            act: async (window, _, _) =>
            {
                // The log panel is opened first so the stop message is among the visible texts;
                // VisibleTexts filters out hidden text blocks.
                var home = window.Shell.GetRouteView<SyncDashboardView>("home")!;
                Click(home.FindControl<Button>("ToggleLogsButton")!);
                Click(home.FindControl<Button>("StopButton")!);
                // EndsWith, because the message may be preceded by other text on its log line.
                await UntilAsync(() => VisibleTexts(window).Any(t => t.EndsWith(Loc.T("Main_AgentManuallyStopped"), StringComparison.Ordinal)),
                    () => "the stop in the log panel; it shows:\n" + string.Join("\n", VisibleTexts(window)));
            });

    [AvaloniaFact]
    public async Task Transfers_refresh_reads_the_sources_and_the_window_stays() =>
        await OnScreenAsync("transfers", texts => texts.Contains(Loc.T("Transfers_Refresh")), act: async (window, _, _) =>
        {
            // Single fails the test if the screen holds no refresh button or more than one.
            Click(window.Shell.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "RefreshButton"));
            // No visible result marks the end of a refresh, so the loop only waits five seconds
            // while pumping the dispatcher. It then checks that the window is still open and the
            // screen did not fall back to Unauthenticated.
            var settled = DateTime.UtcNow.AddSeconds(5);
            await UntilAsync(() => DateTime.UtcNow > settled, () => "the refresh");
            Assert.True(window.IsVisible);
            Assert.NotEqual(VellaTor.Launcher.Cross.State.TransfersState.Unauthenticated, window.Shell.GetRouteView<TransfersView>("transfers")!.ScreenState);
        });

    /// <summary>
    /// A count of 1 in the title, with two devices on the account, shows that this device is left
    /// out of the other-devices list.
    /// </summary>
    [AvaloniaFact]
    public async Task Devices_lists_only_the_other_device_and_renames_it() =>
        await OnScreenAsync("devices", texts => texts.Contains(Loc.TF("Devices_OtherDevices_TitleCount", 1)), act: async (window, server, dana) =>
        {
            // The rename button is found by its Tag, the seeded device id, together with its
            // localized caption.
            Click(window.Shell.GetVisualDescendants().OfType<Button>()
                .Single(b => Equals(b.Tag, "dev-laptop0001") && Equals(b.Content, Loc.T("Devices_Rename"))));
            // The overlay's text box and save button are window members; the contact nickname test
            // below uses the same ones.
            window.RenameDeviceTextBox.Text = "Dana Work";
            Click(window.RenameDeviceSaveButton);
            var toast = Loc.TF("Main_DeviceRenamed", "Dana Work");
            // The toast only proves the UI path; the next line reads the devices back from the
            // server with the account's token to check that the new name was stored.
            await UntilAsync(() => VisibleTexts(window).Contains(toast), () => "the rename toast; the window shows:\n" + string.Join("\n", VisibleTexts(window)));
            Assert.Contains("Dana Work", (await GetAsync(server, dana.AccessToken, "/me/devices")).GetRawText());
        });

    [AvaloniaFact]
    public async Task People_card_nickname_reaches_the_server() =>
        await OnScreenAsync("people", texts => texts.Contains("fay@example.com"), act: async (window, server, dana) =>
        {
            // First is used because each contact card may carry a nickname button; with one
            // contact seeded, the first belongs to that contact.
            Click(window.Shell.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, Loc.T("Contacts_Nickname"))));
            window.RenameDeviceTextBox.Text = "Fay Work";
            Click(window.RenameDeviceSaveButton);
            // The overlay closing is taken as the end of the save before the contacts are read
            // back from the server.
            await UntilAsync(() => !window.RenameDeviceOverlay.IsVisible, () => "the nickname saved");
            Assert.Contains("Fay Work", (await GetAsync(server, dana.AccessToken, "/me/contacts")).GetRawText());
        });

    [AvaloniaFact]
    public async Task Settings_check_sync_status_reads_the_folder_in_step() =>
        await OnScreenAsync("home", texts => texts.Contains("Photos"), act: async (window, _, _) =>
        {
            // The folder's agent reports it in sync, with its digest, before the round opens.
            await UntilAsync(() => window.Shell.GetRouteView<SyncDashboardView>("home")!.GetVisualDescendants()
                .Select(control => control.DataContext).OfType<FolderViewModel>().Any(folder => folder.SyncState == FolderSyncState.InSync),
                () => "the folder in sync", timeoutSeconds: 60);
            window.Shell.NavigateTo("settings");
            await UntilAsync(() => VisibleTexts(window).Contains(Loc.T("Settings_CheckSyncStatus")), () => "the settings screen");
            Click(window.Shell.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, Loc.T("Settings_CheckSyncStatus"))));
            SyncCheckDialog? dialog = null;
            IReadOnlyList<string> Texts() => dialog?.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList() ?? [];
            // The dialog opens as an owned window of the main window, so it is looked up there on
            // every poll and its texts are read from its own visual tree.
            await UntilAsync(() => (dialog = window.OwnedWindows.OfType<SyncCheckDialog>().FirstOrDefault()) is not null
                    && Texts().Contains("Photos") && Texts().Contains(Loc.T("SyncCheck_Folder_MatchOnline")),
                () => "the folder in step on the online devices; the dialog shows:\n" + string.Join("\n", Texts()));
            // A failed start of the round must not show, even though the folder row already
            // matched.
            Assert.DoesNotContain(Loc.T("SyncCheck_Start_Failed_Title"), Texts());
            dialog!.Close();
        });

    /// <summary>
    /// Signs in, seeds the server (and <paramref name="seed"/>), opens the window, goes to
    /// <paramref name="route"/> and waits until the visible texts of the window satisfy
    /// <paramref name="shows"/> (and the bound folder <paramref name="folder"/>); then runs
    /// <paramref name="act"/> on that screen.
    /// </summary>
    private static async Task OnScreenAsync(string route, Func<IReadOnlyList<string>, bool> shows, Func<string, bool>? folder = null,
        Func<RunningServer, EmailVerifyOutcome, Task>? seed = null, Func<MainWindow, RunningServer, EmailVerifyOutcome, Task>? act = null)
    {
        // The profile is created first because it sets the process-wide app data folder that the
        // settings service and the window read.
        using var profile = new LauncherProfile();
        await using var server = await RunningServer.StartAsync();
        // Each test gets a fresh device id made of twelve hex digits of a GUID.
        var deviceId = "dev-" + Guid.NewGuid().ToString("N")[..12];
        // The session comes from the real sign-in view, so the window starts with a token the
        // server issued.
        var signedIn = await SignInThroughViewAsync(server, deviceId);
        await SeedAsync(server, signedIn);
        // Per-test data is seeded after the common seed, since it may rely on the folder created
        // there.
        if (seed is not null) await seed(server, signedIn);

        var settings = new SettingsService();
        await settings.LoadAsync();
        // Settings are saved in two steps: the snapshot holds the server, device and user, and the
        // raw record then adds the account e-mail and the folder binding.
        await settings.SaveAsync(LauncherSettingsSnapshot.Empty with
        {
            ServerUrl = server.Url, DeviceId = deviceId, DeviceName = "Dana PC", UserId = signedIn.UserId,
        });
        // "Photos" was added on this device earlier: the profile binds it to a local folder.
        var photos = Directory.CreateDirectory(Path.Combine(profile.Root, "Photos")).FullName;
        // The entry uses the folder id created on the server, which ties the local folder to the
        // seeded server folder.
        await settings.SaveRawAsync(settings.Raw! with { AccountEmail = Email, Folders = [new FolderEntry(photos, "fold-photos", "Photos")] });
        // The verified session must be persisted for the window to open signed in, so the test
        // stops here if that fails.
        Assert.True(MainWindow.PersistVerifiedProfileSession(new AuthTokenService(settings), signedIn, deviceId));

        // The window over this profile's settings (the service locator may hold an earlier test's).
        var window = new MainWindow(MainWindow.CheckServerHealthAsync, settings);
        window.Show();
        try
        {
            // The shell is given time to pick its first route before the test navigates.
            await UntilAsync(() => window.Shell.CurrentRoute is not null, () => "the shell's first route");
            window.Shell.NavigateTo(route);
            // The condition is rechecked on each poll because the screen fills in from server
            // calls after navigation; a missing folder check counts as met.
            await UntilAsync(() => window.Shell.CurrentRoute == route && shows(VisibleTexts(window)) && (folder?.Invoke(photos) ?? true),
                () => $"the {route} screen's data; it shows:\n" + string.Join("\n", VisibleTexts(window)));
            if (act is not null) await act(window, server, signedIn);
        }
        finally
        {
            // Closing in finally lets the using declarations then dispose the server and restore
            // the profile, even when a wait timed out.
            window.Close();
        }
    }

    /// <summary>Every visible text of the window (its banners, the current route's screen and the navigation).</summary>
    private static IReadOnlyList<string> VisibleTexts(MainWindow window) =>
        window.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.IsEffectivelyVisible && !string.IsNullOrWhiteSpace(t.Text))
            .Select(t => t.Text!)
            .ToList();

    /// <summary>
    /// Raising the routed Click event runs the button's handlers without any pointer input.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Signs <see cref="Email"/> in by code through the launcher's sign-in view.</summary>
    private static async Task<EmailVerifyOutcome> SignInThroughViewAsync(RunningServer server, string deviceId)
    {
        // This is the same view the user signs in with; the code is taken from the server's log
        // and typed into the code box.
        var view = new EmailSignInView
        {
            ServerUrl = server.Url, DeviceId = deviceId, DeviceName = "Dana PC", PlatformName = "linux", PublicKey = "pk-" + deviceId,
        };
        var window = new Window { Content = view };
        window.Show();
        EmailVerifyOutcome? signedIn = null;
        view.SignedIn += (_, outcome) => signedIn = outcome;
        void Click(string button) => view.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        view.FindControl<TextBox>("EmailTextBox")!.Text = Email;
        Click("SendCodeButton");
        // The code field must be shown before the code is fetched and typed in.
        await UntilAsync(() => view.FindControl<StackPanel>("CodePanel")!.IsVisible, () => "the code field");
        view.FindControl<TextBox>("CodeTextBox")!.Text = await server.WaitForSignInCodeAsync(Email);
        Click("VerifyButton");
        await UntilAsync(() => signedIn is not null, () => "SignedIn");
        window.Close();
        return signedIn!;
    }

    /// <summary>
    /// Through the server's routes: the folder "Photos", a second device "Dana Laptop" of the same
    /// account, and the contact fay@example.com (she accepts Dana's contact invite).
    /// </summary>
    private static async Task SeedAsync(RunningServer server, EmailVerifyOutcome dana)
    {
        // The folder id matches the binding that OnScreenAsync later writes to the profile.
        await PostAsync(server, dana.AccessToken, "/folders/create", new { folderId = "fold-photos", userId = "", displayName = "Photos" });
        // A second device of the same account, signed in through the API; its result is not
        // needed.
        await ApiSignInAsync(server, Email, "dev-laptop0001", "Dana Laptop");
        var fay = await ApiSignInAsync(server, "fay@example.com", "dev-fay000001", "Fay PC");
        // The invite has the contact scope and no folder id.
        var invite = await PostAsync(server, dana.AccessToken, "/invites/create",
            new { folderId = "", createdByDeviceId = dana.DeviceId, createdByDeviceName = "Dana PC", expiresInMinutes = 60, scope = "contact" });
        var joinUrl = invite.GetProperty("joinUrl").GetString()!;
        // The secret is cut from the join URL: the text after "secret=" (7 characters) up to the
        // next ampersand, so "...&secret=abc&x=1" yields "abc".
        var secret = joinUrl[(joinUrl.IndexOf("secret=", StringComparison.Ordinal) + 7)..].Split('&')[0];
        // The contact consumes the invite with its own token and device, which links the two
        // accounts as contacts.
        await PostAsync(server, fay.GetProperty("accessToken").GetString()!, "/invites/consume", new
        {
            inviteId = invite.GetProperty("inviteId").GetString(), inviteSecret = secret, expectScope = "contact",
            joiningUserId = fay.GetProperty("userId").GetString(),
            joiningDeviceId = "dev-fay000001", joiningDeviceName = "Fay PC", joiningPlatform = "linux", joiningPublicKey = "pk-fay",
        });
    }

    /// <summary>
    /// A new device, "Dana Tablet", asks to join Dana's account: it consumes an account invite of
    /// "Photos" through the joining launcher's InviteService, which leaves a pending join request.
    /// </summary>
    private static async Task RequestJoinAsync(RunningServer server, EmailVerifyOutcome dana)
    {
        var invite = await PostAsync(server, dana.AccessToken, "/invites/create",
            new { folderId = "fold-photos", createdByDeviceId = dana.DeviceId, createdByDeviceName = "Dana PC", expiresInMinutes = 60, scope = "account" });
        // Here the join URL is parsed by the launcher's InviteLinkBuilder instead of the string
        // cut used in SeedAsync.
        Assert.True(InviteLinkBuilder.TryParseJoinUrl(invite.GetProperty("joinUrl").GetString(), out var inviteId, out var secret));
        // No token is passed because the new device is not signed in; consuming the account invite
        // then leaves a request awaiting approval.
        var consumed = await new InviteService(server.Url, null, null).ConsumeInviteAsync(
            inviteId, secret, "dev-tablet0001", "Dana Tablet", "linux", null, null, "pk-tablet", null);
        Assert.True(consumed.IsSuccess, consumed.ErrorMessage);
        Assert.Equal("pending_approval", consumed.Value!.Status);
    }

    /// <summary>A sign-in by e-mail code straight through the server's auth routes (another device).</summary>
    private static async Task<JsonElement> ApiSignInAsync(RunningServer server, string email, string deviceId, string deviceName)
    {
        // Only log text after this offset is searched, so a code from an earlier sign-in of the
        // same address is not picked up.
        var before = server.Log.Length;
        await PostAsync(server, null, "/auth/email/start", new { email });
        // Matches the logged mail line for this address and captures the six digits at the end of
        // its subject.
        var pattern = new Regex($@"to={Regex.Escape(email)} subject=""[^""]*?(\d{{6}})""");
        await UntilAsync(() => pattern.IsMatch(server.Log[before..]), () => "the sign-in code for " + email);
        var code = pattern.Match(server.Log[before..]).Groups[1].Value;
        return await PostAsync(server, null, "/auth/email/verify", new
        {
            email, code, device = new { deviceId, deviceName, platform = "linux", publicKey = "pk-" + deviceId },
        });
    }

    private static async Task<JsonElement> GetAsync(RunningServer server, string bearer, string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var response = await server.Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // The failure message carries the status code and the body, so a failed call shows the
        // server's answer.
        Assert.True(response.IsSuccessStatusCode, $"GET {path}: {(int)response.StatusCode} {text}");
        // Clone gives an element that no longer depends on the parsed document.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    private static async Task<JsonElement> PostAsync(RunningServer server, string? bearer, string path, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var response = await server.Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"POST {path}: {(int)response.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// Polls the condition every 100 ms and runs pending UI jobs between checks, since the headless
    /// test thread must pump the dispatcher for bindings and handlers to run.
    /// </summary>
    private static async Task UntilAsync(Func<bool> done, Func<string> what, int timeoutSeconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!done())
        {
            // The description is built only when the wait fails, so it can report the window's
            // current texts.
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Not reached: " + what());
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(100);
        }
    }
}
