using System.Diagnostics;
using System.Globalization;
using PelreZo.Flux.Interfaces;

namespace PelreZo.Flux.Processors.Local;

/// <summary>
/// Reads an audio file's duration and tags with ffprobe and turns a rename template such as
/// "{AlbumArtist} - {Track} - {Title}" into a file name
/// </summary>
public static class AudioMetadataProbe
{
    /// <summary>
    /// ffprobe tag names (lower case) and the variable each one fills
    /// </summary>
    private static readonly Dictionary<string, string> TagNames = new()
    {
        ["album_artist"] = "AlbumArtist",
        ["albumartist"] = "AlbumArtist",
        ["artist"] = "Artist",
        ["album"] = "Album",
        ["title"] = "Title",
        ["track"] = "Track",
        ["tracknumber"] = "Track",
        ["disc"] = "Disc",
        ["genre"] = "Genre",
        ["date"] = "Year",
        ["year"] = "Year"
    };

    /// <summary>
    /// Probes the file; Duration is a TimeSpan, the tags are strings. A probe that fails gives
    /// what was read so far (logged), so the caller falls back to the source name.
    /// </summary>
    public static async Task<Dictionary<string, object>> ProbeAsync(string ffprobePath, string file, ILogger logger, Guid uid)
    {
        var metadata = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = ffprobePath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in new[] { "-v", "error", "-print_format", "json", "-show_format", "-show_streams", file })
                psi.ArgumentList.Add(arg);

            using var process = Process.Start(psi)!;
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
            {
                logger.WLog($"ffprobe failed ({process.ExitCode}): {(await stderr).Trim()}", uid);
                return metadata;
            }

            using var doc = JsonDocument.Parse(await stdout);
            var root = doc.RootElement;
            if (root.TryGetProperty("format", out var format))
            {
                if (format.TryGetProperty("duration", out var d) &&
                    double.TryParse(d.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                    metadata["Duration"] = TimeSpan.FromSeconds(seconds);
                ReadTags(format, metadata);
            }
            // Ogg and Opus keep their tags on the audio stream rather than the container.
            if (root.TryGetProperty("streams", out var streams))
            {
                foreach (var stream in streams.EnumerateArray())
                    ReadTags(stream, metadata);
            }
            if (!metadata.ContainsKey("AlbumArtist") && metadata.TryGetValue("Artist", out var artist))
                metadata["AlbumArtist"] = artist;
        }
        catch (Exception ex)
        {
            logger.WLog($"Failed to probe audio metadata of '{file}': {ex.Message}", uid);
        }
        return metadata;
    }

    private static void ReadTags(JsonElement element, Dictionary<string, object> metadata)
    {
        if (!element.TryGetProperty("tags", out var tags))
            return;
        foreach (var tag in tags.EnumerateObject())
        {
            if (!TagNames.TryGetValue(tag.Name.ToLowerInvariant(), out var name) || metadata.ContainsKey(name))
                continue;
            var value = tag.Value.GetString()?.Trim();
            if (string.IsNullOrEmpty(value))
                continue;
            // "3/12" is track 3 of 12, and a full date keeps only its year.
            if (name is "Track" or "Disc")
                value = value.Split('/')[0].Trim();
            else if (name == "Year" && value.Length > 4)
                value = value[..4];
            metadata[name] = value;
        }
    }

    /// <summary>
    /// Resolves the rename template into a relative file name with the extension. Returns null when
    /// there is no template or one of its variables has no value, so the caller keeps the source name.
    /// </summary>
    public static string? ResolveFileName(string? outputFormat, Dictionary<string, object> meta, string ext, string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(outputFormat))
            return null;

        var invalid = Path.GetInvalidFileNameChars();
        var vars = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["FileName"] = Path.GetFileNameWithoutExtension(sourcePath)
        };
        foreach (var (key, value) in meta)
        {
            // A tag value must not add folders of its own, so separators and other invalid
            // characters in it become underscores.
            vars[key] = value is string text ? new string(text.Select(c => invalid.Contains(c) ? '_' : c).ToArray()) : value;
        }

        foreach (Match match in Regex.Matches(outputFormat, @"\{([A-Za-z0-9_]+)[^}]*\}"))
        {
            if (!vars.TryGetValue(match.Groups[1].Value, out var value) || string.IsNullOrWhiteSpace(value?.ToString()))
                return null;
        }

        var name = VariablesHelper.ReplaceVariables(outputFormat, vars).Trim();
        if (string.IsNullOrWhiteSpace(name))
            return null;
        return name + "." + ext.TrimStart('.');
    }
}
