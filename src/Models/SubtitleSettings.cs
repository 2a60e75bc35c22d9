namespace PelreZo.Flux.Models;

/// <summary>
/// Represents the subtitle processing settings for video files
/// </summary>
public class SubtitleSettings : SettingsBase
{
    /// <summary>
    /// Creates a new instance with an optional change callback
    /// </summary>
    public SubtitleSettings(Action? onChanged = null) : base(onChanged) { }
    
    /// <summary>
    /// Creates a new instance with default settings
    /// </summary>
    public SubtitleSettings() : this(null) { }

    /// <summary>
    /// Empty, "first" or a language code are the documented choices; nothing here validates them.
    /// </summary>
    private string defaultTrack = "";
    /// <summary>
    /// Gets or sets the default subtitle track selection ("", "first", or language code)
    /// </summary>
    public string DefaultTrack { get => defaultTrack; set => Set(ref defaultTrack, value); }

    private string defaultTrackLanguage = "";
    /// <summary>
    /// Gets or sets the default subtitle track language (empty for all languages)
    /// </summary>
    public string DefaultTrackLanguage { get => defaultTrackLanguage; set => Set(ref defaultTrackLanguage, value); }

    /// <summary>
    /// Empty keeps every language. Unlike AudioSettings.Profiles, the assigned list is stored
    /// without copying, so the caller still shares it, and Add or Remove on it raises no change.
    /// </summary>
    private List<string> wantedLanguages = [];
    /// <summary>
    /// Gets or sets the wanted subtitle languages. Leave empty to keep all subtitle languages.
    /// Add language codes to filter output: e.g., ["en", "hun", "dut"]
    /// </summary>
    public List<string> WantedLanguages { get => wantedLanguages; set => Set(ref wantedLanguages, value); }

    /// <summary>
    /// Off by default, as is GenerateIfMissing.
    /// </summary>
    private bool convertImageSubtitles;
    /// <summary>
    /// Gets or sets whether to convert bitmap/image subtitles (HDMV PGS, DVD VobSub) to SRT format.
    /// </summary>
    public bool ConvertImageSubtitles { get => convertImageSubtitles; set => Set(ref convertImageSubtitles, value); }

    private bool generateIfMissing;
    /// <summary>
    /// Gets or sets whether to generate subtitles from the video if none are found
    /// </summary>
    public bool GenerateIfMissing { get => generateIfMissing; set => Set(ref generateIfMissing, value); }

    private bool titleSetFormat;
    /// <summary>
    /// Gets or sets whether to set subtitle stream titles using the title format
    /// </summary>
    public bool TitleSetFormat { get => titleSetFormat; set => Set(ref titleSetFormat, value); }

    /// <summary>
    /// The placeholder is stored as plain text; nothing here substitutes it.
    /// </summary>
    private string titleFormat = "{lang}";
    /// <summary>
    /// Gets or sets the title format for subtitle streams (e.g., "{lang}" or "{lang} Subtitles")
    /// </summary>
    public string TitleFormat { get => titleFormat; set => Set(ref titleFormat, value); }

    /// <summary>
    /// Flags combine with bitwise OR; SDH is left out by default.
    /// </summary>
    private SubtitleType types = SubtitleType.Standard | SubtitleType.Forced;
    /// <summary>
    /// Gets or sets which subtitle types to process (Standard, Forced, SDH) as flags
    /// </summary>
    public SubtitleType Types { get => types; set => Set(ref types, value); }
}
