using PelreZo.Flux.Models;
using PelreZo.Shared.Models.FormulaData;
using PelreZo.Wire.Public;

namespace PelreZo.Flux.Processors.PelreZo;

/// <summary>
/// Uploads local image outputs to PelreZo and pushes the processed output back to the local machine.
/// </summary>
public class PelreZoImageProcessor : PelreZoProcessor<ImageFluxFile>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PelreZoImageProcessor"/> class.
    /// </summary>
    /// <param name="fileService">The file service</param>
    /// <param name="settingsService">The settings service</param>
    /// <param name="logger">The logger</param>
    /// <param name="pelreZoService">The remote PelreZo service</param>
    /// <param name="sseService">The PelreZo SSE service</param>
    public PelreZoImageProcessor(FluxFileService fileService, SettingsService settingsService, ILogger logger, PelreZoService pelreZoService, IPelreZoSseService sseService) : base(fileService, settingsService, logger, pelreZoService, sseService)
    {
    }

    /// <summary>
    /// Builds the options payload for the remote PelreZo flow.
    /// </summary>
    /// <param name="file">The source image file</param>
    /// <returns>A result containing the options or a failure message</returns>
    protected override Result<object> GetUploadFormula(ImageFluxFile file)
    {
        // Missing image options fail the upload before a request is built.
        if (file.ProcessingOptions == null)
            return Result<object>.Fail("Invalid options");

        // Only these five image settings are sent to the server.
        return new ImageFormulaData
        {
            Format = file.ProcessingOptions.Format,
            Quality = file.ProcessingOptions.Quality,
            ResizeMode = file.ProcessingOptions.ResizeMode,
            ResizeHeight = file.ProcessingOptions.ResizeHeight,
            ResizeWidth = file.ProcessingOptions.ResizeWidth
        };
    }
}
