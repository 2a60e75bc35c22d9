/*
 * Builds the built-in video presets: eight of them in the categories Web & Social, Devices and
 * Production. Each preset is a fresh VideoProcessOptions that a lambda fills in. Get builds a new
 * list and new options objects on every call, so a caller that edits the result does not change
 * what later calls return. CreateDefault derives each preset's Uid from its name, so a given name
 * always maps to the same Uid. Renaming a preset therefore changes its Uid.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using PelreZo.Flux.Models;

namespace PelreZo.Flux.Helpers.DefaultProfiles;

public static class VideoDefaults
{
    public static List<Preset<VideoProcessOptions>> Get()
    {
        return new List<Preset<VideoProcessOptions>>
        {
            // 1. WEB & SOCIAL CATEGORY
            CreateDefault("Animated GIF", "Web & Social", options =>
            {
                options.Container = "gif";
                options.Video.Codec = "gif";
                // Only the GIF preset sets a frame rate. The other presets leave FrameRate at
                // whatever VideoProcessOptions starts with.
                options.Video.FrameRate = 10.0;
                // The GIF preset sets no Quality or Preset, so those keep the constructor's
                // values.
                options.Video.Resolution = VideoResolution.Sd;
                options.Audio.Profiles = new List<AudioProfile>(); // GIF has no audio track
            }),
            CreateDefault("Discord (Small File)", "Web & Social", options =>
            {
                options.Container = "mp4";
                options.Video.Codec = "h264";
                options.Video.Resolution = VideoResolution.Hd720p;
                options.Video.Quality = 24;
                options.Video.Preset = "faster";
                // Assigning a new list replaces whatever audio profiles the options object started
                // with, rather than appending to them.
                options.Audio.Profiles = new List<AudioProfile>
                {
                    new()
                    {
                        Codec = "aac",
                        ChannelLayout = 2.0,
                        SampleRate = 44100,
                        BitratePerChannel = 64
                    }
                };
            }),
            CreateDefault("Instagram / TikTok", "Web & Social", options =>
            {
                options.Container = "mp4";
                options.Video.Codec = "h264";
                options.Video.Resolution = VideoResolution.FullHd1080p;
                options.Video.Quality = 19;
                options.Video.Preset = "medium";
                options.Audio.Profiles = new List<AudioProfile>
                {
                    new()
                    {
                        Codec = "aac",
                        ChannelLayout = 2.0,
                        SampleRate = 48000,
                        BitratePerChannel = 64
                    }
                };
            }),
            CreateDefault("YouTube", "Web & Social", options =>
            {
                options.Container = "mp4";
                options.Video.Codec = "h264";
                // Automatic is used only here and in Archival (HQ). Every other preset fixes an
                // output resolution.
                options.Video.Resolution = VideoResolution.Automatic;
                options.Video.Quality = 19;
                options.Video.Preset = "slow";
                options.Audio.Profiles = new List<AudioProfile>
                {
                    new()
                    {
                        Codec = "aac",
                        ChannelLayout = 2.0,
                        SampleRate = 48000,
                        BitratePerChannel = 96
                    }
                };
            }),

            // 2. DEVICES CATEGORY
            CreateDefault("DVD", "Devices", options =>
            {
                options.Container = "mkv";
                options.Video.Codec = "h264";
                options.Video.Resolution = VideoResolution.Sd;
                options.Video.Quality = 18;
                options.Video.Preset = "slow";
                options.Audio.Profiles = new List<AudioProfile>
                {
                    new()
                    {
                        Codec = "aac",
                        ChannelLayout = 2.0,
                        SampleRate = 48000,
                        BitratePerChannel = 64
                    }
                };
            }),

            CreateDefault("TV / Streaming", "Devices", options =>
            {
                options.Container = "mkv";
                options.Video.Codec = "hevc";
                options.Video.Resolution = VideoResolution.FullHd1080p;
                options.Video.Quality = 20;
                options.Video.Preset = "slow";
                options.Audio.Profiles = new List<AudioProfile>
                {
                    new()
                    {
                        // The only preset with a layout other than 2.0. ChannelLayout is a number,
                        // so 5.1 is stored as the value 5.1.
                        Codec = "aac",
                        ChannelLayout = 5.1,
                        SampleRate = 48000,
                        BitratePerChannel = 64
                    }
                };
            }),

            // 3. PRODUCTION CATEGORY
            CreateDefault("Archival (HQ)", "Production", options =>
            {
                options.Container = "mkv";
                options.Video.Codec = "hevc";
                options.Video.Resolution = VideoResolution.Automatic;
                // 16 is the lowest Quality value among these presets. The others range from 18
                // (DVD) to 24 (Discord).
                options.Video.Quality = 16;
                options.Video.Preset = "slow";
                options.Audio.Profiles = new List<AudioProfile>
                {
                    new()
                    {
                        Codec = "aac",
                        ChannelLayout = 2.0,
                        SampleRate = 48000,
                        BitratePerChannel = 96
                    }
                };
            }),
            CreateDefault("Fast Draft", "Production", options =>
            {
                options.Container = "mp4";
                options.Video.Codec = "h264";
                options.Video.Resolution = VideoResolution.Hd720p;
                options.Video.Quality = 23;
                // The only preset using "ultrafast". The others use "faster", "medium" or "slow".
                options.Video.Preset = "ultrafast";
                options.Audio.Profiles = new List<AudioProfile>
                {
                    new()
                    {
                        Codec = "aac",
                        ChannelLayout = 2.0,
                        SampleRate = 44100,
                        BitratePerChannel = 64
                    }
                };
            })
        };
    }

    #region private Methods
    /// <summary>
    /// The configure lambda runs on a freshly constructed object. Anything it does not set keeps
    /// the VideoProcessOptions defaults, and no two presets share an options instance.
    /// </summary>
    private static Preset<VideoProcessOptions> CreateDefault(string name, string category, Action<VideoProcessOptions> configure)
    {
        var options = new VideoProcessOptions();
        configure(options);

        return new Preset<VideoProcessOptions>
        {
            Uid = CreateDeterministicGuid("video-default-" + name),
            Name = name,
            Category = category,
            MediaType = MediaType.Video,
            IsCustom = false,
            Data = options
        };
    }

    /// <summary>
    /// The MD5 digest is used only to derive a stable identifier from the key. It is not used for
    /// any security purpose.
    /// </summary>
    private static Guid CreateDeterministicGuid(string key)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(key);
        byte[] hash = MD5.HashData(bytes);
        // MD5 always yields 16 bytes, which is exactly the length the Guid(byte[]) constructor
        // requires. Guid reads its first three fields little-endian, so the Guid's string form
        // does not match the hash's hex digits byte for byte.
        return new Guid(hash);
    }
    #endregion
}
