namespace PelreZo.Flux.Models;

/// <summary>
/// Represents the detected media type of a file as determined by MediaInfo.
/// Used for accurate video type detection (DVD-Rip, Blu-ray, etc.) in addition to file extension.
/// </summary>
public enum MediaType
{
    /// <summary>
    /// Audio file (determined by MediaInfo General.Audio_Format_List).
    /// </summary>
    Audio,
    
    /// <summary>
    /// Image file (determined by MediaInfo General.Image_Format_List).
    /// </summary>
    Image,
    
    /// <summary>
    /// Video file (determined by MediaInfo General.Video_Format_List or Video.Format).
    /// </summary>
    Video
}
