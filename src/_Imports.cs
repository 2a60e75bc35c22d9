global using Microsoft.AspNetCore.Components.Forms;
global using Microsoft.AspNetCore.Components.Routing;
global using Microsoft.AspNetCore.Components.Web;
global using static Microsoft.AspNetCore.Components.Web.RenderMode;
global using Microsoft.AspNetCore.Components.Web.Virtualization;
global using Microsoft.JSInterop;
global using PelreZo.Flux;
global using PelreZo.Flux.Gui;
global using PelreZo.Flux.Gui.Components;
global using Photino.NET;
global using ImageMagick;
global using PelreZo.Flux.Helpers;
global using System.Text.Json;
global using System.Text.RegularExpressions;
global using PelreZo.Flux.Interfaces;
global using PelreZo.Flux.Services;
global using PelreZo.Flux.Services.Remote;
global using PelreZo.Flux.Gui.Services;
global using PelreZo.Flux.Processors;

/// <summary>
/// Imports for the Blazor application.
/// </summary>
public class _Imports
{
    /// <summary>
    /// Executes the import process.
    /// </summary>
    protected void Execute()
    {
    }
}
