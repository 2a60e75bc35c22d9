using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelreZo.Flux.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PelreZo.Flux.Gui.Components.DialogOptions;

/// <summary>
/// A slide button option to use in dialogs
/// </summary>
/// <typeparam name="TEnum">an enum value to use</typeparam>
public class OptionEnumSlider<TEnum> : ComponentBase where TEnum : struct, Enum
{
    private bool _itemsCountChanged;

    /// <summary>
    /// Gets or sets the enum
    /// </summary>
    [Parameter]  public TEnum Value { get; set; }
    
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
    /// Gets or sets if its disabled
    /// </summary>
    [Parameter] public bool Disabled { get; set; }
    
    /// <summary>
    /// Gets or sets an item filter
    /// </summary>
    [Parameter] public Func<TEnum, bool> ItemFilter { get; set; } = null;

    private string lblTitle = string.Empty;
    
    private List<KeyValuePair<TEnum, string>> _items = new();

    /// <summary>
    /// Called when initialized
    /// </summary>
    protected override void OnInitialized()
    {
        lblTitle = Translater.TranslateIfNeeded(Title ?? "Labels.Select");
    }

    /// <summary>
    /// Called on parameters set
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // The list is rebuilt on every parameter set, so changes to ItemFilter take effect.
        var updatedItems = BuildItemsList();
        // Only keys are compared. A rebuilt list with the same members in the same order therefore
        // keeps the earlier labels.
        if (AreListsEqual(_items, updatedItems) == false)
        {
            _itemsCountChanged = _items.Count != updatedItems.Count;
            _items = updatedItems;
        }

        // Ensure Value is an enum value within the valid range of filtered items
        if (_items.Count > 0 && _items.Any(x => IsSelected(x.Key)) == false)
        {
            // When Value is not among the filtered items, it is replaced. The replacement is
            // pushed to the host through both callbacks, so the host's value matches a visible
            // button. An empty list leaves Value untouched.
            var correctedValue = GetFallbackEnumValue(Value);
            Value = correctedValue;
                
            await ValueChanged.InvokeAsync(Value);
            await OnValueChanged.InvokeAsync(Value);
        }
    }

    /// <summary>
    /// Called after a render
    /// </summary>
    /// <param name="firstRender">true if this is the first render</param>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_itemsCountChanged)
        {
            await Task.Yield(); // Yield control so the browser can paint the new button pills first
            _itemsCountChanged = false; // Reset the flag
        
            // Force a second render pass to update the slider geometry safely
            StateHasChanged(); 
        }
    }
    /// <summary>
    /// Builds a list of items
    /// </summary>
    private List<KeyValuePair<TEnum, string>> BuildItemsList()
    {
        List<KeyValuePair<TEnum, string>> items = new();
        foreach (TEnum enumValue in Enum.GetValues<TEnum>())
        {
            if(ItemFilter == null || ItemFilter(enumValue))
            {
                string valueName = enumValue.ToString();
                string itemLabel;

                if (string.IsNullOrWhiteSpace(TranslationPrefix))
                    itemLabel = Translater.TranslateIfNeeded($"Enums.{typeof(TEnum).Name}.{valueName}");
                else
                    itemLabel = Translater.TranslateIfNeeded($"{TranslationPrefix}.{valueName}");

                items.Add(new KeyValuePair<TEnum, string>(enumValue, itemLabel));
            }
        }
        return items;
    }
    /// <summary>
    /// Compares two lists
    /// </summary>
    /// <param name="current">the current list</param>
    /// <param name="updated">the updated list</param>
    /// <returns>true if they are equal</returns>
    private bool AreListsEqual(List<KeyValuePair<TEnum, string>> current, List<KeyValuePair<TEnum, string>> updated)
    {
        if (current.Count != updated.Count) return false;
        for (int i = 0; i < current.Count; i++)
        {
            if (!EqualityComparer<TEnum>.Default.Equals(current[i].Key, updated[i].Key))
                return false;
        }
        return true;
    }


    /// <summary>
    /// Gets the fallback enum value
    /// </summary>
    /// <param name="originalValue">the original value</param>
    /// <returns>a fallback value</returns>
    private TEnum GetFallbackEnumValue(TEnum originalValue)
    {
        // Enum.GetValues orders members by underlying value, so the first loop checks lower
        // values, nearest first. Example: for members A, B, C and D with a filter keeping B and D,
        // Value C gives B and Value A also gives B.
        var allEnums = Enum.GetValues<TEnum>();
        // Try searching the values that come BEFORE it in the original array
        int originalIndex = Array.IndexOf(allEnums, originalValue);
        // If Value is not a named member, IndexOf returns -1 and this loop is skipped. The next
        // loop then starts at index 0 and yields the first filtered member.
        for (int i = originalIndex - 1; i >= 0; i--)
        {
            var candidate = allEnums[i];
            if (_items.Any(item => EqualityComparer<TEnum>.Default.Equals(item.Key, candidate)))
                return candidate;
        }
        // If nothing before it is lower and valid, grab the next closest HIGHER valid enum
        for (int i = originalIndex + 1; i < allEnums.Length; i++)
        {
            var candidate = allEnums[i];
            if (_items.Any(item => EqualityComparer<TEnum>.Default.Equals(item.Key, candidate)))
                return candidate;
        }
        // Absolute fallback: lock onto the very first filtered candidate
        return _items[0].Key;
    }

    private bool IsSelected(TEnum flag)
    {
        return EqualityComparer<TEnum>.Default.Equals(Value, flag);
    }

    private int GetSelectedIndex()
    {
        for (var i = 0; i < _items.Count; i++)
        {
            if (IsSelected(_items[i].Key))
                return i;
        }
        // When nothing matches, index 0 is reported, so the CSS variable always holds a position.
        // An empty list also gives 0.
        return 0;
    }

    private async Task SelectEnum(TEnum flag)
    {
        // Reselecting the current value raises no callbacks.
        if (EqualityComparer<TEnum>.Default.Equals(Value, flag))
            return;

        Value = flag;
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

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "dialog-option-value");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "slide-button");
        // The count and the selected position are exposed to the stylesheet as CSS custom
        // properties.
        builder.AddAttribute(13, "style", $"--items-count: {_items.Count}; --selected-index: {GetSelectedIndex()};");
        // Keying the container on the item count makes Blazor replace the element, rather than
        // patch it, whenever the count changes.
        builder.SetKey(_items.Count);
        foreach (var item in _items)
        {
            bool selected = IsSelected(item.Key);
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "slide-button-btn " + (selected ? "active" : ""));
            builder.AddAttribute(17, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => SelectEnum(item.Key)));
            // Keying each button on its enum value keeps that button matched to the same member
            // when the filter adds or removes others.
            builder.SetKey(item.Key);
            builder.AddContent(18, item.Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(19, "<div class=\"dialog-option-body\"></div>");

        builder.CloseElement();
    }
}
