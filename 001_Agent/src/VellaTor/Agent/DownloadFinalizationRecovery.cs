namespace VellaTor.Agent;

/// <summary>
/// Recovery of downloads and holds that a previous run left half finished. It runs only at
/// startup, under the owner that holds the folder's instance lease.
/// </summary>
internal static class DownloadFinalizationRecovery
{
    /// <summary>
    /// Proof that this process owns the folder for startup recovery: the held instance lease, the
    /// root's identity captured when ownership was taken, and the downloads workspace. Every
    /// recovery step calls <see cref="Validate" />, which fails once the lease was released or
    /// the root or workspace was swapped, so recovery never acts on a folder it no longer owns.
    /// </summary>
    internal sealed class StartupOwner
    {
        private readonly FileStream _instanceLease;
        private readonly string? _downloadsIdentity;

        public StartupOwner(string folderRoot, string downloadsRoot, FileStream instanceLease)
        {
            ArgumentNullException.ThrowIfNull(instanceLease);
            FolderRoot = Path.GetFullPath(folderRoot);
            DownloadsRoot = Path.GetFullPath(downloadsRoot);
            var relativeDownloads = Path.GetRelativePath(FolderRoot, DownloadsRoot);
            if (relativeDownloads == "." || relativeDownloads.StartsWith("..", StringComparison.Ordinal)
                || Path.IsPathRooted(relativeDownloads))
                throw new UnsafeInboundMutationPathException(relativeDownloads.Replace('\\', '/'));
            RelativeDownloadsRoot = relativeDownloads.Replace('\\', '/');
            _instanceLease = instanceLease;
            RequireLease();
            RootIdentity = RootedInboundMutation.CaptureRootIdentity(FolderRoot);
            _downloadsIdentity = Directory.Exists(DownloadsRoot)
                ? RootedInboundMutation.CaptureRootIdentity(DownloadsRoot)
                : null;
        }

        /// <summary>The full path of the owned sync root.</summary>
        public string FolderRoot { get; }

        /// <summary>The full path of the downloads workspace under the root.</summary>
        public string DownloadsRoot { get; }

        /// <summary>The identity of the root when ownership was taken.</summary>
        public string RootIdentity { get; }

        private string RelativeDownloadsRoot { get; }

        /// <summary>Throws unless the lease is still held and the root (and workspace) are the same objects.</summary>
        public void Validate()
        {
            RequireLease();
            if (!string.Equals(RootedInboundMutation.CaptureRootIdentity(FolderRoot), RootIdentity, StringComparison.Ordinal))
                throw new UnsafeInboundMutationPathException(string.Empty);
            if (_downloadsIdentity is not null
                && !string.Equals(
                    RootedInboundMutation.CaptureRootIdentity(DownloadsRoot),
                    _downloadsIdentity,
                    StringComparison.Ordinal))
                throw new UnsafeInboundMutationPathException(RelativeDownloadsRoot);
        }

        private void RequireLease()
        {
            if (_instanceLease.SafeFileHandle.IsClosed || !(_instanceLease.CanRead || _instanceLease.CanWrite))
                throw new InvalidOperationException("The folder's instance lease is no longer held.");
        }
    }
}
