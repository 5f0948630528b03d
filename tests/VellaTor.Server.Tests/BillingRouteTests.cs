/*
 * Checks the billing routes on a live server in three setups: no billing settings, sandbox billing
 * pointed at a local BillingStandIn process, and a webhook secret alone. In the second setup the
 * process is started on a free loopback port before the server, and the server's Paddle API base
 * URL names that port, so its billing calls are answered locally. A fresh anonymous account then
 * has no subscription and no customer, and each route is expected to report that. The StandIn
 * wrapper kills the process when the test ends.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace VellaTor.Server.Tests;

/// <summary>
/// The billing routes: off by default; with billing pointed at the stand-in for Paddle's API
/// (stubs/BillingStandIn, VELLATOR_PADDLE_API_BASE_URL), a new account reads unpaid, and a plan
/// change or its preview finds no subscription.
/// </summary>
public sealed class BillingRouteTests
{
    [Fact]
    public async Task Without_billing_settings_a_subscription_change_is_refused()
    {
        await using var server = await RunningServer.StartAsync();
        // A real session is used so that the 503 comes from billing being off and not from auth;
        // the anonymous call below checks auth on its own.
        var (_, accessToken) = await TestSessions.SignInAnonymouslyAsync(server, "billing-off-device");

        using var change = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post,
            "/billing/subscription/change", accessToken, new { plan = "pro", billingPeriod = "monthly" }));
        using var anonymous = await server.Client.PostAsJsonAsync("/billing/subscription/change", new { plan = "pro", billingPeriod = "monthly" });

        Assert.Equal(HttpStatusCode.ServiceUnavailable, change.StatusCode);
        Assert.Contains("payments_disabled", await change.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }

    [Fact]
    public async Task With_the_billing_stand_in_a_new_account_has_no_subscription_and_no_customer()
    {
        // The port is picked first because both the process's --urls and the server's base URL
        // must name the same one.
        var standInPort = FreePort();
        using var standIn = StartStandIn(standInPort);
        // The sandbox key value has to keep the sandbox key form, since the server checks that
        // form even though the local process accepts any bearer.
        await using var server = await RunningServer.StartAsync(new Dictionary<string, string>
        {
            ["VELLATOR_PAYMENTS_MODE"] = "sandbox",
            ["VELLATOR_PADDLE_ENVIRONMENT"] = "sandbox",
            // The stand-in takes any bearer; the server still checks the sandbox key's form.
            ["VELLATOR_PADDLE_API_KEY"] = "pdl_sdbx_apikey_stand_in",
            ["VELLATOR_PADDLE_PRO_MONTHLY_PRICE_ID"] = "pri_pro_monthly",
            ["VELLATOR_PADDLE_PRO_ANNUAL_PRICE_ID"] = "pri_pro_annual",
            ["VELLATOR_PADDLE_API_BASE_URL"] = $"http://127.0.0.1:{standInPort}",
        });
        var (_, accessToken) = await TestSessions.SignInAnonymouslyAsync(server, "billing-standin-device");

        using var change = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post,
            "/billing/subscription/change", accessToken, new { plan = "pro", billingPeriod = "monthly" }));
        using var preview = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post,
            "/billing/subscription/change/preview", accessToken, new { plan = "pro", billingPeriod = "monthly" }));
        using var portal = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post, "/billing/portal", accessToken));
        // The unknown plan name is expected to give 400, while the known plan gives 404, so a bad
        // plan is told apart from a missing subscription.
        using var unknownPlan = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Post,
            "/billing/subscription/change", accessToken, new { plan = "gold", billingPeriod = "monthly" }));
        using var quota = await server.Client.SendAsync(TestSessions.Authorized(HttpMethod.Get, "/me/quota", accessToken));
        var account = await quota.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.NotFound, change.StatusCode);
        Assert.Contains("active_subscription_not_found", await change.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, preview.StatusCode);
        Assert.Contains("active_subscription_not_found", await preview.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, portal.StatusCode);
        Assert.Contains("paddle_customer_not_found", await portal.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, unknownPlan.StatusCode);
        Assert.Equal(HttpStatusCode.OK, quota.StatusCode);
        Assert.Equal("free", account.GetProperty("plan").GetString());
        // The property must be present and hold JSON null, not be left out.
        Assert.Equal(JsonValueKind.Null, account.GetProperty("personalManagedSubscription").ValueKind);
    }

    [Fact]
    public async Task A_webhook_from_an_address_outside_paddles_list_is_refused()
    {
        await using var server = await RunningServer.StartAsync(new Dictionary<string, string>
        {
            ["VELLATOR_PADDLE_ENVIRONMENT"] = "sandbox",
            ["VELLATOR_PADDLE_WEBHOOK_SECRET"] = "stand-in-webhook-secret",
        });

        // The webhook is posted from the test's loopback address with no signature of any kind.
        using var webhook = await server.Client.PostAsJsonAsync("/billing/paddle/webhook", new { event_type = "subscription.activated" });

        // Refused either way: 403 for a sender off Paddle's list, 503 while the list can't be read.
        Assert.Contains((int)webhook.StatusCode, new[] { 403, 503 });
    }

    private static StandIn StartStandIn(int port)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "BillingStandIn.dll");
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(dll);
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add($"http://127.0.0.1:{port}");
        var process = Process.Start(start)!;
        // Both redirected streams are read asynchronously so the child never stalls on a full pipe
        // buffer.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return new StandIn(process);
    }

    /// <summary>The stand-in's process, stopped when the test ends.</summary>
    private sealed class StandIn(Process process) : IDisposable
    {
        public void Dispose()
        {
            // The kill is skipped if the process already exited; otherwise the whole tree is
            // killed and awaited before the handle is disposed.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit();
            }
            process.Dispose();
        }
    }

    /// <summary>
    /// Finds a free loopback port by binding to port 0, which makes the OS assign one, then reading
    /// that port and stopping the listener to release it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
