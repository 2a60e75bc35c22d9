/*
 * Lists each variable from the VariableDialogOptions as a clickable row that shows its placeholder
 * and its example value. Clicking a row completes the task with the placeholder text. The Cancel
 * button cancels the task, and Close completes it with null, so a caller can tell a choice, a
 * close and a cancel apart.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace PelreZo.Flux.Gui.Components.Dialogs;

/// <summary>
/// Lists the variables a template may use, with an example value each; the chosen one comes back
/// as its placeholder, e.g. "{lang}"
/// </summary>
public class VariableDialog : ComponentBase, IModal
{
    [Parameter] public TaskCompletionSource<object> TaskCompletionSource { get; set; } = null!;
    [Parameter] public IModalOptions Options { get; set; } = null!;
    [Parameter] public ModalWrapper Wrapper { get; set; } = null!;

    public void Close() => TaskCompletionSource.TrySetResult(null!);

    public void Cancel() => TaskCompletionSource.TrySetCanceled();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A null dictionary is treated as empty, which leaves only the title and the Cancel
        // button.
        var variables = ((VariableDialogOptions)Options).Variables ?? new();
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal variable-dialog");
        builder.OpenElement(4, "h3");
        builder.AddContent(5, Translater.Instant("Labels.Variable"));
        builder.CloseElement();
        // Rows follow the dictionary's enumeration order.
        foreach (var (name, example) in variables)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "variable-item");
            // The name is wrapped in braces when clicked, so a variable named lang gives "{lang}".
            // TrySetResult succeeds only once, so later clicks change nothing.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TaskCompletionSource.TrySetResult("{" + name + "}")));
            builder.OpenElement(9, "code");
            builder.AddContent(10, "{" + name + "}");
            builder.CloseElement();
            // The example is turned into text after a single space; a null example shows as
            // nothing after the space.
            builder.AddContent(11, " " + example);
            builder.CloseElement();
        }
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "modal-buttons");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "btn");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(17, Translater.Instant("Labels.Cancel"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>
/// The variables a VariableDialog offers, by name, with example values
/// </summary>
public class VariableDialogOptions : IModalOptions
{
    public Dictionary<string, object> Variables { get; set; } = new();
}
