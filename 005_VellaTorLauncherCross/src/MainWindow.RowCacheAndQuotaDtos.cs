/*
 * Holds a nested row cache that copies transfer rows field by field, plus records shaped for quota
 * replies. The cache copies rows through CloneRow into fresh TransferViewModel instances. The
 * quota records are positional, and several JsonPropertyName attributes map JSON names onto C#
 * names that differ. The usage record defaults its counts to -1, so an absent count stays distinct
 * from a real zero.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Win32;
using SkiaSharp;
using VellaTor.Core;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    internal sealed partial class LastKnownRowCache
    {
        /// <summary>
        /// Starts as an empty array rather than null, so the cache yields an empty list before any
        /// rows are stored.
        /// </summary>
        private IReadOnlyList<TransferViewModel> _rows = Array.Empty<TransferViewModel>();

        /// <summary>
        /// Builds a separate instance by assigning each listed property, so later reassignments on
        /// the source row don't reach the copy. A property added to TransferViewModel but not
        /// listed here keeps its default in the copy. IsLastKnownOnly is carried over unchanged.
        /// </summary>
        private static TransferViewModel CloneRow(TransferViewModel row) =>
            new()
            {
                Id = row.Id,
                Direction = row.Direction,
                ContentKind = row.ContentKind,
                IsPendingReceive = row.IsPendingReceive,
                FileName = row.FileName,
                DeviceName = row.DeviceName,
                Status = row.Status,
                ExpiresAtUtc = row.ExpiresAtUtc,
                CounterpartUserId = row.CounterpartUserId,
                CounterpartEmail = row.CounterpartEmail,
                SizeText = row.SizeText,
                SizeBytes = row.SizeBytes,
                TimeAgo = row.TimeAgo,
                CreatedAtUtc = row.CreatedAtUtc,
                LocalPath = row.LocalPath,
                LocalFileMissing = row.LocalFileMissing,
                IsFromOtherDevice = row.IsFromOtherDevice,
                SentFromDeviceName = row.SentFromDeviceName,
                NoteText = row.NoteText,
                IsLastKnownOnly = row.IsLastKnownOnly,
            };
    }

    /// <summary>
    /// Has no rename attributes, so each JSON field must match a property name under the
    /// serializer's options.
    /// </summary>
    private sealed record RelayQuotaResponse(long EffectiveBytes, long StagedBytes, long ShareLinkBytes, long UsedBytes, long AvailableBytes);
    /// <summary>
    /// Maps wire names onto other names, for example "quotaBytes" fills EffectiveQuotaBytes and
    /// "paidCheckoutEnabled" fills SalesLive. Omitted optional fields take their declared defaults,
    /// such as PaymentsMode "off".
    /// </summary>
    private sealed record MeQuotaDto(
    [property: System.Text.Json.Serialization.JsonPropertyName("quotaBytes")] long EffectiveQuotaBytes,
    [property: System.Text.Json.Serialization.JsonPropertyName("stagedBytes")] long UserStagedBytes,
    [property: System.Text.Json.Serialization.JsonPropertyName("shareLinkBytes")] long UserShareLinkBytes,
    [property: System.Text.Json.Serialization.JsonPropertyName("usedBytes")] long UserUsedBytes,
    long AvailableBytes,
    string? Plan = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("paidCheckoutEnabled")] bool SalesLive = false,
    string PaymentsMode = "off",
    [property: System.Text.Json.Serialization.JsonPropertyName("availableCheckoutPlans")] IReadOnlyList<string>? AvailablePlans = null,
    int FounderLifetimeRemaining = 0,
    MeQuotaLimitsDto? Limits = null,
    MeQuotaUsageDto? Usage = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("personalManagedSubscription")] MeQuotaSubscriptionDto? Subscription = null,
    string? UserId = null,
    string? AccountEmail = null,
    bool AccountIdentityIncluded = false);
    /// <summary>
    /// If the reply omits ActiveCollaborators, it becomes 2, while omitted fields without defaults
    /// become 0 or false.
    /// </summary>
    private sealed record MeQuotaLimitsDto(
    int Devices,
    long RelayBytes,
    int RetentionHours,
    int ActiveShareLinks,
    int TransfersPerDay,
    int SavedClips,
    bool RemoteBrowse,
    int ActiveCollaborators = 2);

    private sealed partial record MeQuotaUsageDto(
    int Devices = -1,
    int ActiveShareLinks = -1,
    int ActiveCollaborators = -1);
}
