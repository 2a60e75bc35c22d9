using System.Diagnostics;
using System.Text;
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Models;
using PelreZo.Flux.Services;

namespace PelreZo.Flux.Processors.Local;

/// <summary>
/// Local audio processor implementation that uses FFmpeg for audio format conversion
/// </summary>
public class LocalAudioProcessor : LocalProcessor<AudioFluxFile>
{
    /// <summary>
    /// Initializes a new instance of the LocalAudioProcessor class
    /// </summary>
    /// <param name="fileService">The process file service.</param>
    /// <param name="logger">The logger.</param>
    public LocalAudioProcessor(FluxFileService fileService, ILogger logger) : base(fileService, logger)
    {
    }

    /// <summary>
    /// Processes an audio file using FFmpeg to convert to the specified output format
    /// </summary>
    /// <param name="file">The file to process.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>The output file path</returns>
    protected override async Task<Result<string>> Process(AudioFluxFile file, CancellationToken cancellationToken)
    {
        // Probe audio metadata first (used for OutputFormat variables like {Artist})
        var metadata = await AudioMetadataProbe.ProbeAsync(_ffprobePath, file.SourceFilePath, _logger, file.Uid);
        // The extension comes from the requested codec, not the source file, so a .wav source with
        // Codec "aac" produces .m4a.
        var extension = GetTargetExtension(file);
        // A null result means the OutputFormat template could not be resolved. The lines below
        // replace it with the source base name.
        var resolvedFileName = AudioMetadataProbe.ResolveFileName(file.OutputFormat, metadata, extension, file.SourceFilePath);
        
        // The fallback adds a dot only when needed; GetTargetExtension returns extensions without
        // one.
        if (resolvedFileName == null)
        {
            // Fallback to original filename
            resolvedFileName = Path.GetFileNameWithoutExtension(file.SourceFilePath) + (extension.StartsWith('.') ? extension : "." + extension);
        }
        
        // The resolved name may contain subfolders, so the directory is taken from the combined
        // path rather than from TargetDirectory.
        file.OutputFilePath = Path.Combine(file.TargetDirectory, resolvedFileName);

        // Ensure target directory exists
        var directory = Path.GetDirectoryName(file.OutputFilePath);
        // CreateDirectory also creates missing parent folders.
        if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A non-zero exit or a failed start surfaces as an exception, not as a failed Result.
        await RunFFmpegAsync(file, metadata, cancellationToken);

        return file.OutputFilePath;
    }

    /// <summary>
    /// Gets the target file extension based on the processing options
    /// </summary>
    /// <param name="file">The file being processed</param>
    /// <returns>The target file extension without the leading dot</returns>
    private static string GetTargetExtension(AudioFluxFile file)
    {
        // Map codec names to file extensions
        var codec = file.ProcessingOptions?.Codec?.Trim().ToLowerInvariant();
        // Unknown codecs fall back to the source extension. These mappings are separate from
        // NormalizeAudioCodec and must be kept in step with it by hand.
        return codec switch
        {
            "libmp3lame" or "mp3" or "lame" => "mp3",
            "aac" => "m4a",
            "flac" => "flac",
            "libvorbis" or "vorbis" or "ogg" => "ogg",
            "libopus" or "opus" => "opus",
            "wav" or "pcm_s16le" or "pcm" => "wav",
            _ => Path.GetExtension(file.SourceFilePath).TrimStart('.') // Fallback to source extension
        };
    }

