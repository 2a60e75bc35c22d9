namespace PelreZo.Flux.Models;

/// <summary>
/// Represents a video file for processing
/// </summary>
public class VideoFluxFile : FluxFile
{
    /// <inheritdoc />
    public override MediaType Type => MediaType.Video;
    
    /// <summary>
    /// Gets or sets the video-specific processing options
    /// </summary>
    public VideoProcessOptions? ProcessingOptions { get; set; }
}
