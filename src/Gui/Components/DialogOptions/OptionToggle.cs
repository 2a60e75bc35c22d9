namespace PelreZo.Flux.Gui.Components.DialogOptions;

using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// Toggle option for switching a value on or off
/// </summary>
public class OptionToggle : ComponentBase
{
    /// <summary>
    /// Gets or sets the title of the options component
    /// </summary>
    [Parameter] public string Title { get; set; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the icon to display next to the title
    /// </summary>
    [Parameter] public string Icon { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a description of the option group
    /// </summary>
    [Parameter] public string Description { get; set; }

    /// <summary>
    /// Gets or sets the toggle
    /// </summary>
    [Parameter] public bool Value { get; set; }
    
    /// <summary>
    /// Gets or sets the value change callback
    /// </summary>
    [Parameter] public EventCallback<bool> ValueChanged { get; set; }

    private string lblTitle = string.Empty;
    private string? lblDescription;

    /// <summary>
    /// Called when the component is initialized.
    /// Translates the title and the description.
    /// </summary>
    protected override void OnInitialized()
    {
        // There is no fallback title here, so an empty Title goes to the translator as is.
        lblTitle = Translater.TranslateIfNeeded(Title);
        // A description that is null, or that translates to empty, ends up null. BuildRenderTree
        // uses that null to omit the description block.
        lblDescription = Description == null ? null : Translater.TranslateIfNeeded(Description)?.EmptyAsNull();
    }

    private async Task Toggle()
    {
        // The local flip comes first so the button re-renders with the new state even if the
        // parent does not bind Value.
        Value = !Value;

        await ValueChanged.InvokeAsync(Value);
    }

    /// <summary>
    /// Renders the option group with its header, toggle button and description
    /// </summary>
    /// <param name="builder">the render tree builder</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-option-group");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dialog-option-header");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "dialog-option-title");
        if (string.IsNullOrWhiteSpace(Icon) == false)
        {
            builder.OpenElement(6, "i");
            builder.AddAttribute(7, "class", Icon);
            builder.CloseElement();
        }
        builder.AddContent(8, lblTitle);
        builder.CloseElement();
        // This keeps the whitespace between the title and the button that the equivalent markup
        // would have.
        builder.AddMarkupContent(9, "\n        ");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "dialog-toggle " + (Value ? "active" : ""));
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddAttribute(14, "aria-pressed", Value);
        builder.AddMarkupContent(15, "<span class=\"dialog-toggle-thumb\"></span>");
        builder.CloseElement();
        builder.CloseElement();

        if (lblDescription != null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "dialog-option-description");
            builder.AddContent(18, lblDescription);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
