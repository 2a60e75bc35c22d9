/*
 * Turns raw FFmpeg console output into a readable explanation of why a run failed. Analyze
 * lowercases the output and scans two ordered tables of substring patterns, first the exact
 * phrases in KnownErrors and then the broader keywords in PatternMatches, and returns the message
 * of the first hit or null. BuildFailureMessage always states the exit code and appends that
 * message when one is found, so callers get a sentence even when nothing is recognized. Both
 * tables are static and read-only, so no state is kept between calls.
 */
namespace PelreZo.Flux.Processors.Local;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Analyzes FFmpeg output to identify common error conditions and provide user-friendly messages
/// </summary>
public static class FFmpegErrorAnalyzer
{
    /// <summary>
    /// Known FFmpeg error patterns that can be matched against output to identify specific problems
    /// </summary>
    private static readonly (string Pattern, string Message)[] KnownErrors =
    [
        // AMD AMF Issues
        ("DLL libamfrt64.so.1 failed to open", "The AMD AMF hardware encoder requires the proprietary AMD AMF runtime library (libamfrt64.so.1), which is not installed on this system. Install AMDGPU-PRO drivers or switch to a software encoder."),
        ("Error while opening encoder - maybe incorrect parameters such as bit_rate, rate, width or height", "The encoder could not be initialized. This often means the hardware encoder is not available on this system, or the output parameters are incompatible with the encoder."),
        ("Could not open encoder before EOF", "The encoder failed to initialize before processing could begin. This usually indicates the hardware encoder is not available or supported on this system."),
        
        // NVIDIA Issues
        ("nvenc: no NVENC capable devices found", "No NVIDIA GPU with NVENC support was detected. Ensure you have an NVIDIA GPU with the proprietary drivers installed."),
        ("nvenc: initializing the NVIDIA CUDA driver failed", "The NVIDIA CUDA driver could not be initialized. Ensure the NVIDIA proprietary driver is installed and the GPU is supported."),
        ("nvenc: Unsupported video format", "The video format is not supported by the NVENC encoder on this hardware."),
        
        // Intel Issues
        ("qsv: Failed to create MFX session", "Intel Quick Sync Video (QSV) could not be initialized. Ensure you have an Intel CPU with integrated graphics and the proper drivers installed."),
        ("qsv: Unsupported device", "The Intel QSV hardware encoder is not available on this device."),
        
        // VAAPI Issues
        ("vaapi: unknown profile", "The VAAPI hardware encoder does not support the requested profile. Try a different codec or encoder."),
        ("vaapi: Failed to open VA display", "VAAPI could not access the GPU display. Ensure your user has access to /dev/dri devices and VAAPI drivers are installed."),
        ("Impossible to convert between the formats supported by the filter", "VAAPI cannot convert the input video format to the required pixel format. This often happens with portrait videos or unusual resolutions. Try software encoding or a different hardware encoder."),
        
        // Apple VideoToolbox Issues
        ("videotoolbox: no suitable encoder", "Apple VideoToolbox could not find a suitable hardware encoder for this format."),
        
        // General Encoder Issues
        ("Unknown encoder", "The specified video encoder is not available in this ffmpeg build. Try a different encoder."),
        ("Codec not found", "The specified video codec is not supported by this ffmpeg build."),
        ("Error while opening encoder", "The encoder could not be opened. The hardware encoder may not be available, or the parameters may be incompatible."),
        ("matches no streams", "Stream mapping failed. The requested output streams could not be configured. Check that the input file has the expected streams."),
        
        // Common FFmpeg Errors
        ("Invalid argument", "An invalid argument was passed to ffmpeg. This may indicate an incompatibility between the encoder and the requested parameters."),
        ("No such file or directory", "The input or output file path is invalid. Ensure the source file exists and the output directory is writable."),
        ("Permission denied", "Permission was denied when trying to access the input or output file. Check file permissions."),
        ("Nothing was written into output file, because at least one of its streams received no packets", "The encoder produced no output. This typically means the hardware encoder failed silently. Try switching to a software encoder."),
        ("Could not write header", "ffmpeg could not write the output file header. The output format may be incompatible with the selected codec, or the output directory may not be writable."),
        ("Out of memory", "ffmpeg ran out of memory. Try reducing the output resolution, using a faster preset, or closing other applications."),
        ("No space left on device", "There is not enough disk space for the output file. Free up space on the output drive."),
        ("Connection timed out", "A network connection timed out while accessing the file. If this is a remote file, check your network connection."),
        ("Server returned 404", "The remote file could not be found (HTTP 404). The source file may have been moved or deleted."),
        ("Conversion failed", "The conversion failed. Check the log output above for more details."),
        ("Task finished with error code", "The encoder task failed with an error. This usually indicates a hardware encoder incompatibility or driver issue."),
        ("Terminating thread with return code", "An encoder thread terminated with an error. This often indicates hardware encoder failure."),
    ];

