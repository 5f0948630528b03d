using System;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Single policy for the invite scope the relay records on the invite
/// lifecycle row and echoes as invitation.scope on receiver pending reads.
///
/// The client must not infer contact-only grants from folder/label/default
/// fields.
/// </summary>
public static class InviteScopePolicy
{
    /// <summary>Whole-library grant.</summary>
    public const string AccountScope = "account";

    /// <summary>Contact-only grant.</summary>
    public const string ContactScope = "contact";

    /// <summary>Scoped folder grant.</summary>
    public const string FolderScope = "folder";

    /// <summary>
    /// Ignores case; null or any other value is not contact scope.
    /// </summary>
    public static bool IsContactScope(string? serverScope)
        => string.Equals(serverScope, ContactScope, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Selects the ledger a completed join is delivered through.
    ///
    /// An <c>account</c> scope from the server is an account-link join and a
    /// <c>folder</c> scope is not, whatever the entry point declared. For any
    /// other answer, including none from an older relay, the entry point
    /// decides.
    /// </summary>
    public static bool IsAccountLinkJoin(bool entryPointDeclaredAccountLink, string? serverScope)
    {
        // The server scope wins over the entry point, so a link cannot claim account access the
        // relay says is folder-only.
        if (string.Equals(serverScope, AccountScope, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(serverScope, FolderScope, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return entryPointDeclaredAccountLink;
    }

    /// <summary>
    /// True when the relay, rather than the entry point, decided how the grant is
    /// delivered. This device does not escalate its own access on an inference
    /// made from link shape alone.
    /// </summary>
    public static bool ServerStatedScope(string? serverScope)
        => string.Equals(serverScope, AccountScope, StringComparison.OrdinalIgnoreCase)
            || string.Equals(serverScope, FolderScope, StringComparison.OrdinalIgnoreCase);
}
