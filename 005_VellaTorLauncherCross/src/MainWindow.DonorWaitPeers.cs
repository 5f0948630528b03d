using System;
using System.Collections.Generic;
using Avalonia.Controls;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// What the launcher knows about the peers a waiting folder could get its files from:
    /// the offline peers by name and how many peers the folder is configured with. The default
    /// value (and <see cref="Unknown"/>) means the peer roster has not resolved.
    /// </summary>
    internal readonly record struct DonorWaitPeers
    {
        private readonly IReadOnlyList<string>? _offline;

        public DonorWaitPeers(IReadOnlyList<string> offline, int configuredPeers)
        {
            _offline = offline;
            PeerCount = configuredPeers;
        }

        public static DonorWaitPeers Unknown => default;

        /// <summary>Names of the configured peers that are offline now; empty when none or unknown.</summary>
        public IReadOnlyList<string> Offline => _offline ?? Array.Empty<string>();

        /// <summary>Number of configured peers, or null when the roster is not known.</summary>
        public int? PeerCount { get; }

        /// <summary>True once the peer roster resolved, even when it is empty.</summary>
        public bool RosterKnown => PeerCount is not null;
    }
}
