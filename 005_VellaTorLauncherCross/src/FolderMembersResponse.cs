/*
 * Holds the JSON body of a folder-members request as a nullable member list.
 */
using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross;

/// <summary>Body of GET /folders/{id}/members.</summary>
public sealed class FolderMembersResponse
{
    [JsonPropertyName("members")] public List<FolderMemberDto>? Members { get; set; }
}