    /// <summary>
    /// Error patterns that need case-insensitive matching with additional context
    /// </summary>
    private static readonly (string Pattern, string Message)[] PatternMatches =
    [
        // AMF-specific errors
        ("libamfrt64", "The AMD AMF encoder runtime is missing. Install AMDGPU-PRO drivers or use a software encoder."),
        ("hevc_amf", "The AMD HEVC hardware encoder (hevc_amf) is not available. The AMF runtime may be missing or your GPU may not support it."),
        ("h264_amf", "The AMD H.264 hardware encoder (h264_amf) is not available. The AMF runtime may be missing or your GPU may not support it."),
        
        // NVENC errors
        ("nvenc", "The NVIDIA NVENC hardware encoder is not available. Ensure NVIDIA proprietary drivers are installed."),
        
        // QSV errors
        ("qsv", "The Intel QSV hardware encoder is not available. Ensure Intel Media drivers are installed."),
        
        // VAAPI errors
        ("vaapi", "The VAAPI hardware encoder is not available. Ensure VAAPI drivers are installed and /dev/dri is accessible."),
        
        // VideoToolbox errors
        ("videotoolbox", "The Apple VideoToolbox hardware encoder is not available."),
        
        // File errors
        ("Unknown encoder", "The specified encoder is not available in this ffmpeg build."),
        ("Codec not found", "The specified codec is not supported by this ffmpeg build."),
        
        // Input/output errors
        ("No such file", "The input file could not be found. Verify the source file path."),
        ("Permission denied", "File permission denied. Check that the source file is readable and the output directory is writable."),
        ("Out of memory", "Insufficient memory. Try reducing resolution or using a faster preset."),
        ("No space left", "Insufficient disk space. Free up space on the output drive."),
        ("Invalid argument", "Invalid parameters were passed to ffmpeg. This may indicate an encoder/parameter mismatch."),
        ("Operation not permitted", "Permission error. Check file and directory permissions."),
        
        // Hardware encoder errors
        ("Error while opening encoder", "The encoder could not be initialized. The hardware encoder may not be available."),
        ("Encoder (codec", "The encoder failed to initialize. Try a different encoder or software encoding."),
    ];

    /// <summary>
    /// Analyzes FFmpeg output to identify known error conditions and returns a user-friendly message
    /// </summary>
    /// <param name="ffmpegOutput">The output from FFmpeg (stdout + stderr combined)</param>
    /// <returns>A detailed error message if a known error pattern is found, otherwise null</returns>
    public static string? Analyze(string? ffmpegOutput)
    {
        // Null, empty or whitespace-only output cannot match any pattern, so null is returned
        // without scanning; BuildFailureMessage then reports only the exit code.
        if (string.IsNullOrWhiteSpace(ffmpegOutput))
            return null;

        // First, try the known errors (generally more precise)
        var lowerOutput = ffmpegOutput.ToLowerInvariant();
        
        // The first matching entry wins, so table order decides the message. Output holding both
        // "Invalid argument" and "No space left on device" gets the invalid-argument text, because
        // that entry comes earlier. The long "Error while opening encoder - maybe incorrect
        // parameters..." entry sits ahead of the bare "Error while opening encoder" entry;
        // swapping them would let the shorter phrase match first and hide the more specific
        // message.
        foreach (var (pattern, message) in KnownErrors)
        {
            // Both sides are lowercased with the invariant culture, so matching ignores case and
            // does not depend on the current culture. For example, "nvenc: no NVENC capable
            // devices found" in the output becomes "nvenc: no nvenc capable devices found", which
            // contains the lowercased pattern. Each pattern is lowercased again on every call.
            if (lowerOutput.Contains(pattern.ToLowerInvariant()))
                return message;
        }

        // Then try pattern matches (more lenient)
        foreach (var (pattern, message) in PatternMatches)
        {
            // Reached only when no KnownErrors phrase is present. These short keywords match far
            // more text: any line naming h264_nvenc hits the "nvenc" entry. Within this table
            // "libamfrt64" is checked before "hevc_amf" and "h264_amf", so output mentioning the
            // missing runtime gets the runtime message rather than an encoder-specific one.
            if (lowerOutput.Contains(pattern.ToLowerInvariant()))
                return message;
        }

        // Null means the failure was not recognized; callers should read it as "no extra detail",
        // not as success.
        return null;
    }

    /// <summary>
    /// Constructs a complete error message combining FFmpeg output with any detected issues
    /// </summary>
    /// <param name="exitCode">FFmpeg exit code</param>
    /// <param name="ffmpegOutput">Raw FFmpeg output</param>
    /// <returns>A complete, user-friendly error message</returns>
    public static string BuildFailureMessage(int exitCode, string? ffmpegOutput)
    {
        // A StringBuilder collects the exit-code sentence and the optional analysis into one
        // message.
        var sb = new System.Text.StringBuilder();
        // The exit-code sentence always comes first and is present whatever the output holds.
        sb.Append($"FFmpeg exited with error code {exitCode}.");

        // Analyze accepts null output, so the raw text is passed through without a check here.
        var analysis = Analyze(ffmpegOutput);
        // Guards the append so an unrecognized failure leaves only the exit-code sentence, with no
        // trailing space.
        if (!string.IsNullOrWhiteSpace(analysis))
        {
            // The space keeps the two sentences apart: exit code 1 with output containing only "No
            // space left on device" yields "FFmpeg exited with error code 1. There is not enough
            // disk space for the output file. Free up space on the output drive."
            sb.Append(' ');
            sb.Append(analysis);
        }

        // The result is never null or empty, since the exit-code sentence is always present.
        return sb.ToString();
    }
}
