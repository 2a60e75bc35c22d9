/*
 * Writes the shared header markup straight into a caller's render tree. Callers wrap each call in
 * OpenRegion/CloseRegion so that its sequence numbers 0 to 6 stay separate from their own.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace PelreZo.Flux.Gui.Components.DialogOptions;

/// <summary>
/// The header row the option components share: icon and translated title
/// </summary>
internal static class OptionHeader
{
    public static void Render(RenderTreeBuilder builder, string icon, string title)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-option-header");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "dialog-option-title");
        // A blank or whitespace icon leaves out the i element altogether, so only the title is
        // shown.
        if (!string.IsNullOrWhiteSpace(icon))
        {
            builder.OpenElement(4, "i");
            builder.AddAttribute(5, "class", icon);
            builder.CloseElement();
        }
        builder.AddContent(6, Translater.TranslateIfNeeded(title));
        builder.CloseElement();
        builder.CloseElement();
    }
}
