namespace VelriNor.Server.Application.Licensing;

/// <summary>
/// Marks a request that <see cref="LicensePipelineBehavior{TRequest, TResponse}"/> refuses with
/// <see cref="LicenseExpiredException"/> while the server is not operational.
/// </summary>
public interface IRequiresOperationalLicense
{
}
