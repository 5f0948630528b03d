/*
 * Request shapes for agent commands, plus a mutable record for one command. Its status and error
 * fields can change after construction, while every other field is fixed.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

internal sealed record AgentCommandCreateRequest(string Type, System.Text.Json.JsonElement? Payload);
internal sealed record AgentCommandAckRequest(string Status, string? ErrorCode, string? Error);
internal sealed class AgentCommandRequest
{
    public required string Id { get; init; }
    public required string TargetDeviceId { get; init; }
    public required string RequesterDeviceId { get; init; }
    public required string UserId { get; init; }
    public required string Type { get; init; }
    /// <summary>
    /// Status starts as "pending".
    /// </summary>
    public string Status { get; set; } = "pending";
    /// <summary>
    /// The payload is kept as a JSON string.
    /// </summary>
    public required string PayloadJson { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}
