using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Models;

namespace PelreZo.Flux.Processors.Local;

/// <summary>
/// Builds the ffmpeg arguments for one subtitle track
/// </summary>
public class SubtitleTrack : Track
{
    /// <summary>
    /// Bitmap subtitle codecs, which no text subtitle format can be made from by ffmpeg alone
    /// </summary>
    private static readonly string[] ImageCodecs = ["hdmv_pgs_subtitle", "dvd_subtitle", "dvb_subtitle", "xsub"];

    private readonly Dictionary<string, object> _trackMetadata;
    private readonly SubtitleSettings _settings;
    private readonly string _container;
    private readonly ILogger _logger;
    private readonly Guid _fileUid;
    private readonly int _sourceIndex;
    private readonly int _outputIndex;

    public SubtitleTrack(Dictionary<string, object> trackMetadata, SubtitleSettings settings, string container,
        ILogger logger, Guid fileUid, int sourceIndex, int outputIndex)
    {
        _trackMetadata = trackMetadata;
        _settings = settings;
        _container = container.ToLowerInvariant();
        _logger = logger;
        _fileUid = fileUid;
        _sourceIndex = sourceIndex;
        _outputIndex = outputIndex;
    }

    /// <inheritdoc />
    public override List<string> Build()
    {
        var codec = _trackMetadata.GetValueOrDefault("Codec")?.ToString() ?? string.Empty;
        var isImage = ImageCodecs.Contains(codec, StringComparer.OrdinalIgnoreCase);
        // MP4 and MOV hold only mov_text and WebM only WebVTT; other containers keep the source
        // format, but mov_text, which only MP4 and MOV hold, becomes SubRip.
        var target = _container switch
        {
            "mp4" or "mov" or "m4v" => "mov_text",
            "webm" => "webvtt",
            _ when codec.Equals("mov_text", StringComparison.OrdinalIgnoreCase) => "srt",
            _ => "copy"
        };
        if (isImage && target != "copy")
        {
            _logger.WLog($"Subtitle track {_sourceIndex} ({codec}) is a picture format that {_container} cannot hold; it is left out.", _fileUid);
            return [];
        }

        var args = new List<string> { "-map", $"0:s:{_sourceIndex}", $"-c:s:{_outputIndex}", target };

        if (_settings.TitleSetFormat && !string.IsNullOrWhiteSpace(_settings.TitleFormat))
        {
            var title = LocalVideoCommandBuilder.FormatTitle(_settings.TitleFormat, _trackMetadata);
            if (!string.IsNullOrEmpty(title))
                args.AddRange([$"-metadata:s:s:{_outputIndex}", $"title={title}"]);
        }

        // DefaultTrack is "" (none), "1" (the first track, or the first in DefaultTrackLanguage)
        // or "forced" (a forced track, in DefaultTrackLanguage when one is given).
        var language = _trackMetadata.GetValueOrDefault("Language")?.ToString() ?? string.Empty;
        var languageMatches = string.IsNullOrWhiteSpace(_settings.DefaultTrackLanguage)
            ? _settings.DefaultTrack != "1" || _outputIndex == 0
            : string.Equals(language, _settings.DefaultTrackLanguage, StringComparison.OrdinalIgnoreCase);
        var isDefault = languageMatches && _settings.DefaultTrack switch
        {
            "1" => true,
            "forced" => LocalVideoCommandBuilder.IsForced(_trackMetadata),
            _ => false
        };
        args.AddRange([$"-disposition:s:{_outputIndex}", isDefault ? "default" : "0"]);

        _logger.ILog($"Subtitle track {_outputIndex}: codec={target}, default={isDefault} (from 0:s:{_sourceIndex})", _fileUid);
        return args;
    }
}
