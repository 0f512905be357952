namespace VelriNor.Console.Services;

public interface IAuthClient
{
    Task<LoginOutcome> LoginAsync(string email, string password, CancellationToken ct = default);
}
