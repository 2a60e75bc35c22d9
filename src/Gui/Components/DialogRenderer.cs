/*
 * Keeps the open dialogs and the open modals on screen. Each renderer subscribes to its service's
 * change event on init, re-renders whenever that event fires and unsubscribes on dispose. Both
 * render every wrapper through the shared Open helper. Open creates the wrapper's component type,
 * passes it the completion source, options and wrapper, and stores the created instance back on
 * the wrapper.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace PelreZo.Flux.Gui.Components;

/// <summary>
/// Shows the open dialogs of the DialogService, newest last
/// </summary>
public class DialogRenderer : ComponentBase, IDisposable
{
    [Inject] private IDialogService DialogService { get; set; } = null!;

    /// <summary>
    /// Dispose removes this handler again; without that, the service would keep the component alive
    /// and call it after it has left the page.
    /// </summary>
    protected override void OnInitialized() => DialogService.OnDialogsChanged += Refresh;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, so the event may be raised
    /// from any thread.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var wrapper in DialogService.GetActiveDialogs())
            Open(builder, wrapper, wrapper.Type, wrapper.TaskCompletionSource, wrapper.Options, instance => wrapper.Instance = instance);
    }

    /// <summary>
    /// Renders one open dialog or modal with the parameters every IDialog and IModal takes
    /// </summary>
    internal static void Open(RenderTreeBuilder builder, object wrapper, Type type, object completion, object options, Action<object> capture)
    {
        builder.OpenComponent(0, type);
        // Keying by wrapper ties each component to its own dialog, so closing one in the middle of
        // the list does not hand its state to the next one.
        builder.SetKey(wrapper);
        builder.AddComponentParameter(1, "TaskCompletionSource", completion);
        builder.AddComponentParameter(2, "Options", options);
        builder.AddComponentParameter(3, "Wrapper", wrapper);
        // The capture runs once the component exists, and gives the caller the live instance.
        builder.AddComponentReferenceCapture(4, capture);
        builder.CloseComponent();
    }

    public void Dispose() => DialogService.OnDialogsChanged -= Refresh;
}

/// <summary>
/// Shows the open modals of the ModalService, newest last
/// </summary>
public class ModalRenderer : ComponentBase, IDisposable
{
    [Inject] private IModalService ModalService { get; set; } = null!;

    protected override void OnInitialized() => ModalService.OnModalsChanged += Refresh;

    private void Refresh() => InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var wrapper in ModalService.GetActiveModals())
            DialogRenderer.Open(builder, wrapper, wrapper.Type, wrapper.TaskCompletionSource, wrapper.Options, instance => wrapper.Instance = instance);
    }

    public void Dispose() => ModalService.OnModalsChanged -= Refresh;
}
