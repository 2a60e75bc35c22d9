namespace PelreZo.Flux.Processors.Local;

/// <summary>
/// Turns the dialog's quality (1 to 12, higher is better) into the value of each encoder's own
/// quality flag
/// </summary>
public static class LocalVideoQuality
{
    /// <summary>
    /// Maps the quality onto the encoder's scale. A value above 12 is already on the encoder's
    /// scale (the built-in presets give CRF values such as 23) and is passed as it is.
    /// </summary>
    public static int MapQualityToCrf(string encoder, int quality)
    {
        if (quality > 12)
            return quality;
        var q = Math.Clamp(quality, 1, 12);
        var name = encoder?.ToLowerInvariant() ?? string.Empty;
        // VideoToolbox's -q:v runs from 1 to 100 with higher being better.
        if (name.Contains("videotoolbox"))
            return 10 + q * 7;
        // AV1 and VP9 use a 0-63 scale.
        if (name.Contains("av1") || name.Contains("vp9") || name.Contains("libvpx"))
            return 50 - q * 3;
        // x264, x265 and the hardware encoders' -cq/-q/-qp use 0-51: 1 gives 32, 7 gives 20, 12 gives 10.
        return 34 - q * 2;
    }
}
