/*
 * Combines an AudioFormatSelector with a free-text field that appears only while the selected
 * value is "Custom". Both values flow two ways. Each change is stored on the component first and
 * then reported through ValueChanged or CustomValueChanged, so a parent binding stays in step.
 * Extension is passed to the selector unchanged.
 */
using Microsoft.AspNetCore.Components.Rendering;
using PelreZo.Flux.Gui.Components.DialogOptions.Inputs;

namespace PelreZo.Flux.Gui.Components.DialogOptions;

/// <summary>
/// The rename pattern of converted audio, with a text field for a custom pattern
/// </summary>
public class OptionAudioRename : ComponentBase
{
    [Parameter] public string Extension { get; set; } = "mp3";
    [Parameter] public string Value { get; set; } = string.Empty;
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string CustomValue { get; set; } = string.Empty;
    [Parameter] public EventCallback<string> CustomValueChanged { get; set; }

    private async Task Select(string value)
    {
        // Storing the value before the callback lets this component re-render with the new choice
        // even if the parent does not pass it back.
        Value = value;
        await ValueChanged.InvokeAsync(value);
    }

    private async Task Type(ChangeEventArgs e)
    {
        // A null event value becomes an empty pattern.
        CustomValue = e.Value?.ToString() ?? string.Empty;
        await CustomValueChanged.InvokeAsync(CustomValue);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-option-group");
        builder.OpenComponent<AudioFormatSelector>(2);
        builder.AddComponentParameter(3, "Extension", Extension);
        builder.AddComponentParameter(4, "Value", Value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, Select));
        builder.CloseComponent();
        // Switching away from "Custom" hides the field but keeps CustomValue as it was.
        if (Value == "Custom")
        {
            builder.OpenElement(6, "input");
            builder.AddAttribute(7, "class", "form-control custom-input");
            builder.AddAttribute(8, "placeholder", "{AlbumArtist} - {Title}");
            builder.AddAttribute(9, "value", CustomValue);
            // onchange fires when the field is committed, for example on leaving it, not on every
            // keystroke.
            builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Type));
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
