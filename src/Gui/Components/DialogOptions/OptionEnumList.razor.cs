using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PelreZo.Flux.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PelreZo.Flux.Gui.Components.DialogOptions;

/// <summary>
/// A checkbox list option of enum flags to use in dialogs
/// </summary>
/// <typeparam name="TEnum">an enum value to use</typeparam>
public class OptionEnumList<TEnum> : ComponentBase where TEnum : struct, Enum
{
    /// <summary>
    /// Gets or sets the Title
    /// </summary>
    [Parameter] public string Title { get; set; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the Icon
    /// </summary>
    [Parameter] public string Icon { get; set; } = string.Empty;
    
    /// <summary>
    /// Gets or sets if it's visible
    /// </summary>
    [Parameter] public bool Visible { get; set; } = true;
    
    /// <summary>
    /// Gets or sets the description
    /// </summary>
    [Parameter] public string Description { get; set; }
    
    /// <summary>
    /// Gets or sets if its disabled
    /// </summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Gets or sets the enum
    /// </summary>
    [Parameter] public TEnum Value { get; set; }
    
    /// <summary>
    /// Gets or sets the on change callback
    /// </summary>
    [Parameter] public EventCallback<TEnum> ValueChanged { get; set; }
    
    /// <summary>
    /// Gets or sets the on change callback
    /// </summary>
    [Parameter] public EventCallback<TEnum> OnValueChanged { get; set; }
    
    /// <summary>
    /// Gets or sets the translation prefix
    /// </summary>
    [Parameter] public string TranslationPrefix { get; set; } = string.Empty;

    private string lblTitle = string.Empty;
    
    /// <summary>
    /// This holds one entry per single-bit enum member, in Enum.GetValues order. It is built once,
    /// on initialization.
    /// </summary>
    private List<KeyValuePair<TEnum, string>> _items = new();

    /// <summary>
    /// Called when initialized
    /// </summary>
    protected override void OnInitialized()
    {
        lblTitle = Translater.TranslateIfNeeded(Title ?? "Labels.Select");
        BuildItems();
    }

    private void BuildItems()
    {
        _items.Clear();
        // Only single-bit members get a checkbox. For None = 0, Read = 1, Write = 2 and ReadWrite
        // = 3, the list is Read and Write. 0 is skipped, and so is 3, because 3 & 2 is 2.
        foreach (TEnum flag in Enum.GetValues<TEnum>())
        {
            // In an unsigned enum, a member above long.MaxValue makes Convert.ToInt64 throw.
            long value = Convert.ToInt64(flag);
            // value != 0 means not None
            // value & (value - 1) == 0 means it's a single power of two, same as isPowerOfTwo(value)
            if (value != 0 && (value & (value - 1)) == 0)
            {
                string valueName = flag.ToString();
                string itemLabel;
                
                // Labels are looked up as "Enums.<enum type name>.<member name>". When a prefix is
                // given, they are looked up as "<prefix>.<member name>" instead.
                if (string.IsNullOrWhiteSpace(TranslationPrefix))
                    itemLabel = Translater.TranslateIfNeeded($"Enums.{typeof(TEnum).Name}.{valueName}");
                else
                    itemLabel = Translater.TranslateIfNeeded($"{TranslationPrefix}.{valueName}");
                
                _items.Add(new KeyValuePair<TEnum, string>(flag, itemLabel));
            }
        }
    }

    private bool IsSelected(TEnum flag)
    {
        // For a single-bit flag, this is true exactly when that bit is set in Value.
        return Value.HasFlag(flag);
    }

    private async Task ToggleOption(TEnum flag, bool isChecked)
    {
        long currentVal = Convert.ToInt64(Value);
        long toggleVal = Convert.ToInt64(flag);

        // Only the toggled bit changes. Other bits are kept, including bits that have no checkbox.
        // Example: with Value 5 (bits 4 and 1), unchecking 4 gives 1.
        if (isChecked)
            currentVal |= toggleVal;
        else
            currentVal &= ~toggleVal;

        // Enum.ToObject accepts combinations that have no named member.
        Value = (TEnum)Enum.ToObject(typeof(TEnum), currentVal);

        await ValueChanged.InvokeAsync(Value);
        await OnValueChanged.InvokeAsync(Value);
    }

    /// <summary>
    /// Renders the component
    /// </summary>
    /// <param name="builder">the render tree builder</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // A hidden list keeps its markup and only gains the "hidden" class.
        builder.AddAttribute(1, "class", "dialog-option-group " + (Visible ? "" : "hidden"));

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dialog-option-header");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "dialog-option-title");
        if (!string.IsNullOrWhiteSpace(Icon))
        {
            builder.OpenElement(6, "i");
            builder.AddAttribute(7, "class", Icon);
            builder.CloseElement();
        }
        builder.AddContent(8, lblTitle);
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(Description))
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "dialog-option-description");
            builder.AddContent(11, Description);
            builder.CloseElement();
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "dialog-option-body enum-list-body");
        foreach (var item in _items)
        {
            bool selected = IsSelected(item.Key);
            builder.OpenElement(14, "label");
            builder.AddAttribute(15, "class", "enum-list-item " + (selected ? "checked" : "") + " " + (Disabled ? "disabled" : ""));

            builder.OpenElement(16, "input");
            builder.AddAttribute(17, "type", "checkbox");
            builder.AddAttribute(18, "checked", selected);
            builder.AddAttribute(19, "disabled", Disabled);
            // The checkbox onchange delivers a bool. A null value counts as unchecked.
            builder.AddAttribute(20, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => ToggleOption(item.Key, (bool)(e.Value ?? false))));
            builder.CloseElement();

            builder.OpenElement(21, "span");
            builder.AddContent(22, item.Value);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
