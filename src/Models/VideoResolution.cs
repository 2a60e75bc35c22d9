using System.Text.Json.Serialization;

namespace PelreZo.Flux.Models;

/// <summary>
/// Represents video resolution options for video file processing.
/// </summary>
public enum VideoResolution
{
    /// <summary>
    /// Automatically determines the resolution based on input video.
    /// </summary>
    Automatic,
    
    /// <summary>
    /// Standard Definition (SD) resolution - 480p or 576p.
    /// </summary>
    Sd,
    
    /// <summary>
    /// High Definition 720p resolution - 1280x720 pixels.
    /// </summary>
    Hd720p,
    
    /// <summary>
    /// Full High Definition 1080p resolution - 1920x1080 pixels.
    /// </summary>
    FullHd1080p,
    
    /// <summary>
    /// Quad High Definition 1440p resolution - 2560x1440 pixels.
    /// </summary>
    Qhd1440p,
    
    /// <summary>
    /// Ultra High Definition 4K resolution - 3840x2160 pixels.
    /// </summary>
    Uhd4k
}
