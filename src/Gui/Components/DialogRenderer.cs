using Microsoft.AspNetCore.Components.Rendering;

namespace PelreZo.Flux.Gui.Components;

/// <summary>
/// Shows the open dialogs of the DialogService, newest last
/// </summary>
public class DialogRenderer : ComponentBase, IDisposable
{
    [Inject] private IDialogService DialogService { get; set; } = null!;

    protected override void OnInitialized() => DialogService.OnDialogsChanged += Refresh;

    private void Refresh() => InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var wrapper in DialogService.GetActiveDialogs())
        {
            builder.OpenComponent(0, wrapper.Type);
            builder.SetKey(wrapper);
            builder.AddComponentParameter(1, "TaskCompletionSource", wrapper.TaskCompletionSource);
            builder.AddComponentParameter(2, "Options", wrapper.Options);
            builder.AddComponentParameter(3, "Wrapper", wrapper);
            builder.AddComponentReferenceCapture(4, instance => wrapper.Instance = instance);
            builder.CloseComponent();
        }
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
        {
            builder.OpenComponent(0, wrapper.Type);
            builder.SetKey(wrapper);
            builder.AddComponentParameter(1, "TaskCompletionSource", wrapper.TaskCompletionSource);
            builder.AddComponentParameter(2, "Options", wrapper.Options);
            builder.AddComponentParameter(3, "Wrapper", wrapper);
            builder.AddComponentReferenceCapture(4, instance => wrapper.Instance = instance);
            builder.CloseComponent();
        }
    }

    public void Dispose() => ModalService.OnModalsChanged -= Refresh;
}
