/*
 * Two immutable positional records whose members are all strings, compared by value.
 */
namespace VellaTor.Core.Auth;

public sealed record RetiredFolderMapping(string FolderId, string ReplacedByFolderId, string DisplayName);

public sealed record DeviceKeyChallengeResponse(string ChallengeId, string ServerPublicKey, string ExpiresAtUtc);
