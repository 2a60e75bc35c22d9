/*
 * Builds the application frame by hand as a render tree: a left rail of icon links (a main list
 * and an optional bottom list), a topbar with the active page title and a server connection badge,
 * and a main area holding ChildContent. OnInitialized reads the connection state and saved server
 * URL, builds the label translation table, picks the active item, and subscribes to location,
 * connection and language events. Those handlers update the shared fields that BuildRenderTree
 * reads on every render. Dispose sets _disposed and removes the same three subscriptions.
 */
namespace PelreZo.Flux.Gui.Components;

using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PelreZo.Flux.Services.Remote;
using PelreZo.Flux.Services;
using PelreZo.Flux.Helpers;

/// <summary>
/// Compact application shell: thin icon rail on the left, translucent topbar on the right.
/// </summary>
public class CompactShell : ComponentBase, IDisposable
{
    /// <summary>Scoped CSS attribute applied to every element of the shell.</summary>
    private const string ScopeAttribute = "b-t1qwetn3si";

    /// <summary>Gets or sets the content rendered in the main content area.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Gets or sets an optional header content.
    /// Content is provided by the parent page, not the shell itself.
    /// </summary>
    [Parameter]
    public RenderFragment? Header { get; set; }

    /// <summary>Navigation manager used to detect the active route changes.</summary>
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;

    /// <summary>Gets or sets the icon path for the sidebar and top bar</summary>
    [Parameter]
    public string Icon { get; set; } = string.Empty;

    /// <summary>Gets or sets the collection of navigation items for the main navigation</summary>
    [Parameter]
    public List<NavItem> NavItems { get; set; } = new();

    /// <summary>Gets or sets the collection of navigation items for the bottom navigation</summary>
    [Parameter]
    public List<NavItem> BottomNavItems { get; set; } = new();

    /// <summary>The currently selected nav item, used to populate the topbar title.</summary>
    private NavItem? SelectedNavItem { get; set; }

    /// <summary>
    /// Topbar title; empty when no nav item matches the current path or the matched label has no
    /// entry in _translations.
    /// </summary>
    private string SelectedTitle = string.Empty;
    /// <summary>
    /// Server URL without its scheme, shown as text in the connection badge.
    /// </summary>
    private string ServerAddress = string.Empty;
    /// <summary>
    /// Saved server URL as read in OnInitialized; OpenServerConsole opens this value, and
    /// connection events do not refresh it.
    /// </summary>
    private string ServerUrl = string.Empty; 
    
    private bool _isConnected;
    /// <summary>
    /// Maps each nav item's Label to the result of Translater.Instant for it; items that share a
    /// label share one entry.
    /// </summary>
    private readonly Dictionary<string, string> _translations = new ();

    /// <summary>SSE service injected from DI to reflect live connection state.</summary>
    [Inject] private SseService _sseService { get; set; } = null!;

