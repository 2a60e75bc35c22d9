using PelreZo.Flux.Models;
using PelreZo.Flux.Processors.Local;
using PelreZo.Shared.Models.FormulaData;
using PelreZo.Wire.Public;

namespace PelreZo.Flux.Processors.PelreZo;

/// <summary>
/// Uploads local audio outputs to PelreZo and pushes the generated output back to the local machine.
/// </summary>
public class PelreZoAudioProcessor : PelreZoProcessor<AudioFluxFile>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PelreZoAudioProcessor"/> class.
    /// </summary>
    /// <param name="fileService">The file service</param>
    /// <param name="settingsService">The settings service</param>
    /// <param name="logger">The logger</param>
    /// <param name="pelreZoService">The remote PelreZo service</param>
    /// <param name="sseService">The PelreZo SSE service</param>
    public PelreZoAudioProcessor(FluxFileService fileService, SettingsService settingsService, ILogger logger, PelreZoService pelreZoService, IPelreZoSseService sseService) : base(fileService, settingsService, logger, pelreZoService, sseService)
    {
    }

    /// <summary>
    /// Builds the options payload for the remote PelreZo flow.
    /// </summary>
    /// <param name="file">The source audio file</param>
    /// <returns>A result containing the options or a failure message</returns>
    protected override Result<object> GetUploadFormula(AudioFluxFile file)
    {
        // Without options there is nothing to send to the server, so the upload fails before any
        // request is made.
        if (file.ProcessingOptions == null)
            return Result<object>.Fail("Invalid options");

        return new AudioFormulaData
        {
            Codec = file.ProcessingOptions.Codec,
            BitrateKbps = file.ProcessingOptions.BitrateKbps,
            SampleRate = file.ProcessingOptions.SampleRate,
            Normalization = file.ProcessingOptions.Normalization
        };
    }

    /// <summary>
    /// Applies the configured output filename template to PelreZo output by probing metadata
    /// and renaming the local file. Failures are logged and the original path returned.
    /// </summary>
    protected override async Task<string?> TryApplyRenameAsync(AudioFluxFile file, string currentPath)
    {
        // No template is configured, so null is returned and no rename happens.
        if (string.IsNullOrWhiteSpace(file.OutputFormat))
            return null;

        try
        {
            // Probes with the bare "ffprobe" name, which relies on PATH lookup and not the
            // resolved path used by the local processors.
            var metadata = await AudioMetadataProbe.ProbeAsync("ffprobe", currentPath, _logger, file.Uid);

            var extension = Path.GetExtension(currentPath).TrimStart('.');
            // A path with no extension is named as mp3 so the template still gets an extension.
            if (string.IsNullOrEmpty(extension))
                extension = "mp3";

            string metadataStr = "Metadata\n";
            foreach (var k in metadata.Keys)
                metadataStr += $"  - {k}: {metadata[k]}\n";
            _logger.ILog(metadataStr.Trim());

            var newFileName = AudioMetadataProbe.ResolveFileName(
                file.OutputFormat,
                metadata,
                extension,
                currentPath);

            // An empty resolved name also returns null and leaves the file under its current name.
            if (string.IsNullOrWhiteSpace(newFileName))
                return null;

            var directory = Path.GetDirectoryName(currentPath)!;
            var newPath = Path.Combine(directory, newFileName);

            // The comparison ignores case so a case-only change of the name counts as the same
            // file and is not moved.
            if (string.Equals(Path.GetFullPath(newPath), Path.GetFullPath(currentPath), StringComparison.OrdinalIgnoreCase))
                return currentPath;

            // An existing file is never overwritten; the output keeps its current name.
            if (File.Exists(newPath))
            {
                _logger.WLog("Rename target already exists, skipping rename: " + newPath, file.Uid);
                return currentPath;
            }

            // ResolveFileName may return a nested relative path; create directories as needed.
            var newDir = Path.GetDirectoryName(newPath);
            if (!string.IsNullOrEmpty(newDir))
                Directory.CreateDirectory(newDir);

            File.Move(currentPath, newPath);
            _logger.ILog("Renamed PelreZo output: " + Path.GetFileName(currentPath) + " -> " + newFileName, file.Uid);
            return newPath;
        }
        catch (Exception ex)
        {
            _logger.WLog("Failed to apply rename to PelreZo output: " + ex.Message, file.Uid);
            return currentPath;
        }
    }
    
}
