using PelreZo.Shared.Models.FormulaData;

namespace PelreZo.Flux.Models;

/// <summary>
/// Represents an image file for processing
/// </summary>
public class ImageFluxFile : FluxFile
{
    /// <inheritdoc />
    public override MediaType Type => MediaType.Image;
    
    /// <summary>
    /// Gets or sets the image-specific processing options
    /// </summary>
    public ImageFormulaData? ProcessingOptions { get; set; }
}
