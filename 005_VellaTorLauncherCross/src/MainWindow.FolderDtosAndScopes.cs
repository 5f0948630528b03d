/*
 * Declares nested helper types for MainWindow. The records carry folder picks, per-folder E2E
 * policy, lightweight server file entries, rename replies, a bundle of per-folder flags and a
 * sync-check proof. A disposable scope wraps two callbacks, and a mutable holder tracks the
 * assignment generation with the active and retired agent instance ids. Beyond storing values, the
 * only behaviour is Deconstruct and the scope forwarding calls to its delegates.
 */
using Avalonia.Controls;
using Microsoft.Data.Sqlite;
using Sentry;
using VellaTor.Core.Sync;
using VellaTor.DesktopUpdate;
using Avalonia.Media;
using System.ComponentModel;
using System.Buffers;
using System.Net.WebSockets;
using System.Text.Json;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    internal sealed partial record AddFolderPick
    {
        /// <summary>
        /// Both properties are init-only, so the values are fixed once object initialization ends.
        /// </summary>
        public string LocalPath
        {
            get => _localPath;
            init => _localPath = value;
        }

        public string Name
        {
            get => _name;
            init => _name = value;
        }

        /// <summary>
        /// Lets callers write var (path, name) = pick; the values come out in LocalPath, Name
        /// order.
        /// </summary>
        public void Deconstruct(out string LocalPath, out string Name)
        {
            LocalPath = this.LocalPath;
            Name = this.Name;
        }
    }
    private sealed record FolderE2ePolicyDto(
        string FolderId,
        bool E2eEnabled,
        bool AllDevicesSupportE2e);
    private sealed record ServerFileRecordLite(
        string RelativePath,
        bool IsDeleted,
        string? RenamedToRelativePath);
    private sealed record FolderRenameResponse(
        string FolderId,
        string DisplayName);
    /// <summary>
    /// As a readonly record struct, two states compare equal only when all eleven flags match.
    /// </summary>
    public readonly record struct FolderNoAgentState(
        bool FolderListed,
        bool Paused,
        bool RootMissingParked,
        bool AccessRemoved,
        bool AccessParked,
        bool SubscriptionDisabled,
        bool RootBindingRefused,
        bool PendingRebind,
        bool AlreadyRunning,
        bool ExternallyOwned,
        bool Unseeded);
    /// <summary>
    /// Complete returns whatever the complete callback returns, and Dispose runs leave, so a using
    /// block calls leave on exit even if Complete was never called or returned false.
    /// </summary>
    private sealed class AccountStoreSwitchScope : IDisposable
    {
        private readonly Func<bool> complete;
        private readonly Action leave;

        public AccountStoreSwitchScope(Func<bool> complete, Action leave)
        {
            this.complete = complete;
            this.leave = leave;
        }

        internal bool Complete() => complete();

        public void Dispose() => leave();
    }

    private sealed class AccountKeyCustodyNotClearedException : InvalidOperationException
    {
        public AccountKeyCustodyNotClearedException(string message)
            : base(message)
        {
        }
    }

    private sealed class RetiredStatusEnvelopeState
    {
        public long AssignmentGeneration { get; set; }
        public string? ActiveAgentInstanceId { get; set; }
        /// <summary>
        /// The ordinal comparer makes id matching exact and case-sensitive.
        /// </summary>
        public HashSet<string> RetiredAgentInstanceIds { get; } = new(StringComparer.Ordinal);
    }

    private sealed record SyncCheckResultProof(
        string Digest,
        DateTimeOffset VerifiedUtc,
        DateTimeOffset ExpiresAtUtc,
        SyncCheckFolderResult Folder,
        bool RefusePass,
        IReadOnlySet<string> SubscribedDeviceIds);
}
