/*
 * Accepts a reported version when it equals the target after trimming, or, on the beta channel
 * only, when it is a suffix-free target plus "-beta".
 */
namespace VellaTor.DesktopUpdate;

public static class UpdateReleaseIdentity
{
	public static bool MatchesApprovedVersion(
		string runtimeVersion,
		string targetVersion,
		string channel)
	{
		var observed = runtimeVersion.Trim();
		var approved = targetVersion.Trim();
		if (string.Equals(observed, approved, StringComparison.Ordinal))
		{
			return true;
		}

		var approvedCore = StripSuffix(approved);
		var observedCore = StripSuffix(observed);
		// For example, observed 1.2.0-beta against approved 1.2.0 on the beta channel returns
		// true. An approved 1.2.0-rc never gets this allowance.
		return string.Equals(channel, "beta", StringComparison.OrdinalIgnoreCase) &&
			string.Equals(approved, approvedCore, StringComparison.Ordinal) &&
			string.Equals(observedCore, approvedCore, StringComparison.Ordinal) &&
			string.Equals(observed, observedCore + "-beta", StringComparison.Ordinal);
	}

	private static string StripSuffix(string value)
	{
		var index = value.IndexOfAny(new[] { '-', '+' });
		return index < 0 ? value : value[..index];
	}
}
