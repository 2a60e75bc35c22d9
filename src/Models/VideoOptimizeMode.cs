namespace PelreZo.Flux.Models;

/// <summary>
/// Represents the optimization mode for video encoding and processing.
/// Controls the trade-off between speed and quality during optimization.
/// </summary>
public enum VideoOptimizeMode
{
    /// <summary>
    /// Balanced mode aims to achieve the smallest file size with balanced speed/quality target.
    /// Provides a good compromise between processing time and output quality.
    /// </summary>
    Balanced,
    
    /// <summary>
    /// FastScan mode enables the use of fast scene detection technique that runs only on GPUs.
    /// Significantly decreases analysis time but increases file size by about 5%.
    /// Suitable for quick processing when speed is prioritized over optimal compression.
    /// </summary>
    FastScan,

    /// <summary>
    /// Excellent mode scans all frames in video to detect credits and other frames needing high quality.
    /// Uses optimized credits bitrate instead of constant quality.
    /// Provides the highest quality output but requires more processing time.
    /// </summary>
    Excellent
}
