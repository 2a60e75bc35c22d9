/*
 * Holds one true/false flag per FFmpeg filter, or filter group, that the detector found in the
 * local FFmpeg build. Every flag starts false and is only ever set to true. ToString turns the
 * flags into an aligned, one-per-line report that the detector writes to the log.
 */
using System.Text;

namespace PelreZo.Flux.Processors.Local;

/// <summary>
/// Detected filter availability
/// </summary>
public class AvailableFilters
{
    /// <summary>
    /// Gets or sets whether libplacebo is available.
    /// </summary>
    public bool Libplacebo { get; set; }
    /// <summary>
    /// Gets or sets whether zscale is available.
    /// </summary>
    public bool Zscale { get; set; }

    // NVIDIA CUDA
    public bool ScaleCuda { get; set; }
    public bool CropCuda { get; set; }
    public bool LibplaceboCuda { get; set; }
    public bool ScaleNpp { get; set; }
    public bool VppCuda { get; set; }
    public bool NvDenoise { get; set; }

    // Intel VAAPI
    public bool ScaleVaapi { get; set; }
    public bool DeinterlaceVaapi { get; set; }
    public bool TonemapVaapi { get; set; }
    public bool DenoiseVaapi { get; set; }

    // Intel QuickSync
    public bool ScaleQsv { get; set; }
    public bool DeinterlaceQsv { get; set; }
    public bool VppQsv { get; set; }
    public bool TonemapQsv { get; set; }
    public bool DenoiseQsv { get; set; }

    // AMD AMF
    public bool ScaleAmf { get; set; }
    public bool DeinterlaceAmf { get; set; }

    // OpenCL
    public bool TonemapOpencl { get; set; }
    public bool DenoiseOpencl { get; set; }

    // CPU Software
    public bool DenoiseCpu { get; set; }

    /// <inheritdoc />
    public override string ToString()
    {
        var sb = new StringBuilder();
        // Each label is right-padded to 24 characters so the values line up in one column. For
        // example, "scale_cuda:" is 11 characters, so it gets 13 spaces before "True" or "False".
        // The longest label here is 18 characters, so none of them overflows the column.
        void AddLine(string name, bool value) => sb.AppendLine($"{name.PadRight(24)}{value}");

        // Lines are written in this fixed order, which does not follow the order the properties
        // are declared in.
        AddLine("libplacebo:", Libplacebo);
        AddLine("zscale:", Zscale);
        AddLine("crop_cuda:", CropCuda);
        AddLine("vpp_cuda:", VppCuda);
        AddLine("scale_cuda:", ScaleCuda);
        AddLine("scale_npp:", ScaleNpp);
        AddLine("libplacebo_cuda:", LibplaceboCuda);
        AddLine("nvdenoise:", NvDenoise);
        AddLine("scale_vaapi:", ScaleVaapi);
        AddLine("deinterlace_vaapi:", DeinterlaceVaapi);
        AddLine("tonemap_vaapi:", TonemapVaapi);
        AddLine("denoise_vaapi:", DenoiseVaapi);
        AddLine("scale_qsv:", ScaleQsv);
        AddLine("deinterlace_qsv:", DeinterlaceQsv);
        AddLine("vpp_qsv:", VppQsv);
        AddLine("tonemap_qsv:", TonemapQsv);
        AddLine("denoise_qsv:", DenoiseQsv);
        AddLine("scale_amf:", ScaleAmf);
        AddLine("deinterlace_amf:", DeinterlaceAmf);
        AddLine("tonemap_opencl:", TonemapOpencl);
        // The label names the filter the detector searches for, which is nlmeans_opencl, rather
        // than the property name.
        AddLine("nlmeans_opencl:", DenoiseOpencl);
        // The detector sets DenoiseCpu when it finds hqdn3d, so that name is shown in the label.
        AddLine("hqdn3d (CPU):", DenoiseCpu);
        return sb.ToString();
    }
}
