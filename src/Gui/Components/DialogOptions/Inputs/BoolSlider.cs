/*
 * Renders a two-button slide control for a boolean value, with translated labels for the true and
 * false sides. Inverse swaps which button stands for true; clicking the button that is not already
 * selected updates Value and raises ValueChanged and then OnValueChanged.
 */
using PelreZo.Flux.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PelreZo.Flux.Gui.Components.DialogOptions.Inputs;

public class BoolSlider : ComponentBase
{
    /// <summary>
    /// Gets or sets the true label
    /// </summary>
    [Parameter] 
    public string TrueLabel { get; set; } = "Labels.Yes";

    /// <summary>
    /// Gets or sets the false label
    /// </summary>
    [Parameter] 
    public string FalseLabel { get; set; } = "Labels.No";

    /// <summary>
    /// Gets or sets the current value
    /// </summary>
    [Parameter]
    public bool Value { get; set; }

    /// <summary>
    /// Pairs with Value for two-way binding and is raised before OnValueChanged.
    /// </summary>
    [Parameter]
    public EventCallback<bool> ValueChanged { get; set; }

    /// <summary>
    /// Event that occurs on value is changed
    /// </summary>
    [Parameter]
    public EventCallback<bool> OnValueChanged { get; set; }
    /// <summary>
    /// Gets or sets if this is disabled
    /// </summary>
    [Parameter]
    public bool Disabled { get; set; } 
    
    /// <summary>
    /// Inverses the value
    /// </summary>
    [Parameter]
    public bool Inverse { get; set; }
    
    private string lblTitle = string.Empty;
    private string lblTrue = string.Empty;
    private string lblFalse = string.Empty;
    
    /// <summary>
    /// Labels are translated only here, so TrueLabel and FalseLabel are read once at
    /// initialization.
    /// </summary>
    protected override void OnInitialized()
    {
        lblTrue = Translater.TranslateIfNeeded(TrueLabel);
        lblFalse = Translater.TranslateIfNeeded(FalseLabel);
    }

    /// <summary>
    /// Returns the position of the active button. Example: with Inverse true and Value true the
    /// result is 0, the first button, which then shows the true label.
    /// </summary>
    private int GetSelectedIndex()
    {
        if (Inverse == false)
            return Value == false ? 0 : 1;
        return Value == true ? 0 : 1;
    }

    private async Task SelectValue(bool newValue)
    {
        // Re-clicking the active button stops here, so neither callback fires without a real
        // change.
        if (Value == newValue)
            return; // already selected
        
        Value = newValue;
        await ValueChanged.InvokeAsync(Value);
        await OnValueChanged.InvokeAsync(Value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "slide-button");
        // Passes the item count and the active index to the stylesheet as CSS variables.
        builder.AddAttribute(2, "style", "--items-count: 2; --selected-index: " + GetSelectedIndex() + ";");

        bool firstActive = Inverse ? Value : !Value;
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "slide-button-btn " + (firstActive ? "active" : ""));
        builder.AddAttribute(6, "disabled", Disabled);
        // The first button sets Value to Inverse, false normally and true when inverted, matching
        // the label shown on it; the second button sets the opposite.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => SelectValue(Inverse)));
        builder.AddContent(8, Inverse ? lblTrue : lblFalse);
        builder.CloseElement();

        bool secondActive = Inverse ? !Value : Value;
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", "slide-button-btn " + (secondActive ? "active" : ""));
        builder.AddAttribute(12, "disabled", Disabled);
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => SelectValue(!Inverse)));
        builder.AddContent(14, Inverse ? lblFalse : lblTrue);
        builder.CloseElement();

        builder.CloseElement();
    }
}
