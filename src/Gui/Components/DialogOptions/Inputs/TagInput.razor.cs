using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace PelreZo.Flux.Gui.Components.DialogOptions.Inputs;

/// <summary>
/// A tag input component that allows entering multiple string values as tags
/// </summary>
public class TagInput<TItem> : ComponentBase, IAsyncDisposable
{
    private ElementReference _wrapperElement;
    private ElementReference _inputElement;
    private IJSObjectReference? _jsModule;
    private IJSObjectReference? _tagInputInstance;
    private DotNetObjectReference<TagInput<TItem>>? _dotnetRef;
    private bool _disposed;

    /// <summary>
    /// Gets or sets the JS runtime
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Gets or sets the placeholder text shown when no tags are entered
    /// </summary>
    [Parameter]
    public string Placeholder { get; set; } = "Add tag...";

    /// <summary>
    /// Gets or sets the hint to display for this input
    /// </summary>
    [Parameter]
    public string Hint { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the current tags
    /// </summary>
    [Parameter]
    public List<string> Value { get; set; } = new();

    /// <summary>
    /// Gets or sets a callback when the tags change
    /// </summary>
    [Parameter]
    public EventCallback<List<string>> ValueChanged { get; set; }

    /// <summary>
    /// Gets or sets available suggestions for autocomplete
    /// </summary>
    [Parameter]
    public IEnumerable<object> AvailableSuggestions { get; set; } = Enumerable.Empty<object>();

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The script is set up once. Changes to Value or AvailableSuggestions after the first
        // render are not sent to it.
        if (firstRender)
        {
            // The script receives this reference so it can call OnTagsChanged.
            _dotnetRef = DotNetObjectReference.Create(this);
            _jsModule = await JS.InvokeAsync<IJSObjectReference>("import", "./Gui/Components/DialogOptions/Inputs/TagInput.razor.js");
            // The element references are captured during rendering and are only usable after the
            // first render, which is why setup happens here. The returned instance is kept so it
            // can be destroyed later.
            _tagInputInstance = await _jsModule.InvokeAsync<IJSObjectReference>(
                "initTagInput",
                _wrapperElement,
                _inputElement,
                _dotnetRef,
                new
                {
                    initialTags = Value ?? new List<string>(),
                    suggestions = AvailableSuggestions
                });
            // Disposed while the setup was awaited: release what the setup made after it.
            if (_disposed)
                await DisposeAsync();
        }
    }

    /// <summary>
    /// Callback from JavaScript when tags change
    /// </summary>
    [JSInvokable]
    public async Task OnTagsChanged(string[] tags)
    {
        // The parameter is replaced with a new list built from the script's array; the list the
        // parent passed in is not modified.
        Value = tags.ToList();
        await ValueChanged.InvokeAsync(Value);
    }

    /// <summary>
    /// Dispose resources
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        // The instance is destroyed before its reference is released. Each step has its own try
        // block so a failure in the script teardown does not stop the module and the .NET
        // reference from being released.
        if (_tagInputInstance != null)
        {
            try
            {
                await _tagInputInstance.InvokeVoidAsync("destroy");
                await _tagInputInstance.DisposeAsync();
            }
            catch
            {
                // Ignore errors during disposal
            }
        }
        
        if (_jsModule != null)
        {
            try
            {
                await _jsModule.DisposeAsync();
            }
            catch
            {
                // Ignore errors during disposal
            }
        }
        
        // This is released last, after the script instance has been destroyed, so the script has
        // nothing left that can call back into this component.
        _dotnetRef?.Dispose();
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tag-input-container");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "chips-wrapper");
        // This wrapper, which contains the input, is handed to the script together with the input
        // itself.
        builder.AddElementReferenceCapture(4, value => _wrapperElement = value);
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "input-wrapper");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", "text");
        builder.AddAttribute(9, "class", "chip-input");
        builder.AddAttribute(10, "placeholder", Placeholder);
        builder.AddElementReferenceCapture(11, value => _inputElement = value);
        builder.CloseElement();
        builder.CloseElement();
        // This list is rendered empty and hidden. Blazor never changes its content, because it is
        // static markup.
        builder.AddMarkupContent(12, "<ul class=\"suggestions-dropdown\" style=\"display: none;\"></ul>");
        builder.CloseElement();
        if (!string.IsNullOrEmpty(Hint))
        {
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "input-hint");
            builder.AddContent(15, Hint);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
