namespace PelreZo.Common.FlowModels;

/// <summary>
/// Represents a single desired audio track.
/// </summary>
public class AudioProfile
{
    /// <summary>
    /// Gets or sets an instance unique identifier for this profile (GUID string).
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Gets or sets the source languages to match (e.g. "eng", "jpn").
    /// </summary>
    public List<string> Languages { get; set; } = new();

    /// <summary>
    /// Gets or sets the codec to produce for this track (e.g. "aac", "ac3", "eac3", "mp3").
    /// </summary>
    public string Codec { get; set; } = "aac";

    /// <summary>
    /// Gets or sets the target channel layout (7.1, 5.1, 2.0).
    /// </summary>
    public double ChannelLayout { get; set; } = 5.1;

    /// <summary>
    /// Gets or sets the target bitrate per channel (kbps).
    /// </summary>
    public int BitratePerChannel { get; set; } = 96;

    /// <summary>
    /// Gets or sets the sample rate.
    /// </summary>
    public int SampleRate { get; set; }

    /// <summary>
    /// Gets or sets the audio normalization mode.
    /// </summary>
    public AudioNormalizationMode NormalizationMode { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to allow tracks with fewer channels than the target.
    /// </summary>
    public bool AllowLowerChannels { get; set; } = true;

    /// <summary>
    /// Gets or sets if this profile is a fallback profile.
    /// </summary>
    public bool IsFallback { get; set; }

    /// <summary>
    /// Gets a human-readable summary of this profile.
    /// Format: [{langs}] {codec} {layout}ch @ {bitratePerChannel}k/ch{ samplerate } {norm}
    /// </summary>
    public override string ToString()
    {
        // A fallback profile leaves out languages, sample rate and normalisation. Its summary is
        // always led by "[Fallback]" whatever else is set, for example "[Fallback] AAC 2ch @
        // 96k/ch".
        if (IsFallback)
            return $"[Fallback] {Codec.ToUpperInvariant()} {ChannelLayout:0.#}ch @ {BitratePerChannel}k/ch";
        // A null or empty language list is shown as "Any".
        string langs = Languages?.Any() == true ? string.Join(",", Languages) : "Any";
        string norm = NormalizationMode != AudioNormalizationMode.Off
            ? $" | Norm: {NormalizationMode}" : string.Empty;
        // The sample rate is shown only when above 1, so the default of 0 is left out. For
        // example, 48000 gives " | 48000Hz".
        string sampleRate = SampleRate > 1 ? $" | {SampleRate}Hz" : string.Empty;
        // The format "0.#" keeps one decimal and drops a trailing zero, so 5.1 gives "5.1ch" and
        // 2.0 gives "2ch".
        return $"[{langs}] {Codec.ToUpperInvariant()} {ChannelLayout:0.#}ch @ {BitratePerChannel}k/ch{sampleRate}{norm}";
    }
}
