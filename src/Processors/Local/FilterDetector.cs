/*
 * Runs FFmpeg with "-hide_banner -filters" and reads its whole standard output. It then scans each
 * line for known filter names and sets the matching flags on a new AvailableFilters. If starting
 * or reading the process throws, a warning is logged. Any flags set before the failure stay true,
 * and the rest stay false. In both cases the final flag report is logged and returned.
 */
using System.Diagnostics;
using PelreZo.Flux.Interfaces;

namespace PelreZo.Flux.Processors.Local;

/// <summary>
/// Detects available FFmpeg filters
/// </summary>
public static class FilterDetector
{
    /// <summary>
    /// Detects the filters offered by the given FFmpeg executable
    /// </summary>
    public static AvailableFilters DetectFilters(string ffmpegPath, ILogger logger, Guid fileUid)
    {
        var filters = new AvailableFilters();
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = "-hide_banner -filters",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = psi };
            process.Start();
            // Standard output is read to the end before waiting for exit. Waiting first could
            // block if FFmpeg filled the output pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // Splitting on both '\r' and '\n' with RemoveEmptyEntries means Windows CRLF endings
            // produce no blank lines.
            foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Tabs are turned into spaces so the space-terminated "libplacebo " check also
                // matches a name followed by a tab.
                var trimmed = line.Trim().Replace("\t", " ");
                // The trailing space stops a "libplacebo_cuda" line from also setting Libplacebo.
                if (trimmed.Contains("libplacebo ")) filters.Libplacebo = true;
                if (trimmed.Contains("zscale")) filters.Zscale = true;

                // The checks below are plain substring tests, and flags are never reset. A name
                // found anywhere on a line, even in description text, sets its flag.
                if (trimmed.Contains("crop_cuda")) filters.CropCuda = true;
                if (trimmed.Contains("scale_cuda")) filters.ScaleCuda = true;
                if (trimmed.Contains("scale_npp")) filters.ScaleNpp = true;
                if (trimmed.Contains("vpp_cuda")) filters.VppCuda = true;
                if (trimmed.Contains("libplacebo_cuda")) filters.LibplaceboCuda = true;
                if (trimmed.Contains("nvdenoise")) filters.NvDenoise = true;

                if (trimmed.Contains("scale_vaapi")) filters.ScaleVaapi = true;
                if (trimmed.Contains("deinterlace_vaapi")) filters.DeinterlaceVaapi = true;
                if (trimmed.Contains("tonemap_vaapi")) filters.TonemapVaapi = true;
                if (trimmed.Contains("denoise_vaapi")) filters.DenoiseVaapi = true;

                if (trimmed.Contains("scale_qsv")) filters.ScaleQsv = true;
                if (trimmed.Contains("deinterlace_qsv")) filters.DeinterlaceQsv = true;
                if (trimmed.Contains("vpp_qsv")) filters.VppQsv = true;
                if (trimmed.Contains("tonemap_qsv")) filters.TonemapQsv = true;
                // This flag needs both "vpp_qsv" and "denoise" on the same line, so a vpp_qsv line
                // without "denoise" leaves it false.
                if (trimmed.Contains("vpp_qsv") && trimmed.Contains("denoise"))
                    filters.DenoiseQsv = true;

                if (trimmed.Contains("scale_amf")) filters.ScaleAmf = true;
                if (trimmed.Contains("deinterlace_amf")) filters.DeinterlaceAmf = true;

                if (trimmed.Contains("tonemap_opencl")) filters.TonemapOpencl = true;
                if (trimmed.Contains("nlmeans_opencl")) filters.DenoiseOpencl = true;
                if (trimmed.Contains("hqdn3d")) filters.DenoiseCpu = true;

            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, and the method carries on to return the
            // partial result.
            logger.WLog("Failed to detect FFmpeg filters: " + ex.Message, fileUid);
        }
        logger.ILog("Detected FFmpeg Hardware Filters:\n" + filters, fileUid);
        return filters;
    }
}
