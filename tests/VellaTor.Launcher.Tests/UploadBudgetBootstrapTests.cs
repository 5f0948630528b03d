using System.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Tests;

/// <summary>
/// The launcher's start-up upload-budget bootstrap: the agent process AgentProcessFactory builds for
/// `init-upload-budget --launcher-startup` (the bundled agent, stamped with this launcher's identity)
/// initialises the profile's upload ledger and answers the token the launcher reads. Program.Startup.cs's
/// TryInitializeUploadBudget wraps these steps; it is not built yet, so the test takes them as it does.
/// </summary>
public sealed class UploadBudgetBootstrapTests
{
    private const string BootstrapCommand = "init-upload-budget --launcher-startup";
    private const string BootstrapToken = "VELLATOR_UPLOAD_BUDGET_BOOTSTRAP_V1_OK";

    [Fact]
    public void The_startup_bootstrap_runs_the_bundled_agent_and_reads_its_token()
    {
        using var profile = new LauncherProfile();

        // While the ledger holds folder agents, only the exact bootstrap command may start.
        Assert.Null(AgentProcessFactory.BuildStartInfo("sync \"/tmp/x\" \"http://127.0.0.1:1\" 3 \"\"", agentsBlocked: true));
        Assert.Null(AgentProcessFactory.BuildStartInfo(BootstrapCommand + " --force", agentsBlocked: true));
        var probe = AgentProcessFactory.BuildStartInfo(BootstrapCommand, agentsBlocked: true);
        Assert.NotNull(probe);
        Assert.Contains(Path.Combine(AppContext.BaseDirectory, "agent", "VellaTor.Agent"), probe.FileName + " " + probe.Arguments);
        Assert.Equal(Environment.ProcessId.ToString(), probe.Environment[AgentProcessFactory.LauncherPidVariable]);

        // The first bootstrap on a machine counts every dotnet process; one that is exiting while
        // it is read (a build or test host) counts as a possible agent (exit 76): retried, as the
        // launcher's startup window retries it.
        (int ExitCode, string Stdout, string Stderr) result = default;
        for (var attempt = 0; attempt < 30; attempt++)
        {
            var info = AgentProcessFactory.BuildStartInfo(BootstrapCommand)!;
            info.Environment["VELLATOR_BOOTSTRAP_FIRST_SETUP"] = "1"; // first setup: no upload budget was ever ready
            using var child = Process.Start(info)!;
            var stdout = child.StandardOutput.ReadToEndAsync();
            var stderr = child.StandardError.ReadToEndAsync();
            if (!child.WaitForExit(TimeSpan.FromSeconds(60)))
            {
                child.Kill(entireProcessTree: true);
                throw new TimeoutException("The bootstrap did not exit.");
            }
            child.WaitForExit();
            result = (child.ExitCode, stdout.Result, stderr.Result);
            if (result.ExitCode != 76) break;
            Thread.Sleep(1000);
        }

        Assert.True(result.ExitCode == 0, $"exit {result.ExitCode}: {result.Stderr}");
        Assert.Contains(BootstrapToken, result.Stdout.Replace("\r", "").Split('\n'));
        Assert.True(File.Exists(Path.Combine(profile.LedgerRoot, "upload-ledger", "ledger.id")));
    }
}
