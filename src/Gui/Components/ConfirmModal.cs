/*
 * Renders a yes/no question as a modal and reports the answer through the TaskCompletionSource it
 * is given as a parameter. Yes completes that task with true and No with false. Close also gives
 * false, while Cancel cancels the task instead. Options must be a ConfirmModalOptions: its title
 * and message go through the translator, and its DefaultValue decides which button is highlighted.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace PelreZo.Flux.Gui.Components;

/// <summary>
/// Asks a yes/no question; the result is true for yes
/// </summary>
public class ConfirmModal : ComponentBase, IModal
{
    [Parameter] public TaskCompletionSource<object> TaskCompletionSource { get; set; } = null!;
    [Parameter] public IModalOptions Options { get; set; } = null!;
    [Parameter] public ModalWrapper Wrapper { get; set; } = null!;

    public void Close() => TaskCompletionSource.TrySetResult(false);

    public void Cancel() => TaskCompletionSource.TrySetCanceled();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The cast throws if any other options type is passed in.
        var options = (ConfirmModalOptions)Options;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal confirm-modal");
        builder.OpenElement(4, "h3");
        builder.AddContent(5, Translater.TranslateIfNeeded(options.Title));
        builder.CloseElement();
        builder.OpenElement(6, "p");
        builder.AddContent(7, Translater.TranslateIfNeeded(options.Message));
        builder.CloseElement();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-buttons");
        // Each button gets its own base sequence, 10 or 20, and uses the next three numbers after
        // it, so the two buttons never share sequence numbers.
        foreach (var (answer, label, sequence) in new[] { (true, "Labels.Yes", 10), (false, "Labels.No", 20) })
        {
            builder.OpenElement(sequence, "button");
            // With DefaultValue true only the Yes button gets btn-primary; with false only the No
            // button does.
            builder.AddAttribute(sequence + 1, "class", "btn" + (answer == options.DefaultValue ? " btn-primary" : ""));
            // TrySetResult succeeds only once, so clicks after the task has completed change
            // nothing.
            builder.AddAttribute(sequence + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TaskCompletionSource.TrySetResult(answer)));
            builder.AddContent(sequence + 3, Translater.Instant(label));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>
/// The question a ConfirmModal asks
/// </summary>
public class ConfirmModalOptions : IModalOptions
{
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool DefaultValue { get; set; } = true;
}
