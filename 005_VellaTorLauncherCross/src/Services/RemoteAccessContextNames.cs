namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The names the remote-access flows read on the resolved remote-access context (relay URL, bearer):
/// the connect and validation calls take the relay the account is signed in at as their account
/// scope, and the bearer as the account's session token.
/// </summary>
internal static class RemoteAccessContextNames
{
    extension((string ServerUrl, string AccessToken) context)
    {
        /// <summary>The relay the account is signed in at, which scopes the tunnel.</summary>
        public string AccountId => context.ServerUrl;

        /// <summary>The relay the target device is reached through (the same account relay).</summary>
        public string TargetUserId => context.ServerUrl;

        /// <summary>The account bearer the relay authorises the tunnel with.</summary>
        public string SessionToken => context.AccessToken;

        /// <summary>The account bearer the relay authorises the tunnel with.</summary>
        public string AccountSessionToken => context.AccessToken;
    }
}
