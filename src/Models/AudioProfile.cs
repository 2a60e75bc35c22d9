namespace PelreZo.Flux.Models;

/// <summary>
/// Represents an audio profile for language-specific audio transcoding
/// </summary>
public class AudioProfile
{
    /// <summary>
    /// A private field, so System.Text.Json skips it, and deserialized profiles start without a
    /// callback until rewired.
    /// </summary>
    private Action? _onChanged;
    
    /// <summary>
    /// Creates a new instance with default values
    /// </summary>
    public AudioProfile() { }
    
    /// <summary>
    /// Creates a new instance with a change callback
    /// </summary>
    public AudioProfile(Action? onChanged) => _onChanged = onChanged;
    
    /// <summary>
    /// Rewires the change callback to a different action
    /// </summary>
    public void RewireCallback(Action? callback) => _onChanged = callback;

    /// <summary>
    /// Each new instance gets a fresh GUID; Clone overwrites it, so a clone shares the source's Id.
    /// </summary>
    private string id = Guid.NewGuid().ToString();
    /// <summary>
    /// Gets or sets the unique identifier for this profile
    /// </summary>
    public string Id { get => id; set => Set(ref id, value); }

    /// <summary>
    /// Empty means all languages. Stored without copying, and in-place edits do not notify.
    /// </summary>
    private List<string> languages = [];
    /// <summary>
    /// Gets or sets the language codes this profile applies to (empty = all languages)
    /// </summary>
    public List<string> Languages { get => languages; set => Set(ref languages, value); }

    private string codec = "aac";
    /// <summary>
    /// Gets or sets the audio codec (copy, aac, ac3, eac3, mp3, opus, vorbis)
    /// </summary>
    public string Codec { get => codec; set => Set(ref codec, value); }

    /// <summary>
    /// Compared exactly as a double; the layout is a number such as 5.1, not a string.
    /// </summary>
    private double channelLayout = 5.1;
    /// <summary>
    /// Gets or sets the channel layout (1.0, 2.0, 2.1, 5.1, 7.1)
    /// </summary>
    public double ChannelLayout { get => channelLayout; set => Set(ref channelLayout, value); }

    private int bitratePerChannel = 96;
    /// <summary>
    /// Gets or sets the bitrate per channel in kbps (32-384)
    /// </summary>
    public int BitratePerChannel { get => bitratePerChannel; set => Set(ref bitratePerChannel, value); }

    /// <summary>
    /// Zero keeps the source rate.
    /// </summary>
    private int sampleRate;
    /// <summary>
    /// Gets or sets the sample rate in Hz (0 = original, 44100, 48000)
    /// </summary>
    public int SampleRate { get => sampleRate; set => Set(ref sampleRate, value); }

    private string normalizationMode = "";
    /// <summary>
    /// Gets or sets the normalization mode ("" or "stereo_downmix")
    /// </summary>
    public string NormalizationMode { get => normalizationMode; set => Set(ref normalizationMode, value); }
    
    private void Set<T>(ref T field, T value)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        // Clone passes the callback to the constructor before its initializer copies values, so
        // cloning invokes it, at least for the Id, which differs from the clone's freshly
        // generated one.
        _onChanged?.Invoke();
    }

    /// <summary>
    /// Creates a deep copy of this profile
    /// </summary>
    public AudioProfile Clone(Action? onChanged = null) =>
        new(onChanged ?? _onChanged)
        {
            Id = Id,
            Languages = Languages.ToList(),
            Codec = Codec,
            ChannelLayout = ChannelLayout,
            BitratePerChannel = BitratePerChannel,
            SampleRate = SampleRate,
            NormalizationMode = NormalizationMode
        };
}
