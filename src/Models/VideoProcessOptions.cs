using System.Text.Json.Serialization;

namespace PelreZo.Flux.Models;

/// <summary>
/// Video processing options
/// </summary>
public class VideoProcessOptions : IJsonOnDeserializing, IJsonOnDeserialized
{
    /// <summary>
    /// Set during ApplyProfile and between the JSON deserializing and deserialized hooks, so
    /// OnSettingChanged returns early then.
    /// </summary>
    private bool _isUpdatingFromProfile;
    private string container = "mkv";
    
    /// <summary>
    /// Sets a field and triggers OnSettingChanged if the value differs
    /// </summary>
    protected void Set<T>(ref T field, T value)
    {
        // Assigning an equal value raises no change; strings compare by value.
        if(EqualityComparer<T>.Default.Equals(field, value))
            return;
        
        field = value;
        OnSettingChanged();
    }
    
    /// <summary>
    /// Gets or sets the output container format (mp4, mkv, webm, etc)
    /// </summary>
    public string Container
    {
        get => container;
        set => Set(ref container, value);
    }
    
    /// <summary>
    /// Event fired when the profile changes and should be regenerated
    /// </summary>
    public event Action<string?>? OnProfileChanged;
    
    /// <summary>
    /// Gets or sets the video processing settings
    /// </summary>
    public VideoSettings Video { get; set; }
    /// <summary>
    /// Gets or sets the audio-specific processing options
    /// </summary>
    public AudioSettings Audio { get; set; }
    /// <summary>
    /// Gets or sets the subtitle-specific processing options
    /// </summary>
    public SubtitleSettings Subtitle { get; set; }
    /// <summary>
    /// Creates a new instance with default settings
    /// </summary>
    public VideoProcessOptions()
    {
        Video = new VideoSettings(OnSettingChanged);
        Audio = new AudioSettings(OnSettingChanged);
        Subtitle = new SubtitleSettings();
        // The constructors give Subtitle no callback, and audio profiles keep their own, so
        // rewiring attaches both to this instance.
        RewireCallbacks();
    }
    
    /// <summary>
    /// Creates a new instance with the specified settings
    /// </summary>
    public VideoProcessOptions(VideoSettings video, AudioSettings audio, SubtitleSettings subtitle)
    {
        Video = video;
        Audio = audio;
        Subtitle = subtitle;
        // Passed-in settings are adopted, not copied, so their OnChanged is replaced by this
        // instance's handler.
        RewireCallbacks();
    }
    
    private void RewireCallbacks()
    {
        // Null checks cover JSON that sets a section to null despite the non-nullable types.
        if (Video != null)
            Video.OnChanged = OnSettingChanged;

        if (Audio != null)
        {
            Audio.OnChanged = OnSettingChanged;
            // Profiles hold their own callback field, not SettingsBase.OnChanged, so each needs
            // rewiring.
            if (Audio.Profiles != null)
                foreach (var p in Audio.Profiles)
                    p.RewireCallback(OnSettingChanged);
        }

        if (Subtitle != null)
            Subtitle.OnChanged = OnSettingChanged;
    }
    
    private void OnSettingChanged()
    {
        if(_isUpdatingFromProfile) return;
        OnProfileChanged?.Invoke(null);
    }
    
    /// <summary>
    /// Temporarily disable change tracking for applying profile values
    /// </summary>
    public void ApplyProfile(Action applyActions)
    {
        _isUpdatingFromProfile = true;
        // The finally clears the flag even if applyActions throws. Nested calls are not counted:
        // the inner one clears the flag while the outer is still running.
        try
        {
            applyActions();
        }
        finally
        {
            _isUpdatingFromProfile = false;
        }
    }

    void IJsonOnDeserializing.OnDeserializing()
    {
        _isUpdatingFromProfile = true;
    }

    void IJsonOnDeserialized.OnDeserialized()
    {
        _isUpdatingFromProfile = false;
        // Sections deserialized into fresh objects carry no callback, so they are wired only here.
        RewireCallbacks();
    }
}
