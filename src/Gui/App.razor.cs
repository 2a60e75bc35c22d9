using PelreZo.Flux.Helpers;
using Microsoft.AspNetCore.Components.Rendering;

namespace PelreZo.Flux.Gui;

/// <summary>
/// App component
/// </summary>
public class App : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The integer arguments are renderer sequence numbers. Each must stay fixed for its
        // position so diffing matches frames between renders.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(0);
        // Routes are discovered only in the assembly that holds App.
        __builder.AddComponentParameter(1, "AppAssembly", (object) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Reflection.Assembly>(typeof (App).Assembly));
        __builder.AddAttribute(2, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>) (routeData => (__builder2 =>
        {
            __builder2.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(3);
            __builder2.AddComponentParameter(4, "RouteData", (object) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
            // Pages without their own layout are rendered inside MainLayout.
            __builder2.AddComponentParameter(5, "DefaultLayout", (object) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Type>(typeof (MainLayout)));
            __builder2.CloseComponent();
        })));
        // Shown when no route matches. The title, heading and text all come from Translater, so it
        // must already be initialized.
        __builder.AddAttribute(6, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment) (__builder2 =>
        {
            __builder2.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(7);
            __builder2.AddAttribute(8, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment) (__builder3 =>
            {
                __builder3.AddContent(9, Translater.Instant("Messages.PageNotFound"));
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(10, "\n        ");
            __builder2.OpenElement(11, "div");
            __builder2.AddAttribute(12, "class", "flex-col p-lg");
            __builder2.OpenElement(13, "h2");
            __builder2.AddContent(14, Translater.Instant("Messages.PageNotFound"));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(15, "\n            ");
            __builder2.OpenElement(16, "p");
            __builder2.AddContent(17, Translater.Instant("Messages.NoPageMatches"));
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
