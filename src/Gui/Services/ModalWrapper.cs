using PelreZo.Flux.Services;
using PelreZo.Flux.Services.Remote;
using Microsoft.AspNetCore.Components;

namespace PelreZo.Flux.Gui.Services;

/// <summary>
/// A wrapper for a modal
/// </summary>
public class ModalWrapper
{
    /// <summary>
    /// Gets or sets the modal type
    /// </summary>
    public Type Type { get; set; } = null!;
    /// <summary>
    /// Gets or sets the modal options
    /// </summary>
    public IModalOptions Options { get; set; } = null!;
    /// <summary>
    /// Gets or sets the modal instance
    /// </summary>
    public object? Instance { get; set; }
    /// <summary>
    /// Gets or sets the task completion source
    /// </summary>
    public TaskCompletionSource<object?> TaskCompletionSource { get; set; } = null!;

    /// <summary>
    /// Closes the modal
    /// </summary>
    public void Close()
        => TaskCompletionSource.TrySetResult(null);

    /// <summary>
    /// Cancels the modal.  The task will return a status of canceled
    /// </summary>
    public void Cancel()
        => TaskCompletionSource.TrySetCanceled();

    /// <summary>
    /// Attaches a render handle
    /// </summary>
    /// <param name="renderHandle">The render handle</param>
    public void Attach(RenderHandle renderHandle)
    {
    }

    /// <summary>
    /// Sets the parameters of the async wrapper
    /// </summary>
    /// <param name="parameters">The parameters</param>
    /// <returns>A task to await</returns>
    public Task SetParametersAsync(ParameterView parameters)
        => Task.CompletedTask;
}
