/*
 * States of the sync dashboard. Loading is the zero value and so the default.
 */
using System.Text.Json;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.State;

public enum SyncDashboardState
{
    Loading,
    Populated,
    Idle,
    Empty,
    Paused,
    Offline,
    Error,
    OverQuota,
}
