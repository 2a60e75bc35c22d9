namespace PelreZo.Common.FlowModels;

/// <summary>
/// Represents a single desired video encoding profile.
/// </summary>
public class VideoProfile
{
    /// <summary>
    /// Gets or sets the output video codec (e.g. "hevc", "avc", "av1", "vp9").
    /// </summary>
    public string Codec { get; set; } = "hevc";

    /// <summary>
    /// Gets or sets an optional explicit encoder name.
    /// </summary>
    public string Encoder { get; set; } = "";

    /// <summary>
    /// Gets or sets the target resolution.
    /// </summary>
    public VideoResolution Resolution { get; set; }

    /// <summary>
    /// Gets or sets the output frame rate. 0 = source.
    /// </summary>
    public double FrameRate { get; set; } = 0;

    /// <summary>
    /// Gets or sets the optimization mode.
    /// </summary>
    public VideoOptimizeMode OptimizeMode { get; set; }

    /// <summary>
    /// Gets or sets the quality/speed bias for the optimize mode.
    /// </summary>
    public VideoOptimizeQuality OptimizeQuality { get; set; } = VideoOptimizeQuality.Good;

    /// <summary>
    /// Gets or sets what happens when the encoded file is larger than the source.
    /// </summary>
    public VIdeoLargerFileStrategy LargerFileStrategy { get; set; }

    /// <summary>
    /// Gets or sets whether to cap the encode at a maximum hourly size.
    /// </summary>
    public bool UseMaxHourlySize { get; set; } = false;

    /// <summary>
    /// Gets or sets the maximum hourly size in megabytes.
    /// Only used when UseMaxHourlySize is true.
    /// </summary>
    public int MaxHourlySizeMB { get; set; } = 1000;

    /// <summary>
    /// Gets or sets the encoding strategy.
    /// </summary>
    public VideoEncodingMethod EncodingMethod { get; set; } = VideoEncodingMethod.Optimized;
    /// <summary>
    /// Gets or sets the bitrate mode.
    /// </summary>
    public VideoBitrateMode BitrateMode { get; set; }

    /// <summary>
    /// Gets or sets the video quality value.
    /// </summary>
    public int Quality { get; set; } = 7;
    /// <summary>
    /// Gets or sets the encoding speed.
    /// </summary>
    public int Speed { get; set; } = 3;
    /// <summary>
    /// Gets or sets the video bitrate in kilobits per second.
    /// </summary>
    public int Bitrate { get; set; } = 5000;
    /// <summary>
    /// Gets or sets the bitrate in megabytes per 1GB of source.
    /// </summary>
    public int BitrateSizeMb { get; set; } = 700;

    /// <summary>
    /// Whether to crop black bars.
    /// </summary>
    public bool CropBlackBars { get; set; } = false;

    /// <summary>
    /// Gets or sets the scaled resolution.
    /// </summary>
    public VideoResolution ScaledResolution { get; set; }
}
