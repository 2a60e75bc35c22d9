using PelreZo.Common;
using PelreZo.Common.FlowModels;

namespace PelreZo.Shared.Models.FormulaData;

/// <summary>
/// Data describing the desired output of a video conversion.
/// </summary>
public class VideoFormulaData
{
    /// <summary>
    /// Gets or sets the lookup method used for the video.
    /// </summary>
    public VideoLookupMethod LookupMethod { get; set; }

    /// <summary>
    /// Whether to trim silence at the start and end of recordings.
    /// </summary>
    public bool TrimSilence { get; set; }

    /// <summary>
    /// Gets or sets the desired Container extension, e.g. mkv, mp4.
    /// </summary>
    public string Container { get; set; } = "mkv";

    /// <summary>
    /// Gets or sets the default language to set when no language is set on a track.
    /// </summary>
    public string DefaultLanguage { get; set; } = "eng";

    /// <summary>
    /// Gets or sets the target video settings.
    /// </summary>
    public VideoSettings Video { get; set; } = new();

    /// <summary>
    /// Gets or sets the target audio settings.
    /// </summary>
    public AudioSettings Audio { get; set; } = new();

    /// <summary>
    /// Gets or sets the target subtitle settings.
    /// </summary>
    public SubtitleSettings Subtitle { get; set; } = new();
}

/// <summary>
/// Video stream settings for a formula. Copying is off by default, so video is re-encoded unless
/// CopyVideo is set. Profiles starts empty rather than null, so callers can add to it without a
/// null check.
/// </summary>
public class VideoSettings
{
    /// <summary>
    /// Whether to copy the video stream without re-encoding.
    /// </summary>
    public bool CopyVideo { get; set; } = false;

    /// <summary>
    /// Gets or sets the list of video profiles.
    /// </summary>
    public List<VideoProfile> Profiles { get; set; } = new();
}

/// <summary>
/// Audio track settings for a formula. Copying is on by default, so audio streams pass through
/// unchanged unless CopyAudio is cleared. Empty DefaultTrack and DefaultTrackLanguage strings are
/// the unset state, so consumers must treat an empty value as "none chosen" rather than as a
/// language code.
/// </summary>
public class AudioSettings
{
    /// <summary>
    /// Whether to copy the audio streams without re-encoding.
    /// </summary>
    public bool CopyAudio { get; set; } = true;

    /// <summary>
    /// Whether to write the default language into audio streams with no language tag set.
    /// </summary>
    public bool SetMissingLanguages { get; set; } = true;

    /// <summary>
    /// Gets or sets the title format for newly-created audio tracks.
    /// </summary>
    public string TitleFormat { get; set; } = "{lang} ({codec}, {channels|channels})";

    /// <summary>
    /// Gets or sets the ordered list of audio profiles (one per desired output track).
    /// </summary>
    public List<AudioProfile> Profiles { get; set; } = new();

    /// <summary>
    /// Gets or sets the default audio track.
    /// </summary>
    public string DefaultTrack { get; set; } = "";

    /// <summary>
    /// Gets or sets the language code for the default track.
    /// </summary>
    public string DefaultTrackLanguage { get; set; } = "";
}

/// <summary>
/// Subtitle track settings for a formula. Types is a flag set, and by default both standard and
/// forced subtitles pass through. Languages is ordered, so its order can carry a preference and
/// should be kept when editing the list.
/// </summary>
public class SubtitleSettings
{
    /// <summary>
    /// Gets or sets the preferred language codes for the default subtitle track.
    /// </summary>
    public string DefaultTrackLanguage { get; set; } = "";

    /// <summary>
    /// Gets or sets the ordered list of subtitle languages to pass through.
    /// </summary>
    public List<string> Languages { get; set; } = new();

    /// <summary>
    /// Gets or sets the title format for newly-created subtitle tracks.
    /// </summary>
    public string TitleFormat { get; set; } = "{lang} ({sdh}) ({forced})";

    /// <summary>
    /// Gets or sets the subtitle types to pass through.
    /// </summary>
    public SubtitleType Types { get; set; } = SubtitleType.Standard | SubtitleType.Forced;

    /// <summary>
    /// Gets or sets how subtitle tracks are processed.
    /// </summary>
    public SubtitleMode ProcessMode { get; set; }

    /// <summary>
    /// Gets or sets which track is enabled as the default.
    /// </summary>
    public SubtitleDefaultTrack DefaultTrack { get; set; }

    /// <summary>
    /// Whether to convert image-based subtitles.
    /// </summary>
    public bool ConvertImageSubtitles { get; set; }

    /// <summary>
    /// Whether to standardize subtitle titles.
    /// </summary>
    public bool StandardizeSubtitles { get; set; }

    /// <summary>
    /// Whether to generate subtitles when they are missing.
    /// </summary>
    public bool GenerateIfMissing { get; set; }
}

/// <summary>
/// Image conversion settings. The defaults are a 1920x1080 box with Contain mode at quality 85,
/// stored as plain ints. Nothing here clamps them, so a zero or negative size or an out-of-range
/// quality goes through as it is.
/// </summary>
public class ImageFormulaData
{
    /// <summary>
    /// Gets or sets the image format.
    /// </summary>
    public string Format { get; set; } = "jpeg";

    /// <summary>
    /// Gets or sets the image quality.
    /// </summary>
    public int Quality { get; set; } = 85;

    /// <summary>
    /// Gets or sets the resize width.
    /// </summary>
    public int ResizeWidth { get; set; } = 1920;

    /// <summary>
    /// Gets or sets the resize height.
    /// </summary>
    public int ResizeHeight { get; set; } = 1080;

    /// <summary>
    /// Gets or sets the resize mode.
    /// </summary>
    public ResizeMode ResizeMode { get; set; } = ResizeMode.Contain;
}

/// <summary>
/// Audio file conversion settings. SampleRate is nullable, and null means no target rate was given.
/// Both rename fields start as empty strings rather than null.
/// </summary>
public class AudioFormulaData
{
    /// <summary>
    /// Gets or sets the audio codec to use.
    /// </summary>
    public string Codec { get; set; } = "mp3";

    /// <summary>
    /// Gets or sets the target bitrate in kilobits per second.
    /// </summary>
    public int BitrateKbps { get; set; } = 192;

    /// <summary>
    /// Gets or sets the target sample rate in Hz.
    /// </summary>
    public int? SampleRate { get; set; }

    /// <summary>
    /// Gets or sets the audio file normalization method.
    /// </summary>
    public AudioFileNormalization Normalization { get; set; }
    
    /// <summary>
    /// Gets or sets the rename pattern preset key.
    /// </summary>
    public string RenamePattern { get; set; } = String.Empty;
    
    /// <summary>
    /// Gets or sets a custom rename pattern.
    /// </summary>
    public string RenameCustomPattern { get; set; } = String.Empty;

    /// <summary>
    /// Whether to normalize audio file tags.
    /// </summary>
    public bool NormalizeTags { get; set; }
}
