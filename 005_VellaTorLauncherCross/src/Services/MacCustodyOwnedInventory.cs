using System.Security.Cryptography;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Owned-presence inventory summary. Reading this record does not remove a local item,
/// change either CA trust position, or reveal private keys, passphrases, or complete command lines.
/// </summary>
internal sealed record MacCustodyOwnedInventory(
    MacOwnKeyGenerationState State,
    string ApprovalSha256,
    int VerifiedItems,
    int UnresolvedItems);
