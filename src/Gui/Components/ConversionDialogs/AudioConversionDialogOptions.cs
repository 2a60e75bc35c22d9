using PelreZo.Flux.Gui.Services;

namespace PelreZo.Flux.Gui.Components.ConversionDialogs;

/// <summary>
/// Options for the audio conversion dialog
/// </summary>
public class AudioConversionDialogOptions : IDialogOptions
{
    /// <summary>
    /// Read into the dialog's StartPath when these options are supplied.
    /// </summary>
    public string StartPath { get; set; }
    /// <summary>
    /// Gets or sets the destination directory path pre-filled in the dialog.
    /// When null or empty, the output replaces the original file.
    /// </summary>
    public string DestinationPath { get; set; }

    public int FileCount { get; set; }
    
    
    public string DefaultName { get; set; }
}
