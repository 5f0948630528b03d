using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Startup;

namespace VellaTor.Launcher.Cross.Services;

internal static class AgentProcessFactory
{
    /// <summary>
    /// Starts at 1 so agents are not held back before any upload budget answer arrives; only
    /// SetUploadBudgetReady(false) clears it.
    /// </summary>
    private static int _uploadBudgetReady = 1;
    private static int _uploadBudgetEverReady;
    private static int _folderAgentStartedBesideIdentity;

    internal const string LauncherPidVariable = "VELLATOR_LAUNCHER_PID";
    internal const string LauncherStartedAtVariable =
        "VELLATOR_LAUNCHER_STARTED_AT_UTC_TICKS";
    internal const string GcConserveMemoryVariable = "DOTNET_GCConserveMemory";
    internal const string DefaultGcConserveMemory = "5";

    internal static bool UploadBudgetReady =>
        Volatile.Read(ref _uploadBudgetReady) != 0;

    /// <summary>True once any truthful answer existed this run, even if a
    /// later one was Unknown; survives SetUploadBudgetReady(false) on
    /// Unknown so it proves onboarding already ran.</summary>
    internal static bool UploadBudgetEverReady =>
        Volatile.Read(ref _uploadBudgetEverReady) != 0;

    /// <summary>True once a folder agent actually started past the anon-key
    /// precondition.</summary>
    internal static bool FolderAgentStartedBesideIdentity =>
        Volatile.Read(ref _folderAgentStartedBesideIdentity) != 0;

    internal static void MarkFolderAgentStartedBesideIdentity() =>
        Volatile.Write(ref _folderAgentStartedBesideIdentity, 1);

    /// <summary>True only while no upload budget answer was ever ready and no
    /// folder agent has started beside the identity this run.</summary>
    internal static bool MayBootstrapAsFirstSetup =>
        !UploadBudgetEverReady && !FolderAgentStartedBesideIdentity;

    /// <summary>
    /// The ever-ready flag is set before the current flag, and nothing here clears it, so a later
    /// false only lowers the current answer.
    /// </summary>
    internal static void SetUploadBudgetReady(bool ready)
    {
        if (ready)
            Volatile.Write(ref _uploadBudgetEverReady, 1);

        Volatile.Write(ref _uploadBudgetReady, ready ? 1 : 0);
    }

    /// <summary>
    /// Restores the initial state: ever-ready and started flags cleared, the current answer back to
    /// ready.
    /// </summary>
    internal static void ResetUploadBudgetForTests()
    {
        Volatile.Write(ref _uploadBudgetEverReady, 0);
        Volatile.Write(ref _folderAgentStartedBesideIdentity, 0);
        Volatile.Write(ref _uploadBudgetReady, 1);
    }

    /// <summary>
    /// While agents are blocked, only the exact launcher-startup upload budget command may start,
    /// compared ordinally, so any extra switch or different spacing is refused.
    /// </summary>
    internal static bool MayStartAgent(string args, bool agentsBlocked) =>
        !agentsBlocked
        || string.Equals(
            args,
            "init-upload-budget --launcher-startup",
            StringComparison.Ordinal);

    /// <summary>Build (without starting) the ProcessStartInfo for a VellaTor.Agent
    /// invocation, or null when folder agents are blocked or no agent binary is
    /// found.</summary>
    public static ProcessStartInfo? BuildStartInfo(string args) =>
        BuildStartInfo(args, UploadLedgerStartup.BlocksFolderAgents);

    internal static ProcessStartInfo? BuildStartInfo(string args, bool agentsBlocked)
    {
        if (!MayStartAgent(args, agentsBlocked))
            return null;

        return ResolveStartInfo(args, argumentList: null);
    }

    /// <summary>Same Cross resolution as a folder agent, but argv stops at the
    /// command verb so no sync/upload switch, upload budget, or diagnostics
    /// consent path reaches the root check. The operation token is fresh and
    /// never stored.</summary>
    internal static ProcessStartInfo? BuildRootCheckStartInfo(string root, Guid operation) =>
        ResolveStartInfo(null,
            ["--check-root", root, operation.ToString("N")]);

