using System;

namespace PelreZo.Flux.Models;

/// <summary>
/// Flags enum representing the types of subtitle tracks.
/// </summary>
[Flags]
public enum SubtitleType
{
    /// <summary>
    /// Standard subtitle track
    /// </summary>
    Standard = 1,
    
    /// <summary>
    /// Forced subtitle track, usually burned-in to a video or image
    /// </summary>
    Forced = 2,
    
    /// <summary>
    /// Subtitle track designed for the deaf or hard-of-hearing
    /// </summary>
    Sdh = 4,
}
