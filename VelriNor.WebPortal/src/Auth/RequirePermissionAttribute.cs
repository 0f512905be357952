namespace VelriNor.WebPortal.Auth;

/// <summary>The permission an operator needs to see a page; <see cref="Components.PageGuard"/> checks it.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class RequirePermissionAttribute(string permission) : Attribute
{
    public string Permission { get; } = permission;
}
