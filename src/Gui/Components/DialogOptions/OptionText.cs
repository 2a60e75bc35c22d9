namespace PelreZo.Flux.Gui.Components.DialogOptions;

using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// Text input option
/// </summary>
public class OptionText : ComponentBase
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
    /// Gets or sets the description for the option.
    /// Available here for convenience and the caller can set this manually or not
    /// </summary>
    [Parameter] public string Description { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the component is disabled
    /// </summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Gets or sets the current value
    /// </summary>
    [Parameter] public string Value { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this dialog option is visible
    /// </summary>
    [Parameter] public bool Visible { get; set; } = true;
    
    /// <summary>
    /// Gets or sets the value change callback
    /// </summary>
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    
    /// <summary>
    /// Gets or sets the value change callback
    /// </summary>
    [Parameter] public EventCallback<string> OnValueChanged { get; set; }

    private string lblTitle = string.Empty;

    /// <summary>
    /// Called when the component is initialized.
    /// Sets the title from the Title parameter or falls back to "Labels.Select".
    /// </summary>
    protected override void OnInitialized()
    {
        // Title defaults to empty, so the "Labels.Select" fallback applies only to an explicit
        // null. It is translated once, so later Title changes are not shown.
        lblTitle = Translater.TranslateIfNeeded(Title ?? "Labels.Select");
    }

    private async Task Change(ChangeEventArgs e)
    {
        Value = e.Value?.ToString() ?? string.Empty;
        await ValueChanged.InvokeAsync(Value);
        await OnValueChanged.InvokeAsync(Value);
    }

    /// <summary>
    /// Renders the option group with its header, description and text input
    /// </summary>
    /// <param name="builder">the render tree builder</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Visible only toggles a CSS class, and the element stays in the render tree.
        builder.AddAttribute(1, "class", "dialog-option-group " + (Visible ? "" : "hidden"));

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
        builder.CloseElement();

        // Unlike the title, the description is shown as given, without translation. A null, empty
        // or whitespace description hides the block.
        if (string.IsNullOrWhiteSpace(Description) == false)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "dialog-option-description");
            builder.AddContent(11, Description);
            builder.CloseElement();
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "dialog-option-body");
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "class", "dialog-text");
        builder.AddAttribute(16, "type", "text");
        builder.AddAttribute(17, "value", Value);
        // Blazor renders a boolean attribute only when it is true, so false leaves the input
        // enabled rather than writing disabled="False".
        builder.AddAttribute(18, "disabled", Disabled);
        builder.AddAttribute(19, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Change));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