    /// <summary>
    /// Gives null when no candidate path exists. The first existing path in probe order wins, so
    /// the agent folder beats the base directory and the apphost beats the dll at each location.
    /// </summary>
    private static ProcessStartInfo? ResolveStartInfo(
        string? args, IReadOnlyList<string>? argumentList)
    {
        string baseDir = AppContext.BaseDirectory;

        string exeName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "VellaTor.Agent.exe"
            : "VellaTor.Agent";

        string? agentPath = new[]
            {
                Path.Combine(baseDir, "agent", exeName),
                Path.Combine(baseDir, exeName),
                Path.Combine(baseDir, "agent", "VellaTor.Agent.dll"),
                Path.Combine(baseDir, "VellaTor.Agent.dll"),
                // macOS app bundle layout: flat and osx-arm64 agent folders.
                Path.Combine(baseDir, "..", "Resources", "agent", exeName),
                Path.Combine(baseDir, "..", "Resources", "agent", "osx-arm64", exeName),
                Path.Combine(baseDir, "..", "Resources", "agent", "VellaTor.Agent.dll"),
                Path.Combine(baseDir, "..", "Resources", "agent", "osx-arm64", "VellaTor.Agent.dll"),
            }.Select(Path.GetFullPath).FirstOrDefault(File.Exists);

        if (agentPath is null)
            return null;

        // Framework-dependent deployments ship the agent's managed
        // VellaTor.Agent.dll. Prefer it first when the muxer is known.
        //
        // Without a known muxer, an agent installed as a native apphost still
        // starts directly.
        string? muxer = RunningDotnetMuxer();
        bool isDll = string.Equals(Path.GetExtension(agentPath), ".dll",
            StringComparison.OrdinalIgnoreCase);

        // An apphost was found, but a sibling dll under the running muxer is tried first; the
        // apphost is used only when that dll is missing.
        if (!isDll && muxer is not null)
        {
            string dllCandidate = Path.Combine(
                Path.GetDirectoryName(agentPath) ?? baseDir,
                "VellaTor.Agent.dll");
            if (File.Exists(dllCandidate))
                return WithArgumentList(
                    DotnetStartInfo(muxer, dllCandidate!, args ?? string.Empty, baseDir),
                    dllCandidate!, argumentList);
        }

        // A dll without a known muxer falls back to "dotnet", which must then be on PATH.
        if (isDll)
            return WithArgumentList(
                DotnetStartInfo(muxer ?? "dotnet", agentPath, args ?? string.Empty, baseDir),
                agentPath!, argumentList);

        return WithArgumentList(
            ApphostStartInfo(agentPath!, args ?? string.Empty, baseDir), dll: null, argumentList);
    }

    /// <summary>Switch the resolved agent process from the legacy command string
    /// to a pre-tokenised list. On the dotnet muxer path the agent dll remains
    /// argv[0] so the caller's first switch belongs to the agent and does not
    /// fall through to dotnet parsing. A pre-tokenised start is not stamped
    /// with the launcher identity.</summary>
    private static ProcessStartInfo WithArgumentList(
        ProcessStartInfo info, string? dll, IReadOnlyList<string>? argumentList)
    {
        // Only a legacy command string gets the launcher pid, start time and consent path; a
        // pre-tokenised start keeps the environment it inherits.
        if (argumentList is null) return WithLauncherIdentity(info);
        // Arguments and ArgumentList must not mix.
        info.Arguments = string.Empty;
        // Puts the dll ahead of the caller's tokens so dotnet runs the agent and the first switch
        // reaches the agent.
        if (dll is not null) info.ArgumentList.Add(dll);
        foreach (string a in argumentList)
            info.ArgumentList.Add(a);
        return info;
    }

    /// <summary>Apply launcher identity before launch so pre-auth agents can gate
    /// on the exact launcher from the start, without an agent-name scan.</summary>
    private static ProcessStartInfo WithLauncherIdentity(ProcessStartInfo startInfo)
    {
        // The encoding is set again here even though both builders already set it; the call is
        // idempotent.
        var withIdentity = StampLauncherIdentity(
            ConfigureRedirectedTextEncoding(startInfo),
            Environment.ProcessId,
            CurrentLauncherStartUtc());
        string consentPath = DiagnosticsConsentHandoff.LauncherConsentPath;
        // A blank consent path leaves the variable unset rather than passing an empty value.
        return string.IsNullOrWhiteSpace(consentPath)
            ? withIdentity
            : StampDiagnosticsConsentPath(withIdentity, consentPath);
    }

