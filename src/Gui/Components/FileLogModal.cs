/*
 * Shows a title and a log text in a modal with a single OK button. OK calls Close, which completes
 * the task with null; Cancel cancels the task instead. Options must be a FileLogModalOptions, or
 * the cast during rendering throws.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace PelreZo.Flux.Gui.Components;

/// <summary>
/// Shows one file's log
/// </summary>
public class FileLogModal : ComponentBase, IModal
{
    [Parameter] public TaskCompletionSource<object> TaskCompletionSource { get; set; } = null!;
    [Parameter] public IModalOptions Options { get; set; } = null!;
    [Parameter] public ModalWrapper Wrapper { get; set; } = null!;

    public void Close() => TaskCompletionSource.TrySetResult(null!);

    public void Cancel() => TaskCompletionSource.TrySetCanceled();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var options = (FileLogModalOptions)Options;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal file-log-modal");
        builder.OpenElement(4, "h3");
        // The title and the log are shown as given, without going through the translator.
        builder.AddContent(5, options.Title);
        builder.CloseElement();
        // A pre element keeps the log's line breaks and spacing as they are.
        builder.OpenElement(6, "pre");
        builder.AddAttribute(7, "class", "log-view");
        builder.AddContent(8, options.Log);
        builder.CloseElement();
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "modal-buttons");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "class", "btn btn-primary");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        // The button text is fixed and is not translated.
        builder.AddContent(14, "OK");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>
/// The log a FileLogModal shows
/// </summary>
public class FileLogModalOptions : IModalOptions
{
    public string Title { get; set; } = string.Empty;
    public string Log { get; set; } = string.Empty;
}
