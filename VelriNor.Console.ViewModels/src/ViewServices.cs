namespace VelriNor.Console.ViewModels;

/// <summary>The console's services for view code that has no view model to ask; the console sets it at start.</summary>
public static class ViewServices
{
    public static IServiceProvider? Provider { get; set; }

    public static T? Get<T>() where T : class => Provider?.GetService(typeof(T)) as T;
}
