/*
 * Builds and checks the small JSON identity record a launcher reports. Serialize writes its five
 * fields, and TryParseVerified reads such output back. TryParseVerified rejects the output unless
 * its shape is exact and its version, commit and platform agree with the caller's expected
 * release. Version agreement is decided by UpdateReleaseIdentity.MatchesApprovedVersion.
 */
using System.Text.Json;

namespace VellaTor.DesktopUpdate;

public sealed class UpdateLauncherIdentity
{
	public const int SchemaVersion = 1;
	private const int MaximumIdentityCharacters = 4096;

	// The launcher emits schemaVersion before version.
	// Unknown, missing, or duplicate fields are invalid.
	private UpdateLauncherIdentity(
		string version,
		string sourceCommit,
		string platformRid,
		int profileReaderVersion)
	{
		Version = version;
		SourceCommit = sourceCommit;
		PlatformRid = platformRid;
		ProfileReaderVersion = profileReaderVersion;
	}

	public string Version { get; }
	public string SourceCommit { get; }
	public string PlatformRid { get; }
	public int ProfileReaderVersion { get; }

	public static string Serialize(
		string version,
		string sourceCommit,
		string platformRid,
		int profileReaderVersion)
	{
		var payload = new
		{
			schemaVersion = SchemaVersion,
			version,
			sourceCommit,
			platformRid,
			profileReaderVersion,
		};

		return JsonSerializer.Serialize(payload);
	}

	public static bool TryParseVerified(
		string output,
		string expectedVersion,
		string expectedSourceCommit,
		string expectedPlatformRid,
		out UpdateLauncherIdentity? identity,
		string? channel = null)
	{
		identity = null;
		// The expected commit must be a full 40-hex-digit hash, while the reported one may be
		// shorter; a blank expected version or platform fails up front.
		if (output is null || output.Length > MaximumIdentityCharacters ||
			!IsCommit(expectedSourceCommit, minimum: 40) ||
			string.IsNullOrWhiteSpace(expectedVersion) ||
			string.IsNullOrWhiteSpace(expectedPlatformRid))
		{
			return false;
		}

		try
		{
			using var document = JsonDocument.Parse(output);
			var root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object)
			{
				return false;
			}

			var members = root.EnumerateObject().ToArray();
			// Five members, five distinct names and only allowed names together force each field
			// to appear exactly once, since JsonDocument keeps duplicate names rather than
			// rejecting them.
			if (members.Length != 5 ||
				members.Select(static item => item.Name).Distinct(StringComparer.Ordinal).Count() != 5 ||
				members.Any(static item => item.Name is not ("schemaVersion" or "version" or "sourceCommit" or "platformRid" or "profileReaderVersion")))
			{
				return false;
			}

			// Only schema 1 and reader versions 0 and 1 pass.
			if (!root.GetProperty("schemaVersion").TryGetInt32(out var schemaVersion) ||
				schemaVersion != SchemaVersion ||
				!root.GetProperty("profileReaderVersion").TryGetInt32(out var profileReaderVersion) ||
				profileReaderVersion is < 0 or > 1)
			{
				return false;
			}

			var version = root.GetProperty("version").GetString();
			var sourceCommit = root.GetProperty("sourceCommit").GetString();
			var platformRid = root.GetProperty("platformRid").GetString();
			// The reported commit may be 7 to 40 hex digits and must prefix the expected hash
			// case-insensitively. For example, ABCDEF0 passes against abcdef0 followed by 33 more
			// digits.
			if (!UpdateReleaseIdentity.MatchesApprovedVersion(version ?? string.Empty, expectedVersion, channel ?? string.Empty) ||
				!IsCommit(sourceCommit, minimum: 7) ||
				!expectedSourceCommit.StartsWith(sourceCommit!, StringComparison.OrdinalIgnoreCase) ||
				!string.Equals(platformRid, expectedPlatformRid, StringComparison.Ordinal))
			{
				return false;
			}

			identity = new(version!, sourceCommit!, platformRid!, profileReaderVersion);
			return true;
		}
		catch (Exception exception) when (exception is JsonException or
			InvalidOperationException or KeyNotFoundException)
		{
			// Malformed JSON, or a non-string field that makes GetString throw, gives false
			// instead of an exception.
			return false;
		}
	}

	private static bool IsCommit(string? value, int minimum)
		=> value is not null &&
			value.Length >= minimum &&
			value.Length <= 40 &&
			value.All(char.IsAsciiHexDigit);
}
