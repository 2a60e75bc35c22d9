/*
 * Shows a header, a range input and the current value followed by its unit. Numbers pass between
 * C# and the browser as invariant-culture text, so a decimal point stays a point in any locale. T
 * must be a type that Convert.ChangeType can produce from a double, such as int or double.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components.Rendering;

namespace PelreZo.Flux.Gui.Components.DialogOptions;

/// <summary>
/// A titled range slider for a number, with its value and unit beside it
/// </summary>
public class OptionSlider<T> : ComponentBase
{
    [Parameter] public string Title { get; set; } = string.Empty;
    [Parameter] public string Icon { get; set; } = string.Empty;
    [Parameter] public string Unit { get; set; } = string.Empty;
    [Parameter] public double Min { get; set; }
    [Parameter] public double Max { get; set; } = 100;
    [Parameter] public double Step { get; set; } = 1;
    [Parameter] public T Value { get; set; } = default!;
    [Parameter] public EventCallback<T> ValueChanged { get; set; }

    private async Task Slide(ChangeEventArgs e)
    {
        // Text that does not parse as a number is ignored without a report.
        if (!double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return;
        // The number is clamped to Min..Max and then converted to T. For int this rounds to the
        // nearest whole number with halves going to even, so 47.5 becomes 48 and 46.5 becomes 46.
        Value = (T)Convert.ChangeType(Math.Clamp(number, Min, Max), typeof(T), CultureInfo.InvariantCulture);
        await ValueChanged.InvokeAsync(Value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Formatted once and used both for the input's value and for the text beside it.
        var value = Convert.ToString(Value, CultureInfo.InvariantCulture);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-option-group");
        builder.OpenRegion(2);
        OptionHeader.Render(builder, Icon, Title);
        builder.CloseRegion();
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "dialog-option-body");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "range");
        builder.AddAttribute(7, "min", Min.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(8, "max", Max.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(9, "step", Step.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(10, "value", value);
        // oninput reports on every movement of the handle, not only when it is released.
        builder.AddAttribute(11, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Slide));
        builder.CloseElement();
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "dialog-option-value");
        builder.AddContent(14, value + Unit);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
