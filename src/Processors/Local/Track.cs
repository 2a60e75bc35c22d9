namespace PelreZo.Flux.Processors.Local;

/// <summary>
/// One output stream of a video conversion: builds the ffmpeg arguments that map and encode it
/// </summary>
public abstract class Track
{
    /// <summary>
    /// Builds the ffmpeg arguments for this track
    /// </summary>
    public abstract List<string> Build();
}

/// <summary>
/// The tracks a video conversion writes; WantedTracks holds them all in processing order
/// </summary>
public record TrackCollection(
    VideoTrack? Video,
    List<AudioTrack> Audio,
    List<SubtitleTrack> Subtitle,
    List<ImageTrack> Image,
    List<Track> WantedTracks,
    bool HasChapters);