    /// <summary>
    /// Executes FFmpeg command-line process to convert an audio file
    /// </summary>
    /// <param name="file">The file being processed</param>
    /// <param name="metadata">Pre-probed metadata dictionary</param>
    /// <param name="cancellationToken">Optional cancellation token</param>
    /// <returns>Task representing the asynchronous operation</returns>
    private async Task RunFFmpegAsync(AudioFluxFile file, Dictionary<string, object> metadata, CancellationToken cancellationToken)
    {
        // The container choice below is read from OutputFilePath's extension, so it must be set
        // first.
        if (string.IsNullOrWhiteSpace(file.OutputFilePath))
        {
            throw new InvalidOperationException("OutputFilePath must be set before executing FFmpeg.");
        }

        // Build FFmpeg command line arguments
        var args = new List<string>();
        
        // Overwrite output file if it exists
        args.Add("-y");
        
        // Input file
        args.Add("-i");
        args.Add(file.SourceFilePath);
        
        // Copy metadata from source
        args.Add("-map_metadata");
        // "-map_metadata 0" copies global tags from input 0. These are also the tags used to name
        // the file.
        args.Add("0");
        
        // Handle embedded cover art based on output file extension
        var extension = Path.GetExtension(file.OutputFilePath).TrimStart('.').ToLowerInvariant();
        // This switch uses the output extension, not the codec. Formats that can hold cover art
        // copy the video (picture) stream; every other format drops video with -vn.
        switch (extension)
        {
            case "mp3":
                args.Add("-c:v");
                args.Add("copy");
                // ID3v2.3 is written instead of ffmpeg's default v2.4 for wider player
                // compatibility.
                args.Add("-id3v2_version");
                args.Add("3");
                break;
            case "m4a":
            case "mp4":
                args.Add("-c:v");
                args.Add("copy");
                // Without attached_pic, MP4/M4A would store the cover as an ordinary video track.
                args.Add("-disposition:v");
                args.Add("attached_pic");
                break;
            case "flac":
                args.Add("-c:v");
                args.Add("copy");
                break;
            default:
                args.Add("-vn"); // Disable video for other formats
                break;
        }

        // Add audio stream settings from FormulaData
        if (file.ProcessingOptions != null)
        {
            var options = file.ProcessingOptions;
            
            // Audio codec - only override if explicitly set
            if (!string.IsNullOrWhiteSpace(options.Codec))
            {
                // NormalizeAudioCodec maps friendly names such as "mp3" to encoder names such as
                // "libmp3lame". Unknown names are passed through unchanged.
                var audioCodec = NormalizeAudioCodec(options.Codec);
                args.Add("-c:a");
                args.Add(audioCodec);
            }
            
            // Bitrate - only add if explicitly set (> 0)
            if (options.BitrateKbps > 0)
            {
                args.Add("-b:a");
                // For example, BitratePerChannel is not used here; BitrateKbps 192 becomes "-b:a
                // 192k".
                args.Add($"{options.BitrateKbps}k");
            }
            
            // Sample rate - only add if explicitly set (> 1); 0 means automatic and 1 the source's rate
            // This allows ffmpeg to preserve the source sample rate when not specified
            if (options.SampleRate is > 1)
            {
                args.Add("-ar");
                args.Add(options.SampleRate.ToString());
            }
        }

        // Add progress reporting
        args.Add("-progress");
        // Progress key=value lines go to stderr, mixed in with the log, and are parsed in
        // ErrorDataReceived.
        args.Add("pipe:2");

        // Output file
        args.Add(file.OutputFilePath);

        // Create and start the ffmpeg process
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            }
        };
        
        foreach (var arg in args)
        {
            // ArgumentList passes each argument separately, so paths with spaces need no quoting.
            process.StartInfo.ArgumentList.Add(arg);
        }

        // Capture ffmpeg output for diagnostics
        var ffmpegOutput = new StringBuilder();
        
        // Get total duration in milliseconds for progress calculation
        long totalDurationMs = 0;
        if (metadata.TryGetValue("Duration", out var durationObj) && durationObj is TimeSpan duration)
        {
            // With no probed Duration this stays 0 and no progress is ever reported.
            totalDurationMs = (long)duration.TotalMilliseconds;
        }
        
        // Throttle progress updates
        DateTime lastProgressUpdate = DateTime.MinValue;
        
        process.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data))
                return;

            // Append all output for diagnostics
            ffmpegOutput.AppendLine(e.Data);
            
            // Log ffmpeg output line
            _logger.ILog(e.Data, file.Uid);
            
            var line = e.Data.Trim();

            // Parse FFmpeg progress output (format: out_time_ms=XXXXXX)
            if (totalDurationMs > 0)
            {
                // Both keys hold microseconds in ffmpeg's progress output despite the "ms" name,
                // hence the divide by 1000. For example, out_time_us=30000000 is 30000 ms, which
                // is 50% of a 60000 ms file.
                if (line.StartsWith("out_time_ms=") || line.StartsWith("out_time_us="))
                {
                    if (long.TryParse(line.Split('=')[1], out var outputTimeMs))
                    {
                        var progressMs = outputTimeMs / 1000.0;
                        // This is capped at 100 because the encoded time can slightly exceed the
                        // probed duration.
                        var percentage = Math.Min(100.0, (progressMs / totalDurationMs) * 100.0);
                        
                        // Rate-limit updates to 5 times per second (200ms intervals)
                        var now = DateTime.UtcNow;
                        // This is a minimum 200 ms gap, so at most about five updates per second;
                        // the rest are dropped, not queued.
                        if ((now - lastProgressUpdate) > TimeSpan.FromMilliseconds(200))
                        {
                            lastProgressUpdate = now;
                            _fileService.SetProgress(file, percentage);
                        }
                    }
                }
            }
        };

        if (!process.Start())
        {
            throw new InvalidOperationException("Failed to start FFmpeg process.");
        }

        // Only stderr is read; stdout is redirected but never drained.
        process.BeginErrorReadLine();

        // Wait for exit or cancellation
        using var registration = cancellationToken.Register(() =>
        {
            try
            {
                // The process tree is killed so no ffmpeg child keeps writing the output after
                // cancellation.
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Best-effort kill
            }
        });

        // On cancellation this throws OperationCanceledException before the exit-code check runs.
        await process.WaitForExitAsync(cancellationToken);
        
        // Check exit code
        if (process.ExitCode != 0)
        {
            // The captured output is analysed to turn raw ffmpeg text into a readable reason.
            var output = ffmpegOutput.ToString().Trim();
            var error = FFmpegErrorAnalyzer.BuildFailureMessage(process.ExitCode, output);
            _logger.ELog($"FFmpeg failed for file ({file.Uid}): {error}", file.Uid);
            throw new Exception(error);
        }
    }
    
    /// <summary>
    /// Normalizes audio codec names to FFmpeg codec identifiers
    /// </summary>
    /// <param name="codec">Codec name from profile</param>
    /// <returns>FFmpeg codec identifier</returns>
    private static string NormalizeAudioCodec(string codec)
    {
        // The switch works on a trimmed, lowercased copy, but the fallback returns the original
        // untrimmed text.
        return codec.Trim().ToLowerInvariant() switch
        {
            "mp3" or "lame" or "libmp3lame" => "libmp3lame",
            "aac" => "aac",
            "flac" => "flac",
            "ogg" or "vorbis" => "libvorbis",
            "opus" => "libopus",
            "wav" or "pcm" => "pcm_s16le",
            _ => codec // Return as-is if unknown
        };
    }
}
