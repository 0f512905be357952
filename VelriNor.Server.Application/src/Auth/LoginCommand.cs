/*
 * Request and summary shapes for sign-in: LoginCommand carries credentials plus an optional client
 * IP, which the login handler passes to the attempt limiter.
 */
using System;
using System.Collections.Generic;
using VelriNor.Server.Domain;
using MediatR;

namespace VelriNor.Server.Application.Auth;

public record UserSummaryDto(Guid Id, string Email, string DisplayName, bool IsActive, IReadOnlyList<string> RoleNames);

public record RoleSummaryDto(Guid Id, string Name);

public record LoginCommand(string Email, string Password, string? ClientIp = null) : IRequest<AuthResultDto>;
