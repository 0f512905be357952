/*
 * Request to trade a refresh token for a new authentication result.
 */
using MediatR;

namespace VelriNor.Server.Application.Auth;

public record RefreshAccessTokenCommand(string RefreshToken) : IRequest<AuthResultDto>;
