using System.Threading.Tasks;
using PelreZo.Flux.Gui.Components;
using Microsoft.AspNetCore.Components;

namespace PelreZo.Flux.Gui.Services;

/// <summary>
/// An individual modal
/// </summary>
public interface IModal : IComponent
{
    /// <summary>
    /// Gets the task completion source
    /// </summary>
    TaskCompletionSource<object> TaskCompletionSource { get; set; }

    /// <summary>
    /// Gets the options for the modal
    /// </summary>
    IModalOptions Options { get; set; }

    /// <summary>
    /// Closes the modal
    /// </summary>
    void Close();

    /// <summary>
    /// Cancels the modal
    /// </summary>
    void Cancel();

    /// <summary>
    /// Sets the modal wrapper
    /// </summary>
    ModalWrapper Wrapper { get; set; }
}

/// <summary>
/// Modal service
/// </summary>
public interface IModalService
{
    /// <summary>
    /// Shows a modal
    /// </summary>
    /// <typeparam name="T">The type of modal</typeparam>
    /// <typeparam name="U">The result type of the modal</typeparam>
    /// <param name="options">The options for the modal</param>
    /// <returns>the results of the modal</returns>
    Task<Result<U>> ShowModal<T, U>(IModalOptions options) where T : IModal, new();

    /// <summary>
    /// Shows a modal
    /// </summary>
    /// <typeparam name="T">The type of modal</typeparam>
    /// <param name="options">The options for the modal</param>
    /// <returns>the results of the modal</returns>
    Task ShowModal<T>(IModalOptions options) where T : IModal, new();

    /// <summary>
    /// Shows a confirmation modal
    /// </summary>
    /// <param name="title">The title of the modal</param>
    /// <param name="message">The message of the confirmation modal</param>
    /// <returns>True if the user confirms, false if the usr does not</returns>
    Task<bool> Confirm(string title, string message, bool defaultValue = true);

    /// <summary>
    /// Gets the active modal
    /// </summary>
    /// <returns>the active modal</returns>
    List<ModalWrapper> GetActiveModals();

    /// <summary>
    /// Event that is fired when the modals change
    /// </summary>
    event Action OnModalsChanged;
}

/// <summary>
/// Marks the options a modal is opened with
/// </summary>
public interface IModalOptions
{
}

/// <summary>
/// Keeps the open modals; ModalRenderer shows them, newest on top
/// </summary>
public class ModalService : IModalService
{
    private readonly List<ModalWrapper> activeModals = new();

    /// <inheritdoc />
    public event Action? OnModalsChanged;

    /// <inheritdoc />
    public async Task<Result<U>> ShowModal<T, U>(IModalOptions options) where T : IModal, new()
    {
        try
        {
            var result = await Open<T>(options);
            return (U)result!;
        }
        catch (Exception ex)
        {
            // A cancelled modal arrives here too, since awaiting a cancelled task throws.
            return Result<U>.Fail(ex is TaskCanceledException ? "Canceled" : ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task ShowModal<T>(IModalOptions options) where T : IModal, new()
    {
        try
        {
            await Open<T>(options);
        }
        catch (Exception)
        {
            // The modal is removed either way
        }
    }

    /// <inheritdoc />
    public async Task<bool> Confirm(string title, string message, bool defaultValue = true)
    {
        var result = await ShowModal<ConfirmModal, bool>(new ConfirmModalOptions { Title = title, Message = message, DefaultValue = defaultValue });
        return !result.IsFailed && result.Value;
    }

    /// <inheritdoc />
    public List<ModalWrapper> GetActiveModals() => activeModals.ToList();

    private async Task<object?> Open<T>(IModalOptions options)
    {
        var wrapper = new ModalWrapper { Type = typeof(T), Options = options, TaskCompletionSource = new TaskCompletionSource<object?>() };
        activeModals.Add(wrapper);
        OnModalsChanged?.Invoke();
        try
        {
            return await wrapper.TaskCompletionSource.Task;
        }
        finally
        {
            activeModals.Remove(wrapper);
            OnModalsChanged?.Invoke();
        }
    }
}
