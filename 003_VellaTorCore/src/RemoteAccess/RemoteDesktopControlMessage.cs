/*
 * Builds and inspects the envelopes sent on the control channel. Each static factory takes the
 * Type tag from the name of a RemoteDesktopControlMessageType member and sets only the fields that
 * kind of message uses, so every other field stays null. Is compares the tag with the enum
 * member's name while ignoring case, so a received "capability" or "CAPABILITY" matches
 * Capability.
 */
using System;
using System.Text.Json.Serialization;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// JSON control envelope exchanged on the Remote Desktop control channel.
///
/// Short-key JSON; the type tag is carried as a string on the wire
/// and compared case-insensitively against <see cref="RemoteDesktopControlMessageType"/>.
/// </summary>
public sealed record RemoteDesktopControlMessage(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("sessionId")] string? SessionId = null,
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("capability")] RemoteDesktopCapability? Capability = null,
    [property: JsonPropertyName("offer")] RemoteDesktopOffer? Offer = null,
    [property: JsonPropertyName("chunkedTransport")] bool? ChunkedTransport = null)
{
    /// <summary>
    /// Only the capability payload is set, with no session id, so this update is not tied to any
    /// session.
    /// </summary>
    public static RemoteDesktopControlMessage CapabilityUpdate(RemoteDesktopCapability capability)
        => new(nameof(RemoteDesktopControlMessageType.Capability), Capability: capability);

    /// <summary>
    /// The session id is read from the offer, so it appears at the top level of the envelope as
    /// well as inside the offer. chunkedTransport stays null unless the caller passes a value.
    /// </summary>
    public static RemoteDesktopControlMessage OfferTo(
        RemoteDesktopOffer offer,
        bool? chunkedTransport = null)
        => new(nameof(RemoteDesktopControlMessageType.Offer),
            SessionId: offer.SessionId,
            Offer: offer,
            ChunkedTransport: chunkedTransport);

    /// <summary>
    /// Reject and Abort take the same arguments and differ only in their type tag.
    /// </summary>
    public static RemoteDesktopControlMessage Reject(string sessionId, string reason)
        => new(nameof(RemoteDesktopControlMessageType.Reject),
            SessionId: sessionId,
            Reason: reason);

    public static RemoteDesktopControlMessage Lease(string sessionId)
        => new(nameof(RemoteDesktopControlMessageType.Lease), SessionId: sessionId);

    public static RemoteDesktopControlMessage Abort(string sessionId, string reason)
        => new(nameof(RemoteDesktopControlMessageType.Abort),
            SessionId: sessionId,
            Reason: reason);

    /// <summary>
    /// Ping and Pong carry only the type tag; all other fields are null.
    /// </summary>
    public static RemoteDesktopControlMessage Ping()
        => new(nameof(RemoteDesktopControlMessageType.Ping));

    public static RemoteDesktopControlMessage Pong()
        => new(nameof(RemoteDesktopControlMessageType.Pong));

    /// <summary>
    /// The session id is optional, so an error can be reported outside any session.
    /// </summary>
    public static RemoteDesktopControlMessage ErrorMessage(string reason, string? sessionId = null)
        => new(nameof(RemoteDesktopControlMessageType.Error),
            SessionId: sessionId,
            Reason: reason);

    /// <summary>
    /// Returns true when the inline <see cref="Type"/> matches the supplied enum.
    /// </summary>
    public bool Is(RemoteDesktopControlMessageType type)
        => string.Equals(Type, type.ToString(), StringComparison.OrdinalIgnoreCase);
}
