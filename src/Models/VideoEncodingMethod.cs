namespace PelreZo.Flux.Models;

/// <summary>
/// Represents the method used to encode video files.
/// </summary>
public enum VideoEncodingMethod
{
    /// <summary>
    /// Encode using constant quality mode (CRF).
    /// </summary>
    Quality,
    
    /// <summary>
    /// Encode using target bitrate mode.
    /// </summary>
    Bitrate,
    
    /// <summary>
    /// Optimized encoding mode that automatically determines the best encoding approach,
    /// such as choosing between software and hardware encoding based on hardware capabilities.
    /// </summary>
    Optimized
}
