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
