using MediatR;

namespace VelriNor.Server.Application.Licensing;

/// <summary>
/// MediatR pipeline behavior that auto-gates writes (marked
/// <see cref="IRequiresOperationalLicense"/>) behind the in-memory
/// <see cref="ILicenseState"/>. One centralized gate, throws
/// <see cref="LicenseExpiredException"/> when the server is not operational.
/// </summary>
public sealed class LicensePipelineBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly ILicenseState state;
    private readonly LicensingOptions options;
    private readonly TimeProvider time;

    public LicensePipelineBehavior(ILicenseState state, LicensingOptions options, TimeProvider time)
    {
        this.state = state;
        this.options = options;
        this.time = time;
    }

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        // Only requests carrying the marker interface are gated; every other request passes
        // through even when the license has lapsed.
        if (request is IRequiresOperationalLicense)
        {
            // Lazy bootstrap: if the startup refresh hasn't completed, do it now
            // so the gate has data to evaluate.
            if (state.Inputs is null)
                await state.RefreshAsync(cancellationToken);

            // The clock comes from the injected TimeProvider, so tests can pin the evaluation
            // time.
            var nowUtc = time.GetUtcNow();
            if (!LicenseRules.IsOperational(state.Inputs, options, nowUtc))
                throw new LicenseExpiredException("License expired — apply a new license");
        }
        // This is reached only for unmarked requests or while the license is operational.
        return await next();
    }
}
