using System.Threading.Tasks;
using PelreZo.Flux.Gui.Components.DialogOptions.Inputs;
using PelreZo.Flux.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PelreZo.Flux.Gui.Components.DialogOptions;

/// <summary>
/// A dialog boolean slider component to use in dialogs
/// </summary>
public class OptionBoolSlider: ComponentBase
{
    /// <summary>
    /// Gets or sets the title of the slider
    /// </summary>
    [Parameter] public string Title { get; set; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the icon of the slider
    /// </summary>
    [Parameter] public string Icon { get; set; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the value of the slider
    /// </summary>
    [Parameter]  public bool Value { get; set; } = default;

    /// <summary>
    /// Gets or sets the callback for when the value changes
    /// </summary>
    [Parameter] public EventCallback<bool> ValueChanged { get; set; }

    /// <summary>
    /// Gets or sets the callback for when the value changes
    /// </summary>
    [Parameter] public EventCallback<bool> OnValueChanged { get; set; }

    /// <summary>
    /// Gets or sets the True label
    /// </summary>
    [Parameter] public string TrueLabel { get; set; } = "Labels.Yes";

    /// <summary>
    /// Gets or sets the False label
    /// </summary>
    [Parameter] public string FalseLabel { get; set; } = "Labels.No";
    
    /// <summary>
    /// Gets or sets is visible
    /// </summary>
    [Parameter] public bool Visible { get; set; } = true;
    
    /// <summary>
    /// Gets or sets is disabled
    /// </summary>
    [Parameter] public bool Disabled { get; set; } = false;
    
    /// <summary>
    /// Gets or sets if the values are inverse
    /// </summary>
    [Parameter] public bool Inverse { get; set; } = false;
    
    /// <summary>
    /// Title is translated once, on initialization. TrueLabel and FalseLabel are passed on to the
    /// slider exactly as given.
    /// </summary>
    private string lblTitle = string.Empty;

    /// <summary>
    /// Called when initialized
    /// </summary>
    protected override void OnInitialized()
        => lblTitle = Translater.TranslateIfNeeded(Title);

    /// <summary>
    /// The new value is stored locally before notifying, so this component re-renders with it even
    /// when the host does not bind Value back. Callbacks with no handler do nothing when invoked.
    /// </summary>
    private async Task HandleValueChanged(bool newValue)
    {
        // Setting the value it already has raises neither callback.
        if (Value == newValue) return;
        Value = newValue;
        // The bind callback runs first, so the host's bound field is already updated by the time
        // OnValueChanged runs.
        await ValueChanged.InvokeAsync(Value);
        await OnValueChanged.InvokeAsync(Value);
    }

    /// <summary>
    /// Renders the component
    /// </summary>
    /// <param name="builder">the render tree builder</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A hidden slider renders nothing at all, unlike the enum options, which keep their markup
        // and only add a "hidden" class.
        if (Visible == false)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-option-group " + (Disabled ? "disabled" : ""));

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dialog-option-header");

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "dialog-option-title");
        if (string.IsNullOrWhiteSpace(Icon) == false)
        {
            builder.OpenElement(6, "i");
            builder.AddAttribute(7, "class", Icon + " option-icon");
            builder.CloseElement();
        }
        builder.AddContent(8, lblTitle);
        builder.CloseElement();

        builder.OpenComponent<BoolSlider>(9);
        builder.AddComponentParameter(10, "Inverse", Inverse);
        builder.AddComponentParameter(11, "Value", Value);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<bool>(this, HandleValueChanged));
        builder.AddComponentParameter(13, "Disabled", Disabled);
        builder.AddComponentParameter(14, "TrueLabel", TrueLabel);
        builder.AddComponentParameter(15, "FalseLabel", FalseLabel);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }
}