    /// <summary>
    /// Null when the start time cannot be read; StampLauncherIdentity then writes only the pid.
    /// </summary>
    internal static DateTime? CurrentLauncherStartUtc()
    {
        try
        {
            using var current = Process.GetCurrentProcess();
            return new DateTime(
                ProcessStartStamp.UtcTicks(current), DateTimeKind.Utc);
        }
        catch
        {
            return null;
        }
    }

    internal static ProcessStartInfo ConfigureRedirectedTextEncoding(
        ProcessStartInfo startInfo)
    {
        // Without a BOM, so the first redirected line does not begin with a stray U+FEFF.
        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        startInfo.StandardOutputEncoding = utf8;
        startInfo.StandardErrorEncoding = utf8;
        return startInfo;
    }

    internal static ProcessStartInfo ApplyBackgroundSyncResourceBudget(
        ProcessStartInfo startInfo)
    {
        // Only the spawned background agent is budgeted here; foreground commands
        // stay on the runtime default. An explicit value already present in the
        // environment is preserved.
        if (!startInfo.EnvironmentVariables.ContainsKey(GcConserveMemoryVariable))
            startInfo.EnvironmentVariables[GcConserveMemoryVariable] = DefaultGcConserveMemory;

        return startInfo;
    }

    internal static ProcessStartInfo StampLauncherIdentity(
        ProcessStartInfo startInfo,
        int launcherPid,
        DateTime? launcherStartUtc)
    {
        // Invariant culture keeps the digits ASCII, with no grouping, whatever the locale.
        startInfo.EnvironmentVariables[LauncherPidVariable] =
            launcherPid.ToString(CultureInfo.InvariantCulture);

        // Ticks are written as a plain integer; for example, 638400000000000000 in UTC.
        if (launcherStartUtc is not null)
            startInfo.EnvironmentVariables[LauncherStartedAtVariable] =
                launcherStartUtc.Value.Ticks.ToString(CultureInfo.InvariantCulture);

        return startInfo;
    }

    internal static ProcessStartInfo StampDiagnosticsConsentPath(
        ProcessStartInfo startInfo, string consentPath)
    {
        if (!string.IsNullOrWhiteSpace(consentPath))
            startInfo.EnvironmentVariables[
                "VELLATOR_DIAGNOSTICS_CONSENT_PATH"] = consentPath;

        return startInfo;
    }

    /// <summary>Returns the current dotnet muxer when hosted normally (framework-dependent
    /// publish). A self-contained launcher returns null because Environment.ProcessPath
    /// is then the launcher exe, not `dotnet`.</summary>
    private static string? RunningDotnetMuxer()
    {
        string? path = Environment.ProcessPath;
        if (string.IsNullOrEmpty(path))
            return null;

        string name = Path.GetFileNameWithoutExtension(path);
        // Compares only the file name without its extension, so both dotnet and dotnet.exe match,
        // in any case.
        if (!string.Equals(name, "dotnet", StringComparison.OrdinalIgnoreCase))
            return null;

        return path;
    }

    private static ProcessStartInfo DotnetStartInfo(
        string muxer, string dllPath, string args, string baseDir) =>
        ConfigureRedirectedTextEncoding(new ProcessStartInfo
        {
            FileName = muxer,
            Arguments = $"\"{dllPath}\" {args}",
            WorkingDirectory = Path.GetDirectoryName(dllPath) ?? baseDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        });

    private static ProcessStartInfo ApphostStartInfo(
        string apphostPath, string args, string baseDir) =>
        ConfigureRedirectedTextEncoding(new ProcessStartInfo
        {
            FileName = apphostPath,
            Arguments = args,
            WorkingDirectory = Path.GetDirectoryName(apphostPath) ?? baseDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        });
}
