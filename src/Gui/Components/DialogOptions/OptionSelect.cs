/*
 * Renders a header and a select whose option values are the item indexes as strings, which lets
 * any type T work. The selected item is found by comparing each item's value with Value through
 * the default equality comparer. A choice is mapped back by index to that item's value.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace PelreZo.Flux.Gui.Components.DialogOptions;

/// <summary>
/// A titled drop-down list of choices
/// </summary>
public class OptionSelect<T> : ComponentBase
{
    [Parameter] public string Title { get; set; } = string.Empty;
    [Parameter] public string Icon { get; set; } = string.Empty;
    [Parameter] public List<SelectOption<T>> Items { get; set; } = new();
    [Parameter] public T Value { get; set; } = default!;
    [Parameter] public EventCallback<T> ValueChanged { get; set; }

    private async Task Select(ChangeEventArgs e)
    {
        // An index that does not parse, or lies outside 0 to Items.Count - 1, is ignored without a
        // report.
        if (!int.TryParse(e.Value?.ToString(), out var index) || index < 0 || index >= Items.Count)
            return;
        Value = Items[index].Value;
        await ValueChanged.InvokeAsync(Value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-option-group");
        builder.OpenRegion(2);
        OptionHeader.Render(builder, Icon, Title);
        builder.CloseRegion();
        builder.OpenElement(3, "select");
        builder.AddAttribute(4, "class", "form-control");
        // The select's own value, as a browser ignores an option's selected attribute once the user has chosen.
        builder.AddAttribute(5, "value", Items.FindIndex(item => EqualityComparer<T>.Default.Equals(item.Value, Value)).ToString());
        builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Select));
        for (var i = 0; i < Items.Count; i++)
        {
            builder.OpenElement(7, "option");
            builder.AddAttribute(8, "value", i.ToString());
            // If two items have equal values, both get the selected attribute, but the select's
            // own value names the first of them.
            builder.AddAttribute(9, "selected", EqualityComparer<T>.Default.Equals(Items[i].Value, Value));
            builder.AddContent(10, Translater.TranslateIfNeeded(Items[i].Label));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
