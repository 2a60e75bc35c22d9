/*
 * Binds the shared media page to audio: its address, the server's media type name, the file dialog
 * filter and the local and server audio processors. When files are queued, the audio conversion
 * dialog is shown once for the whole batch, and its single result becomes one queued file per
 * source path, all sharing the same options, destination and rename format.
 */
using PelreZo.Flux.Gui.Components.ConversionDialogs;
using PelreZo.Flux.Models;
using PelreZo.Flux.Processors.Local;
using PelreZo.Flux.Processors.PelreZo;

namespace PelreZo.Flux.Gui.Pages;

/// <summary>
/// Audio conversion
/// </summary>
[Route("/audio")]
public class Audio : MediaPage<AudioFluxFile>
{
    [Inject] private LocalAudioProcessor Local { get; set; } = null!;
    [Inject] private PelreZoAudioProcessor Remote { get; set; } = null!;

    protected override string Page => "/audio";
    protected override string MediaType => "audio";
    protected override (string description, string[] extensions) Filter { get; } =
        ("Audio", ["*.mp3", "*.wav", "*.flac", "*.m4a", "*.aac", "*.ogg", "*.opus", "*.wma", "*.aiff"]);
    protected override LocalProcessor<AudioFluxFile> LocalProcessor => Local;
    protected override PelreZoProcessor<AudioFluxFile> RemoteProcessor => Remote;

    protected override async Task<List<AudioFluxFile>> ConvertDialog(string[] files)
    {
        // Only the first path seeds the dialog's start folder and default name. Callers pass at
        // least one path, because files[0] is read here.
        var result = await DialogService.ShowDialog<AudioConversionDialog, AudioConversionDialogResult>(new AudioConversionDialogOptions
        {
            FileCount = files.Length,
            StartPath = Path.GetDirectoryName(files[0])!,
            DefaultName = Path.GetFileName(files[0])
        });
        // A cancelled dialog queues nothing.
        if (result.IsFailed)
            return [];
        return files.Select(source =>
        {
            var file = NewFile<AudioFluxFile>(source, result.Value.LocalProcessing, result.Value.DestinationPath, result.Value.RenameFormat);
            file.ProcessingOptions = result.Value.Options;
            return file;
        }).ToList();
    }
}
