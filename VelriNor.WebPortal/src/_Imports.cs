/*
 * Gathers the using directives shared by the portal's components; the class with its empty Execute
 * method holds no state or behavior.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using VelriNor.Shared.Contracts;
using VelriNor.Console.Models;
using VelriNor.Console.Services;
using VelriNor.Console.Views;
using VelriNor.WebPortal.Components;
using VelriNor.WebPortal.Components.Layout;

namespace VelriNor.WebPortal;

public class _Imports
{
    protected void Execute()
    {
    }
}
