/*
 * Declares immutable record types for share-link lists and for resolving codes and invites, with
 * one property given an explicit JSON name.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Transfers;
using QRCoder;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// OwnerCopies is read from the "owner_copies" key and stays null when not supplied, so readers
/// must null-check it.
/// </summary>
internal sealed record ShareLinksResponse(IReadOnlyList<ShareLinkSummary> Links,
    [property: System.Text.Json.Serialization.JsonPropertyName("owner_copies")] Dictionary<string, ShareLinkOwnerCopy>? OwnerCopies = null);
internal sealed record ResolveCodeRequest(string Code);
internal sealed record ResolveInviteRequest(string InviteId, string InviteSecret, string? JoiningDeviceId = null);
/// <summary>
/// Only the last three values default to null.
/// </summary>
public sealed record ResolveInviteResponse(string Status, string FolderId, string CreatedByDeviceName, string? Scope = null, string? CreatedByDisplayName = null, string? ReasonCode = null);
