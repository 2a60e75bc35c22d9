/*
 * Edits an image resize setting with a row of mode buttons and, unless the mode is Off, number
 * fields for width and height. Picking a mode reports it twice: alone through ModeChanged, then
 * together with the size through Changed. Editing a size reports only through Changed. All three
 * values are kept on the component, so every report carries the latest width, height and mode.
 */
using Microsoft.AspNetCore.Components.Rendering;
using PelreZo.Common;

namespace PelreZo.Flux.Gui.Components.DialogOptions;

/// <summary>
/// How an image is resized: the mode, and the box width and height unless the mode is Off
/// </summary>
public class OptionImageResize : ComponentBase
{
    /// <summary>The modes the converters carry out</summary>
    private static readonly ResizeMode[] Modes = [ResizeMode.Off, ResizeMode.Contain, ResizeMode.Cover, ResizeMode.Fill, ResizeMode.Pad];

    [Parameter] public ResizeMode Mode { get; set; }
    [Parameter] public EventCallback<ResizeMode> ModeChanged { get; set; }
    [Parameter] public int Width { get; set; }
    [Parameter] public int Height { get; set; }
    [Parameter] public EventCallback<(int, int, ResizeMode)> Changed { get; set; }

    private async Task SetMode(ResizeMode mode)
    {
        Mode = mode;
        await ModeChanged.InvokeAsync(mode);
        // ModeChanged runs first, then Changed with the full tuple, for example (1920, 1080,
        // Cover).
        await Changed.InvokeAsync((Width, Height, Mode));
    }

    private async Task SetSize(ChangeEventArgs e, bool width)
    {
        // Text that is not a whole number, or a value of zero or below, is dropped without any
        // report, and the stored size stays as it was.
        if (!int.TryParse(e.Value?.ToString(), out var size) || size <= 0)
            return;
        if (width)
            Width = size;
        else
            Height = size;
        await Changed.InvokeAsync((Width, Height, Mode));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-option-group image-resize");
        builder.OpenRegion(2);
        OptionHeader.Render(builder, "fas fa-expand", "Labels.Resize");
        builder.CloseRegion();
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "dialog-option-buttons");
        foreach (var mode in Modes)
        {
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "dialog-option-button " + (mode == Mode ? "active" : ""));
            // The lambda captures the loop's own mode variable, so each button sets its own mode.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(mode)));
            builder.AddContent(9, Translater.Instant($"Enums.ResizeMode.{mode}"));
            builder.CloseElement();
        }
        builder.CloseElement();
        // While the mode is Off, Width and Height keep their values and are only hidden.
        if (Mode != ResizeMode.Off)
        {
            // Base sequences 10 and 20, each followed by four more numbers, keep the sequence
            // numbers of the two fields apart.
            foreach (var (isWidth, size, sequence) in new[] { (true, Width, 10), (false, Height, 20) })
            {
                builder.OpenElement(sequence, "input");
                builder.AddAttribute(sequence + 1, "type", "number");
                builder.AddAttribute(sequence + 2, "class", "form-control resize-" + (isWidth ? "width" : "height"));
                builder.AddAttribute(sequence + 3, "value", size);
                builder.AddAttribute(sequence + 4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetSize(e, isWidth)));
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }
}
