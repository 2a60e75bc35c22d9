/*
 * Sets up the app's Blazor Router in code instead of markup. A matched route is shown through
 * RouteView with MainLayout as the default layout. An unmatched route gets a translated page title
 * plus a heading and a message, all taken from Translater. The integer arguments are fixed
 * sequence numbers that the renderer uses to diff frames, so each one must stay unique and in the
 * same order.
 */
using PelreZo.Flux.Helpers;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace PelreZo.Flux.Gui;

/// <summary>
/// App component
/// </summary>
public class App : ComponentBase
{
    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Routes are discovered from page components in the assembly that contains App.
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", typeof(App).Assembly);
        builder.AddAttribute(2, "Found", (RenderFragment<RouteData>)(routeData => routeBuilder =>
        {
            routeBuilder.OpenComponent<RouteView>(3);
            routeBuilder.AddComponentParameter(4, "RouteData", routeData);
            routeBuilder.AddComponentParameter(5, "DefaultLayout", typeof(MainLayout));
            routeBuilder.CloseComponent();
        }));
        // The same "Messages.PageNotFound" key feeds both the browser title and the h2 heading, so
        // the two always match.
        builder.AddAttribute(6, "NotFound", (RenderFragment)(notFoundBuilder =>
        {
            notFoundBuilder.OpenComponent<PageTitle>(7);
            notFoundBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(contentBuilder =>
            {
                contentBuilder.AddContent(9, Translater.Instant("Messages.PageNotFound"));
            }));
            notFoundBuilder.CloseComponent();
            notFoundBuilder.AddMarkupContent(10, "\n        ");
            notFoundBuilder.OpenElement(11, "div");
            notFoundBuilder.AddAttribute(12, "class", "flex-col p-lg");
            notFoundBuilder.OpenElement(13, "h2");
            notFoundBuilder.AddContent(14, Translater.Instant("Messages.PageNotFound"));
            notFoundBuilder.CloseElement();
            notFoundBuilder.AddMarkupContent(15, "\n            ");
            notFoundBuilder.OpenElement(16, "p");
            notFoundBuilder.AddContent(17, Translater.Instant("Messages.NoPageMatches"));
            notFoundBuilder.CloseElement();
            notFoundBuilder.CloseElement();
        }));
        builder.CloseComponent();
    }
}
