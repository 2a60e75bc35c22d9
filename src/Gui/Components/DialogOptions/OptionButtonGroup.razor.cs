using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PelreZo.Flux.Gui.Components.DialogOptions;

/// <summary>
/// A button group option for dialogs
/// </summary>
public class OptionButtonGroup : ComponentBase
{
    /// <summary>
    /// Gets or sets the title
    /// </summary>
    [Parameter] public string Title { get; set; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the icon
    /// </summary>
    [Parameter] public string Icon { get; set; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the description
    /// </summary>
    [Parameter] public string Description { get; set; }
    
    /// <summary>
    /// Gets or sets the value
    /// </summary>
    [Parameter] public string Value { get; set; }
    
    /// <summary>
    /// Gets or sets the content to show on the right under the title
    /// </summary>
    [Parameter] public RenderFragment ValueContent { get; set; }
    
    /// <summary>
    /// Gets or sets the items within the group
    /// </summary>
    [Parameter] public IEnumerable<string> Items { get; set; }
    
    /// <summary>
    /// Gets or sets the currently selected item
    /// </summary>
    [Parameter] public string SelectedItem { get; set; } = default;
    
    /// <summary>
    /// Gets or sets the on selected callback
    /// </summary>
    [Parameter] public EventCallback<string> OnSelectedChanged { get; set; }

    /// <summary>
    /// Gets or sets the child content of the component
    /// </summary>
    [Parameter] public RenderFragment ChildContent { get; set; }

    /// <summary>
    /// Renders the component
    /// </summary>
    /// <param name="builder">the render tree builder</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-option-group");

        // The header row is emitted only when there is an icon, a title or value content. A Value
        // with none of these is not shown.
        bool hasIcon = !string.IsNullOrWhiteSpace(Icon);
        bool hasTitle = !string.IsNullOrWhiteSpace(Title);
        bool hasValueContent = ValueContent != null;
        if (hasIcon || hasTitle || hasValueContent)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "dialog-option-header");

            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "dialog-option-title");
            if (hasIcon)
            {
                builder.OpenElement(6, "i");
                builder.AddAttribute(7, "class", Icon);
                builder.CloseElement();
            }
            // Title and Description are rendered as given, without translation.
            builder.AddContent(8, Title);
            builder.CloseElement();

            // ValueContent takes precedence over Value when both are set.
            if (ValueContent != null)
            {
                builder.OpenElement(9, "span");
                builder.AddAttribute(10, "class", "dialog-option-value");
                builder.AddContent(11, ValueContent);
                builder.CloseElement();
            }
            else if (!string.IsNullOrWhiteSpace(Value))
            {
                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", "dialog-option-value");
                builder.AddContent(14, Value);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(Description))
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "dialog-option-description");
            builder.AddContent(17, Description);
            builder.CloseElement();
        }

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "dialog-option-body");
        // Any non-null Items replaces ChildContent with the button row, even an empty sequence.
        if (Items != null)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "dialog-option-buttons");
            foreach (var item in Items)
            {
                // When SelectedItem is null, the first item shows as active. Items is enumerated
                // again for every item. Every item equal to SelectedItem is marked, so duplicate
                // strings are all highlighted.
                bool active = SelectedItem == item || (SelectedItem == null && item == Items.FirstOrDefault());
                builder.OpenElement(22, "button");
                builder.AddAttribute(23, "type", "button");
                builder.AddAttribute(24, "class", "dialog-option-button " + (active ? "active" : ""));
                // A click only reports the item. The highlight moves only when the host passes the
                // new SelectedItem back. Each lambda captures its own foreach item.
                builder.AddAttribute(25, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelectedChanged.InvokeAsync(item)));
                builder.AddContent(26, item);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(27, ChildContent);
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
