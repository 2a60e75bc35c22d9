using PelreZo.Shared.Models.FormulaData;

namespace PelreZo.Flux.Gui.Components.ConversionDialogs;

/// <summary>
/// Result returned from the audio conversion dialog
/// </summary>
public class AudioConversionDialogResult
{
    /// <summary>
    /// Gets or sets whether to use the local PelreZo processors
    /// </summary>
    public bool LocalProcessing { get; set; }

    /// <summary>
    /// Gets or sets the audio conversion options selected in the dialog
    /// </summary>
    public AudioFormulaData Options { get; set; } = null!;

    /// <summary>
    /// Gets or sets whether to replace the original file
    /// </summary>
    public bool ReplaceExisting { get; set; }

    /// <summary>
    /// Gets or sets the destination directory path.
    /// When null or empty, the output replaces the original file (overrides ReplaceExisting).
    /// </summary>
    public string DestinationPath { get; set; }

    /// <summary>
    /// Gets or sets the output file extension for conversion
    /// </summary>
    public string? Extension { get; set; }
    
    /// <summary>
    /// Gets or sets the rename format to be applied to the output files.
    /// Maybe null if renaming is disabled
    /// This may be a user defined format or a format defined in the formatter
    /// </summary>
    public string? RenameFormat { get; set; }
}
