/*
 * Flags text that parses as a one-time access code, access link or invite link.
 */
namespace VellaTor.Launcher.Cross.Services;

public static class ClipboardSensitiveContentPolicy
{
    public static bool IsOneTimeCredential(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var kind = AuthLinkParser.Classify(text, out _, out _, out _);
        // The pattern binds before ||, so the invite check runs only when classification matched
        // neither kind.
        return kind is
                   PastedAuthInputKind.AccessCode or
                   PastedAuthInputKind.AccessLink ||
               InviteService.TryParseInviteLink(text, out _);
    }
}
