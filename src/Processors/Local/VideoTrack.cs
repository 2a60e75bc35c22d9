/*
 * Produces the FFmpeg arguments for one output video stream. The constructor derives what the
 * builders need: the user's encoder setting, a hardware decoder inferred from the resolved encoder
 * name, whether the source is 10-bit, and whether a target resolution asks for scaling. Build
 * emits mapping, codec, quality or bitrate, preset, frame rate and filter chain, while
 * BuildHardwareParameters emits decode options placed before the input. Both consult the same
 * decoder and hardware-scaling check, so the frame format the decoder outputs matches the filters
 * that consume it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Models;

namespace PelreZo.Flux.Processors.Local;

/// <summary>
/// Builds FFmpeg arguments for a video track, including hardware decode
/// and scaling when available.
/// </summary>
public class VideoTrack : Track
{
    private readonly VideoProcessOptions _options;
    private readonly Dictionary<string, object> _trackMetadata;
    private readonly ILogger _logger;
    private readonly Guid _fileUid;
    private readonly string _ffmpegEncoder;
    private readonly string _codecShort;
    /// <summary>
    /// Trimmed, lowercased user setting such as nvidia, unlike the resolved FFmpeg name in
    /// _ffmpegEncoder; presets are gated on this one.
    /// </summary>
    private readonly string _encoder;
    private readonly AvailableFilters _filters;
    /// <summary>
    /// Null means CPU decoding: no pre-input options and a plain scale filter.
    /// </summary>
    private readonly string? _decoder;
    private readonly bool _is10Bit;
    private readonly int _outputIndex;
    private readonly int _sourceTypeIndex;
    /// <summary>
    /// True whenever the resolution maps to a height, even if the source already has it, so a 1080p
    /// source asked for 1080p still gets a scale filter, and smaller sources are scaled up.
    /// </summary>
    private readonly bool _needsScale;

    public VideoTrack(
        VideoProcessOptions options,
        Dictionary<string, object> trackMetadata,
        string ffmpegEncoder,
        AvailableFilters filters,
        ILogger logger,
        Guid fileUid,
        int outputIndex,
        int sourceTypeIndex)
    {
        _options = options;
        _trackMetadata = trackMetadata;
        _ffmpegEncoder = ffmpegEncoder;
        _filters = filters;
        _logger = logger;
        _fileUid = fileUid;
        _outputIndex = outputIndex;
        _sourceTypeIndex = sourceTypeIndex;

        _codecShort = NormalizeVideoCodec(options.Video.Codec);
        _encoder = options.Video.Encoder?.Trim().ToLowerInvariant() ?? string.Empty;
        // The decoder follows from the encoder name, so hardware decoding is used only alongside a
        // hardware encoder; libx264 or copy give null.
        _decoder = InferDecoder(_ffmpegEncoder);
        _is10Bit = Detect10Bit(trackMetadata);

        var targetHeight = GetTargetHeight(options.Video.Resolution);
        _needsScale = targetHeight.HasValue && targetHeight.Value > 0;

        _logger.ILog(
            $"VideoTrack created: encoder={_ffmpegEncoder}, decoder={_decoder ?? "CPU"}, " +
            $"10-bit={_is10Bit}, needsScale={_needsScale}",
            _fileUid);
    }

    public override List<string> Build()
    {
        var args = new List<string>();
        var settings = new List<string>();

        // Map input
        args.Add("-map");
        args.Add($"0:v:{_sourceTypeIndex}");

        // Codec
        args.Add($"-c:v:{_outputIndex}");
        args.Add(_ffmpegEncoder);
        settings.Add($"encoder={_ffmpegEncoder}");

        // Encoding parameters (bitrate, crf, preset, etc.)
        BuildEncodingParameters(args, settings);

        // FPS
        if (_options.Video.FrameRate > 0)
        {
            args.Add("-r");
            // The invariant culture keeps the number FFmpeg parses independent of the machine's
            // locale.
            args.Add(_options.Video.FrameRate.ToString(CultureInfo.InvariantCulture));
            settings.Add($"fps={_options.Video.FrameRate}");
        }

        // Video filter chain (scaling)
        var filters = BuildFilterChain();
        if (filters.Any())
        {
            args.Add($"-filter:v:{_outputIndex}");
            args.Add(string.Join(",", filters));
            settings.Add($"filter={string.Join(",", filters)}");
        }

        _logger.ILog($"Video track {_outputIndex}: {string.Join(", ", settings)}", _fileUid);
        return args;
    }

    /// <summary>
    /// Returns the hardware acceleration arguments needed before the input file.
    /// These must be placed at the very start of the FFmpeg command line.
    /// </summary>
    public List<string> BuildHardwareParameters()
    {
        // Without a hardware decoder nothing goes before the input.
        if (_decoder == null)
            return new List<string>();

        // One device is addressed, alias gpu at index 0, so every device string below takes its
        // short form, e.g. cuda=gpu, and render-node paths are not used.
        var (gpuAlias, gpuIndex) = ("gpu", 0);
        var sysPixFmt = _is10Bit ? "p010le" : "nv12";

        // Do we need software scaling? If hwaccel_output_format=software was used,
        // the source frames are already in system memory, and hardware scale filters
        // (scale_cuda, scale_qsv, etc.) won't work because they expect hardware frames.
        var requiresSoftwareFiltering = _needsScale && !HasHardwareScaling();

        // The flag decides whether decoded frames stay in device memory or arrive in system memory
        // as sysPixFmt, the same condition under which BuildFilterChain emits its software scale
        // chain.
        return BuildHardwareParameters(_decoder, gpuAlias, gpuIndex, sysPixFmt, requiresSoftwareFiltering);
    }

    /// <summary>
    /// Vulkan has no case and yields false, so BuildFilterChain always scales Vulkan frames in
    /// software.
    /// </summary>
    private bool HasHardwareScaling() => _decoder switch
    {
        "cuda" => _filters.ScaleCuda,
        "qsv" => _filters.ScaleQsv,
        "vaapi" => _filters.ScaleVaapi,
        "amf" => _filters.ScaleAmf,
        _ => false
    };

    private static List<string> BuildHardwareParameters(
        string? decoder, string gpuAlias, int gpuIndex, string sysPixFmt,
        bool requiresSoftwareFiltering)
    {
        // Render nodes number from 128, so index 1 would give renderD129.
        var renderDevice = "/dev/dri/renderD" + (128 + gpuIndex);

        if (decoder == "vaapi")
        {
            // Frames stay as VAAPI surfaces unless software scaling follows, in which case they
            // arrive as nv12 or p010le.
            var pixFmt = requiresSoftwareFiltering ? sysPixFmt : "vaapi";
            return
            [
                "-init_hw_device", (gpuIndex > 0) ? ("vaapi=" + gpuAlias + ":" + renderDevice) : ("vaapi=" + gpuAlias),
                "-filter_hw_device", gpuAlias,
                "-hwaccel", "vaapi",
                "-hwaccel_output_format", pixFmt,
                "-hwaccel_device", gpuAlias
            ];
        }

        if (decoder == "qsv")
        {
            // For a later device, Windows addresses QSV by index; elsewhere it is derived from a
            // render node.
            var initDevice = gpuIndex > 0
                ? (OperatingSystem.IsWindows()
                    ? ($"qsv={gpuAlias}:{gpuIndex}")
                    : ("qsv=" + gpuAlias + ":hw_any,child_device=" + renderDevice))
                : "qsv=" + gpuAlias;

            // The output format stays qsv even when software scaling is needed; BuildFilterChain
            // adds hwdownload for this decoder alone.
            return
            [
                "-init_hw_device", initDevice,
                "-filter_hw_device", gpuAlias,
                "-hwaccel", "qsv",
                "-hwaccel_output_format", "qsv",
            ];
        }

        if (decoder == "cuda")
        {
            var pixFmt = requiresSoftwareFiltering ? sysPixFmt : "cuda";
            var initDevice = gpuIndex > 0 ? $"cuda={gpuAlias}:{gpuIndex}" : "cuda=" + gpuAlias;
            return
            [
                "-init_hw_device", initDevice,
                "-hwaccel", "nvdec",
                "-hwaccel_output_format", pixFmt,
                "-filter_hw_device", gpuAlias
            ];
        }

        if (decoder == "amf")
        {
            if (OperatingSystem.IsWindows())
            {
                // Windows decoding goes through d3d11va and always outputs system-memory frames in
                // sysPixFmt, whatever the scaling need.
                var initDevice = gpuIndex > 0 ? $"d3d11va={gpuAlias}:{gpuIndex}" : "d3d11va=" + gpuAlias;
                // InferDecoder returns "amf" for AMF encoders on Windows.
                return ["-init_hw_device", initDevice, "-hwaccel", "d3d11va", "-hwaccel_output_format", sysPixFmt];
            }

            var pixFmt = requiresSoftwareFiltering ? sysPixFmt : "vaapi";
            return
            [
                "-init_hw_device", (gpuIndex > 0) ? ("vaapi=" + gpuAlias + ":" + renderDevice) : ("vaapi=" + gpuAlias),
                "-filter_hw_device", gpuAlias,
                "-hwaccel", "vaapi",
                "-hwaccel_output_format", pixFmt,
                "-hwaccel_device", gpuAlias
            ];
        }

        // videotoolbox (macOS) — no hwaccel_output_format needed
        if (decoder == "videotoolbox")
        {
            return [];
        }

        // Vulkan
        if (decoder == "vulkan")
        {
            // Since HasHardwareScaling has no Vulkan case, any scaling request switches these
            // frames to system memory.
            var pixFmt = requiresSoftwareFiltering ? sysPixFmt : "vulkan";
            return ["-init_hw_device", "vulkan=" + gpuAlias, "-hwaccel", "vulkan", "-hwaccel_output_format", pixFmt];
        }

        return [];
    }

    private void BuildEncodingParameters(List<string> args, List<string> settings)
    {
        var videoSettings = _options.Video;

        // Quality and Optimized share a constant-quality flag; a Quality of 0 or below adds
        // nothing and leaves the encoder default.
        if (videoSettings.EncodingMethod is VideoEncodingMethod.Quality or VideoEncodingMethod.Optimized)
        {
            if (videoSettings.Quality > 0)
            {
                // The quality is mapped per encoder and paired with that encoder's flag, so
                // hevc_nvenc gets -cq and libx264 gets -crf.
                var ffmpegQuality = LocalVideoQuality.MapQualityToCrf(_ffmpegEncoder, videoSettings.Quality);
                var qualityFlag = GetQualityFlag(_ffmpegEncoder);
                args.Add(qualityFlag);
                args.Add(ffmpegQuality.ToString());
                settings.Add($"{qualityFlag}={ffmpegQuality}");
            }
        }
        else if (videoSettings.EncodingMethod == VideoEncodingMethod.Bitrate)
        {
            if (videoSettings.Bitrate > 0)
            {
                // Bitrate is in kilobits: 5000 becomes -b:v 5000k.
                args.Add("-b:v");
                args.Add($"{videoSettings.Bitrate}k");
                settings.Add($"bitrate={videoSettings.Bitrate}k");
            }
        }

        // Preset
        if (!string.IsNullOrWhiteSpace(videoSettings.Preset) &&
            (string.IsNullOrEmpty(_encoder) ||
             _encoder == "cpu" ||
             _encoder == "automatic"))
        {
            // Presets apply only when the encoder setting is empty, cpu or automatic, and an
            // explicit preset wins. A whitespace-only preset fails both tests, so no preset and no
            // speed mapping are added.
            args.Add("-preset");
            args.Add(videoSettings.Preset);
        }
        else if (string.IsNullOrEmpty(videoSettings.Preset) &&
                 (string.IsNullOrEmpty(_encoder) ||
                  _encoder == "cpu" ||
                  _encoder == "automatic"))
        {
            // Map speed to preset for software encoders
            if (videoSettings.Speed > 0)
            {
                // Only a positive Speed is mapped, e.g. 4 gives medium.
                var speedPreset = MapSpeedToPreset(videoSettings.Speed);
                args.Add("-preset");
                args.Add(speedPreset);
            }
        }
    }

    private List<string> BuildFilterChain()
    {
        var filters = new List<string>();

        // With no target height, Build adds no filter option.
        if (!_needsScale)
            return filters;

        // Dimensions are read only when stored as boxed ints; any other type counts as 0.
        var originalWidth = GetMetadataInt("Width", 0);
        var originalHeight = GetMetadataInt("Height", 0);

        var targetHeight = GetTargetHeight(_options.Video.Resolution)!.Value;
        // Width keeps the source aspect ratio: 1920x1080 to 720 gives 1280, 1440x1080 gives 960.
        // With no source height the frame is square; with no width but a height, width is 0.
        var width = originalHeight > 0 ? (int)Math.Round((double)targetHeight * originalWidth / originalHeight) : targetHeight;

        // Round to even numbers for codec compatibility
        width = (width + 1) / 2 * 2;
        // Odd values round up to even, so 853 becomes 854.
        targetHeight = (targetHeight + 1) / 2 * 2;

        var sysPixFmt = _is10Bit ? "p010le" : "nv12";

        // CPU decoding and VideoToolbox scale with the plain filter on system-memory frames.
        if (_decoder == null || _decoder == "videotoolbox")
        {
            filters.Add($"scale={width}:{targetHeight}");
            return filters;
        }

        // Check if hardware scaling is available
        var hasHwScale = HasHardwareScaling();
        var hwFilter = BuildHwScaleFilter(_decoder, width, targetHeight);

        if (hasHwScale)
        {
            _logger.ILog($"Using hardware scaling filter: {hwFilter}", _fileUid);
            filters.Add(hwFilter);
        }
        else
        {
            // If hardware scaling isn't available, insert a software scaling filter sequence
            // e.g. scale=width:height → hwupload
            _logger.ILog($"No hardware scaling filter available for {_decoder}. Inserting software scale → hwupload", _fileUid);
            // The decoder already hands over system-memory frames for software scaling, except
            // qsv, whose frames stay on the device and are copied down by hwdownload first. The
            // format filter then sets the upload pixel format, 8- or 10-bit, and hwupload returns
            // the frames to the device.
            if (_decoder == "qsv")
                filters.Add("hwdownload");
            // Example: a 10-bit source on cuda without scale_cuda gets
            // scale=1280:720,format=p010le,hwupload.
            filters.Add($"scale={width}:{targetHeight}");
            filters.Add($"format={sysPixFmt}");
            filters.Add("hwupload");
        }

        return filters;
    }

    private static string BuildHwScaleFilter(string decoder, int width, int height)
    {
        // Most device filters take named w and h; scale_amf takes them by position.
        return decoder switch
        {
            "cuda" => $"scale_cuda=w={width}:h={height}",
            "qsv" => $"scale_qsv=w={width}:h={height}",
            "vaapi" => $"scale_vaapi=w={width}:h={height}",
            "amf" => $"scale_amf={width}:{height}",
            "vulkan" => $"scale_vulkan=w={width}:h={height}",
            _ => $"scale={width}:{height}"
        };
    }

    private static string? InferDecoder(string ffmpegEncoder)
    {
        if (string.IsNullOrWhiteSpace(ffmpegEncoder))
            return null;
        var encoder = ffmpegEncoder.ToLowerInvariant();
        // Suffixes are matched as substrings in this order, and the first hit wins.
        if (encoder.Contains("_nvenc")) return "cuda";
        if (encoder.Contains("_qsv")) return "qsv";
        if (encoder.Contains("_vaapi")) return "vaapi";
        // AMF encoding is paired with a platform decoder: d3d11va on Windows (the "amf" hardware
        // parameters), VAAPI elsewhere.
        if (encoder.Contains("_amf")) return OperatingSystem.IsWindows() ? "amf" : "vaapi";
        if (encoder.Contains("_videotoolbox")) return "videotoolbox";
        if (encoder.Contains("_vulkan")) return "vulkan";
        return null;
    }

    private static string GetQualityFlag(string ffmpegEncoder)
    {
        var encoder = ffmpegEncoder?.ToLowerInvariant() ?? string.Empty;
        // Any software or unknown encoder falls through to -crf.
        if (encoder.Contains("_videotoolbox")) return "-q:v";
        if (encoder.Contains("_nvenc")) return "-cq";
        if (encoder.Contains("_qsv")) return "-q";
        if (encoder.Contains("_vaapi")) return "-qp";
        // AMF's -quality picks its speed preset; the quantizer for P-frames sets the quality.
        if (encoder.Contains("_amf")) return "-qp_p";
        if (encoder.Contains("_vulkan")) return "-q";
        return "-crf";
    }

    /// <summary>
    /// Spellings collapse to one name: H.265, x265 and HEVC become hevc. Other values pass through
    /// trimmed and lowercased; null becomes empty.
    /// </summary>
    private static string NormalizeVideoCodec(string? codec) =>
        codec?.Trim().ToLowerInvariant() switch
        {
            "h264" or "h.264" or "avc" => "h264",
            "h265" or "x265" or "hevc" or "h.265" => "hevc",
            "av1" => "av1",
            "vp9" => "vp9",
            "vp8" => "vp8",
            "mpeg4" or "mpeg-4" => "mpeg4",
            "prores" => "prores",
            _ => codec?.Trim().ToLowerInvariant() ?? ""
        };

    internal static string ResolveEncoder(string codec, string encoder)
    {
        var normalized = NormalizeVideoCodec(codec);
        var enc = encoder?.Trim().ToLowerInvariant() ?? "";
        // Copy on either side overrides every other setting.
        if (normalized == "copy" || enc == "copy")
            return "copy";

        // Automatic / empty → use software encoder (safe default)
        if (string.IsNullOrEmpty(enc) || enc == "cpu" || enc == "automatic")
        {
            // A codec without a software entry, such as mpeg4, is returned as its own name.
            return normalized switch
            {
                "h264" => "libx264",
                "hevc" => "libx265",
                "av1" => "libaom-av1",
                "vp9" => "libvpx-vp9",
                "vp8" => "libvpx",
                "prores" => "prores_ks",
                _ => normalized
            };
        }

        var suffix = enc switch
        {
            "nvidia" => "nvenc",
            "intel" => "qsv",
            "amd" => "amf",
            "vaapi" => "vaapi",
            "videotoolbox" => "videotoolbox",
            "vulkan" => "vulkan",
            _ => null
        };

        if (suffix == null)
        {
            // Unknown encoder type → fall back to software encoding for this codec
            return normalized switch
            {
                "h264" => "libx264",
                "hevc" => "libx265",
                "av1" => "libaom-av1",
                "vp9" => "libvpx-vp9",
                "vp8" => "libvpx",
                "prores" => "prores_ks",
                _ => normalized
            };
        }

        // Codec plus suffix: H.265 with nvidia gives hevc_nvenc, avc with intel gives h264_qsv.
        return normalized + "_" + suffix;
    }

    /// <summary>
    /// Any resolution outside these five yields null and disables scaling.
    /// </summary>
    private static int? GetTargetHeight(VideoResolution resolution) => resolution switch
    {
        VideoResolution.Sd => 480,
        VideoResolution.Hd720p => 720,
        VideoResolution.FullHd1080p => 1080,
        VideoResolution.Qhd1440p => 1440,
        VideoResolution.Uhd4k => 2160,
        _ => null
    };

    /// <summary>
    /// 1 or less maps to veryslow, 9 and above to ultrafast.
    /// </summary>
    private static string MapSpeedToPreset(int speed) => speed switch
    {
        <= 1 => "veryslow",
        2 => "slower",
        3 => "slow",
        4 => "medium",
        5 => "fast",
        6 => "faster",
        7 => "veryfast",
        8 => "superfast",
        _ => "ultrafast"
    };

    private static bool Detect10Bit(Dictionary<string, object> trackMetadata)
    {
        var pixFmt = trackMetadata.GetValueOrDefault("PixelFormat")?.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(pixFmt)) return false;

        var lower = pixFmt.ToLowerInvariant();
        // A substring test: yuv420p10le matches on 10le, and 12-bit p012 also counts as 10-bit.
        return lower.Contains("10le") || lower.Contains("10be") ||
               lower.Contains("p010") || lower.Contains("p012") ||
               lower.Contains("yuv422p10") || lower.Contains("yuv444p10");
    }

    private int GetMetadataInt(string key, int defaultValue = 0)
    {
        if (_trackMetadata.TryGetValue(key, out var val) && val is int intVal)
            return intVal;
        return defaultValue;
    }
}
