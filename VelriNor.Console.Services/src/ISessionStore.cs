namespace VelriNor.Console.Services;

/// <summary>The console's remembered sign-in, kept between runs.</summary>
public interface ISessionStore
{
    /// <summary>The remembered session, or null when there is none usable.</summary>
    LocalSession? Load();

    void Save(LocalSession session);

    void Clear();
}

/// <summary>A remembered sign-in: the token to resume with and the user it belongs to.</summary>
public sealed class LocalSession
{
    public string Token { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;
}
