using PelreZo.Flux.Models;

namespace PelreZo.Flux.Gui.Components.ConversionDialogs;

/// <summary>
/// Result returned from the video conversion dialog
/// </summary>
public class VideoConversionDialogResult
{
    /// <summary>
    /// Gets or sets a value indicating whether to process files locally
    /// </summary>
    public bool LocalProcessing { get; set; }
    
    /// <summary>
    /// Gets or sets the video processing options
    /// </summary>
    public VideoProcessOptions? Options { get; set; }
    
    /// <summary>
    /// Gets or sets a value indicating whether to replace existing files
    /// </summary>
    public bool ReplaceExisting { get; set; }
    
    /// <summary>
    /// Gets or sets the destination path for converted files (override)
    /// </summary>
    public string? DestinationPath { get; set; }
    
    /// <summary>
    /// Gets or sets the rename format to apply to output filenames
    /// </summary>
    public string? RenameFormat { get; set; }
}
