/*
 * Shows a full-window drop prompt while files are dragged over the window. FileDropService's
 * drag-over and drag-leave events toggle the Visible flag through the renderer's dispatcher and
 * trigger a re-render, and BuildRenderTree emits the fixed overlay markup only while that flag is
 * set. Dispose removes both subscriptions.
 */
using PelreZo.Flux.Services;
using PelreZo.Flux.Services.Remote;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PelreZo.Flux.Gui.Components;

/// <summary>
/// Overlay shown while files are dragged over the window
/// </summary>
public class DragOverIndicator : ComponentBase, IDisposable
{
    /// <summary>
    /// Starts false, so nothing is rendered until the first drag-over event.
    /// </summary>
    private bool Visible;

    [Inject] private FileDropService _fileDropService { get; set; } = null!;

    /// <summary>
    /// Called when the component has been initialized
    /// </summary>
    protected override void OnInitialized()
    {
        _fileDropService.OnDragOver += OnDragOver;
        _fileDropService.OnDragLeave += OnDragLeave;
    }

    private void OnDragOver()
    {
        // InvokeAsync runs the update on the renderer's dispatcher, because the service may raise
        // the event from another thread.
        _ = InvokeAsync(async () =>
        {
            Visible = true;
            StateHasChanged();
        });
    }

    private void OnDragLeave()
    {
        _ = InvokeAsync(async () =>
        {
            Visible = false;
            StateHasChanged();
        });
    }


    /// <summary>
    /// Unsubscribes from the file drop events
    /// </summary>
    public void Dispose()
    {
        // Removing both handlers stops the service from calling into this component after
        // disposal.
        _fileDropService.OnDragOver -= OnDragOver;
        _fileDropService.OnDragLeave -= OnDragLeave;
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty render tree while hidden removes the overlay from the page completely.
        if (Visible == false)
            return;

        // The overlay is static markup, so each element carries the scoped CSS attribute directly
        // inside the string.
        builder.AddMarkupContent(0,
            "<div class=\"modal-overlay\" b-o2yc68x391>" +
                "<div class=\"drop-zone\" b-o2yc68x391>" +
                    "<div class=\"drop-icon\" b-o2yc68x391>" +
                        "<i class=\"far fa-folder-open\" b-o2yc68x391></i>\n" +
                        "<div class=\"drop-arrow\" b-o2yc68x391><i class=\"fas fa-arrow-down\" b-o2yc68x391></i></div>" +
                    "</div>\n" +
                    "<h2 b-o2yc68x391>Drop files to process</h2>\n" +
                    "<p b-o2yc68x391>Release to add them to the processing queue</p>" +
                "</div>" +
            "</div>");
    }

}
