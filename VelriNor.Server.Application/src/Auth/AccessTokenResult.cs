/*
 * Pairs an access token string with the moment it expires.
 */
using System;

namespace VelriNor.Server.Application.Auth;

public record AccessTokenResult(string Token, DateTimeOffset ExpiresAt);
