/*
 * Shows the chosen output folder in a read-only field, next to a button that opens the folder
 * picker. Once a folder is set, a second button appears that clears it. The picker and the clear
 * button both go through Set, which stores the value and reports it through ValueChanged. The
 * field cannot be typed into, so these two buttons are the only ways the value changes.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace PelreZo.Flux.Gui.Components.DialogOptions;

/// <summary>
/// The output folder: empty means beside each source file; the button picks a folder
/// </summary>
public class OptionPath : ComponentBase
{
    [Inject] private IFileDialogService FileDialogService { get; set; } = null!;

    [Parameter] public string Value { get; set; } = string.Empty;
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    /// <summary>Shows the path field even while no folder is chosen</summary>
    [Parameter] public bool AlwaysShowPath { get; set; }

    private async Task Pick()
    {
        // The current value is passed to the picker as its starting folder.
        var folder = await FileDialogService.ShowFolderSelectDialogAsync(Translater.Instant("Dialog.SelectOutputFolder"), Value);
        // A blank result, such as a picker closed without a choice, leaves the current folder
        // untouched.
        if (string.IsNullOrWhiteSpace(folder))
            return;
        await Set(folder);
    }

    private async Task Set(string folder)
    {
        Value = folder;
        await ValueChanged.InvokeAsync(Value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-option-group");
        builder.OpenRegion(2);
        OptionHeader.Render(builder, "fas fa-folder", "Dialog.SelectOutputFolder");
        builder.CloseRegion();
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "dialog-option-body");
        // With no folder set and AlwaysShowPath false, only the picker button is shown.
        if (AlwaysShowPath || !string.IsNullOrWhiteSpace(Value))
        {
            builder.OpenElement(5, "input");
            builder.AddAttribute(6, "class", "form-control");
            builder.AddAttribute(7, "readonly", true);
            builder.AddAttribute(8, "value", Value);
            builder.CloseElement();
        }
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", "btn btn-select-folder");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Pick));
        builder.AddContent(13, "…");
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(Value))
        {
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "btn btn-clear-folder");
            // Clearing stores an empty string, not null, and the clear button then disappears on
            // the next render.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Set(string.Empty)));
            builder.AddContent(18, "×");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
