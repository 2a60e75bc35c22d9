/*
 * Binds the shared media page to video: its address, the server's media type name, the file dialog
 * filter and the local and server video processors. One video conversion dialog covers the whole
 * batch, and its result becomes one queued file per source path, all sharing the same options,
 * destination and rename format.
 */
using PelreZo.Flux.Gui.Components.ConversionDialogs;
using PelreZo.Flux.Models;
using PelreZo.Flux.Processors.Local;
using PelreZo.Flux.Processors.PelreZo;

namespace PelreZo.Flux.Gui.Pages;

/// <summary>
/// Video conversion
/// </summary>
[Route("/video")]
public class Video : MediaPage<VideoFluxFile>
{
    [Inject] private LocalVideoProcessor Local { get; set; } = null!;
    [Inject] private PelreZoVideoProcessor Remote { get; set; } = null!;

    protected override string Page => "/video";
    protected override string MediaType => "video";
    protected override (string description, string[] extensions) Filter { get; } =
        ("Video", ["*.mkv", "*.mp4", "*.m4v", "*.mov", "*.avi", "*.webm", "*.wmv", "*.ts", "*.mpg", "*.mpeg", "*.flv"]);
    protected override LocalProcessor<VideoFluxFile> LocalProcessor => Local;
    protected override PelreZoProcessor<VideoFluxFile> RemoteProcessor => Remote;

    protected override async Task<List<VideoFluxFile>> ConvertDialog(string[] files)
    {
        // The first path seeds the dialog's folder and name, so files must hold at least one path.
        var result = await DialogService.ShowDialog<VideoConversionDialog, VideoConversionDialogResult>(new VideoConversionDialogOptions
        {
            FileCount = files.Length,
            StartPath = Path.GetDirectoryName(files[0]),
            DefaultName = Path.GetFileName(files[0])
        });
        // A cancelled dialog queues nothing.
        if (result.IsFailed)
            return [];
        return files.Select(source =>
        {
            var file = NewFile<VideoFluxFile>(source, result.Value.LocalProcessing, result.Value.DestinationPath, result.Value.RenameFormat);
            file.ProcessingOptions = result.Value.Options;
            return file;
        }).ToList();
    }
}
