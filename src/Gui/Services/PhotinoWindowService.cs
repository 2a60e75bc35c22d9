using Photino.NET;

namespace PelreZo.Flux.Gui.Services;

/// <summary>
/// Holds the main window, which Program sets, and opens child windows of it
/// </summary>
public class PhotinoWindowService : IPhotinoWindowService
{
    /// <inheritdoc />
    public PhotinoWindow? MainWindow { get; set; }

    /// <inheritdoc />
    public PhotinoWindow CreateChildWindow(string title, int width, int height)
        => new PhotinoWindow(MainWindow).SetTitle(title).SetSize(width, height);
}
