/*
 * Immutable record holding a device's id, name, platform, enabled-folder count and last-seen
 * timestamp.
 */
using System.Security.Cryptography;
using System.Data;
using System.Data.Common;
using System.Globalization;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// Records compare by value, so two profiles are equal only when all five values match.
/// </summary>
sealed record DeviceFolderProfile(
    string DeviceId,
    string DeviceName,
    string Platform,
    int EnabledFolderCount,
    DateTimeOffset LastSeenAtUtc);
