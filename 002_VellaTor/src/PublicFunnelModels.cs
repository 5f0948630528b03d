/*
 * Request shapes for the public waitlist signup and funnel event tracking, as immutable positional
 * records.
 */
using System.Text.Json;
using Npgsql;

/// <summary>
/// Only Email and Consent are non-nullable; every other field may be null.
/// </summary>
internal sealed record WaitlistSignupRequest(
	string Email,
	string? Name,
	string? UseCase,
	string? Plan,
	string? Period,
	string? Source,
	string? Moment,
	bool Consent,
	string? Website);

/// <summary>
/// Only Event and Os must be supplied; every later parameter defaults to null when omitted.
/// </summary>
internal sealed record FunnelEventRequest(
	string Event,
	string Os,
	string? Src = null,
	string? State = null,
	string? LandingPath = null,
	string? ReferrerClass = null,
	string? UtmSource = null,
	string? UtmMedium = null,
	string? UtmCampaign = null,
	string? UtmContent = null,
	string? UtmTerm = null,
	string? DownloadId = null,
	string? DeviceId = null,
	string? Locale = null,
	string? PageKey = null,
	string? ContentCluster = null);
