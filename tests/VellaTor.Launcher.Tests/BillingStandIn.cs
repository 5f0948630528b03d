/*
 * Start locates the built DLL from the test output folder and picks a free port, then starts the
 * child and passes the port to the constructor, which builds the settings. Dispose ends the child.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace VellaTor.Launcher.Tests;

/// <summary>
/// stubs/BillingStandIn (the stand-in for Paddle's API, which answers as an account that paid
/// nothing) from its own build output on a free loopback port, and the server settings of sandbox
/// billing pointed at it; killed at dispose.
/// </summary>
internal sealed class BillingStandIn : IDisposable
{
    /// <summary>
    /// The child process this instance owns; Dispose kills it if needed and releases it.
    /// </summary>
    private readonly Process _process;

    private BillingStandIn(Process process, int port)
    {
        _process = process;
        ServerEnvironment = new Dictionary<string, string>
        {
            ["VELLATOR_PAYMENTS_MODE"] = "sandbox",
            ["VELLATOR_PADDLE_ENVIRONMENT"] = "sandbox",
            ["VELLATOR_PADDLE_API_KEY"] = "pdl_sdbx_apikey_stand_in",
            ["VELLATOR_PADDLE_PRO_MONTHLY_PRICE_ID"] = "pri_pro_monthly",
            ["VELLATOR_PADDLE_PRO_ANNUAL_PRICE_ID"] = "pri_pro_annual",
            ["VELLATOR_PADDLE_API_BASE_URL"] = $"http://127.0.0.1:{port}",
            ["VELLATOR_SANDBOX_CHECKOUT_BASE_URL"] = "https://sandbox-checkout.invalid/pay",
        };
    }

    public IReadOnlyDictionary<string, string> ServerEnvironment { get; }

    public static BillingStandIn Start()
    {
        var testOutput = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // Five levels up from the output folder (tests/<project>/bin/<configuration>/<framework>)
        // is the repository root. The DLL path then reuses the same configuration and framework
        // folder names, so a Debug test run looks in the stub's Debug output.
        var repoRoot = Path.GetFullPath(Path.Combine(testOutput, "..", "..", "..", "..", ".."));
        var dll = Path.Combine(repoRoot, "stubs", "BillingStandIn", "bin", Path.GetFileName(Path.GetDirectoryName(testOutput)!),
            Path.GetFileName(testOutput), "BillingStandIn.dll");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 lets the OS pick a free port. The listener is stopped right away so that
        // the child can bind that port itself.
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { dll, "--urls", $"http://127.0.0.1:{port}" }) start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        // Reading both redirected streams asynchronously keeps the child from blocking once a pipe
        // buffer fills.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return new BillingStandIn(process, port);
    }

    public void Dispose()
    {
        // A child that has already exited is only disposed. Killing the whole tree also ends any
        // processes the dotnet host started.
        if (!_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
        }
        _process.Dispose();
    }
}
