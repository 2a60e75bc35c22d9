using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Models;
using System.Globalization;

namespace PelreZo.Flux.Processors.Local;

/// <summary>
/// Handles building FFmpeg arguments for separate audio tracks
/// </summary>
public class AudioTrack : Track
{
    private readonly Dictionary<string, object> _trackMetadata;
    private readonly AudioSettings _audioSettings;
    private readonly AudioProfile _profile;
    private readonly ILogger _logger;
    private readonly Guid _fileUid;
    private readonly int _sourceIndex;
    private readonly int _outputIndex;
    private readonly bool _optional;
    private readonly bool _forceDefault;

    /// <summary>
    /// Initializes a new instance of the AudioTrack class
    /// </summary>
    public AudioTrack(Dictionary<string, object> trackMetadata, AudioSettings audioSettings, AudioProfile profile, 
                      ILogger logger, Guid fileUid, int sourceIndex, int outputIndex, bool optional = false, bool forceDefault = false)
    {
        _trackMetadata = trackMetadata;
        _audioSettings = audioSettings;
        _profile = profile;
        _logger = logger;
        _fileUid = fileUid;
        _sourceIndex = sourceIndex;
        _outputIndex = outputIndex;
        _optional = optional;
        _forceDefault = forceDefault;
    }

    /// <summary>
    /// Build FFmpeg arguments for this audio track
    /// </summary>
    /// <returns>List of FFmpeg command-line arguments</returns>
    public override List<string> Build()
    {
        var args = new List<string>();

        // Map this audio track (using OutputIndex for language metadata)
        // Use optional mapping (?) only for Codec="none" audio profiles to handle missing audio tracks gracefully (e.g., silent video files)
        var audioStreamRef = _optional ? $"0:a:{_sourceIndex}?" : $"0:a:{_sourceIndex}";
        args.Add("-map");
        args.Add(audioStreamRef);

        // Copy or encode based on profile
        List<string> encodingParams = [];
        
        // The per-output stream index ":N" applies codec options to this output audio stream only.
        var streamRef = $":{_outputIndex}";
        // Audio is copied when CopyAudio is set or when no profile is given, so the _profile use
        // below is never null.
        if (_audioSettings.CopyAudio || _profile is null)
        {
            // Copy audio to preserve original quality
            args.Add($"-c:a{streamRef}");
            args.Add("copy");
            encodingParams.Add("copy");
        }
        else
        {
            // Re-encode with profile settings
            var normalizedCodec = LocalVideoCommandBuilder.NormalizeAudioCodec(_profile.Codec);
            args.Add($"-c:a{streamRef}");
            args.Add(normalizedCodec);
            encodingParams.Add($"codec={normalizedCodec}");

            // Channels
            if (_profile.ChannelLayout > 0.1)
            {
                var channelCount = ParseChannelCount(_profile.ChannelLayout);
                args.Add($"-ac:a{streamRef}");
                args.Add(channelCount.ToString());
                encodingParams.Add($"{_profile.ChannelLayout}({channelCount})ch");
            }

            // Bitrate
            if (_profile.BitratePerChannel > 0)
            {
                var channelCount = ParseChannelCount(_profile.ChannelLayout);
                // The total bitrate is per channel times channel count. For example, 64 kbps at
                // layout 5.1 (6 channels) gives 384k. With no layout set, ParseChannelCount treats
                // it as stereo.
                var totalBitrateKbps = _profile.BitratePerChannel * channelCount;
                args.Add($"-b:a{streamRef}");
                args.Add($"{totalBitrateKbps}k");
                encodingParams.Add($"{totalBitrateKbps}k");
            }

            // Sample rate
            if (_profile.SampleRate > 0)
            {
                args.Add($"-ar:a{streamRef}");
                args.Add(_profile.SampleRate.ToString(CultureInfo.InvariantCulture));
                encodingParams.Add($"{_profile.SampleRate}Hz");
            }
        }

        // Title metadata
        BuildTitle(args);

        // Default track disposition
        BuildDisposition(args);

        _logger.ILog($"Audio track {_outputIndex}: {string.Join(", ", encodingParams)} (from {audioStreamRef})", _fileUid);

        return args;
    }

    /// <summary>
    /// Build title metadata argument
    /// </summary>
    private void BuildTitle(List<string> args)
    {
        if (!_audioSettings.TitleSetFormat || string.IsNullOrWhiteSpace(_audioSettings.TitleFormat))
            return;

        var titleValue = LocalVideoCommandBuilder.FormatTitle(_audioSettings.TitleFormat, _trackMetadata);
        if (!string.IsNullOrEmpty(titleValue))
        {
            // The title is set on the output audio stream index, not the source index.
            args.Add($"-metadata:s:a:{_outputIndex}");
            args.Add($"title={titleValue}");
        }
    }

    /// <summary>
    /// Build default disposition argument
    /// </summary>
    private void BuildDisposition(List<string> args)
    {
        if (string.IsNullOrWhiteSpace(_audioSettings.DefaultTrackLanguage) && !_forceDefault) 
            return;

        var trackLanguage = _trackMetadata.GetValueOrDefault("Language")?.ToString() ?? string.Empty;
        // Every track whose language matches is marked default, so more than one can be.
        if (_forceDefault || string.Equals(trackLanguage, _audioSettings.DefaultTrackLanguage, 
                          StringComparison.OrdinalIgnoreCase))
        {
            args.Add($"-disposition:a:{_outputIndex}");
            args.Add("default");
            _logger.ILog($"Audio track {_outputIndex}: marking as default (language={trackLanguage})", _fileUid);
        }
    }

    /// <summary>
    /// Parse channel layout float value to integer channel count
    /// </summary>
    /// <param name="channelLayout">Channel layout value (2.0, 5.1, 7.1, etc.)</param>
    /// <returns>Number of channels (2, 6, 8, etc.)</returns>
    private static int ParseChannelCount(double channelLayout)
    {
        // Handle common cases
        // 2.0 = stereo = 2 channels
        // 5.1 = 6 channels
        // 7.1 = 8 channels
        if (channelLayout < 0.5)
            return 2; // Default to stereo
            
        // Convert float to integer
        // 2.0 -> 2
        // 5.1 -> 6
        // 7.1 -> 8
        var layoutStr = channelLayout.ToString(CultureInfo.InvariantCulture);
        
        // Parse format: "2.0", "5.1", "7.1"
        if (layoutStr.Contains('.'))
        {
            // The decimal digit is added as LFE channels: 5.1 gives 6, 7.1 gives 8 and 2.0 gives
            // 2. A value such as 5.25 would yield 30.
            var parts = layoutStr.Split('.');
            if (parts.Length == 2 && 
                int.TryParse(parts[0], out var mainChannels) &&
                int.TryParse(parts[1], out var lfeChannels))
            {
                return Math.Max(1, mainChannels + lfeChannels);
            }
        }
        
        // Fallback: truncate to integer
        return Math.Max(1, (int)Math.Truncate(channelLayout));
    }
}
