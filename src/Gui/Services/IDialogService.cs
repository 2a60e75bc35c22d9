using System.Threading.Tasks;
using PelreZo.Flux.Gui.Components;
using Microsoft.AspNetCore.Components;

namespace PelreZo.Flux.Gui.Services;

/// <summary>
/// Interface for an individual dialog component
/// </summary>
public interface IDialog : IComponent
{
    /// <summary>
    /// Gets the task completion source
    /// </summary>
    TaskCompletionSource<object> TaskCompletionSource { get; set; }

    /// <summary>
    /// Gets the dialog options
    /// </summary>
    IDialogOptions Options { get; set; }

    /// <summary>
    /// Closes the dialog
    /// </summary>
    void Close();

    /// <summary>
    /// Cancels the dialog
    /// </summary>
    void Cancel();

    /// <summary>
    /// Sets the dialog wrapper
    /// </summary>
    DialogWrapper Wrapper { get; set; }
}

/// <summary>
/// Dialog service
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// Shows a dialog
    /// </summary>
    /// <typeparam name="T">The type of dialog</typeparam>
    /// <typeparam name="U">The result type of the dialog</typeparam>
    /// <param name="options">The options for the modal</param>
    /// <returns>the results of the dialogo</returns>
    Task<Result<U>> ShowDialog<T, U>(IDialogOptions options) where T : IDialog, new();

    /// <summary>
    /// Shows a dialog
    /// </summary>
    /// <typeparam name="T">The type of dialog</typeparam>
    /// <param name="options">The options for the dialog</param>
    /// <returns>the results of the dialog</returns>
    Task ShowDialog<T>(IDialogOptions options) where T : IDialog, new();

    /// <summary>
    /// Gets the active dialogs
    /// </summary>
    /// <returns>a list of the active dialogs</returns>
    List<DialogWrapper> GetActiveDialogs();

    /// <summary>
    /// Event that is fired when the dialogs change
    /// </summary>
    event Action OnDialogsChanged;
}

/// <summary>
/// Marks the options a dialog is opened with
/// </summary>
public interface IDialogOptions
{
}
