/*
 * Tabs and Tab work as a pair. Tabs passes itself down as a cascading value, and each Tab inside
 * it registers on init and unregisters on dispose. Tabs draws one button per registered tab, in
 * registration order, and keeps track of the active one. Each Tab renders its pane only while it
 * is active and draws nothing otherwise.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace PelreZo.Flux.Gui.Components;

/// <summary>
/// A row of tab buttons over the pane of the chosen tab; the tabs are the Tab components inside
/// </summary>
public class Tabs : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Holds the tabs in registration order, which is also the order their buttons are drawn.
    /// </summary>
    private readonly List<Tab> _tabs = new();

    /// <summary>The tab whose pane shows; the first one until another is clicked</summary>
    internal Tab? Active { get; private set; }

    internal void Add(Tab tab)
    {
        _tabs.Add(tab);
        Active ??= tab;
        // Tabs register only after this component has built its button row, so a fresh render is
        // needed for the new button to appear.
        StateHasChanged();
    }

    internal void Remove(Tab tab)
    {
        _tabs.Remove(tab);
        // When the active tab goes away, the first remaining tab becomes active, or none if the
        // list is now empty.
        if (Active == tab)
            Active = _tabs.FirstOrDefault();
    }

    private void Select(Tab tab)
    {
        Active = tab;
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tabs");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tab-buttons");
        foreach (var tab in _tabs)
        {
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", "tab-button " + (tab == Active ? "active" : ""));
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(tab)));
            builder.OpenElement(8, "i");
            builder.AddAttribute(9, "class", tab.Icon);
            builder.CloseElement();
            builder.AddContent(10, Translater.TranslateIfNeeded(tab.Name));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenComponent<CascadingValue<Tabs>>(11);
        builder.AddComponentParameter(12, "Value", this);
        // IsFixed tells Blazor the cascaded value never changes, so descendants are not tracked as
        // subscribers to it.
        builder.AddComponentParameter(13, "IsFixed", true);
        builder.AddComponentParameter(14, "ChildContent", ChildContent);
        builder.CloseComponent();
        builder.CloseElement();
    }
}

/// <summary>
/// One tab of a Tabs: its button's name and icon, and the pane it shows while chosen
/// </summary>
public class Tab : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplied by the enclosing Tabs. A Tab outside a Tabs gets no value here, and OnInitialized
    /// then fails.
    /// </summary>
    [CascadingParameter] private Tabs Parent { get; set; } = null!;
    [Parameter] public string Name { get; set; } = string.Empty;
    [Parameter] public string Icon { get; set; } = string.Empty;
    [Parameter] public string TabPaneClass { get; set; } = string.Empty;
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void OnInitialized() => Parent.Add(this);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An inactive tab stays alive and registered; it just draws nothing.
        if (Parent.Active != this)
            return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tab-pane " + TabPaneClass);
        builder.AddContent(2, ChildContent);
        builder.CloseElement();
    }

    public void Dispose() => Parent.Remove(this);
}
