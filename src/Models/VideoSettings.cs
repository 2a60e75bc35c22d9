namespace PelreZo.Flux.Models;

/// <summary>
/// Represents the video processing settings
/// </summary>
public class VideoSettings : SettingsBase
{
    /// <summary>
    /// Creates a new instance with an optional change callback
    /// </summary>
    public VideoSettings(Action? onChanged = null) : base(onChanged) { }
    
    /// <summary>
    /// Creates a new instance with default settings
    /// </summary>
    public VideoSettings() : this(null) { }

    private string codec = "hevc";
    /// <summary>
    /// Gets or sets the video codec to use (h264, hevc, vp9, av1)
    /// </summary>
    public string Codec { get => codec; set => Set(ref codec, value); }

    private string encoder = "";
    /// <summary>
    /// Gets or sets the encoder to use (empty string for auto-detect, or specific encoder name)
    /// </summary>
    public string Encoder { get => encoder; set => Set(ref encoder, value); }

    /// <summary>
    /// No initializer, so this starts at the enum's zero value; encodingMethod and optimizeMode
    /// below do the same.
    /// </summary>
    private VideoResolution resolution;
    /// <summary>
    /// Gets or sets the output resolution
    /// </summary>
    public VideoResolution Resolution { get => resolution; set => Set(ref resolution, value); }

    private VideoEncodingMethod encodingMethod;
    /// <summary>
    /// Gets or sets the encoding method (CRF or Bitrate)
    /// </summary>
    public VideoEncodingMethod EncodingMethod { get => encodingMethod; set => Set(ref encodingMethod, value); }

    private VideoOptimizeMode optimizeMode;
    /// <summary>
    /// Gets or sets the optimization mode (HighQuality, FastEncode, or Custom)
    /// </summary>
    public VideoOptimizeMode OptimizeMode { get => optimizeMode; set => Set(ref optimizeMode, value); }

    /// <summary>
    /// The setter does not clamp; values outside 0..12 are stored and reported as they are.
    /// </summary>
    private int quality = 7;
    /// <summary>
    /// Gets or sets the quality value (0..12, scaled by encoder type)
    /// </summary>
    public int Quality { get => quality; set => Set(ref quality, value); }

    /// <summary>
    /// Unclamped like Quality; the default 3 sits between 1 (Fast) and 4 (Best).
    /// </summary>
    private int speed = 3;
    /// <summary>
    /// Gets or sets the encoding speed preset (1..4, Fast..Best)
    /// </summary>
    public int Speed { get => speed; set => Set(ref speed, value); }

    /// <summary>
    /// In kbps, so the default 2000 is 2 Mbps.
    /// </summary>
    private int bitrate = 2000;
    /// <summary>
    /// Gets or sets the target bitrate in kbps
    /// </summary>
    public int Bitrate { get => bitrate; set => Set(ref bitrate, value); }

    /// <summary>
    /// Any string is accepted, not only the listed preset names.
    /// </summary>
    private string preset = "fast";
    /// <summary>
    /// Gets or sets the processing preset for quality/speed tradeoff (ultrafast, fast, medium, slow, veryslow)
    /// </summary>
    public string Preset { get => preset; set => Set(ref preset, value); }

    /// <summary>
    /// Zero means auto-detect. Equality is exact on the double, so 29.97 and 29.970000001 count as
    /// a change.
    /// </summary>
    private double frameRate;
    /// <summary>
    /// Gets or sets the target framerate (0 for auto-detection)
    /// </summary>
    public double FrameRate { get => frameRate; set => Set(ref frameRate, value); }

    private bool cropBlackBars;
    /// <summary>
    /// Gets or sets whether to automatically crop black bars
    /// </summary>
    public bool CropBlackBars { get => cropBlackBars; set => Set(ref cropBlackBars, value); }

    private bool optimize;
    /// <summary>
    /// Gets or sets whether to apply additional optimizations
    /// </summary>
    public bool Optimize { get => optimize; set => Set(ref optimize, value); }
}
