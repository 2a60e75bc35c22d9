using PelreZo.Common.FlowModels;
using PelreZo.Flux.Models;
using PelreZo.Shared.Models.FormulaData;
using Common = PelreZo.Common;

namespace PelreZo.Wire.Public;

/// <summary>
/// Turns the dialog's video options into the formula the PelreZo server takes
/// </summary>
public static class VideoFormulaDataConverter
{
    /// <summary>
    /// Maps every field the two models share; the enums that differ are mapped by meaning
    /// </summary>
    public static VideoFormulaData ToServerModel(VideoProcessOptions options) => new()
    {
        Container = options.Container,
        Video = new()
        {
            CopyVideo = string.Equals(options.Video.Codec, "copy", StringComparison.OrdinalIgnoreCase),
            Profiles =
            [
                new VideoProfile
                {
                    Codec = options.Video.Codec,
                    Encoder = options.Video.Encoder,
                    Resolution = Enum.Parse<Common.VideoResolution>(options.Video.Resolution.ToString()),
                    FrameRate = options.Video.FrameRate,
                    OptimizeMode = options.Video.OptimizeMode switch
                    {
                        VideoOptimizeMode.FastScan => Common.VideoOptimizeMode.FastScan,
                        VideoOptimizeMode.Excellent => Common.VideoOptimizeMode.Thorough,
                        _ => Common.VideoOptimizeMode.Balanced
                    },
                    EncodingMethod = Enum.Parse<Common.VideoEncodingMethod>(options.Video.EncodingMethod.ToString()),
                    Quality = options.Video.Quality,
                    Speed = options.Video.Speed,
                    Bitrate = options.Video.Bitrate,
                    CropBlackBars = options.Video.CropBlackBars
                }
            ]
        },
        Audio = new()
        {
            CopyAudio = options.Audio.CopyAudio,
            SetMissingLanguages = options.Audio.SetMissingLanguages,
            // The server has no switch for titles: an empty format leaves them as they are.
            TitleFormat = options.Audio.TitleSetFormat ? options.Audio.TitleFormat : string.Empty,
            Profiles = options.Audio.Profiles.Select(p => new Common.FlowModels.AudioProfile
            {
                Id = p.Id,
                Languages = p.Languages.ToList(),
                Codec = p.Codec,
                ChannelLayout = p.ChannelLayout,
                BitratePerChannel = p.BitratePerChannel,
                SampleRate = p.SampleRate,
                NormalizationMode = Enum.TryParse<Common.AudioNormalizationMode>(p.NormalizationMode, true, out var mode) ? mode : Common.AudioNormalizationMode.Off
            }).ToList(),
            DefaultTrack = options.Audio.DefaultTrack,
            DefaultTrackLanguage = options.Audio.DefaultTrackLanguage
        },
        Subtitle = new()
        {
            DefaultTrackLanguage = options.Subtitle.DefaultTrackLanguage,
            Languages = options.Subtitle.WantedLanguages.ToList(),
            TitleFormat = options.Subtitle.TitleSetFormat ? options.Subtitle.TitleFormat : string.Empty,
            Types = (Common.SubtitleType)(int)options.Subtitle.Types,
            // The dialog stores "" (none), "1" (first) or "forced".
            DefaultTrack = options.Subtitle.DefaultTrack switch
            {
                "1" => Common.SubtitleDefaultTrack.First,
                "forced" => Common.SubtitleDefaultTrack.Forced,
                _ => Common.SubtitleDefaultTrack.None
            },
            ConvertImageSubtitles = options.Subtitle.ConvertImageSubtitles,
            GenerateIfMissing = options.Subtitle.GenerateIfMissing
        }
    };
}
