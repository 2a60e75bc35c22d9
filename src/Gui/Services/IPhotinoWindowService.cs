using Photino.NET;

namespace PelreZo.Flux.Gui.Services;

/// <summary>
/// Service for managing Photino window instances
/// </summary>
public interface IPhotinoWindowService
{
    /// <summary>
    /// Gets or sets the main window (from Program.cs)
    /// </summary>
    PhotinoWindow? MainWindow { get; set; }
    
    /// <summary>
    /// Creates a new child window
    /// </summary>
    /// <param name="title">The title of the window</param>
    /// <param name="width">The width of the window</param>
    /// <param name="height">The height of the window</param>
    /// <returns>The created PhotinoWindow instance</returns>
    PhotinoWindow CreateChildWindow(string title, int width, int height);
}
