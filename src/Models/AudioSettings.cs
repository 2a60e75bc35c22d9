namespace PelreZo.Flux.Models;

/// <summary>
/// Represents the audio processing settings for video files
/// </summary>
public class AudioSettings : SettingsBase
{
    /// <summary>
    /// Creates a new instance with an optional change callback
    /// </summary>
    public AudioSettings(Action? onChanged = null) : base(onChanged) { }
    
    /// <summary>
    /// Creates a new instance with default settings
    /// </summary>
    public AudioSettings() : this(null) { }

    private bool copyAudio;
    /// <summary>
    /// Gets or sets whether to copy audio streams without re-encoding
    /// </summary>
    public bool CopyAudio { get => copyAudio; set => Set(ref copyAudio, value); }

    /// <summary>
    /// Defaults to true, unlike the other flags here.
    /// </summary>
    private bool setMissingLanguages = true;
    /// <summary>
    /// Gets or sets whether to set missing language tags on audio streams
    /// </summary>
    public bool SetMissingLanguages { get => setMissingLanguages; set => Set(ref setMissingLanguages, value); }

    private bool titleSetFormat;
    /// <summary>
    /// Gets or sets whether to set audio stream titles using the title format
    /// </summary>
    public bool TitleSetFormat { get => titleSetFormat; set => Set(ref titleSetFormat, value); }

    private string titleFormat = "{lang}";
    /// <summary>
    /// Gets or sets the title format for audio streams (e.g., "{lang}")
    /// </summary>
    public string TitleFormat { get => titleFormat; set => Set(ref titleFormat, value); }

    private List<AudioProfile> profiles = [];
    /// <summary>
    /// Gets or sets the audio profiles for language-specific audio transcoding
    /// </summary>
    public List<AudioProfile> Profiles
    {
        // Each incoming profile is cloned with this object's current callback; if that is null,
        // clones keep the source profile's callback. Null becomes an empty list. The new list
        // reference makes every assignment notify, even with identical profiles, and later edits
        // to the caller's list or profiles have no effect here. Adding to Profiles in place
        // neither clones nor notifies.
        set => Set(ref profiles, (value ?? []).Select(p => p.Clone(OnChanged)).ToList());
        get => profiles;
    }

    private string defaultTrack = "";
    /// <summary>
    /// Gets or sets the default audio track selection ("", "first", or language code)
    /// </summary>
    public string DefaultTrack { get => defaultTrack; set => Set(ref defaultTrack, value); }

    private string defaultTrackLanguage = "";
    /// <summary>
    /// Gets or sets the default audio track language (empty for all languages)
    /// </summary>
    public string DefaultTrackLanguage { get => defaultTrackLanguage; set => Set(ref defaultTrackLanguage, value); }
}
