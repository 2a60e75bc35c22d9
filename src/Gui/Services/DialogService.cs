using PelreZo.Flux.Services;
using PelreZo.Flux.Services.Remote;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace PelreZo.Flux.Gui.Services;

/// <summary>
/// Dialog service
/// </summary>
public class DialogService : IDialogService, IAsyncDisposable
{
    private readonly IJSRuntime jsRuntime;
    private DotNetObjectReference<DialogService>? dotNetRef;
    private readonly FileDropService fileDropService;
    
    /// <summary>
    /// Occurs when the dialog manager has changd
    /// </summary>
    public event Action? OnDialogsChanged;
    
    /// <summary>
    /// Initializes a new instance of the <see cref="DialogService"/> class.
    /// </summary>
    /// <param name="jsRuntime">The JS runtime.</param>
    public DialogService(IJSRuntime jsRuntime, FileDropService fileDropService)
    {
        this.jsRuntime = jsRuntime;
        this.fileDropService = fileDropService;
        // The reference lets the script call OnEscapePressed on this instance. The call is not
        // awaited, so the constructor does not wait for the handler to be set.
        this.dotNetRef = DotNetObjectReference.Create(this);
        jsRuntime.InvokeVoidAsync("ff.modalServiceHandleEscape", dotNetRef);
    }

    private readonly List<DialogWrapper> activeDialogs = new();
    

    /// <inheritdoc />
    public async Task<Result<V>> ShowDialog<T, V>(IDialogOptions options) where T : IDialog, new()
    {
        // The task completes when the dialog closes, is canceled or sets a result through its
        // wrapper.
        var tcs = new TaskCompletionSource<object?>();
        var wrapper = new DialogWrapper
        {
            Type = typeof(T),
            Options = options,
            TaskCompletionSource = tcs
        };

        this.activeDialogs.Add(wrapper);
        // Listeners are notified after adding so the host renders the new dialog.
        OnDialogsChanged?.Invoke();

        // File drops are blocked while this dialog is open.
        this.fileDropService.AllowDrop = false;
        try
        {
            var result = await wrapper.TaskCompletionSource.Task;
            if (wrapper.TaskCompletionSource.Task.Status == TaskStatus.Canceled)
                return Result<V>.Fail("Canceled");
            
            // A result of the wrong type, or null for a value-type V, throws here and is returned
            // as a failure by the catch.
            return (V)result!;
        }
        catch (Exception ex)
        {
            // A canceled dialog also arrives here, since awaiting a canceled task throws.
            return Result<V>.Fail(ex.Message);
        }
        finally
        {
            this.activeDialogs.Remove(wrapper);
            OnDialogsChanged?.Invoke();
            // Drops are re-enabled only once no dialog remains, so nested dialogs keep them off
            // until the last one closes.
            this.fileDropService.AllowDrop = this.activeDialogs.Count == 0;
        }
    }

    /// <inheritdoc />
    public async Task ShowDialog<T>(IDialogOptions options) where T : IDialog, new()
    {
        var tcs = new TaskCompletionSource<object?>();
        var wrapper = new DialogWrapper
        {
            Type = typeof(T),
            Options = options,
            TaskCompletionSource = tcs
        };

        this.activeDialogs.Add(wrapper);
        OnDialogsChanged?.Invoke();
        try
        {
            // Cancellation and errors are swallowed so the dialog is always removed and the caller
            // simply resumes.
            await wrapper.TaskCompletionSource.Task;
        }
        catch (Exception)
        {
            // continue we must remove the dialog
        }
        finally
        {
            this.activeDialogs.Remove(wrapper);
            OnDialogsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Gets the active dialogs
    /// </summary>
    /// <returns>A list of active dialogs</returns>
    public List<DialogWrapper> GetActiveDialogs()
        => this.activeDialogs.ToList();
    
    /// <summary>
    /// Handler for when the escape key is pressed
    /// </summary>
    [JSInvokable]
    public void OnEscapePressed()
    {
        if (activeDialogs.Count == 0)
            return;
        
        // close the most recently opened dialog
        var lastDialog = activeDialogs[^1];
        
        // A dialog instance that implements IDialog cancels itself. Otherwise the wrapper's task
        // is canceled directly.
        if(lastDialog.Instance is IDialog dialog)
            dialog.Cancel();
        else
            lastDialog.Cancel();
    }


    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        this.dotNetRef?.Dispose();
        return ValueTask.CompletedTask;
    }
}


/// <summary>
/// Wrapper class to hold dialog information
/// </summary>
public class DialogWrapper
{
    /// <summary>
    /// Gets or sets the dialog type
    /// </summary>
    public Type Type { get; set; } = null!;
    /// <summary>
    /// Gets or sets the options for the dialog
    /// </summary>
    public IDialogOptions Options { get; set; } = null!;
    /// <summary>
    /// Gets or sets the dialog instance
    /// </summary>
    public object? Instance { get; set; }
    /// <summary>
    /// Gets or sets the task completion source for the dialog
    /// </summary>
    public TaskCompletionSource<object?> TaskCompletionSource { get; set; } = null!;

    /// <summary>
    /// Closes the dialog
    /// </summary>
    public void Close()
        => TaskCompletionSource.TrySetResult(null);

    /// <summary>
    /// Cancels the dialog.  The task will return a status of canceled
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
    /// Sets the parameters asynchronously
    /// </summary>
    /// <param name="parameters">The parameters</param>
    /// <returns>A task to await</returns>
    public Task SetParametersAsync(ParameterView parameters)
        => Task.CompletedTask;
}
