/*
 * Access and refresh tokens paired with their UTC expiry instants.
 */
using System;

namespace VellaTor.Core.Auth;

public sealed record AuthSessionTokens(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAtUtc);
