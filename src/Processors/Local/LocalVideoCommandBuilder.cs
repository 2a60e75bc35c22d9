using System.Collections.Generic;
using System.Text;
using PelreZo.Flux.Helpers;
using PelreZo.Flux.Helpers.Formatters;
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Models;

namespace PelreZo.Flux.Processors.Local;

/// <summary>
/// Video Command Builder for Local Processor
/// </summary>
public static class LocalVideoCommandBuilder
{
    /// <summary>
    /// Gets the target file extension for the output based on the configured container, or falls
    /// back to the source file's extension when no container is specified.
    /// </summary>
    /// <param name="file">The video file being processed.</param>
    /// <param name="options">The processing options, which may specify a target container.</param>
    /// <returns>The lowercase extension without the leading period, e.g. "mkv" or "mp4".</returns>
    public static string GetTargetExtension(VideoFluxFile file, VideoProcessOptions options)
    {
        // Only use container if it's actually specified
        string? container = options.Container?.ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(container))
            return container;

        // Keeps the source extension as-is, without lowercasing, and returns an empty string when
        // the source has no extension.
        return Path.GetExtension(file.SourceFilePath).TrimStart('.');
    }

    /// <summary>
    /// Determines codec for subtitle output
    /// </summary>
    /// <param name="options">Processing options to determine if needed</param>
    /// <returns>The output codec</returns>
    internal static string? DetermineSubtitleCodec(VideoProcessOptions options)
    {
        // A null container is treated as mkv, but an empty or whitespace container falls through
        // to the subtitle-type checks.
        string container = options.Container?.ToLowerInvariant() ?? "mkv";
        var types = options.Subtitle.Types;

        // MP4/MOV containers require mov_text for any subtitle track
        if (container == "mp4" || container == "mov")
            return "mov_text";

        if (container == "webm")
            return "webvtt";

        // For standard subtitles (non-forced), we can copy the original format
        // since we preserved the original codec in the metadata
        if (types.HasFlag(SubtitleType.Standard))
            return "copy";

        // For forced/SDH subtitles, transcode to ass format for proper styling
        else if (types.HasFlag(SubtitleType.Forced) || types.HasFlag(SubtitleType.Sdh))
            return "ass";

        // No specific subtitle codec needed
        return null;
    }

    /// <summary>
    /// Normalizes an audio codec name to the FFmpeg encoder name expected by the output container,
    /// mapping common codec names (such as "aac", "flac", or "libmp3lame") to their canonical ffmpeg
    /// encoder names, and passing unrecognized names through unchanged.
    /// </summary>
    /// <param name="codec">The codec name, usually as returned by the FFmpeg probe.</param>
    /// <returns>The normalized ffmpeg encoder name.</returns>
    internal static string NormalizeAudioCodec(string codec)
    {
        // Matching ignores case and surrounding spaces, but an unrecognised name is returned
        // unchanged, untrimmed and in its original case. For example, " Opus " becomes "libopus"
        // and " DTS " stays " DTS ".
        return codec.Trim().ToLowerInvariant() switch
        {
            "mp3" or "lame" or "libmp3lame" => "libmp3lame",
            "aac" => "aac",
            "flac" => "flac",
            "ogg" or "vorbis" => "libvorbis",
            "opus" => "libopus",
            "wav" or "pcm" => "pcm_s16le",
            "copy" => "copy",
            _ => codec // pass through unknown
        };
    }

    /// <summary>
    /// Format a track title using placeholders.<br/>
    /// Supported placeholders: {lang}, {lang|ISO 639-2}, {codec}, {channels}, {title}, {sdh}, {forced}, {index}, {!lang} (lowercase), {lang!} (uppercase)
    /// </summary>
    /// <param name="format">the format string</param>
    /// <param name="track">the track metadata</param>
    /// <returns>the formatted title</returns>
    internal static string FormatTitle(string format, Dictionary<string, object> track)
    {
        // A whitespace-only format yields an empty title rather than the whitespace.
        if (string.IsNullOrWhiteSpace(format) || track == null)
            return string.Empty;

        var result = new StringBuilder();
        var remaining = format;

        while (remaining.Length > 0)
        {
            int braceStart = remaining.IndexOf('{');
            if (braceStart < 0)
            {
                result.Append(remaining);
                break;
            }

            // Append literal text before placeholder
            result.Append(remaining[..braceStart]);
            // After this line, remaining starts at '{', so braceEnd is at least 1 and the slice
            // below cannot start past its end.
            remaining = remaining[braceStart..];

            // Finds the first '}' after the opening brace, so nesting is not supported: "{a{b}"
            // resolves the placeholder "a{b".
            int braceEnd = remaining.IndexOf('}');
            if (braceEnd < 0)
            {
                // An unclosed brace is emitted literally. For example, "Eng {lang" stays "Eng
                // {lang".
                result.Append(remaining);
                break;
            }

            string placeholder = remaining[1..braceEnd];
            remaining = remaining[(braceEnd + 1)..];

            bool lowercase = placeholder.StartsWith("!");
            // Both markers are stripped, but lowercase wins: "{!lang!}" gives the lowercase value.
            if (lowercase) placeholder = placeholder[1..];

            bool uppercase = placeholder.EndsWith("!");
            if (uppercase) placeholder = placeholder[..^1];

            string? value = ResolvePlaceholder(placeholder, track);
            // Unresolved placeholders contribute nothing, so literal separators around them stay,
            // as in "English - " from "{lang} - {forced}".
            if (!string.IsNullOrEmpty(value))
            {
                if (lowercase)
                    result.Append(value.ToLowerInvariant());
                else if (uppercase)
                    result.Append(value.ToUpperInvariant());
                else
                    result.Append(value);
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Resolve a single placeholder value from track metadata
    /// </summary>
    /// <param name="placeholder">the placeholder name (inner part between { })</param>
    /// <param name="track">the track metadata</param>
    /// <returns>the resolved string value</returns>
    internal static string ResolvePlaceholder(string placeholder, Dictionary<string, object> track)
    {
        // Only the text before the first '|' names the field, and only parts[1] is used as the
        // formatter. Anything after a second '|' is ignored.
        string[] parts = placeholder.Split('|');
        string name = parts[0].Trim().ToLowerInvariant();

        string? value = name switch
        {
            "lang" => track.GetValueOrDefault("Language")?.ToString(),
            "codec" => track.GetValueOrDefault("Codec")?.ToString(),
            "title" => track.GetValueOrDefault("Title")?.ToString(),
            "channels" => track.GetValueOrDefault("Channels")?.ToString(),
            "sdh" => IsSdh(track) ? "sdh" : null,
            "forced" => IsForced(track) ? "forced" : null,
            _ => track.GetValueOrDefault(name)?.ToString(),
        };
        if (!string.IsNullOrEmpty(value))
        {
            if (parts.Length > 1)
            {
                var formatterType = parts[1].Trim();
                IFormatter formatter = Formatter.GetFormatter(formatterType);
                // The formatter receives the whole formatter string, for example "ISO 639-2", as
                // its format argument.
                return formatter.Format(value, formatterType);                
            }
            return value;
        }

        // Format string passthrough if no value found
        if (parts.Length > 1)
            return parts[1];

        return string.Empty;
    }

    /// <summary>
    /// Check if an subtitle track is SDH
    /// </summary>
    /// <param name="track">the track metadata</param>
    /// <returns>true if SDH</returns>
    internal static bool IsSdh(Dictionary<string, object> track)
    {
        // Check tags
        if (track.TryGetValue("Tags", out var tagsObj) &&
            tagsObj is Dictionary<string, string> tags)
        {
            // A non-numeric value, such as "true", does not count as SDH here. The mere presence
            // of an "sdh" key below does count, whatever its value.
            if (tags.TryGetValue("hearing_impaired", out var hi) &&
                int.TryParse(hi, out var hiVal) && hiVal != 0)
                return true;

            if (tags.ContainsKey("sdh"))
                return true;
        }

        // Check disposition
        if (track.TryGetValue("Disposition", out var dispObj) &&
            dispObj is Dictionary<string, int> disp)
        {
            if (disp.TryGetValue("hearing_impaired", out var hi) && hi != 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Check if an subtitle track is forced
    /// </summary>
    /// <param name="track">the track metadata</param>
    /// <returns>true if forced</returns>
    internal static bool IsForced(Dictionary<string, object> track)
    {
        // Check tags
        if (track.TryGetValue("Tags", out var tagsObj) &&
            tagsObj is Dictionary<string, string> tags)
        {
            // A "forced" tag counts only when it parses as a non-zero integer, so "yes" or "true"
            // are ignored.
            if (tags.TryGetValue("forced", out var f) &&
                int.TryParse(f, out var fVal) && fVal != 0)
                return true;
        }

        // Check disposition
        if (track.TryGetValue("Disposition", out var dispObj) &&
            dispObj is Dictionary<string, int> disp)
        {
            if (disp.TryGetValue("forced", out var f) && f != 0)
                return true;
        }

        return false;
    }
}
