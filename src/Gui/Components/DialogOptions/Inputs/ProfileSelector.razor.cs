using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PelreZo.Flux.Gui.Components.DialogOptions.Inputs;

/// <summary>
/// A profile selector
/// </summary>
/// <typeparam name="T">the type of value to select</typeparam>
public class ProfileSelector<T> : ComponentBase
{
    /// <summary>
    /// Gets or sets the selected value, the item whose value is equal to this gets selected.
    /// </summary>
    [Parameter]
    public T Value { get; set; }

    /// <summary>
    /// Gets or sets a callback when the value changes (this is used by Blazor)
    /// </summary>
    [Parameter]
    public EventCallback<T> ValueChanged { get; set; }

    /// <summary>
    /// Gets or sets a callback when the value changes
    /// </summary>
    [Parameter]
    public EventCallback<T> OnValueChanged { get; set; }

    private async Task HandleChanged(ChangeEventArgs args)
    {
        var str = args.Value?.ToString();
        // Empty or non-numeric values are ignored. An index outside the list, for example after
        // Items shrank since the last render, is also ignored.
        if (!string.IsNullOrEmpty(str) && int.TryParse(str, out int index))
        {
            // This rebuilds the list in the same order BuildRenderTree numbers the options, so
            // index N is the Nth option shown. Groups add only their children, whether or not they
            // have a label.
            var allItems = FlattenOptions(Items).ToList();
            if (index >= 0 && index < allItems.Count)
            {
                T selectedValue = allItems[index].Value;
                // Value is set locally so the selected attribute follows the choice even when the
                // parent does not bind ValueChanged.
                Value = selectedValue;
                if (ValueChanged.HasDelegate)
                    await ValueChanged.InvokeAsync(selectedValue);
                if (OnValueChanged.HasDelegate)
                    await OnValueChanged.InvokeAsync(selectedValue);
            }
        }
    }

    private IEnumerable<SelectOption<T>> FlattenOptions(IEnumerable<SelectOption<T>> items)
    {
        foreach (var item in items)
        {
            // Groups are flattened one level only. A group nested inside a group is yielded as an
            // ordinary option.
            if (item is SelectOptionGroup<T> group)
            {
                foreach (var subItem in group.Items)
                {
                    yield return subItem;
                }
            }
            else
            {
                yield return item;
            }
        }
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "profile-selector");
        builder.OpenElement(2, "select");
        builder.AddAttribute(3, "class", "form-control");
        builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChanged));
        int index = 0;
        foreach (var item in Items)
        {
            if (item is SelectOptionGroup<T> group)
            {
                // Items in a group with a blank label are rendered without an optgroup but still
                // take index numbers.
                if (!string.IsNullOrWhiteSpace(group.Label))
                {
                    builder.OpenElement(5, "optgroup");
                    builder.AddAttribute(6, "label", group.Label);
                    foreach (var subItem in group.Items)
                        RenderOption(builder, 7, subItem, index++);
                    builder.CloseElement();
                }
                else
                {
                    foreach (var subItem in group.Items)
                        RenderOption(builder, 8, subItem, index++);
                }
            }
            else
            {
                RenderOption(builder, 9, item, index++);
            }
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a single option element
    /// </summary>
    /// <param name="builder">the render tree builder</param>
    /// <param name="sequence">the sequence of the region</param>
    /// <param name="option">the option to render</param>
    /// <param name="index">the index used as the option value</param>
    private void RenderOption(RenderTreeBuilder builder, int sequence, SelectOption<T> option, int index)
    {
        // Each call opens its own region, so the option's inner sequence numbers stay stable
        // across loop iterations. The three call sites pass 7, 8 and 9 so the diff can tell them
        // apart.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "option");
        // The option value is the option's position in the flattened list, not T itself, because
        // HandleChanged maps it back by index. This numbering must follow the same order as
        // FlattenOptions. For example, a group holding two items followed by one plain item gives
        // the values 0, 1 and 2.
        builder.AddAttribute(1, "value", index);
        // Every option whose value equals Value is marked. When values repeat, more than one
        // option can carry the attribute.
        builder.AddAttribute(2, "selected", EqualityComparer<T>.Default.Equals(option.Value, Value));
        builder.AddContent(3, option.Label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Gets or sets the items to choose from
    /// </summary>
    [Parameter]
    public List<SelectOption<T>> Items { get; set; } = new();
}
