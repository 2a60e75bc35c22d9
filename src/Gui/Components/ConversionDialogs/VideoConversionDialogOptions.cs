using PelreZo.Flux.Gui.Services;

namespace PelreZo.Flux.Gui.Components.ConversionDialogs;

/// <summary>
/// Configuration options for the video conversion dialog
/// </summary>
public class VideoConversionDialogOptions : IDialogOptions
{
    /// <summary>
    /// Gets or sets the initial folder path to start browsing from
    /// </summary>
    public string? StartPath { get; set; }
    
    /// <summary>
    /// Gets or sets the destination path for converted files
    /// </summary>
    public string? DestinationPath { get; set; }
    
    /// <summary>
    /// Gets or sets the number of selected files
    /// </summary>
    public int FileCount { get; set; }
    
    /// <summary>
    /// Gets or sets the default name for rename format (first file name without extension)
    /// </summary>
    public string? DefaultName { get; set; }
}
