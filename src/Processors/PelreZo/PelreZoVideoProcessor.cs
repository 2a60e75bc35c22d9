using PelreZo.Flux.Helpers;
using PelreZo.Flux.Models;
using PelreZo.Wire.Public;

namespace PelreZo.Flux.Processors.PelreZo;

/// <summary>
/// Uploads local video outputs to PelreZo and pushes the processed output back to the local machine.
/// </summary>
public class PelreZoVideoProcessor : PelreZoProcessor<VideoFluxFile>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PelreZoVideoProcessor"/> class.
    /// </summary>
    /// <param name="fileService">The file service</param>
    /// <param name="settingsService">The settings service</param>
    /// <param name="logger">The logger</param>
    /// <param name="pelreZoService">The remote PelreZo service</param>
    /// <param name="sseService">The PelreZo SSE service</param>
    public PelreZoVideoProcessor(FluxFileService fileService, SettingsService settingsService, ILogger logger, PelreZoService pelreZoService, IPelreZoSseService sseService) : base(fileService, settingsService, logger, pelreZoService, sseService)
    {
    }

    /// <summary>
    /// Builds the options payload for the remote PelreZo flow.
    /// </summary>
    /// <param name="file">The source video file</param>
    /// <returns>A result containing the options or a failure message</returns>
    protected override Result<object> GetUploadFormula(VideoFluxFile file)
    {
        // Missing video options fail the upload before conversion to the server model.
        if (file.ProcessingOptions == null)
            return Result<object>.Fail("Invalid options");

        // The video options are converted by a shared helper, unlike audio and image, which copy
        // their fields here.
        return VideoFormulaDataConverter.ToServerModel(file.ProcessingOptions);
    }
}