    /// <summary>Settings service injected from DI to read the server address</summary>
    [Inject] private SettingsService _settingsService { get; set; } = null!;

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        // Seeds the badge from the current state so the first render is correct before any
        // connection event arrives.
        _isConnected = _sseService.IsConnected;
        // Runs before SetSelectedNavItem, so the first title lookup finds an empty dictionary and
        // SelectedTitle stays empty until the next location or language change.
        Translate();
        ServerUrl = _settingsService.Load()?.ServerUrl ?? string.Empty;
        ServerAddress = ServerUrl.Replace("https://", "").Replace("http://", "").TrimEnd('/');
        _sseService.OnConnectionStateChanged += OnConnectionStateChanged;
        // Runs after Translate has filled _translations, so a matching item's translated label is
        // already available here.
        SetSelectedNavItem();
        NavigationManager.LocationChanged += OnLocationChanged;
        // Subscriptions are made only after the initial state is set; each one is removed again in
        // Dispose.
        Translater.LanguageChanged += TranslaterOnLanguageChanged;
    }

    private void TranslaterOnLanguageChanged()
    {
        // Events can still be raised after Dispose, so the handler returns early instead of
        // re-rendering a disposed component.
        if (_disposed)
            return;
        
        Translate();
        // InvokeAsync moves StateHasChanged onto the renderer's dispatcher, since the event may be
        // raised from another thread.
        InvokeAsync(StateHasChanged);
    }

    private void Translate()
    {
        // Clearing first means labels of items no longer in either list are dropped rather than
        // kept from an earlier call.
        _translations.Clear();
        foreach (var item in NavItems)
        {
            _translations[item.Label] =  Translater.Instant(item.Label);
        }
        foreach (var item in BottomNavItems)
        {
            _translations[item.Label] =  Translater.Instant(item.Label);
        }
        // The title is recomputed here because its translation may have changed with the language.
        SelectedTitle = SelectedNavItem == null ? string.Empty : (_translations.GetValueOrDefault(SelectedNavItem.Label) ?? string.Empty);
        
    }
    
    private void OnConnectionStateChanged(bool connected)
    {
        if(_disposed)
            return;
        
        _isConnected = connected;
        // Reloads settings on every connection change so the badge shows the latest saved address;
        // only the scheme is stripped here, not a trailing slash.
        ServerAddress = _settingsService.Load()?.ServerUrl?.Replace("https://", "")?.Replace("http://", "") ?? string.Empty;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>Re-evaluates which nav item is active whenever the browser navigates.</summary>
    private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
    {
        if(_disposed)
            return;
        SetSelectedNavItem();
        StateHasChanged();
    }

    /// <summary>Resolves the nav item whose link matches the current URI and sets the topbar title.</summary>
    private void SetSelectedNavItem()
    {
        // AbsolutePath excludes the query string and fragment, so "/jobs?id=3" is compared as
        // "/jobs".
        var absolutePath = NavigationManager.ToAbsoluteUri(NavigationManager.Uri).AbsolutePath;
        // Matching trims trailing slashes and ignores case, so a Link of "/Settings/" matches the
        // path "/settings"; NavItems are searched before BottomNavItems and the first match wins.
        SelectedNavItem = NavItems.Concat(BottomNavItems)
              .FirstOrDefault(item =>
                  string.Equals(item.Link.TrimEnd('/'), absolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
        // GetValueOrDefault returns null for a missing label, which the ?? turns into an empty
        // title.
        SelectedTitle = SelectedNavItem == null ? string.Empty : (_translations.GetValueOrDefault(SelectedNavItem.Label) ?? string.Empty);
    }

    private void OpenServerConsole()
    {
        // An empty or whitespace URL means no server is configured, so the click does nothing.
        if (string.IsNullOrWhiteSpace(ServerUrl))
            return;
       
        // UseShellExecute set to true makes the operating system open the URL with its default
        // handler instead of trying to run it as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ServerUrl) { UseShellExecute = true });
    }

    private bool _disposed;

    /// <summary>Unsubscribes from events to prevent memory leaks.</summary>
    public void Dispose()
    {
        // Set before unsubscribing so any handler call that still gets through returns early.
        _disposed = true;
        NavigationManager.LocationChanged -= OnLocationChanged;
        _sseService.OnConnectionStateChanged -= OnConnectionStateChanged;
        Translater.LanguageChanged -= TranslaterOnLanguageChanged;
    }

    private void OpenPelreZoDotCom()
    {
        // Opens a fixed external page with the default handler, the same way as OpenServerConsole.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://docs.example/flux") { UseShellExecute = true });
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so the renderer can diff consistently;
        // inside the loops every item reuses the same numbers.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "shell-root");
        // Every element gets ScopeAttribute as a valueless attribute so the component's scoped CSS
        // selectors match it; an element without it would not pick up those styles.
        builder.AddAttribute(2, ScopeAttribute);

        // icon rail
        builder.OpenElement(3, "aside");
        builder.AddAttribute(4, "class", "rail");
        builder.AddAttribute(5, ScopeAttribute);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "rail-brand");
        builder.AddAttribute(8, ScopeAttribute);
        // The brand image and its click handler are left out entirely when no icon path is set.
        if (!string.IsNullOrWhiteSpace(Icon))
        {
            builder.OpenElement(9, "img");
            builder.AddAttribute(10, "src", Icon);
            builder.AddAttribute(11, "alt", "PelreZo");
            builder.AddAttribute(12, "style", "cursor: pointer");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPelreZoDotCom));
            builder.AddAttribute(14, ScopeAttribute);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");

        builder.OpenElement(16, "nav");
        builder.AddAttribute(17, "class", "rail-nav");
        builder.AddAttribute(18, ScopeAttribute);
        foreach (var item in NavItems)
        {
            // ReferenceEquals marks only the exact instance chosen by SetSelectedNavItem, so of
            // two items with the same link only the first is shown as active.
            var isActive = ReferenceEquals(item, SelectedNavItem);
            builder.OpenElement(19, "a");
            builder.AddAttribute(20, "href", item.Link);
            builder.AddAttribute(21, "class", "rail-nav-item " + (isActive ? "active" : ""));
            // The tooltip shows the label's entry from _translations.
            builder.AddAttribute(22, "title", _translations.GetValueOrDefault(item.Label, item.Label));
            builder.AddAttribute(23, ScopeAttribute);
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "rail-nav-icon");
            builder.AddAttribute(26, ScopeAttribute);
            builder.OpenElement(27, "i");
            builder.AddAttribute(28, "class", item.Icon);
            builder.AddAttribute(29, ScopeAttribute);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The bottom nav element is emitted only when there are bottom items, so an empty list
        // leaves no empty nav in the rail.
        if (BottomNavItems.Any())
        {
            builder.OpenElement(30, "nav");
            builder.AddAttribute(31, "class", "rail-nav rail-nav--bottom");
            builder.AddAttribute(32, ScopeAttribute);
            foreach (var item in BottomNavItems)
            {
                var isActive = ReferenceEquals(item, SelectedNavItem);
                builder.OpenElement(33, "a");
                builder.AddAttribute(34, "href", item.Link);
                builder.AddAttribute(35, "class", "rail-nav-item " + (isActive ? "active" : ""));
                builder.AddAttribute(36, "title", _translations.GetValueOrDefault(item.Label, item.Label));
                builder.AddAttribute(37, ScopeAttribute);
                builder.OpenElement(38, "span");
                builder.AddAttribute(39, "class", "rail-nav-icon");
                builder.AddAttribute(40, ScopeAttribute);
                builder.OpenElement(41, "i");
                builder.AddAttribute(42, "class", item.Icon);
                builder.AddAttribute(43, ScopeAttribute);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n");

        // main area
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "main-area");
        builder.AddAttribute(47, ScopeAttribute);

        builder.OpenElement(48, "header");
        builder.AddAttribute(49, "class", "topbar");
        builder.AddAttribute(50, ScopeAttribute);

        builder.OpenElement(51, "span");
        builder.AddAttribute(52, "class", "topbar-title");
        builder.AddAttribute(53, ScopeAttribute);
        // SelectedTitle is rendered as text content, so any markup characters in a translation are
        // escaped rather than interpreted.
        builder.AddContent(54, SelectedTitle);
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n");

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "topbar-actions");
        builder.AddAttribute(58, ScopeAttribute);

        builder.OpenElement(59, "span");
        builder.AddAttribute(60, "class", "connection-badge");
        // Clicking the badge opens the configured server URL through OpenServerConsole.
        builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenServerConsole));
        builder.AddAttribute(62, ScopeAttribute);

        builder.OpenElement(63, "span");
        // The "disconnected" class is added only while _isConnected is false; a connected dot
        // keeps just the base class.
        builder.AddAttribute(64, "class", "connection-dot " + (_isConnected ? "" : "disconnected"));
        builder.AddAttribute(65, ScopeAttribute);
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n");

        builder.OpenElement(67, "span");
        builder.AddAttribute(68, "class", "connection-address");
        builder.AddAttribute(69, ScopeAttribute);
        builder.AddContent(70, ServerAddress);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n");

        builder.OpenElement(72, "main");
        builder.AddAttribute(73, "class", "content");
        builder.AddAttribute(74, ScopeAttribute);
        // ChildContent may be null, in which case the main element renders empty.
        builder.AddContent(75, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
