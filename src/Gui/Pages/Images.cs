/*
 * Binds the shared media page to images: its address, the server's media type name, the file
 * dialog filter and the local and server image processors. One image conversion dialog covers the
 * whole batch, and its result becomes one queued file per source path, all sharing the same
 * options and destination.
 */
using PelreZo.Flux.Gui.Components.ConversionDialogs;
using PelreZo.Flux.Models;
using PelreZo.Flux.Processors.Local;
using PelreZo.Flux.Processors.PelreZo;

namespace PelreZo.Flux.Gui.Pages;

/// <summary>
/// Image conversion
/// </summary>
[Route("/images")]
public class Images : MediaPage<ImageFluxFile>
{
    [Inject] private LocalImageProcessor Local { get; set; } = null!;
    [Inject] private PelreZoImageProcessor Remote { get; set; } = null!;

    protected override string Page => "/images";
    protected override string MediaType => "image";
    protected override (string description, string[] extensions) Filter { get; } =
        ("Images", ["*.jpg", "*.jpeg", "*.png", "*.webp", "*.avif", "*.gif", "*.bmp", "*.tif", "*.tiff", "*.ico", "*.svg", "*.heic"]);
    protected override LocalProcessor<ImageFluxFile> LocalProcessor => Local;
    protected override PelreZoProcessor<ImageFluxFile> RemoteProcessor => Remote;

    protected override async Task<List<ImageFluxFile>> ConvertDialog(string[] files)
    {
        // The first path seeds the dialog's folder and name, so files must hold at least one path.
        var result = await DialogService.ShowDialog<ImageConversionDialog, ImageConversionDialogResult>(new ImageConversionDialogOptions
        {
            FileCount = files.Length,
            StartPath = Path.GetDirectoryName(files[0])!,
            DefaultName = Path.GetFileName(files[0])
        });
        if (result.IsFailed)
            return [];
        return files.Select(source =>
        {
            // Images pass no rename format, so OutputFormat stays null. A blank destination keeps
            // each output beside its own source.
            var file = NewFile<ImageFluxFile>(source, result.Value.LocalProcessing, result.Value.DestinationPath, null);
            file.ProcessingOptions = result.Value.Options;
            return file;
        }).ToList();
    }
}
