namespace PelreZo.Flux.Gui.Services;

/// <summary>
/// Service to show message notifications in the UI.
/// </summary>
public class MessageService
{
    private readonly IModalService modalService;
    /// <summary>
    /// Initializes a new instance of the <see cref="MessageService"/> class.
    /// </summary>
    /// <param name="modalService">The modal service</param>
    public MessageService(IModalService modalService)
    {
        this.modalService = modalService;
    }
    

    /// <summary>
    /// Shows a confirmation dialog to the user.
    /// </summary>
    /// <param name="title">The title of the confirmation dialog.</param>
    /// <param name="message">The message to display in the confirmation dialog.</param>
    /// <param name="defaultValue">The default value for the confirmation dialog.</param>
    /// <returns>A task representing the asynchronous operation, with a boolean result indicating the user's choice.</returns>
    public async Task<bool> Confirm(string title, string message, bool defaultValue = true)
        => await modalService.Confirm(title, message, defaultValue);
}
