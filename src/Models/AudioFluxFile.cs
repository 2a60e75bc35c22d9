using PelreZo.Shared.Models.FormulaData;

namespace PelreZo.Flux.Models;

/// <summary>
/// Represents an audio file for processing
/// </summary>
public class AudioFluxFile : FluxFile
{
    /// <inheritdoc />
    public override MediaType Type => MediaType.Audio;
    
    /// <summary>
    /// Gets or sets the audio-specific processing options
    /// </summary>
    public AudioFormulaData? ProcessingOptions { get; set; }
}
