/*
 * Builds a mailto URI that drafts an email carrying a share link, with a fixed subject and the
 * link as the body. Both the recipient address and the link are checked first, and bad input
 * throws ArgumentException.
 */
using System;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Services;

internal static class ShareLinkEmailDraft
{
	private const string Subject = "A file was shared with you";

	public static Uri CreateMailToUri(string recipientEmail, string shareUrl)
	{
		if (!ShareLinkCoordinator.TryNormalizeOptionalEmail(recipientEmail, out var normalizedEmail) || string.IsNullOrWhiteSpace(normalizedEmail))
		{
			throw new ArgumentException("A valid recipient email is required.", "recipientEmail");
		}
		if (!Uri.TryCreate(shareUrl, UriKind.Absolute, out var result) || (result.Scheme != Uri.UriSchemeHttp && result.Scheme != Uri.UriSchemeHttps))
		{
			throw new ArgumentException("An absolute HTTP or HTTPS share URL is required.", "shareUrl");
		}
		// EscapeDataString turns @ into %40; putting @ back keeps the address in user@host form
		// within the mailto path.
		string text = Uri.EscapeDataString(normalizedEmail).Replace("%40", "@", StringComparison.OrdinalIgnoreCase);
		string text2 = Uri.EscapeDataString("A file was shared with you");
		string text3 = Uri.EscapeDataString(result.AbsoluteUri);
		return new Uri("mailto:" + text + "?subject=" + text2 + "&body=" + text3, UriKind.Absolute);
	}
}
