/*
 * Supplies the layout's navigation entries and re-renders the layout whenever the translator
 * raises its language-changed event. OnInitialized fills the two navigation lists once. The event
 * subscription is added after the first render and removed in Dispose, so a disposed layout is no
 * longer called back.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using PelreZo.Flux.Gui.Components;
using PelreZo.Flux.Helpers;

namespace PelreZo.Flux.Gui;

public partial class MainLayout : LayoutComponentBase, IDisposable
{
    private List<NavItem> NavItems { get; set; } = new();
    private List<NavItem> BottomNavItems { get; set; } = new();
    protected override void OnInitialized()
    {
        UpdateNavItems();
    }
    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            // Subscribing only when firstRender is true means the handler is added once, not once
            // per render.
            Translater.LanguageChanged += StateHasChanged;
        }
    }

    void UpdateNavItems()
    {
        NavItems = new()
        {
            new NavItem { Label = "Nav.Images", Link = "/images", Icon = "fas fa-image" },
            new NavItem { Label = "Nav.Audio", Link = "/audio", Icon = "fas fa-music" },
            new NavItem { Label = "Nav.Video", Link = "/video", Icon = "fas fa-video" },
        };
        BottomNavItems = new ()
        {
            new NavItem { Label = "Nav.Logs", Link = "/logs", Icon = "fas fa-file-alt" },
            new NavItem { Label = "Nav.Settings", Link = "/settings", Icon = "fas fa-cogs" }
        };
    }
    
    public void Dispose()
    {
        Translater.LanguageChanged -= StateHasChanged;
    }
}
