/*
 * Drives the launcher's MainWindow headlessly against a freshly started server in each test. The
 * tests click through the sign-in, settings, folders, send, transfers, people and devices screens,
 * then check the outcome on the window and through the server's HTTP routes. Every test runs
 * inside InWindowAsync, which builds a new profile, server, settings service and window and closes
 * the window afterwards. Helpers sign accounts in through the window (SignInAsync) or straight
 * against the server (ApiSignInAsync, Operator), and create join requests and contacts. Since
 * nearly every effect arrives asynchronously, results are polled with UntilServerAsync or
 * UntilAsync. AgentRunsIn spots sync agents by reading Linux process command lines.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using VellaTor.Launcher.Cross.ViewModels;
using static VellaTor.Launcher.Tests.MainWindowTests;

namespace VellaTor.Launcher.Tests;

/// <summary>
/// The main actions of the sign-in and folder screens through the window as App builds it
/// (as MainWindowTests.OpenWindow, UI automation on) against the real server.
/// </summary>
public sealed class MainWindowActionTests
{
    /// <summary>
    /// Signs out through Settings, then signs in with a second e-mail. That second sign-in must
    /// produce a different user id, so nothing of the first account's session or device carries
    /// over.
    /// </summary>
    [AvaloniaFact]
    public async Task Signing_out_and_in_with_another_account_lands_on_home() => await InWindowAsync(async (window, settings, server) =>
    {
        // SignInAsync answers the user id the settings hold once the onboarding overlay has
        // closed; it is kept to compare with the second account's id.
        var dana = await SignInAsync(window, settings, server, "dana@example.com");

        // Settings' Sign out asks first (an e-mail account: the confirm texts and button).
        window.Shell.NavigateTo("settings");
        // GetRouteView returns the view the shell created for the route. The buttons inside it
        // appear only after layout, hence the wait on the localized Sign out text.
        var settingsView = window.Shell.GetRouteView<SettingsView>("settings")!;
        // UntilAsync's second argument builds the failure text only when the wait times out; the
        // same pattern runs through every wait in this class.
        await UntilAsync(() => Buttons(settingsView, Loc.T("Settings_SignOut")).Any(), () => "Settings' Sign out");
        Click(settingsView, Loc.T("Settings_SignOut"));
        // Clicking Sign out only opens a confirmation, so its title is checked against the
        // localized confirm title before the confirm button is raised.
        Assert.Equal(Loc.T("Main_SignOutConfirmTitle"), window.FindControl<TextBlock>("SignOutConfirmTitleText")!.Text);
        window.FindControl<Button>("SignOutConfirmButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Signed out is judged by two things at once: the onboarding overlay showing again and the
        // settings no longer holding a user id.
        await UntilAsync(() => window.FindControl<Border>("OnboardingOverlay")!.IsVisible
            && string.IsNullOrEmpty(settings.Current.UserId), () => "the signed-out sign-in view");

        // The relay retired the signed-out device, so another account's sign-in must not reuse it.
        var erin = await SignInAsync(window, settings, server, "erin@example.com");
        // The second account signs in through the same sign-in view. Its user id must differ from
        // the first, which fails if the retired device's session were reused.
        Assert.NotEqual(dana, erin);
    });

    /// <summary>
    /// An anonymous account made by skipping e-mail gets the starter folder ~/VellaTor and its
    /// agent. After Add email switches the window to an e-mail account, a file written into that
    /// folder must reach a folder the e-mail account's second device lists.
    /// </summary>
    [AvaloniaFact]
    public async Task Add_email_on_an_anonymous_window_keeps_its_starter_folder_syncing_under_the_e_mail_account() => await InWindowAsync(async (window, settings, server) =>
    {
        // Continue without e-mail: an anonymous account whose starter folder ~/VellaTor syncs.
        await UntilAsync(() => window.FindControl<Border>("OnboardingOverlay")!.IsVisible, () => "the sign-in overlay");
        // Skipping e-mail opens a warning first, so both the skip button and the warning's confirm
        // button are raised in that order.
        window.FindControl<Button>("OnboardingSkipEmailButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        window.FindControl<Button>("SkipEmailWarnConfirmButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // AgentRunsIn matches the agent's folder argument exactly, so this path must be the same
        // text the launcher starts the agent with.
        var starter = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "VellaTor");
        // Waiting for the agent as well as the user id makes sure syncing has started before Add
        // email changes the account.
        await UntilAsync(() => !string.IsNullOrEmpty(settings.Current.UserId) && AgentRunsIn(starter), () => "the anonymous starter folder's agent");
        // The anonymous user id is kept so the wait after Verify can tell the e-mail sign-in has
        // replaced it.
        var anonymous = settings.Current.UserId;

        // Settings' Add email with the code from the log.
        window.Shell.NavigateTo("settings");
        // Settings is reached through the shell's route, and its Add email button is then found by
        // its localized text.
        var settingsView = window.Shell.GetRouteView<SettingsView>("settings")!;
        // Add email must be effectively visible, not merely present in the visual tree, before it
        // is clicked.
        await UntilAsync(() => Buttons(settingsView, Loc.T("Settings_AddEmail")).Any(b => b.IsEffectivelyVisible), () => "Settings' Add email");
        Click(settingsView, Loc.T("Settings_AddEmail"));
        // Add email opens its own sign-in view, SignInDialogView, which is separate from the
        // onboarding view that SignInAsync drives.
        var view = window.FindControl<EmailSignInView>("SignInDialogView")!;
        view.FindControl<TextBox>("EmailTextBox")!.Text = "ann@example.com";
        view.FindControl<Button>("SendCodeButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // WaitForSignInCodeAsync reads the code the server logged for this address, so no mail
        // delivery is involved.
        view.FindControl<TextBox>("CodeTextBox")!.Text = await server.WaitForSignInCodeAsync("ann@example.com");
        view.FindControl<Button>("VerifyButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The dialog closing is not enough: the settings' user id must also differ from the
        // anonymous one. On timeout the dialog's status line is reported.
        await UntilAsync(() => !window.FindControl<Border>("SignInDialogOverlay")!.IsVisible && settings.Current.UserId != anonymous,
            () => "signed in with the e-mail; status: " + view.FindControl<TextBlock>("StatusTextBlock")!.Text);

        // A new file in the starter folder reaches the e-mail account, whose other device lists the folder.
        await File.WriteAllTextAsync(Path.Combine(starter, "after.txt"), "after");
        // A second device of the e-mail account signs in through the server's auth routes. Its
        // token lists the account's folders independently of the window.
        var laptop = await ApiSignInAsync(server, "ann@example.com", "dev-laptop0001", "Ann Laptop");
        // Walks every folder the laptop lists and asks /files for each, scoped by X-Folder-Id. The
        // poll ends once any listing contains after.txt, or fails after 60 seconds.
        await UntilServerAsync(async () =>
        {
            foreach (var folder in (await Get(server, laptop, "/folders", null)).EnumerateArray())
                if ((await Get(server, laptop, "/files", folder.GetProperty("folderId").GetString())).ToString().Contains("after.txt"))
                    return true;
            return false;
        }, "after.txt in a folder the e-mail account lists");

        // A GET with the given bearer token and an optional X-Folder-Id header. A non-success
        // status answers a default JsonElement instead of throwing, so a failing /files call
        // simply doesn't match.
        static async Task<JsonElement> Get(RunningServer server, string token, string path, string? folderId)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path) { Headers = { { "Authorization", "Bearer " + token } } };
            if (folderId is not null) request.Headers.Add("X-Folder-Id", folderId);
            using var response = await server.Client.SendAsync(request);
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<JsonElement>() : default;
        }
    });

    /// <summary>
    /// Two new devices ask to join the window's account through an account link. The window's
    /// approval prompt must approve the first with Allow, and the relay must record the second as
    /// denied after Deny.
    /// </summary>
    [AvaloniaFact]
    public async Task The_owner_window_s_Allow_approves_a_device_joining_by_its_account_link_and_Deny_refuses_the_next() => await InWindowAsync(async (window, settings, server) =>
    {
        await SignInAsync(window, settings, server, "dana@example.com");
        // Each joining device gets its own key pair, whose public half goes into its consume; both
        // pairs are disposed at the end of the test.
        using var desk1 = DeviceKeyPair.Generate();
        using var desk2 = DeviceKeyPair.Generate();
        // RequestJoinAsync creates the pending request and DecideJoinAsync waits for the prompt,
        // clicks the named button and polls until the relay reports the wanted status.
        await DecideJoinAsync(window, server, "ApproveJoinAllowButton", await RequestJoinAsync(server, settings, "desk-0001", desk1), "approved");
        await DecideJoinAsync(window, server, "ApproveJoinDenyButton", await RequestJoinAsync(server, settings, "desk-0002", desk2), "denied");
    });

    /// <summary>
    /// After Allow, the window's key maintenance seals the folder key for the approved device. The
    /// test reads that envelope with the device's own token and opens it with the device's private
    /// key. The result must equal the key the window's folder key store holds.
    /// </summary>
    [AvaloniaFact]
    public async Task A_device_the_owner_window_allows_gets_the_folder_key_from_that_window() => await InWindowAsync(async (window, settings, server) =>
    {
        await SignInAsync(window, settings, server, "dana@example.com");
        using var desk = DeviceKeyPair.Generate();
        var request = await RequestJoinAsync(server, settings, "desk-0001", desk);
        await DecideJoinAsync(window, server, "ApproveJoinAllowButton", request, "approved");

        // The window's key maintenance seals the folder key for the approved device; it opens with the device's key.
        var token = (await new InviteService(server.Url, null, null).PollJoinRequestAsync(request.Id, request.Poll)).Value!.Device!.AccessToken;
        JsonElement envelope = default;
        // Polls until /me/folder-key-envelope answers 200 with a JSON object. The assignment
        // inside the condition keeps the last envelope read for the unwrap below.
        await UntilServerAsync(async () =>
        {
            using var response = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/me/folder-key-envelope?folderId=" + request.FolderId)
                { Headers = { { "Authorization", "Bearer " + token } } });
            return response.StatusCode == System.Net.HttpStatusCode.OK && (envelope = await response.Content.ReadFromJsonAsync<JsonElement>()).ValueKind == JsonValueKind.Object;
        }, "the desk's folder-key envelope");
        // Unwrap needs the envelope's ephemeral key, ciphertext and nonce plus the device's key
        // pair, folder id, key version and device id. It opens only when all of them match what
        // the window sealed.
        var key = FolderKeyEnvelope.Unwrap(new(envelope.GetProperty("ephemeralPublicKey").GetString()!, envelope.GetProperty("ciphertext").GetString()!,
            envelope.GetProperty("nonce").GetString()!), desk, request.FolderId, envelope.GetProperty("keyVersion").GetInt32(), "desk-0001");
        // FolderKeyStore.Create() reads the key store in this test's profile, so the comparison is
        // against the very key the window holds for the folder.
        Assert.Equal(FolderKeyStore.Create().GetOrCreateFolderKey(request.FolderId).ToBase64(), key.ToBase64());
    });

    /// <summary>
    /// The window joins another account through a device link of that account, and the account's PC
    /// approves it over the API. A sync check the PC then starts must record the window's device as
    /// having reported.
    /// </summary>
    [AvaloniaFact]
    public async Task A_window_joined_by_an_account_link_answers_the_owner_s_sync_check() => await InWindowAsync(async (window, settings, server) =>
    {
        // Olga's PC makes a device link of her account; the window signs in with it and the PC allows it.
        var olga = await server.RegisterDeviceAsync("olga", "olga-pc");
        // The folder is created first because an account-scope invite is created for a folder id,
        // here olga-docs.
        using var folder = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "/folders/create")
            { Content = JsonContent.Create(new { folderId = "olga-docs", userId = "", displayName = "Docs" }), Headers = { { "Authorization", "Bearer " + olga } } });
        using var created = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "/invites/create")
        {
            Content = JsonContent.Create(new { folderId = "olga-docs", createdByDeviceId = "olga-pc", createdByDeviceName = "Olga PC", expiresInMinutes = 60, scope = "account" }),
            Headers = { { "Authorization", "Bearer " + olga } },
        });
        await UntilAsync(() => window.FindControl<Border>("OnboardingOverlay")!.IsVisible, () => "the sign-in overlay");
        // The onboarding overlay's device-link path shows a link box in the sign-in view instead
        // of the e-mail fields.
        window.FindControl<Button>("OnboardingJoinDeviceLinkButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var view = window.FindControl<EmailSignInView>("OnboardingSignInView")!;
        // The joinUrl from the create answer is pasted as typed, and LinkSignInButton starts the
        // consume that raises a join request.
        view.FindControl<TextBox>("LinkTextBox")!.Text = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("joinUrl").GetString();
        view.FindControl<Button>("LinkSignInButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var invites = new InviteService(server.Url, null, null);
        string? requestId = null;
        // Lists the account's pending join requests with the PC's token until one appears, and
        // keeps the first request's id for the approval.
        await UntilServerAsync(async () => (requestId = (await invites.ListPendingJoinRequestsAsync(olga)).Value?.Requests.FirstOrDefault()?.JoinRequestId) is not null, "the window's join request");
        Assert.True((await invites.ApproveJoinRequestAsync(requestId!, olga)).IsSuccess);
        // The approval hands the window a session in the olga account; 60 is the wait's timeout in
        // seconds, longer than the default because the window picks this up by polling.
        await UntilAsync(() => settings.Current.UserId == "olga", () => "the window in olga's account", 60);

        // A sync check the PC starts gets the window's report.
        using var round = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "/sync-check")
            { Content = JsonContent.Create(new { folderIds = new[] { "olga-docs" } }), Headers = { { "Authorization", "Bearer " + olga } } });
        // The sync-check round's id addresses its status route below.
        var roundId = (await round.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        // Polls the round until its devices include the window's device id with reported true,
        // which needs the window to answer the check on its own.
        await UntilServerAsync(async () =>
        {
            using var status = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/sync-check/" + roundId) { Headers = { { "Authorization", "Bearer " + olga } } });
            return (await status.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("devices").EnumerateArray()
                .Any(d => d.GetProperty("deviceId").GetString() == settings.Current.DeviceId && d.GetProperty("reported").GetBoolean());
        }, "the window's sync-check report");
    });

    /// <summary>
    /// A second device of the same account creates folders with the window's device ticked in their
    /// scope. The window must start an agent for one while running, and for one added while it was
    /// closed once it restarts over its saved session.
    /// </summary>
    [AvaloniaFact]
    public async Task A_folder_another_own_device_enables_for_the_window_is_discovered_running_and_after_a_restart() => await InWindowAsync(async (window, settings, server) =>
    {
        await SignInAsync(window, settings, server, "dana@example.com");
        var laptop = await ApiSignInAsync(server, "dana@example.com", "dev-laptop0001", "Dana Laptop");
        // The laptop adds a folder with the window's device ticked in its scope.
        async Task EnableForWindowAsync(string folderId, string displayName)
        {
            // Each folder needs two calls in order: create it, then PUT an enabled subscription
            // for the window's device id. A failing call fails the test with its path and body.
            foreach (var (method, path, body) in new (HttpMethod, string, object)[]
                { (HttpMethod.Post, "/folders/create", new { folderId, userId = "", displayName }),
                  (HttpMethod.Put, $"/folders/{folderId}/subscriptions/{settings.Current.DeviceId}", new { enabled = true }) })
            {
                using var response = await server.Client.SendAsync(new HttpRequestMessage(method, path) { Content = JsonContent.Create(body), Headers = { { "Authorization", "Bearer " + laptop } } });
                Assert.True(response.IsSuccessStatusCode, path + ": " + await response.Content.ReadAsStringAsync());
            }
        }
        // Folders found this way go under ~/VellaTor Shared/<display name>, which is where the
        // agent checks below look.
        var shared = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "VellaTor Shared");

        // The running window's device refresh finds Photos and starts its agent.
        await EnableForWindowAsync("dana-photos", "Photos");
        // The running window's device refresh has to find Photos and start its agent; the wait
        // allows 60 seconds.
        await UntilAsync(() => AgentRunsIn(Path.Combine(shared, "Photos")), () => "the Photos agent", 60);

        // Docs, added while the window is closed, is found by the restarted window (its persisted session).
        window.Close();
        // Docs is enabled only after the window is closed, so only the restarted window can
        // discover it.
        await EnableForWindowAsync("dana-docs", "Docs");
        // The restarted window reuses the same settings service and profile, so it starts from the
        // persisted session; its own finally closes it.
        var restarted = new MainWindow(MainWindow.CheckServerHealthAsync, settings);
        restarted.Show();
        try
        {
            await UntilAsync(() => AgentRunsIn(Path.Combine(shared, "Docs")), () => "the Docs agent", 60);
        }
        finally
        {
            restarted.Close();
        }
    });

    /// <summary>
    /// After sign-in the window's device key must mark it end-to-end capable, which the relay shows
    /// by setting e2e_enabled on the account's folder.
    /// </summary>
    [AvaloniaFact]
    public async Task The_window_s_device_key_declares_it_e2e_capable_so_the_relay_seals_its_folder() => await InWindowAsync(async (window, settings, server) =>
    {
        await SignInAsync(window, settings, server, "dana@example.com");
        // GetAccountAccessTokenForRelay reads the session the sign-in saved in the settings and
        // answers its token for this relay URL.
        var owner = new AuthTokenService(settings).GetAccountAccessTokenForRelay(server.Url);
        using var folders = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/folders") { Headers = { { "Authorization", "Bearer " + owner } } });
        // The first folder listed is taken; after a fresh sign-in that is the starter folder the
        // sign-in created.
        var folderId = (await folders.Content.ReadFromJsonAsync<JsonElement>())[0].GetProperty("folderId").GetString()!;
        await UntilServerAsync(async () =>
        {
            using var e2e = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, $"/folders/{folderId}/e2e") { Headers = { { "Authorization", "Bearer " + owner } } });
            return (await e2e.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("e2e_enabled").GetBoolean();
        }, "the folder's e2e_enabled on the relay");
    });

    /// <summary>
    /// A new device (<paramref name="deviceId"/>, its key <paramref name="key"/>) consumes a device link of the
    /// window's account for its first folder: its join request waits for the window's decision.
    /// </summary>
    private static async Task<(string Id, string Poll, string FolderId)> RequestJoinAsync(RunningServer server, ISettingsService settings, string deviceId, DeviceKeyPair key)
    {
        // The account's own token creates an account-scope invite for its first folder, as the
        // window's device, named Dana PC.
        var owner = new AuthTokenService(settings).GetAccountAccessTokenForRelay(server.Url);
        using var folders = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/folders") { Headers = { { "Authorization", "Bearer " + owner } } });
        var folderId = (await folders.Content.ReadFromJsonAsync<JsonElement>())[0].GetProperty("folderId").GetString()!;
        using var created = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "/invites/create")
        {
            Content = JsonContent.Create(new { folderId, createdByDeviceId = settings.Current.DeviceId, createdByDeviceName = "Dana PC", expiresInMinutes = 60, scope = "account" }),
            Headers = { { "Authorization", "Bearer " + owner } },
        });
        var link = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("joinUrl").GetString()!;
        // The join URL must parse into invite id and secret; on failure the assertion message
        // shows the link itself.
        Assert.True(VellaTor.Core.Invites.InviteLinkBuilder.TryParseJoinUrl(link, out var inviteId, out var secret), link);
        // The new device consumes with no user id and no bearer token, as a device outside the
        // account. The answer carries a join request id and poll token, which the return below
        // dereferences.
        var consumed = await new InviteService(server.Url, null, null).ConsumeInviteAsync(
            inviteId, secret, deviceId, deviceId, "linux", null, null, key.PublicKeyBase64, null);
        Assert.True(consumed.IsSuccess, consumed.ErrorMessage);
        // The tuple gives the caller the request id and poll token to poll its status, and the
        // folder id to fetch its key envelope.
        return (consumed.Value!.JoinRequestId!, consumed.Value.PollToken!, folderId);
    }

    /// <summary>Clicks <paramref name="button"/> on the window's approval prompt; the request then reads <paramref name="status"/>.</summary>
    private static async Task DecideJoinAsync(MainWindow window, RunningServer server, string button, (string Id, string Poll, string FolderId) request, string status)
    {
        // Both the overlay and the chosen button must be ready; the prompt may be visible before
        // its buttons are enabled, so the wait covers both within 60 seconds.
        var overlay = window.FindControl<Border>("ApproveJoinOverlay")!;
        await UntilAsync(() => overlay.IsVisible && window.FindControl<Button>(button)!.IsEnabled, () => "the approval prompt", 60);
        window.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Polls the request with its poll token until its status string equals the expected one.
        // On timeout the message carries the prompt's own status text.
        await UntilServerAsync(async () => (await new InviteService(server.Url, null, null).PollJoinRequestAsync(request.Id, request.Poll)).Value?.Status == status,
            request.Id + " " + status + "; prompt: " + window.FindControl<TextBlock>("ApproveJoinStatusText")!.Text);
    }

    /// <summary>
    /// Start over, confirmed by typing RESET, keeps the account's user id but moves it to a new
    /// device id. The new session's token must be accepted and the old one refused.
    /// </summary>
    [AvaloniaFact]
    public async Task Start_over_resets_the_account_and_goes_on_under_a_fresh_device() => await InWindowAsync(async (window, settings, server) =>
    {
        var dana = await SignInAsync(window, settings, server, "dana@example.com");
        var auth = new AuthTokenService(settings);
        // The session before the reset is read through the same AuthTokenService, so its device id
        // and token can be compared afterwards.
        var before = auth.ReadAccountSession()!;

        // Settings' Start over, RESET typed, then its confirm button.
        window.Shell.NavigateTo("settings");
        // The Start over button is found by its localized text once the settings view has built
        // it.
        var settingsView = window.Shell.GetRouteView<SettingsView>("settings")!;
        await UntilAsync(() => Buttons(settingsView, Loc.T("Settings_StartOver")).Any(), () => "Settings' Start over");
        Click(settingsView, Loc.T("Settings_StartOver"));
        // The confirm box must hold the word RESET for the confirm button to act, as the
        // refused-reset test below shows.
        window.FindControl<TextBox>("StartOverConfirmTextBox")!.Text = "RESET";
        window.FindControl<Button>("StartOverConfirmButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The done overlay marks the reset's end. On timeout both the Start over status and the
        // onboarding status are reported, since either may hold the error.
        await UntilAsync(() => window.FindControl<Border>("AccountActionDoneOverlay")!.IsVisible,
            () => "the reset's outcome; status: " + window.FindControl<TextBlock>("StartOverStatus")!.Text
                + " / " + window.FindControl<EmailSignInView>("OnboardingSignInView")!.FindControl<TextBlock>("StatusTextBlock")!.Text);
        // The title is compared with fixed English text, not with a localized key.
        Assert.Equal("Reset complete", window.FindControl<TextBlock>("AccountActionDoneTitle")!.Text);

        // The account goes on under the session the relay issued for a fresh device; the old device is revoked.
        var after = auth.ReadAccountSession()!;
        // Same owner user id, different device id: the account survives and only the device is
        // replaced.
        Assert.Equal(dana, after.OwnerUserId);
        Assert.NotEqual(before.DeviceId, after.DeviceId);
        // A token counts as accepted when GET /me/devices with it succeeds.
        async Task<bool> Accepted(string token) => (await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/me/devices")
            { Headers = { { "Authorization", "Bearer " + token } } })).IsSuccessStatusCode;
        Assert.True(await Accepted(after.AccessToken));
        // The old device's token must now be refused, which shows its device was revoked.
        Assert.False(await Accepted(before.AccessToken));
    });

    /// <summary>
    /// A reset the relay refuses with 409 must leave its error line showing and the confirm button
    /// disabled until RESET is typed again.
    /// </summary>
    [AvaloniaFact]
    public async Task A_refused_Start_over_keeps_its_line_and_stays_disabled_until_RESET_is_typed_again() => await InWindowAsync(async (window, settings, server) =>
    {
        // Bob's starter folder is shared with ann, so the relay refuses the reset (409).
        await SignInAsync(window, settings, server, "bob@example.com");
        // The ann user must exist before bob's folder can add it as a member.
        await server.RegisterDeviceAsync("ann", "ann-pc");
        var bob = new AuthTokenService(settings).ReadAccountSession()!.AccessToken;
        // Retries until the settings list a folder and the member add succeeds. The starter folder
        // appears asynchronously after sign-in, and the add makes the folder shared.
        await UntilServerAsync(async () => settings.Raw.Folders.Count > 0 && (await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post,
            "/folders/" + settings.Raw.Folders[0].FolderId + "/members") { Content = JsonContent.Create(new { userId = "ann" }), Headers = { { "Authorization", "Bearer " + bob } } })).IsSuccessStatusCode, "ann added to bob's folder");

        window.Shell.NavigateTo("settings");
        var settingsView = window.Shell.GetRouteView<SettingsView>("settings")!;
        await UntilAsync(() => Buttons(settingsView, Loc.T("Settings_StartOver")).Any(), () => "Settings' Start over");
        Click(settingsView, Loc.T("Settings_StartOver"));
        window.FindControl<TextBox>("StartOverConfirmTextBox")!.Text = "RESET";
        var confirm = window.FindControl<Button>("StartOverConfirmButton")!;
        confirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var status = window.FindControl<TextBlock>("StartOverStatus")!;
        // Waits until the status leaves the in-progress text, whatever the outcome is.
        await UntilAsync(() => status.Text != "Resetting account...", () => "the reset's outcome");
        // The refusal is shown with this exact English line.
        Assert.Equal("Server rejected the request. Check the log.", status.Text);
        Assert.True(status.IsVisible);
        // After the refusal the confirm button stays disabled, although the box still holds RESET.
        Assert.False(confirm.IsEnabled);
    });

    /// <summary>
    /// The starter folder's Share with people, then Create, must open an invite dialog showing the
    /// relay's link with a secret fragment. Its Copy link must put that exact link on the
    /// clipboard.
    /// </summary>
    [AvaloniaFact]
    public async Task Sharing_a_folder_from_the_folders_page_shows_the_relay_s_invite_link_and_Copy_link_copies_it() => await InWindowAsync(async (window, settings, server) =>
    {
        await SignInAsync(window, settings, server, "dana@example.com");

        // The starter folder the sign-in created: its row's "Share with people", then Create.
        window.Shell.NavigateTo("folders");
        // The folders route hosts FolderMembersView; its row menu items are plain buttons found by
        // localized text.
        var folders = window.Shell.GetRouteView<FolderMembersView>("folders")!;
        await UntilAsync(() => Buttons(folders, Loc.T("Folders_Menu_ShareWithPeople")).Any(), () => "the starter folder's row");
        Click(folders, Loc.T("Folders_Menu_ShareWithPeople"));
        // The invite overlay is checked right after the click, with no wait, so it opens on the
        // click itself.
        Assert.True(window.FindControl<Border>("InviteEmailOverlay")!.IsVisible);
        window.FindControl<Button>("InviteCreateButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The invite dialog is a separate window owned by the main window, so it is looked up in
        // OwnedWindows rather than in the visual tree.
        await UntilAsync(() => window.OwnedWindows.OfType<InviteDialog>().Any(), () => "the invite dialog");
        var dialog = window.OwnedWindows.OfType<InviteDialog>().Single();
        var link = dialog.FindControl<TextBox>("JoinUrlTextBox")!.Text;
        Assert.Contains("#secret=", link);

        // Its Copy link puts the link on the clipboard and reads Copied.
        var copy = dialog.FindControl<Button>("CopyLinkButton")!;
        // Copy link changes its content to the localized Copied text once the copy is done.
        copy.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Content is an object, so Equals compares it with the localized string.
        await UntilAsync(() => Equals(copy.Content, Loc.T("Invite_Copied")), () => "Copied; the button reads " + copy.Content);
        // The dialog's clipboard must return exactly the link shown in its text box.
        Assert.Equal(link, await dialog.Clipboard!.GetTextAsync());
    });

    /// <summary>
    /// A folder link made from the starter folder must carry the folder key for the joiner, sealed
    /// under a key in the link's fragment. Withdrawing the joiner from the members drawer must then
    /// end that membership on the relay.
    /// </summary>
    [AvaloniaFact]
    public async Task A_folder_link_carries_the_folder_key_and_its_joiner_is_withdrawn_from_the_members_drawer() => await InWindowAsync(async (window, settings, server) =>
    {
        await SignInAsync(window, settings, server, "dana@example.com");

        // The starter folder's "Create link" through InviteService, its key envelope sealed for the link.
        window.Shell.NavigateTo("folders");
        // The same folders view is used again later for Manage access.
        var folders = window.Shell.GetRouteView<FolderMembersView>("folders")!;
        await UntilAsync(() => Buttons(folders, Loc.T("Folders_Menu_ShareWithPeople")).Any(), () => "the starter folder's row");
        Click(folders, Loc.T("Folders_Menu_ShareWithPeople"));
        window.FindControl<Button>("InviteCreateButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await UntilAsync(() => window.OwnedWindows.OfType<InviteDialog>().Any(), () => "the invite dialog");
        var dialog = window.OwnedWindows.OfType<InviteDialog>().Single();
        // The dialog is closed once its link is read; only the link text is needed from here on.
        var link = dialog.FindControl<TextBox>("JoinUrlTextBox")!.Text!;
        dialog.Close();

        // Another account joins with the link; its consume answer opens to the owner's folder key.
        Assert.True(VellaTor.Core.Invites.InviteLinkBuilder.TryParseJoinUrl(link, out var inviteId, out var secret), link);
        // Another account, bob, registers a device whose token is used for the consume.
        var bob = await server.RegisterDeviceAsync("bob", "bob-pc");
        // expectScope "folder" makes the consume succeed only for a folder invite. Its answer
        // holds the folder id, the sealed folder key and the device session.
        var joined = await new InviteService(server.Url, null, null).ConsumeInviteAsync(
            inviteId, secret, "bob-pc", "bob-pc", "linux", "bob", null, "pk-bob", bob, expectScope: "folder");
        Assert.True(joined.IsSuccess, joined.ErrorMessage);
        var folderId = joined.Value!.FolderId!;
        // The regex takes the hexadecimal value after k= that follows # or &; for a fragment such
        // as #secret=s&k=AB12 it yields AB12. With the consume's ciphertext, nonce and the folder
        // id this must open the folder key.
        var key = VellaTor.Core.Crypto.InviteEnvelope.Unwrap(new(joined.Value.E2eFolderKeyCiphertext!, joined.Value.E2eFolderKeyNonce!),
            Regex.Match(link, "[#&]k=([0-9A-F]+)").Groups[1].Value, folderId);
        // The opened key must equal the key the window's store holds for that folder.
        Assert.Equal(FolderKeyStore.Create().GetOrCreateFolderKey(folderId).ToBase64(), key.ToBase64());

        // Manage access lists the pending joiner; withdrawing them removes the membership.
        Click(folders, Loc.T("Folders_Menu_ManageAccess"));
        // Manage access opens the drawer hosted as FolderAccessDrawerHost, whose Model lists the
        // folder's people.
        var drawer = window.FindControl<FolderAccessDrawer>("FolderAccessDrawerHost")!;
        // The joiner shows once the drawer is visible and its People include ContactUserId bob.
        // The failure text reports whether the drawer was visible at all.
        await UntilAsync(() => drawer.IsVisible && drawer.Model?.People.Any(p => p.ContactUserId == "bob") == true,
            () => "bob in the members drawer (visible: " + drawer.IsVisible + ")");
        // Picks the first visible button bound to bob's person row, which withdraws that person,
        // then Save and the revoke confirmation apply it.
        drawer.GetVisualDescendants().OfType<Button>().First(b => b.DataContext is VellaTor.Launcher.Cross.ViewModels.FolderAccessPersonViewModel { ContactUserId: "bob" } && b.IsVisible)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Save is found by fixed English text, not a localized key.
        Click(drawer, "Save");
        window.FindControl<Button>("RevokeAccessConfirmButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The polling loop runs on the thread pool with bob's device token and ends once
        // /me/contacts no longer mentions the folder id. UntilAsync bounds how long the test waits
        // for it.
        var withdrawn = Task.Run(async () =>
        {
            while ((await (await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/me/contacts")
                { Headers = { { "Authorization", "Bearer " + joined.Value.Device!.AccessToken } } })).Content.ReadAsStringAsync()).Contains(folderId))
                await Task.Delay(200);
        });
        await UntilAsync(() => withdrawn.IsCompleted, () => "bob's membership withdrawn");
    });

    /// <summary>
    /// Joining another account's folder through Join folder must leave the membership active on the
    /// relay, which needs the session the consume issued to be the one saved.
    /// </summary>
    [AvaloniaFact]
    public async Task Joining_another_account_s_folder_link_activates_the_membership_and_closes_the_dialog() => await InWindowAsync(async (window, settings, server) =>
    {
        await SignInAsync(window, settings, server, "dana@example.com");
        // JoinOlgaDocsAsync drives the whole join through the window and answers the owner's token
        // for checking the folder's members.
        var olga = await JoinOlgaDocsAsync(window, server);

        // The consume replaced this device's session; the account session must be the new one, or
        // the membership accept that follows is refused and the membership stays pending.
        using var members = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/folders/olga-docs/members")
        {
            Headers = { { "Authorization", "Bearer " + olga } },
        });
        // The owner reads the members list of olga-docs as raw JSON.
        var body = await members.Content.ReadAsStringAsync();
        // The pattern accepts the status and userId fields in either order. [^}]* keeps both
        // inside the same member object, so another member's active status cannot satisfy it.
        Assert.Matches("\"status\":\"active\"[^}]*\"userId\":\"" + settings.Current.UserId + "\"|\"userId\":\"" + settings.Current.UserId + "\"[^}]*\"status\":\"active\"", body);
    });

    [AvaloniaFact]
    public async Task A_folder_its_owner_deleted_for_everyone_is_parked_on_the_member_s_window_and_its_agent_stops() => await InWindowAsync(async (window, settings, server) =>
    {
        await SignInAsync(window, settings, server, "dana@example.com");
        var olga = await JoinOlgaDocsAsync(window, server);
        // The joined folder lives at ~/Docs, the path JoinOlgaDocsAsync types into the join
        // dialog.
        var docs = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Docs");
        // The agent for ~/Docs must be running before the deletion, so its stopping afterwards
        // means something.
        await UntilAsync(() => AgentRunsIn(docs), () => "the Docs agent");

        // Olga deletes it for everyone with the revision she read.
        var impact = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/folders/olga-docs/deletion-impact")
        {
            Headers = { { "Authorization", "Bearer " + olga } },
        });
        // deletion-impact answers the folder's current revision, which the delete then names.
        var revision = (await impact.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("revision").GetString();
        using var delete = new HttpRequestMessage(HttpMethod.Delete, "/folders/olga-docs") { Headers = { { "Authorization", "Bearer " + olga } } };
        // The revision goes quoted into If-Match, so the delete applies only to the revision just
        // read.
        delete.Headers.TryAddWithoutValidation("If-Match", "\"" + revision + "\"");
        using var deleted = await server.Client.SendAsync(delete);
        // The owner's delete for everyone must succeed; its body is the failure message otherwise.
        Assert.True(deleted.IsSuccessStatusCode, await deleted.Content.ReadAsStringAsync());

        // The window's folders refresh finds it gone: its row is parked as access revoked and its agent stops.
        window.Shell.NavigateTo("folders");
        // The folders view is opened so its rows exist in the visual tree for the check below.
        var folders = window.Shell.GetRouteView<FolderMembersView>("folders")!;
        // Waits up to 90 seconds for the agent to stop and a sticky olga-docs row showing the
        // localized access-revoked status. The failure text lists every row's id and status, with
        // Distinct because several descendants share one view model.
        await UntilAsync(() => !AgentRunsIn(docs) && folders.GetVisualDescendants().Select(c => c.DataContext).OfType<FolderViewModel>()
            .Any(v => v.FolderId == "olga-docs" && v.AttentionIsSticky && v.StatusText == Loc.T("Dash_Attention_AccessRevoked")), () => "the Docs row parked, its agent stopped (agent: "
            + AgentRunsIn(docs) + ", rows: " + string.Join(", ", folders.GetVisualDescendants().Select(c => c.DataContext).OfType<FolderViewModel>().Distinct().Select(v => v.FolderId + "=" + v.StatusText)) + ")", 90);
    });

    /// <summary>
    /// Olga (another account) shares her folder olga-docs; the window joins it through "Join folder"
    /// (the link and ~/Docs, Join for the preview, Join again). Olga's access token.
    /// </summary>
    private static async Task<string> JoinOlgaDocsAsync(MainWindow window, RunningServer server)
    {
        // The owner account registers its device and creates olga-docs, then an invite for it with
        // no scope given.
        var olga = await server.RegisterDeviceAsync("olga", "olga-pc");
        using var folder = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "/folders/create")
        {
            Content = JsonContent.Create(new { folderId = "olga-docs", userId = "", displayName = "Docs" }),
            Headers = { { "Authorization", "Bearer " + olga } },
        });
        // The folder create must succeed before an invite for it is made.
        Assert.True(folder.IsSuccessStatusCode, await folder.Content.ReadAsStringAsync());
        using var created = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "/invites/create")
        {
            Content = JsonContent.Create(new { folderId = "olga-docs", createdByDeviceId = "olga-pc", createdByDeviceName = "Olga PC", expiresInMinutes = 60 }),
            Headers = { { "Authorization", "Bearer " + olga } },
        });
        // The create answer's joinUrl is the link typed into the window's Join folder box.
        var link = (await created.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>()).GetProperty("joinUrl").GetString();

        window.Shell.NavigateTo("folders");
        // Join folder sits inside the folders view, so it is reached through that route's view.
        window.Shell.GetRouteView<FolderMembersView>("folders")!.FindControl<Button>("JoinFolderButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var overlay = window.FindControl<Border>("JoinFolderOverlay")!;
        // The join overlay must open on the click itself.
        Assert.True(overlay.IsVisible);
        window.FindControl<TextBox>("JoinLinkTextBox")!.Text = link;
        // The local folder is ~/Docs under the test's HOME; the deletion test checks its agent at
        // this path.
        window.FindControl<TextBox>("JoinFolderPathTextBox")!.Text = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Docs");
        var join = window.FindControl<Button>("JoinConfirmButton")!;
        // JoinConfirmButton is pressed twice: first it resolves the link and shows a preview card,
        // then the second press joins.
        join.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The preview must be visible and the button enabled again before the second press.
        await UntilAsync(() => window.FindControl<Border>("JoinPreviewCard")!.IsVisible && join.IsEnabled, () => "the join preview");
        // The invite is resolved: no "Resolving invite" beside its preview.
        Assert.True(string.IsNullOrEmpty(window.FindControl<TextBlock>("JoinStatusTextBlock")!.Text), window.FindControl<TextBlock>("JoinStatusTextBlock")!.Text);
        // With no status text beside the preview, the invite was resolved, and this press performs
        // the join.
        join.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The overlay closing marks a finished join; the status line is reported if it stays open.
        await UntilAsync(() => !overlay.IsVisible, () => "the join dialog closed; status: " + window.FindControl<TextBlock>("JoinStatusTextBlock")!.Text);
        return olga;
    }

    /// <summary>Whether an agent process syncs <paramref name="folder"/> (its command line names it).</summary>
    private static bool AgentRunsIn(string folder) =>
        Directory.EnumerateDirectories("/proc").Any(dir =>
        {
            // Each /proc entry's cmdline holds a process's arguments separated by NUL bytes.
            // Searching for NUL, sync, NUL, folder, NUL needs the word sync right before the
            // folder as a whole argument, so ~/VellaTor never matches ~/VellaTor Shared. Entries
            // without a readable cmdline, or processes that end meanwhile, count as no match. This
            // works only on Linux.
            try { return File.ReadAllText(Path.Combine(dir, "cmdline")).Contains("\0sync\0" + folder + "\0", StringComparison.Ordinal); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        });

    [AvaloniaFact]
    public async Task A_join_link_a_second_start_hands_over_opens_in_the_join_box() => await InWindowAsync(async (window, settings, server) =>
    {
        await SignInAsync(window, settings, server, "dana@example.com");

        // The OS hands a second start the app-scheme form of a relay join link; the running
        // launcher gets it through App.InviteUrlReceived (Program's single-instance pipe).
        const string link = "vellator://relay.example/inv-0001#secret=s3cret";
        // RaiseInviteUrlReceived feeds the link in the way a second start hands it over. The
        // running window must open its join box with the link exactly as received.
        App.RaiseInviteUrlReceived(link);

        await UntilAsync(() => window.FindControl<Border>("JoinFolderOverlay")!.IsVisible, () => "the join box");
        // The link is only placed in the box, not resolved, so the exact text must match.
        Assert.Equal(link, window.FindControl<TextBox>("JoinLinkTextBox")!.Text);
    });

    [AvaloniaFact]
    public async Task The_owner_deletes_a_folder_for_everyone_from_the_remove_sheet() => await InWindowAsync(async (window, settings, server) =>
    {
        await SignInAsync(window, settings, server, "dana@example.com");

        // The starter folder's Stop sync: the sheet knows dana owns it and offers Delete for everyone.
        window.Shell.NavigateTo("folders");
        // Stop sync on the starter folder opens the remove sheet, which offers Delete for everyone
        // to the folder's owner.
        var folders = window.Shell.GetRouteView<FolderMembersView>("folders")!;
        await UntilAsync(() => Buttons(folders, Loc.T("Folders_Menu_StopSync")).Any(), () => "the starter folder's row");
        Click(folders, Loc.T("Folders_Menu_StopSync"));
        var deleteForEveryone = window.FindControl<Button>("RemoveFolderDeleteEveryoneButton")!;
        // The Delete for everyone button becomes visible once the sheet knows the owner, so the
        // test waits for it.
        await UntilAsync(() => deleteForEveryone.IsVisible, () => "Delete for everyone on the remove sheet");
        deleteForEveryone.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await UntilAsync(() => window.FindControl<Border>("RemoveFolderConfirmDeleteOverlay")!.IsVisible, () => "the delete confirmation");
        // The deletion needs a second confirmation overlay before it reaches the relay.
        window.FindControl<Button>("RemoveFolderConfirmDeleteButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The relay logs a folder_deleted lifecycle line when the deletion lands, and the test
        // watches the server log for it.
        await UntilAsync(() => server.Log.Contains("Lifecycle: folder_deleted "), () => "the relay's folder deletion");
    });

    [AvaloniaFact]
    public async Task A_refused_send_to_the_other_device_shows_its_failure_and_frees_the_send_button() => await InWindowAsync(async (window, settings, server) =>
    {
        await SignInAsync(window, settings, server, "dana@example.com");
        // A second device of the account signs in over the API and publishes no transfer key, so
        // the relay refuses a send to it.
        await ApiSignInAsync(server, "dana@example.com", "dev-laptop0001", "Dana Laptop");

        // A file to the laptop, which published no transfer key: the relay refuses the send.
        window.Shell.NavigateTo("send");
        // The send view is reached through its route and fed files directly.
        var send = window.Shell.GetRouteView<ManualSendView>("send")!;
        var file = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "note.txt");
        await File.WriteAllTextAsync(file, "hello");
        // AcquireFilesAsync takes pairs of path and display name, the same form a file pick or
        // drop gives.
        await send.AcquireFilesAsync([(file, "note.txt")]);
        // Destinations are found by their DeviceViewModel data context; the laptop appears once
        // the device list has loaded.
        await UntilAsync(() => Buttons(send, null).Any(b => b.DataContext is DeviceViewModel { DeviceName: "Dana Laptop" }), () => "the laptop as a destination");
        Buttons(send, null).First(b => b.DataContext is DeviceViewModel { DeviceName: "Dana Laptop" }).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var sendButton = send.FindControl<Button>("SendButton")!;
        // The send button is enabled before the send, so finding it enabled again after the
        // failure shows it was freed.
        Assert.True(sendButton.IsEnabled);
        sendButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var status = send.FindControl<Control>("SendProgressPanel")!;
        // The refused send must show its progress panel and give back the send button within the
        // wait.
        await UntilAsync(() => status.IsVisible && sendButton.IsEnabled, () => "the failed send's status and the send button enabled again");
    });

    /// <summary>
    /// Another account, alice, offers her clipboard to bob, the window's account. Bob confirms her
    /// security code on People and accepts the offer on Transfers. The text must land in the
    /// window's clipboard, and alice's sent list must read copied.
    /// </summary>
    [AvaloniaFact]
    public async Task A_contact_s_clipboard_offer_accepted_on_the_transfers_screen_is_copied_and_the_sender_reads_copied() => await InWindowAsync(async (window, settings, server) =>
    {
        // Bob signs in; his launcher registers its device key and publishes his contact key set.
        var bob = await SignInAsync(window, settings, server, "bob@example.com");
        // Alice's device key pair is generated here and handed to ContactAliceAsync, which
        // registers her device with it.
        using var aliceKey = DeviceKeyPair.Generate();
        // Only alice's coordinator is needed here; her id, token and store are discarded.
        var (_, _, _, aliceCoordinator) = await ContactAliceAsync(server, settings, bob, aliceKey);

        // Alice offers her clipboard once Bob's key set is on the relay.
        using var bundle = VellaTor.Core.Clipboard.ClipboardBundle.Create("hello bob");
        // The offer id and the send lease are made once and passed unchanged to every attempt in
        // the loop.
        var offerId = Guid.NewGuid();
        var lease = new ContactClipboardSendLease();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        ContactClipboardSendOutcome sent;
        // Tries the send until it succeeds or 60 seconds pass, about one second apart. Bob's key
        // set reaches the relay only after his launcher publishes it. Guid.ParseExact with "N"
        // needs bob's user id as 32 hexadecimal digits.
        while ((sent = await aliceCoordinator.SendAsync(bundle, Guid.ParseExact(bob, "N"), "alice-1", offerId, lease, CancellationToken.None))
                   .Status != ContactClipboardOperationStatus.Succeeded && DateTime.UtcNow < deadline)
        {
            var retry = DateTime.UtcNow.AddSeconds(1);
            await UntilAsync(() => DateTime.UtcNow > retry, () => "the next try");
        }
        // After the loop, sent holds the last attempt; its error code is the failure message.
        Assert.True(sent.Status == ContactClipboardOperationStatus.Succeeded, sent.ErrorCode);

        // Bob compares Alice's code on the People screen and confirms it.
        window.Shell.NavigateTo("people");
        // The people screen's ContactBookView is taken from the window's visual tree, and Single
        // requires exactly one.
        var book = window.GetVisualDescendants().OfType<ContactBookView>().Single();
        await UntilAsync(() => Buttons(book, Loc.T("Transfers_Action_ReviewSecurity")).Any(), () => "Alice's card");
        // Review security opens ContactSecurityDialog as an owned window.
        Click(book, Loc.T("Transfers_Action_ReviewSecurity"));
        await UntilAsync(() => window.OwnedWindows.OfType<ContactSecurityDialog>().Any(), () => "the security dialog");
        var dialog = window.OwnedWindows.OfType<ContactSecurityDialog>().Single();
        // The confirm button acts only once the compared box is ticked, so it is set before the
        // click.
        dialog.FindControl<CheckBox>("ComparedCheckBox")!.IsChecked = true;
        dialog.FindControl<Button>("ConfirmButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // Bob's transfers screen shows the offer; Accept copies it, and Alice's sent list reads copied.
        window.Shell.NavigateTo("transfers");
        // The transfers view shows the offer card once the confirmed contact's offer is listed.
        var transfers = window.Shell.GetRouteView<TransfersView>("transfers")!;
        await UntilAsync(() => Buttons(transfers, Loc.T("Transfers_Offer_Accept")).Any(), () => "the offer card's Accept");
        Click(transfers, Loc.T("Transfers_Offer_Accept"));
        // The copied state shows as a text block with the localized Copied status.
        await UntilAsync(() => transfers.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == Loc.T("Transfers_Status_Copied")),
            () => "the copied row");
        Assert.Equal("hello bob", await window.Clipboard!.GetTextAsync());
        // Alice's coordinator must list exactly one sent item, and its state must be copied.
        Assert.Equal("copied", Assert.Single((await aliceCoordinator.ListSentAsync(CancellationToken.None)).Value!.Items).State);
    }, "--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");

    [AvaloniaFact]
    public async Task A_share_link_sent_from_the_send_view_downloads_byte_for_byte() => await InWindowAsync(async (window, settings, server) =>
    {
        // Sends a random file to a share link from the send view. The link is taken from the
        // result panel, and the relay's download stream must decrypt with the fragment's key to
        // the exact bytes.
        await SignInAsync(window, settings, server, "dana@example.com");

        // A file to a share link: the link row, then Send; the link shows in the result panel.
        window.Shell.NavigateTo("send");
        var send = window.Shell.GetRouteView<ManualSendView>("send")!;
        var file = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "report.bin");
        // 300,017 random bytes make the file, so a byte-for-byte match cannot happen by chance.
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(300_017);
        await File.WriteAllBytesAsync(file, bytes);
        await send.AcquireFilesAsync([(file, "report.bin")]);
        // The share link entry chooses a link as the destination in place of a device or contact.
        send.FindControl<Button>("ShareLinkEntryButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        send.FindControl<Button>("SendButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var url = send.FindControl<TextBox>("LinkUrlTextBox")!;
        // The link text box fills once the upload finishes; on timeout the result panel's status
        // is reported.
        await UntilAsync(() => !string.IsNullOrEmpty(url.Text), () => "the link; status: " + send.FindControl<TextBlock>("LinkResultStatusText")!.Text);

        // /s/{token}#tbsl1.<key>.<metadata>: the wire from /dl/{token} opens with the fragment's key.
        var match = Regex.Match(url.Text!, @"/s/([^#/?]+)#tbsl1\.([^.]+)\.");
        // The pattern takes the token between /s/ and the fragment, and the key between tbsl1. and
        // the next dot.
        Assert.True(match.Success, url.Text);
        // The key is base64url, so - and _ become + and /, and = pads it to a multiple of four. A
        // 43-character key gets (43 + 3) / 4 * 4 = 44, so one = is added.
        var key = Convert.FromBase64String(match.Groups[2].Value.Replace('-', '+').Replace('_', '/').PadRight((match.Groups[2].Value.Length + 3) / 4 * 4, '='));
        // /dl/{token} serves the encrypted stream for the link; it is read without any bearer
        // token.
        await using var wire = await server.Client.GetStreamAsync($"/dl/{match.Groups[1].Value}");
        using var plain = new MemoryStream();
        // DecryptAsync needs the file name and byte length as well as the key, and writes the
        // plain bytes into the memory stream.
        await VellaTor.Core.Transfers.ShareLinkE2eProtocol.DecryptAsync(wire, plain, "report.bin", bytes.Length, key);
        Assert.Equal(bytes, plain.ToArray());

        // The transfers screen lists the link from the relay's GET /share-links, with its Copy link.
        window.Shell.NavigateTo("transfers");
        var transfers = window.Shell.GetRouteView<TransfersView>("transfers")!;
        // The transfers screen lists the link from the relay with a visible Copy link button.
        await UntilAsync(() => Buttons(transfers, Loc.T("Transfers_Action_CopyLink")).Any(b => b.IsVisible), () => "the link row's Copy link");
    });

    /// <summary>
    /// Another account's device sends bob a file through the launcher's FileSendCoordinator. Bob's
    /// Accept on Transfers must save it under ~/Downloads/VellaTor. The send view must then list
    /// alice as a contact although the People screen was never opened.
    /// </summary>
    [AvaloniaFact]
    public async Task A_contact_s_file_offer_accepted_on_the_transfers_screen_lands_in_downloads() => await InWindowAsync(async (window, settings, server) =>
    {
        var bob = await SignInAsync(window, settings, server, "bob@example.com");
        // The transfers screen's refresh registers Bob's device's E2E certificate.
        window.Shell.NavigateTo("transfers");

        // Alice: another account's device with the launcher's coordinator, E2E client and send
        // coordinator; Bob accepts her contact invite.
        using var aliceKey = DeviceKeyPair.Generate();
        // ContactAliceAsync registers alice and has bob's account accept her contact invite; here
        // her token and key store are kept for the E2E client.
        var (alice, aliceToken, aliceStore, _) = await ContactAliceAsync(server, settings, bob, aliceKey);
        // AliceE2e builds the manual-transfer E2E client from her key set and device key.
        var aliceE2e = AliceE2e(server, alice, aliceStore, aliceKey);
        // The send coordinator does nothing until Configure gives it bearer providers, the E2E
        // client and a cancellation token source.
        var sender = new FileSendCoordinator();
        // Every bearer provider answers alice's token. The client factory builds an encrypted
        // client for device alice-1 with the requested timeout. Configure's other arguments give
        // the E2E client and a token that never cancels.
        sender.Configure((_, _) => new ManualTransferBearerProviders(() => Task.FromResult<string?>(aliceToken), _ => Task.FromResult<string?>(aliceToken),
            (token, timeout) => ContactClipboardCoordinatorTests.EncryptedClient(server, aliceE2e, token, "alice-1", timeout)), () => aliceE2e, () => CancellationToken.None);
        // The source file sits in a temporary directory of the test profile.
        var source = Path.Combine(LauncherProfile.TempDir("send"), "offer.txt");
        await File.WriteAllTextAsync(source, "for bob");
        // The offer goes once Bob's launcher has registered its E2E keys with the relay.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // Each attempt uses a new transfer id and ignores progress. It retries about once a second
        // for up to 60 seconds, until bob's launcher has registered its E2E keys.
        FileSendOutcome sent;
        while (!(sent = await sender.SendAsync(server.Url, source, "offer.txt", new ManualSendTarget(ManualSendTargetKind.Contact, bob, "bob"),
                   Guid.NewGuid().ToString("N"), _ => { })).Ok && DateTime.UtcNow < deadline)
        {
            var retry = DateTime.UtcNow.AddSeconds(1);
            await UntilAsync(() => DateTime.UtcNow > retry, () => "the next try");
        }
        // A failed last attempt reports its status and error body.
        Assert.True(sent.Ok, $"{sent.Status} {sent.ErrorBody}");

        // Bob's transfers screen shows the offer; Accept downloads it into ~/Downloads/VellaTor.
        var transfers = window.Shell.GetRouteView<TransfersView>("transfers")!;
        // Bob's transfers view must show the offer card's Accept before it is clicked.
        await UntilAsync(() => Buttons(transfers, Loc.T("Transfers_Offer_Accept")).Any(), () => "the offer card's Accept");
        Click(transfers, Loc.T("Transfers_Offer_Accept"));
        // Accepted files land in ~/Downloads/VellaTor under the sender's file name.
        var received = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Downloads", "VellaTor", "offer.txt");
        await UntilAsync(() => File.Exists(received), () => "the received file " + received);
        Assert.Equal("for bob", await File.ReadAllTextAsync(received));

        // People was never opened: the send view lists Alice from the contact book all the same.
        window.Shell.NavigateTo("send");
        var send = window.Shell.GetRouteView<ManualSendView>("send")!;
        // Contacts are compared in the Guid's "N" form, 32 digits without dashes, while AliceE2e
        // passes the "D" form of the same Guid to its client.
        await UntilAsync(() => send.ContactTargetsForTest.Any(c => c.ContactUserId == alice.ToString("N")), () => "Alice among the send view's contacts");
    }, new Dictionary<string, string> { ["VELLATOR_TRANSFERS_TO_CONTACTS"] = "1", ["VELLATOR_CONTACT_CLIPBOARD"] = "1" },
        "--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");

    [AvaloniaFact]
    public async Task Two_files_sent_to_a_contact_in_one_send_are_offered_to_her_as_one_batch() => await InWindowAsync(async (window, settings, server) =>
    {
        var bob = await SignInAsync(window, settings, server, "bob@example.com");
        // The send view is opened early so its refresh runs while alice is being set up.
        window.Shell.NavigateTo("send");

        // Alice (another account's device with the launcher's E2E client) accepts Bob's contact
        // invite and registers her device as a contact-batch receiver.
        using var aliceKey = DeviceKeyPair.Generate();
        // Alice accepts nothing herself: bob's account consumes her contact invite, making the two
        // accounts contacts.
        var (alice, aliceToken, aliceStore, _) = await ContactAliceAsync(server, settings, bob, aliceKey);
        var aliceE2e = AliceE2e(server, alice, aliceStore, aliceKey);
        // Control sends requests as alice's device alice-1 with her token; it is used for the
        // capability and the offers below.
        var aliceControl = ContactClipboardCoordinatorTests.Control(server, aliceToken, "alice-1");
        // Registering the contact-batch capability makes alice's device a receiver of contact
        // batches.
        await aliceE2e.CreateContactBatchClient().RegisterCapabilityAsync(aliceControl, CancellationToken.None);

        // Bob's send view: two files, then Alice, then Batch send.
        var send = window.Shell.GetRouteView<ManualSendView>("send")!;
        // Two small files go straight into HOME and are acquired together, which makes the send a
        // batch.
        var home = Environment.GetEnvironmentVariable("HOME")!;
        await File.WriteAllTextAsync(Path.Combine(home, "one.txt"), "first");
        await File.WriteAllTextAsync(Path.Combine(home, "two.txt"), "second");
        await send.AcquireFilesAsync([(Path.Combine(home, "one.txt"), "one.txt"), (Path.Combine(home, "two.txt"), "two.txt")]);
        // Alice appears among the destinations as a SendContactTargetViewModel with her "N" form
        // id.
        await UntilAsync(() => Buttons(send, null).Any(b => b.DataContext is SendContactTargetViewModel c && c.ContactUserId == alice.ToString("N")),
            () => "Alice among the destinations");
        Buttons(send, null).First(b => b.DataContext is SendContactTargetViewModel c && c.ContactUserId == alice.ToString("N"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var sendButton = send.FindControl<Button>("SendButton")!;
        // The send button is enabled only once files and a destination are chosen, so the test
        // waits for it.
        await UntilAsync(() => sendButton.IsEnabled, () => "Batch send enabled");
        sendButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The relay offers Alice one batch of the two files, and the window is still up.
        await UntilServerAsync(async () =>
        {
            // Reads up to 20 offered batches for alice through her control sender.
            using var offers = await aliceControl(() => new HttpRequestMessage(HttpMethod.Get, server.Url + "/manual-transfer-contact-batches/v1/offers?limit=20"), CancellationToken.None);
            var batches = (await offers.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("batches");
            // Exactly one batch with an original item count of 2 shows that both files went out as
            // a single batch.
            return batches.GetArrayLength() == 1 && batches[0].GetProperty("originalItemCount").GetInt32() == 2;
        }, "Alice's offered two-file batch");
        // The window must still be showing after the batch send.
        Assert.True(window.IsVisible);
    }, new Dictionary<string, string> { ["VELLATOR_TRANSFERS_TO_CONTACTS"] = "1", ["VELLATOR_CONTACT_CLIPBOARD"] = "1", ["VELLATOR_MANUAL_TRANSFER_CONTACT_BATCH_V1"] = "1" },
        "--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");

    [AvaloniaFact]
    public async Task The_window_s_incoming_batch_poll_makes_it_a_batch_target_of_its_account() => await InWindowAsync(async (window, settings, server) =>
    {
        // The window's batch poll registers this device as a batch receiver once its keys are
        // ready; the account's other device then lists it as a target for several files.
        await SignInAsync(window, settings, server, "dana@example.com");
        // A second device of the same account signs in over the API and asks the relay for batch
        // targets.
        var laptopToken = await ApiSignInAsync(server, "dana@example.com", "dev-laptop0001", "Dana Laptop");
        using var laptop = new HttpClient { BaseAddress = new Uri(server.Url) };
        laptop.DefaultRequestHeaders.Authorization = new("Bearer", laptopToken);
        // Polls the targets until one has the window's device id and lists
        // manual-transfer-batch-v1 among its batch modes.
        await UntilServerAsync(async () => (await laptop.GetFromJsonAsync<JsonElement>("/manual-transfer-batches/targets")).GetProperty("targets")
            .EnumerateArray().Any(t => t.GetProperty("id").GetString() == settings.Current.DeviceId
                && t.GetProperty("batchModes").EnumerateArray().Any(m => m.GetString() == "manual-transfer-batch-v1")),
            "the window's device as a batch target");
    }, "--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");

    [AvaloniaFact]
    public async Task A_second_own_device_s_window_gets_the_account_key_set_through_its_key_request() => await InWindowAsync(async (window, settings, server) =>
    {
        // The desk of erin's account holds the account's contact key set.
        var participant = Guid.NewGuid();
        // The account is created through operator routes with a fresh Guid; its "N" form is the
        // user id the routes use.
        var userId = participant.ToString("N");
        // NormalizeRelayOrigin gives the relay origin form the contact-clipboard code keys its key
        // sets by.
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(server.Url);
        using var deskKey = DeviceKeyPair.Generate();
        // Operator posts with the operator header; the user is created with the e-mail the window
        // signs in with below.
        await Operator(server, "/users/upsert", new { userId, email = "erin@example.com", displayName = "Erin" });
        // The desk device is registered with its E2E public key and clipboard E2E support, and its
        // access token is kept.
        var deskToken = (await Operator(server, "/devices/register", new
        {
            deviceId = "desk-1", userId, deviceName = "desk-1", platform = "linux", publicKey = "pk",
            e2eSupported = true, e2ePublicKey = deskKey.PublicKeyBase64, clipboardE2eSupported = true,
        })).GetProperty("accessToken").GetString()!;
        using var deskHttp = new HttpClient { BaseAddress = new Uri(server.Url) };
        deskHttp.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", deskToken);
        // The desk's coordinator gets its own store directory and a wire client with the desk's
        // token and device id.
        var desk = new ContactClipboardCoordinator(new ContactSecurityStore(LauncherProfile.TempDir("contact-security-desk")),
            new ContactClipboardWireClient(server.Url, deskToken, "desk-1", (_, timeout) => new HttpClient { Timeout = timeout }), relay, participant);
        // Recovering the local key set must succeed, so the desk holds the account's contact key
        // set before the window appears.
        Assert.True((await desk.RecoverLocalKeySetAsync(CancellationToken.None)).Succeeded);

        // The window signs in to the account; its key discovery publishes its device key and raises its key request.
        await SignInAsync(window, settings, server, "erin@example.com");
        // The window signs in to the same account; opening send starts its key discovery.
        window.Shell.NavigateTo("send");
        JsonElement request = default;
        // Polls the desk's /device-join-requests until the first entry is a JSON object, which is
        // the window's key request.
        await UntilServerAsync(async () => (request = (await deskHttp.GetFromJsonAsync<JsonElement>("/device-join-requests"))
            .GetProperty("joinRequests").EnumerateArray().FirstOrDefault()).ValueKind == JsonValueKind.Object, "the window's key request");
        // The request id arrives as a 32-digit "N" string and is parsed as such.
        var joinRequestId = Guid.ParseExact(request.GetProperty("id").GetString()!, "N");
        var device = request.GetProperty("joiningDeviceId").GetString()!;
        var key = request.GetProperty("joiningE2ePublicKey").GetString()!;

        // The desk allows it with its prompt's code; the window shows that code, and once it is confirmed imports the set.
        var code = desk.JoiningDeviceSecurityCode(joinRequestId, device, key, deskKey);
        // The desk approves with the code it computed from the request id, joining device id,
        // joining key and its own key. The result must be ApprovedByGrant.
        var approved = await desk.ApproveJoiningDeviceAsync(joinRequestId, device, key, code, deskKey, CancellationToken.None);
        Assert.True(approved.Status == ContactClipboardDeviceGrantStatus.ApprovedByGrant, approved.ErrorCode);
        Window? prompt = null;
        // The code prompt is an owned window recognised by holding
        // ContactDeviceGrantConfirmButton; it may take up to 90 seconds.
        await UntilAsync(() => (prompt = window.OwnedWindows.FirstOrDefault(w => Named<Button>(w, "ContactDeviceGrantConfirmButton") is not null)) is not null,
            () => "the window's grant code prompt", 90);
        // The window must show the same code the desk computed.
        Assert.Equal(code, Named<TextBlock>(prompt!, "ContactDeviceGrantSecurityCode")!.Text);
        Named<Button>(prompt!, "ContactDeviceGrantConfirmButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // A separate wire client with the desk's credentials reads the grant's state from the
        // relay.
        var wire = new ContactClipboardWireClient(server.Url, deskToken, "desk-1", (_, timeout) => new HttpClient { Timeout = timeout });
        // The grant reads completed only after the window has imported the set following its
        // confirm.
        await UntilServerAsync(async () => (await wire.GetOwnDeviceGrantStateAsync(joinRequestId, CancellationToken.None)).Value?.State == "completed",
            "the grant completed by the window's import");
    }, "--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");

    [AvaloniaFact]
    public async Task A_restarted_window_prepares_the_account_s_transfer_keys_without_a_recovery_pause() => await InWindowAsync(async (window, settings, server) =>
    {
        // The window signs in; its key discovery puts the account's contact key set on the relay.
        await SignInAsync(window, settings, server, "erin@example.com");
        // Opening send starts key discovery, which puts the account's contact key set on the
        // relay.
        window.Shell.NavigateTo("send");
        // The wire client uses the window's own account token and device id to check the relay's
        // copy of its key set.
        var wire = new ContactClipboardWireClient(server.Url, new AuthTokenService(settings).GetAccountAccessTokenForRelay(server.Url),
            settings.Current.DeviceId!, (_, timeout) => new HttpClient { Timeout = timeout });
        await UntilServerAsync(async () => (await wire.GetOwnKeySetAsync(CancellationToken.None)).Succeeded, "the account's key set");
        // The first window closes once its key set is on the relay; the next start must find that
        // state.
        window.Close();

        // A new start over the profile: its transfers refresh and contact-batch poll prepare the
        // keys before the relay's capabilities are read, and must not pause encryption.
        var restarted = new MainWindow(MainWindow.CheckServerHealthAsync, settings);
        // The restarted window is closed in its own finally; InWindowAsync's finally closes the
        // first.
        restarted.Show();
        try
        {
            restarted.Shell.NavigateTo("transfers");
            // The encryption recovery banner on the transfers view shows a recovery pause when it
            // has a BannerKind.
            var banner = restarted.Shell.GetRouteView<TransfersView>("transfers")!.FindControl<StateBannerView>("EncryptionRecoveryBanner")!;
            // For 15 seconds, every 100 ms, pending UI jobs run and the banner must still have no
            // kind. A banner at any single check fails the test.
            for (var until = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < until; await Task.Delay(100))
            {
                Dispatcher.UIThread.RunJobs();
                Assert.Null(banner.BannerKind);
            }
        }
        finally
        {
            restarted.Close();
        }
    }, "--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");

    [AvaloniaFact]
    public async Task Connect_SSH_shows_the_command_and_its_local_port_reaches_the_other_device() => await InWindowAsync(async (window, settings, server) =>
    {
        await SignInAsync(window, settings, server, "dana@example.com");
        // The first eight hex characters of a new Guid make the laptop's device id unique for each
        // run.
        var laptop = "dev-ssh" + Guid.NewGuid().ToString("N")[..8];
        var laptopToken = await ApiSignInAsync(server, "dana@example.com", laptop, "Dana Laptop");
        // The laptop's remote-listen (as its remote access starts it) dials this port for SSH.
        var ssh = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free loopback port, which stands in as the laptop's SSH
        // port.
        ssh.Start();
        // BuildStartInfo makes the agent's remote-listen process for the laptop. Its environment
        // gives the laptop's token, device id, data directory and the SSH port it dials.
        var listen = AgentProcessFactory.BuildStartInfo($"remote-listen \"{server.Url}\" \"{laptop}\"")!;
        listen.Environment["VELLATOR_ACCESS_TOKEN"] = laptopToken;
        listen.Environment["VELLATOR_DEVICE_ID"] = laptop;
        listen.Environment["VELLATOR_APPDATA_DIR"] = LauncherProfile.TempDir("laptop");
        listen.Environment["VELLATOR_TUNNEL_SSH_PORT"] = ((System.Net.IPEndPoint)ssh.LocalEndpoint).Port.ToString();
        // The listener is a real child process, killed with its whole process tree in the finally
        // so it cannot outlive the test.
        using var listener = System.Diagnostics.Process.Start(listen)!;
        try
        {
            // The relay routes a tunnel to the laptop once it holds the laptop's control channel.
            await UntilAsync(() => server.Log.Contains("CONTROL up: device " + laptop), () => "the laptop's control channel");
            // The devices screen lists the laptop once the relay holds its control channel.
            window.Shell.NavigateTo("devices");
            // The laptop's Connect SSH is the visible button tagged with its device id and
            // carrying the DeviceConnectSshButton automation id.
            await UntilAsync(() => Buttons(window, null).Any(b => Equals(b.Tag, laptop) && b.IsVisible
                && Avalonia.Automation.AutomationProperties.GetAutomationId(b) == "DeviceConnectSshButton"), () => "the laptop's Connect SSH");
            Buttons(window, null).First(b => Equals(b.Tag, laptop) && Avalonia.Automation.AutomationProperties.GetAutomationId(b) == "DeviceConnectSshButton")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            // The dialog shows the ssh command; its local port carries a connection to the laptop's SSH port.
            var command = window.FindControl<TextBox>("RemoteAccessCommandTextBox")!;
            // The command panel must show a command with a -p port; on timeout the guide's intro
            // text is reported.
            await UntilAsync(() => window.FindControl<Control>("RemoteAccessCommandPanel")!.IsVisible && command.Text?.Contains(" -p ") == true,
                () => "the ssh command; the dialog reads: " + window.FindControl<TextBlock>("RemoteAccessGuideIntroText")!.Text);
            using var client = new System.Net.Sockets.TcpClient();
            // The local port is taken from the command; for a command containing " -p 2222 " it is
            // 2222. Connecting there must reach the laptop.
            await client.ConnectAsync(System.Net.IPAddress.Loopback, int.Parse(Regex.Match(command.Text!, @" -p (\d+) ").Groups[1].Value));
            // The fake SSH port must accept the tunneled connection within 30 seconds, which
            // proves the tunnel runs end to end.
            using var reached = await ssh.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            // Killing the listener and stopping the socket free the process and port even if the
            // test failed.
            listener.Kill(entireProcessTree: true);
            ssh.Stop();
        }
    });

    [AvaloniaFact]
    public async Task Connect_SSH_to_a_device_without_remote_access_ends_in_the_not_ready_dialog() => await InWindowAsync(async (window, settings, server) =>
    {
        await SignInAsync(window, settings, server, "dana@example.com");
        var laptop = "dev-off" + Guid.NewGuid().ToString("N")[..8];
        await ApiSignInAsync(server, "dana@example.com", laptop, "Dana Laptop");
        // The laptop runs no remote-listen: its Connect SSH ends in the dialog's not-ready state.
        window.Shell.NavigateTo("devices");
        // Connect looks the button up again on every call, since the device list may rebuild its
        // rows.
        Button? Connect() => Buttons(window, null).FirstOrDefault(b => Equals(b.Tag, laptop) && b.IsVisible
            && Avalonia.Automation.AutomationProperties.GetAutomationId(b) == "DeviceConnectSshButton");
        await UntilAsync(() => Connect() is not null, () => "the laptop's Connect SSH");
        Connect()!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The guide's title and intro must both switch to the not-ready state; the intro is
        // formatted with the laptop's display name.
        var title = window.FindControl<TextBlock>("RemoteAccessGuideTitleText")!;
        await UntilAsync(() => title.Text == Loc.T("Main_RemoteAccessTargetUnavailableTitle")
            && window.FindControl<TextBlock>("RemoteAccessGuideIntroText")!.Text == Loc.TF("Main_DeviceNoResponse", "Dana Laptop"),
            () => "the not-ready dialog; it reads: " + title.Text);
    });

    [AvaloniaFact]
    public async Task With_paid_plans_on_offer_Choose_Pro_hands_off_to_a_checkout_and_the_account_stays_free()
    {
        // The billing service starts before the window and is disposed after it; its
        // ServerEnvironment is handed to the server the test starts.
        using var billing = BillingStandIn.Start();
        await InWindowAsync(async (window, settings, server) =>
        {
            await SignInAsync(window, settings, server, "dana@example.com");

            // The plans screen from the home page's relay card: Pro is offered; choosing it hands off to the checkout.
            Named<Button>(window, "RelayGetMoreSpaceButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The plans overlay must show, with the Pro button enabled and reading the localized
            // Choose Pro text, before it is pressed.
            await UntilAsync(() => window.PlansOverlay.IsVisible && window.ProPlanButton.IsEnabled && Equals(window.ProPlanButton.Content, Loc.T("Plans_ChoosePro")),
                () => "Choose Pro; the button reads " + window.ProPlanButton.Content);
            window.ProPlanButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // After Choose Pro, the hand-off text reads the localized pending text while checkout
            // is handed off.
            await UntilAsync(() => window.PlansHandoffText.Text == Loc.T("Plans_HandoffPending"), () => "the checkout handoff");

            // Billing answers through the stand-in, which knows no payment: the account is still on the free plan.
            using var account = new HttpClient { BaseAddress = new Uri(server.Url) };
            // The account's own token asks the relay for its quota.
            account.DefaultRequestHeaders.Authorization = new("Bearer", new AuthTokenService(settings).GetAccountAccessTokenForRelay(server.Url));
            // No payment was made, so the plan must still be free.
            Assert.Equal("free", (await account.GetFromJsonAsync<JsonElement>("/me/quota")).GetProperty("plan").GetString());
        }, billing.ServerEnvironment);
    }

    [AvaloniaFact]
    public async Task Add_server_folder_browses_the_other_device_s_root_and_its_add_folder_joins_it_there() => await InWindowAsync(async (window, settings, server) =>
    {
        // The account's server agent box is registered and started listening with an approved
        // root; the finally stops its listener.
        var userId = await SignInAsync(window, settings, server, "dana@example.com");
        var (listener, root) = await ServerAgentAsync(server, userId);
        try
        {
            // Once Devices lists the box, Settings' Add server folder lists it with its approved root.
            await BoxConnectButtonAsync(window);
            // BoxConnectButtonAsync returns once Devices lists the box, after which Settings can
            // list it for Add server folder.
            window.Shell.NavigateTo("settings");
            var settingsView = window.Shell.GetRouteView<SettingsView>("settings")!;
            await UntilAsync(() => Buttons(settingsView, Loc.T("AddServerFolder_Title")).Any(), () => "Settings' Add server folder");
            Click(settingsView, Loc.T("AddServerFolder_Title"));
            // The dialog is an owned window; on timeout the in-app notification body is reported,
            // since an error shows there.
            await UntilAsync(() => window.OwnedWindows.OfType<AddServerFolderDialog>().Any(), () => "the add server folder dialog; " + window.FindControl<TextBlock>("InAppNotificationBody")!.Text);
            var dialog = window.OwnedWindows.OfType<AddServerFolderDialog>().Single();
            var entries = dialog.FindControl<ListBox>("EntriesList")!;
            // The entries list fills with the box's approved root; the first entry is selected
            // before Add.
            await UntilAsync(() => entries.ItemCount > 0, () => "the box's approved root");
            entries.SelectedIndex = 0;
            dialog.FindControl<Button>("AddButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            // The box ran the add-folder command: it joined the new folder at its root.
            await UntilAsync(() => File.Exists(Path.Combine(root, ".vellator", "state", "auth-session.json")), () => "the box's joined folder");
        }
        finally
        {
            // Stopping the listener ends the box's remote access service whether or not the test
            // passed.
            listener.Stop();
        }
    });

    [AvaloniaFact]
    public async Task Remote_access_copy_puts_the_ssh_command_on_the_clipboard() => await InWindowAsync(async (window, settings, server) =>
    {
        var userId = await SignInAsync(window, settings, server, "dana@example.com");
        // Only the listener is needed here; the box's root is discarded.
        var (listener, _) = await ServerAgentAsync(server, userId);
        try
        {
            // The box's Connect SSH opens the tunnel; the guide's Copy validates it and copies its command.
            var connect = await BoxConnectButtonAsync(window);
            // The relay routes a tunnel to the box once it holds the box's control channel.
            await UntilAsync(() => server.Log.Contains("CONTROL up: device box"), () => "the box's control channel");
            // The Connect SSH click opens the tunnel and the guide; the relay routes it only once
            // the box's control channel is up.
            connect.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Until the tunnel is up a Copy finds nothing to copy; once it is, Copy reads Copied.
            var copy = window.FindControl<Button>("RemoteAccessCopyCommandButton")!;
            // Each attempt clicks Copy, then runs UI jobs for up to 20 × 100 ms until the button
            // reads Copied. UntilServerAsync repeats attempts for 60 seconds while the tunnel
            // comes up.
            await UntilServerAsync(async () =>
            {
                copy.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                for (var i = 0; i < 20 && copy.Content as string != Loc.T("Main_Copied"); i++)
                {
                    Dispatcher.UIThread.RunJobs();
                    await Task.Delay(100);
                }
                return copy.Content as string == Loc.T("Main_Copied");
            }, "Copied");
            // The clipboard must hold the ssh command exactly as the command box shows it.
            var copied = await window.Clipboard!.GetTextAsync();
            Assert.StartsWith("ssh ", copied);
            Assert.Equal(window.FindControl<TextBox>("RemoteAccessCommandTextBox")!.Text, copied);
        }
        finally
        {
            listener.Stop();
        }
    });

    /// <summary>The box's Connect SSH on the Devices page, once the device list shows it.</summary>
    private static async Task<Button> BoxConnectButtonAsync(MainWindow window)
    {
        // The devices route's view is searched, not the whole window, for the box's Connect SSH.
        window.Shell.NavigateTo("devices");
        var devices = window.Shell.GetRouteView<DevicesView>("devices")!;
        // The box's button is matched by its string tag box, visibility and the
        // DeviceConnectSshButton automation id.
        Button? Connect() => Buttons(devices, null).FirstOrDefault(b => b.Tag as string == "box" && b.IsVisible
            && Avalonia.Automation.AutomationProperties.GetAutomationId(b) == "DeviceConnectSshButton");
        await UntilAsync(() => Connect() is not null, () => "the box's Connect SSH");
        return Connect()!;
    }

    /// <summary>The account's server agent "box" (marked so at its registration) listening with an approved root.</summary>
    private static async Task<(RemoteAccessService Listener, string Root)> ServerAgentAsync(RunningServer server, string userId)
    {
        // The box is registered as a server agent of the given user through the operator route;
        // its answer holds the access token.
        var box = await Operator(server, "/devices/register", new { deviceId = "box", userId, deviceName = "box", platform = "linux", publicKey = "pk-box", isServerAgent = true });
        var root = LauncherProfile.TempDir("box-root");
        // The session file goes beside the root directory, not inside it. For a root R it is
        // R/../<name of R>-session.json.
        var sessionFile = Path.Combine(root, "..", Path.GetFileName(root) + "-session.json");
        // The registration answer is written as the box's session file, which RemoteAccessService
        // is given below.
        File.WriteAllText(sessionFile, box.GetRawText());
        var listener = new RemoteAccessService();
        // The listener runs as device box with its token, a no-op status callback, the session
        // file and the approved root.
        listener.Start(server.Url, "box", box.GetProperty("accessToken").GetString()!, _ => { }, sessionFile, root);
        return (listener, root);
    }

    [AvaloniaFact]
    public async Task Deleting_a_clipboard_history_row_deletes_the_relay_s_event() => await InWindowAsync(async (window, settings, server) =>
    {
        await SignInAsync(window, settings, server, "dana@example.com");
        using var laptop = new HttpClient { BaseAddress = new Uri(server.Url) };
        laptop.DefaultRequestHeaders.Authorization = new("Bearer", await ApiSignInAsync(server, "dana@example.com", "dev-laptop0001", "Dana Laptop"));
        (await laptop.PutAsJsonAsync("/devices/dev-laptop0001/clipboard", new { enabled = true })).EnsureSuccessStatusCode();
        // The laptop turns its clipboard on, then publishes a text entry saved to history; its id
        // is what the relay must delete.
        using var published = await laptop.PostAsJsonAsync("/clipboard",
            new { text = "hello", originPlatform = "linux", originDeviceId = "dev-laptop0001", contentType = "text/plain", payloadBase64 = "", saveToHistory = true });
        var answer = await published.Content.ReadAsStringAsync();
        Assert.True(published.IsSuccessStatusCode, answer);
        // The event id is read from the publish answer as a 64-bit number.
        var eventId = JsonDocument.Parse(answer).RootElement.GetProperty("id").GetInt64();

        // With the window's clipboard switch on, the laptop's item is in its transfers history:
        // Delete, confirmed, deletes it on the relay.
        window.GetVisualDescendants().OfType<TetherSwitch>().First(s => s.Name == "ClipboardSwitch").IsOn = true;
        // The window's clipboard switch is turned on first so the transfers history includes
        // clipboard rows.
        window.Shell.NavigateTo("transfers");
        var transfers = window.Shell.GetRouteView<TransfersView>("transfers")!;
        var delete = Loc.T("Transfers_Action_Delete");
        // Refresh (an earlier pass may have read the history before the laptop's copy) until the row shows.
        await UntilAsync(() =>
        {
            // Each poll that finds no visible Delete presses Refresh, so a history read before the
            // laptop's copy is replaced.
            if (Buttons(transfers, delete).Any(b => b.IsEffectivelyVisible)) return true;
            transfers.FindControl<Button>("RefreshButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return false;
        }, () => "the clipboard row's Delete");
        // The first visible Delete belongs to the only clipboard row; it opens a confirmation
        // dialog.
        Buttons(transfers, delete).First(b => b.IsEffectivelyVisible).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await UntilAsync(() => window.OwnedWindows.OfType<ClipboardHistoryDeleteDialog>().Any(), () => "the delete confirmation");
        window.OwnedWindows.OfType<ClipboardHistoryDeleteDialog>().Single().FindControl<Button>("DeleteButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The relay answers 404 for the event once the delete has gone through.
        await UntilServerAsync(async () => (await laptop.GetAsync($"/clipboard/{eventId}")).StatusCode == System.Net.HttpStatusCode.NotFound,
            "the relay's clipboard event deleted");
        // The row must also leave the transfers screen.
        await UntilAsync(() => !Buttons(transfers, delete).Any(b => b.IsEffectivelyVisible), () => "the deleted row gone");
    }, "--contact-clipboard", "1", "--public-url", "http://127.0.0.1:{port}");

    [AvaloniaFact]
    public async Task A_member_leaves_a_shared_folder_from_its_access_drawer() => await InWindowAsync(async (window, settings, server) =>
    {
        // The window joins olga-docs and, as a member, leaves it from the folder's access drawer.
        await SignInAsync(window, settings, server, "dana@example.com");
        var olga = await JoinOlgaDocsAsync(window, server);

        // The joined folder's Manage access opens its drawer; Leave folder, confirmed, ends the membership.
        var folders = window.Shell.GetRouteView<FolderMembersView>("folders")!;
        // The joined folder's Manage access is told apart from the starter folder's by its
        // FolderViewModel's folder id.
        await UntilAsync(() => Buttons(folders, Loc.T("Folders_Menu_ManageAccess")).Any(b => b.DataContext is FolderViewModel { FolderId: "olga-docs" }),
            () => "the joined folder's row");
        Buttons(folders, Loc.T("Folders_Menu_ManageAccess")).First(b => b.DataContext is FolderViewModel { FolderId: "olga-docs" })
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Leave folder lives in the drawer and is shown only for a member; it must be visible and
        // enabled before the click.
        var leave = window.FindControl<FolderAccessDrawer>("FolderAccessDrawerHost")!.FindControl<Button>("LeaveFolderButton")!;
        await UntilAsync(() => leave.IsEffectivelyVisible && leave.IsEnabled, () => "the drawer's Leave folder");
        leave.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await UntilAsync(() => window.OwnedWindows.OfType<LeaveFolderConfirmationDialog>().Any(), () => "the leave confirmation");
        // Leaving needs the confirmation dialog's Leave button.
        window.OwnedWindows.OfType<LeaveFolderConfirmationDialog>().Single().FindControl<Button>("LeaveButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The membership is gone once the owner's member list no longer contains the window's user
        // id.
        await UntilServerAsync(async () => !(await (await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/folders/olga-docs/members")
            { Headers = { { "Authorization", "Bearer " + olga } } })).Content.ReadAsStringAsync()).Contains(settings.Current.UserId!), "dana's membership gone");
    });

    [AvaloniaFact]
    public async Task A_window_whose_account_was_deleted_elsewhere_asks_for_a_new_sign_in() => await InWindowAsync(async (window, settings, server) =>
    {
        await SignInAsync(window, settings, server, "dana@example.com");
        // The window is closed before the account is deleted, so only the next start can hear of
        // it.
        window.Close();

        // Another device deletes the account with its e-mail code.
        using var otp = await server.Client.PostAsJsonAsync("/account/delete/request-otp", new { email = "dana@example.com" });
        // The pattern takes the six digits that end a logged subject for this address; for a
        // subject ending "code 123456" it yields 123456.
        var codes = new Regex(@"to=dana@example\.com subject=""[^""]*?(\d{6})""");
        // The sign-in already logged one code for this address, so a second match is the delete
        // code; [^1] takes the latest.
        await UntilAsync(() => codes.Matches(server.Log).Count >= 2, () => "the delete code");
        // The account is deleted with that code through the confirm route.
        using var deleted = await server.Client.PostAsJsonAsync("/account/delete/confirm", new { email = "dana@example.com", code = codes.Matches(server.Log)[^1].Groups[1].Value });
        Assert.True(deleted.IsSuccessStatusCode, await deleted.Content.ReadAsStringAsync());

        // The next start's identity check hears it from the relay and asks for a new sign-in.
        var restarted = new MainWindow(MainWindow.CheckServerHealthAsync, settings);
        // The restarted window's identity check must hear of the deletion from the relay.
        restarted.Show();
        try
        {
            // Sync stays stopped on the blocked identity until a new sign-in.
            await UntilAsync(() => restarted.FindControl<Border>("SessionExpiredBanner")!.IsVisible && restarted.IsDeviceIdentityBlocked,
                () => "the session-expired banner and the blocked identity");
        }
        finally
        {
            // Closing the restarted window here leaves InWindowAsync to close only the first.
            restarted.Close();
        }
    });

    [AvaloniaFact]
    public async Task A_window_whose_device_another_device_revoked_shows_it_signed_out_and_stops_its_agent() => await InWindowAsync(async (window, settings, server) =>
    {
        // The window signs in and its starter folder's agent must run before the device is
        // revoked.
        await SignInAsync(window, settings, server, "dana@example.com");
        var starter = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "VellaTor");
        await UntilAsync(() => AgentRunsIn(starter), () => "the starter folder's agent");

        // The account's laptop revokes the window's device, as its Devices page does.
        var laptop = await ApiSignInAsync(server, "dana@example.com", "dev-laptop0001", "Dana Laptop");
        // The laptop revokes the window's device, named by the device id in the saved session.
        using var revoked = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, $"/devices/{new AuthTokenService(settings).ReadAccountSession()!.DeviceId}/revoke")
        {
            Content = JsonContent.Create(new { reason = "revoked from launcher" }),
            Headers = { { "Authorization", "Bearer " + laptop } },
        });
        // The revoke must succeed. Then the window's agent must stop, and its banner must read
        // device revoked, while home reads signed out.
        Assert.True(revoked.IsSuccessStatusCode, await revoked.Content.ReadAsStringAsync());

        // The agent hears the relay's device_revoked: the window shows the device revoked and signed out, its agent stopped.
        await UntilAsync(() => !AgentRunsIn(starter) && window.FindControl<Border>("SessionExpiredBanner")!.IsVisible
            && window.FindControl<TextBlock>("SessionExpiredBannerText")!.Text == Loc.T("Main_DeviceRevokedBanner")
            && Named<TextBlock>(window, "SyncStatusTextBlock")!.Text == Loc.T("Dash_Attention_SignedOut"),
            () => "the revoked state (agent: " + AgentRunsIn(starter) + ", home: " + Named<TextBlock>(window, "SyncStatusTextBlock")!.Text + ")");
    });

    /// <summary>
    /// Searches the whole visual tree by Name rather than one name scope, so it also finds controls
    /// inside templates and nested views. It answers null when none matches.
    /// </summary>
    private static T? Named<T>(Window window, string name) where T : Control =>
        window.GetVisualDescendants().OfType<T>().FirstOrDefault(c => c.Name == name);

    /// <summary>
    /// Polls an async condition every 200 ms for up to 60 seconds. Each failed round runs the UI
    /// thread's pending jobs, so the window keeps working while the test waits on the server.
    /// </summary>
    private static async Task UntilServerAsync(Func<Task<bool>> done, string what)
    {
        // The condition is checked before the deadline, so a success that comes just after the
        // deadline still passes.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); !await done(); await Task.Delay(200))
        {
            // Once the deadline has passed, the assertion fails with "Not reached: " and the
            // awaited thing.
            Assert.True(DateTime.UtcNow < deadline, "Not reached: " + what);
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>
    /// Posts to an operator route with the X-Api-Token header; a failed call fails the test with
    /// its path, status code and body.
    /// </summary>
    private static async Task<JsonElement> Operator(RunningServer server, string path, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        request.Headers.Add("X-Api-Token", "dev-token");
        using var response = await server.Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"POST {path}: {(int)response.StatusCode} {text}");
        // Clone detaches the root element from the parsed document, so the returned element stands
        // on its own.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    [AvaloniaFact]
    public async Task Clipboard_sync_makes_the_account_clipboard_key_and_wraps_it_to_the_other_device() => await InWindowAsync(async (window, settings, server) =>
    {
        // The user id is needed below, because the account key envelope is bound to it.
        var userId = await SignInAsync(window, settings, server, "dana@example.com");
        // The laptop published its device key and shares its clipboard (the account has no clipboard key yet).
        var laptopToken = await ApiSignInAsync(server, "dana@example.com", "dev-laptop0001", "Dana Laptop");
        // The laptop's own key pair is generated here; its public key is published, and its
        // private key opens the envelope.
        using var laptopKey = DeviceKeyPair.Generate();
        using var laptop = new HttpClient { BaseAddress = new Uri(server.Url) };
        laptop.DefaultRequestHeaders.Authorization = new("Bearer", laptopToken);
        (await laptop.PostAsJsonAsync("/me/device-e2e-key", new { e2ePublicKey = laptopKey.ExportPublicKeyBase64(), clipboardE2eSupported = true, clipboardE2eReady = true })).EnsureSuccessStatusCode();
        (await laptop.PutAsJsonAsync("/devices/dev-laptop0001/clipboard", new { enabled = true })).EnsureSuccessStatusCode();

        // The home page's clipboard switch: automatic sync alone turns the account's clipboard
        // encryption on (after its enable hold), makes the key and wraps it to the laptop.
        window.GetVisualDescendants().OfType<TetherSwitch>().First(s => s.Name == "ClipboardSwitch").IsOn = true;
        // Turning the switch on must make the account's clipboard key and wrap it for the laptop,
        // after the enable hold.
        HttpResponseMessage? envelope = null;
        await UntilAsync(() =>
        {
            // The predicate is synchronous, so each poll blocks on GetResult, with up to 180
            // seconds for the hold. The last response is kept for reading.
            envelope = laptop.GetAsync("/me/account-key-envelope").GetAwaiter().GetResult();
            return envelope.StatusCode == System.Net.HttpStatusCode.OK;
        }, () => "the laptop's account-key envelope", timeoutSeconds: 180);
        // The envelope body holds the ephemeral public key, ciphertext and nonce that make up the
        // sealed key.
        var body = System.Text.Json.JsonDocument.Parse(await envelope!.Content.ReadAsStringAsync()).RootElement;
        var sealedKey = new AccountKeyEnvelope.Sealed(body.GetProperty("ephemeralPublicKey").GetString()!,
            body.GetProperty("ciphertext").GetString()!, body.GetProperty("nonce").GetString()!);
        // Sealed to the laptop's key under this account and version: it opens with the laptop's private key.
        Assert.Equal(1, body.GetProperty("keyVersion").GetInt32());
        // The envelope must be version 1 and open with the laptop's private key, user id, version
        // and device id, giving exactly AccountKey.SizeBytes bytes.
        Assert.Equal(AccountKey.SizeBytes, AccountKeyEnvelope.Unwrap(sealedKey, laptopKey, userId, 1, "dev-laptop0001").AsSpan().Length);
    });

    [AvaloniaFact]
    public async Task Home_s_usage_card_reads_the_account_s_used_and_total_bytes_from_the_relay_and_rises_after_a_file_syncs() => await InWindowAsync(async (window, settings, server) =>
    {
        await SignInAsync(window, settings, server, "dana@example.com");
        // The starter folder's agent must be running before the file is written, so it gets
        // synced.
        var starter = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "VellaTor");
        await UntilAsync(() => AgentRunsIn(starter), () => "the starter folder's agent");
        // 16 << 20 is 16,777,216 bytes, a 16 MiB random file, large enough to move the account's
        // usage visibly.
        var bytes = new byte[16 << 20];
        Random.Shared.NextBytes(bytes);
        await File.WriteAllBytesAsync(Path.Combine(starter, "big.bin"), bytes);

        // Once the file is staged on the relay, the card reads /me/quota's used and total bytes and their percentage.
        using var account = new HttpClient { BaseAddress = new Uri(server.Url) };
        account.DefaultRequestHeaders.Authorization = new("Bearer", new AuthTokenService(settings).GetAccountAccessTokenForRelay(server.Url));
        JsonElement quota = default;
        // Polls /me/quota until usedBytes is at least the file's size, then keeps that answer for
        // the expected text.
        await UntilServerAsync(async () => (quota = await account.GetFromJsonAsync<JsonElement>("/me/quota")).GetProperty("usedBytes").GetInt64() >= bytes.Length, "the file's bytes on the relay");
        long used = quota.GetProperty("usedBytes").GetInt64(), total = quota.GetProperty("quotaBytes").GetInt64();
        // The card's expected line formats used, total, staged and share-link bytes through the
        // same localized template and byte formatter.
        var expected = Loc.TF("Dash_Relay_UsageBreakdown", LauncherHelpers.FormatBytes(used), LauncherHelpers.FormatBytes(total),
            LauncherHelpers.FormatBytes(quota.GetProperty("stagedBytes").GetInt64()), LauncherHelpers.FormatBytes(quota.GetProperty("shareLinkBytes").GetInt64()));
        // The percent is used × 100 / total, rounded to a whole number; for 16,777,216 of
        // 1,073,741,824 bytes that is 1.5625, shown as 2%.
        await UntilAsync(() => Named<TextBlock>(window, "RelayUsageText")!.Text == expected && Named<TextBlock>(window, "RelayUsagePercentText")!.Text == $"{used * 100.0 / total:0}%",
            () => "the card reading " + expected + "; it reads " + Named<TextBlock>(window, "RelayUsageText")!.Text + " " + Named<TextBlock>(window, "RelayUsagePercentText")!.Text);
    });

    [AvaloniaFact]
    public async Task Restore_folders_closes_its_picker_once_the_chosen_device_s_folders_are_applied()
    {
        // The dialog gets one device profile and an apply delegate that completes at once with the
        // outcome built here; no server is involved.
        var dialog = new DeviceFolderProfileDialog(
            [new DeviceFolderProfileItem("laptop-1", "Dana Laptop", "linux", 2, DateTimeOffset.UtcNow)],
            _ => Task.FromResult(new FolderProfileApplyDialogOutcome(true, true, null)));
        var closed = false;
        // Closed sets the flag, which must be set once ApplySelectedAsync returns.
        dialog.Closed += (_, _) => closed = true;
        dialog.Show();
        // Selecting the only profile gives ApplySelectedAsync a device to apply.
        dialog.ProfilesList.SelectedIndex = 0;
        await dialog.ApplySelectedAsync();
        Assert.True(closed);
    }

    /// <summary>
    /// Alice: another account's device (alice-1, <paramref name="aliceKey"/>) with the launcher's
    /// contact-clipboard coordinator, her key set on the relay; the window's account
    /// <paramref name="bob"/> accepts her contact invite with its session.
    /// </summary>
    private static async Task<(Guid Alice, string AliceToken, ContactSecurityStore AliceStore, ContactClipboardCoordinator AliceCoordinator)>
        ContactAliceAsync(RunningServer server, ISettingsService settings, string bob, DeviceKeyPair aliceKey)
    {
        // Alice's user id is a fresh Guid, registered in its "N" form as device alice-1 with her
        // key pair.
        var alice = Guid.NewGuid();
        var aliceToken = await ContactClipboardCoordinatorTests.RegisterAsync(server, alice.ToString("N"), "alice-1", aliceKey);
        // Her contact security store gets its own temporary directory, apart from the window's
        // profile.
        var aliceStore = new ContactSecurityStore(LauncherProfile.TempDir("contact-security-alice-1"));
        var coordinator = new ContactClipboardCoordinator(aliceStore, new ContactClipboardWireClient(server.Url, aliceToken, "alice-1",
            (_, timeout) => new HttpClient { Timeout = timeout }), ContactClipboardCanonical.NormalizeRelayOrigin(server.Url), alice);
        // Recovering her local key set must succeed, which puts her contact key set on the relay.
        Assert.True((await coordinator.RecoverLocalKeySetAsync(CancellationToken.None)).Succeeded);
        // Alice creates a contact-scope invite, tied to no folder, as device alice-1.
        using var invite = await ContactClipboardCoordinatorTests.Send(server, aliceToken, HttpMethod.Post, "/invites/create",
            new { scope = "contact", createdByDeviceId = "alice-1", createdByDeviceName = "alice-1" });
        var joinUrl = (await invite.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("joinUrl").GetString()!;
        // Bob's account consumes the invite with the window's token, user id and device id,
        // posting straight to /invites/consume.
        using var consumed = await ContactClipboardCoordinatorTests.Send(server, new AuthTokenService(settings).GetAccountAccessTokenForRelay(server.Url),
            HttpMethod.Post, "/invites/consume", new
            {
                inviteId = new Uri(joinUrl).AbsolutePath.Trim('/'), inviteSecret = Uri.UnescapeDataString(joinUrl.Split("#secret=")[1].Split('&')[0]),
                expectScope = "contact", joiningUserId = bob, joiningDeviceId = settings.Current.DeviceId, joiningDeviceName = "bob",
                joiningPlatform = "linux", joiningPublicKey = "pk",
            });
        // The consume must succeed, leaving the two accounts as contacts.
        Assert.True(consumed.IsSuccessStatusCode, await consumed.Content.ReadAsStringAsync());
        return (alice, aliceToken, aliceStore, coordinator);
    }

    /// <summary>Alice's manual-transfer E2E client, as the launcher builds it, over her key set and device key.</summary>
    private static ManualTransferE2eClient AliceE2e(RunningServer server, Guid alice, ContactSecurityStore aliceStore, DeviceKeyPair aliceKey)
    {
        // The E2E client is keyed by alice's "D" form id and device alice-1, with its own
        // temporary directory.
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(server.Url);
        // Her key set is loaded from her store for this relay. Peer key lookups answer null, and
        // each call builds a new device key pair from her exported private key. First use accepts
        // the offered keys as they are.
        return new ManualTransferE2eClient(server.Url, alice.ToString("D"), "alice-1", LauncherProfile.TempDir("manual-alice-1"),
            _ => Task.FromResult(aliceStore.LoadKeySet(relay, alice).KeySet!), (_, _) => Task.FromResult<ContactClipboardPublicKeySet?>(null),
            () => DeviceKeyPair.FromPrivateKeyBase64(aliceKey.ExportPrivateKeyBase64()), () => true,
            firstUse: (_, keys, _, _) => Task.FromResult<ContactClipboardPublicKeySet?>(keys));
    }

    /// <summary>Another device of <paramref name="email"/> signed in straight through the server's auth routes; its access token.</summary>
    private static async Task<string> ApiSignInAsync(RunningServer server, string email, string deviceId, string deviceName)
    {
        // Starting an e-mail sign-in makes the server log a code for the address.
        using var start = await server.Client.PostAsJsonAsync("/auth/email/start", new { email });
        // An earlier sign-in of the same address already logged one code, so this waits for at
        // least two matches.
        await UntilAsync(() => Regex.Matches(server.Log, $@"to={Regex.Escape(email)} subject=""[^""]*?(\d{{6}})""").Count >= 2, () => "a second code for " + email);
        // [^1] takes the latest matching line, which belongs to this sign-in.
        var code = Regex.Matches(server.Log, $@"to={Regex.Escape(email)} subject=""[^""]*?(\d{{6}})""")[^1].Groups[1].Value;
        // Verifying registers the device with the given id and name and a public key made from its
        // id.
        using var verify = await server.Client.PostAsJsonAsync("/auth/email/verify", new
        {
            email, code, device = new { deviceId, deviceName, platform = "linux", publicKey = "pk-" + deviceId },
        });
        var verified = await verify.Content.ReadAsStringAsync();
        Assert.True(verify.IsSuccessStatusCode, verified);
        // The verify answer's accessToken is the new device's bearer token.
        return System.Text.Json.JsonDocument.Parse(verified).RootElement.GetProperty("accessToken").GetString()!;
    }

    /// <summary>
    /// A fresh profile and server, and the window opened over them as OpenWindow does, with a
    /// settings service of this profile (the service locator keeps an earlier test's); closed at the end.
    /// </summary>
    private static Task InWindowAsync(Func<MainWindow, ISettingsService, RunningServer, Task> act, params string[] serverArgs)
        => InWindowAsync(act, new Dictionary<string, string>(), serverArgs);

    /// <summary>
    /// Each test gets a new profile, a server started with the given environment and arguments, and
    /// a launch environment pointing the launcher at both. using declarations dispose in reverse:
    /// launch environment, server, then profile.
    /// </summary>
    private static async Task InWindowAsync(Func<MainWindow, ISettingsService, RunningServer, Task> act,
        IReadOnlyDictionary<string, string> serverEnvironment, params string[] serverArgs)
    {
        using var profile = new LauncherProfile();
        await using var server = await RunningServer.StartAsync(serverEnvironment, serverArgs);
        using var launch = new LaunchEnvironment(server.Url, profile.Root);
        // Services and localization are set up before the window is created, because the window
        // reads its texts through Loc.
        ServiceLocator.Bootstrap();
        Loc.Instance.Initialize(LauncherRuntimeOptions.GetLocalizationSettingsDirectory(), LauncherHelpers.GetSystemPreferredLanguages());
        // A new SettingsService is made and loaded over this profile, since the service locator
        // would hand out an earlier test's.
        var settings = new SettingsService();
        await settings.LoadAsync();
        var window = new MainWindow(MainWindow.CheckServerHealthAsync, settings);
        window.Show();
        try
        {
            // The window is closed in the finally even when the test throws, before the server and
            // profile are disposed.
            await act(window, settings, server);
        }
        finally
        {
            window.Close();
        }
    }

    /// <summary>Signs <paramref name="email"/> in by code through the window's sign-in view; answers the user id.</summary>
    private static async Task<string> SignInAsync(MainWindow window, ISettingsService settings, RunningServer server, string email)
    {
        // The sign-in overlay must be showing before its view's fields are filled.
        var overlay = window.FindControl<Border>("OnboardingOverlay")!;
        await UntilAsync(() => overlay.IsVisible, () => "the sign-in overlay");
        var view = window.FindControl<EmailSignInView>("OnboardingSignInView")!;
        view.FindControl<TextBox>("EmailTextBox")!.Text = email;
        view.FindControl<Button>("SendCodeButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The code panel appears once Send code has started the sign-in; only then is the code
        // filled.
        await UntilAsync(() => view.FindControl<StackPanel>("CodePanel")!.IsVisible, () => "the code field");
        // WaitForSignInCodeAsync reads the code the server logged for this address.
        view.FindControl<TextBox>("CodeTextBox")!.Text = await server.WaitForSignInCodeAsync(email);
        view.FindControl<Button>("VerifyButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Sign-in counts as done once the overlay hides and the settings hold a user id; the
        // view's status line is reported on timeout.
        await UntilAsync(() => !overlay.IsVisible && !string.IsNullOrEmpty(settings.Current.UserId),
            () => "signed in as " + email + "; status: " + view.FindControl<TextBlock>("StatusTextBlock")!.Text);
        return settings.Current.UserId!;
    }

    /// <summary>
    /// A null content matches every button. Otherwise only buttons whose content is exactly that
    /// string match, so buttons with control content never do.
    /// </summary>
    private static IEnumerable<Button> Buttons(Control root, string? content) =>
        root.GetVisualDescendants().OfType<Button>().Where(b => content is null || b.Content as string == content);

    /// <summary>
    /// Clicks the first matching button in visual order; with none, First throws and fails the
    /// test.
    /// </summary>
    private static void Click(Control root, string content) =>
        Buttons(root, content).First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
