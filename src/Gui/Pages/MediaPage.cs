/*
 * Runs the workflow shared by every media page. Files picked in the open dialog, or dropped on the
 * window, pass through the subclass's conversion dialog, and the files it returns are added to the
 * file service, which the JobList then shows. The page subscribes to file service and drop events
 * when initialized and redraws on every added or changed file. Dispose removes the same handlers,
 * so a disposed page stops reacting. Cancel and Clear send each file to the local processor or the
 * server according to its processor type.
 */
using Microsoft.AspNetCore.Components.Rendering;
using PelreZo.Flux.Models;
using PelreZo.Flux.Processors.Local;
using PelreZo.Flux.Processors.PelreZo;

namespace PelreZo.Flux.Gui.Pages;

/// <summary>
/// A page of one media type: its queue in a JobList, files added through the file dialog or
/// dropped on the window, each batch set up in the type's conversion dialog
/// </summary>
public abstract class MediaPage<T> : ComponentBase, IDisposable where T : FluxFile
{
    [Inject] protected FluxFileService FileService { get; set; } = null!;
    [Inject] protected IDialogService DialogService { get; set; } = null!;
    [Inject] private IFileDialogService FileDialogService { get; set; } = null!;
    [Inject] private IModalService ModalService { get; set; } = null!;
    [Inject] private IBrowserStateService BrowserState { get; set; } = null!;
    [Inject] private FileDropService FileDropService { get; set; } = null!;
    [Inject] private PelreZoService PelreZoService { get; set; } = null!;
    [Inject] private ILogger Logger { get; set; } = null!;

    /// <summary>The page's address, recorded as the last page</summary>
    protected abstract string Page { get; }
    /// <summary>The media type as the server names it</summary>
    protected abstract string MediaType { get; }
    /// <summary>The file dialog's filter</summary>
    protected abstract (string description, string[] extensions) Filter { get; }
    protected abstract LocalProcessor<T> LocalProcessor { get; }
    protected abstract PelreZoProcessor<T> RemoteProcessor { get; }

    /// <summary>
    /// Opens the conversion dialog for the files and makes the queued files, or none when cancelled
    /// </summary>
    protected abstract Task<List<T>> ConvertDialog(string[] files);

    protected override void OnInitialized()
    {
        SettingsService.SetLastPage(Page);
        FileService.OnFileAdded += Refresh;
        FileService.OnFileStateChanged += Refresh;
        // Every live media page receives each drop and keeps only the paths its own filter
        // accepts.
        FileDropService.OnFileDrop += OnDrop;
    }

    /// <summary>
    /// The redraw goes through InvokeAsync so events raised off the renderer's context still update
    /// the page safely.
    /// </summary>
    private void Refresh(FluxFile _) => InvokeAsync(StateHasChanged);

    private void OnDrop(string[] files)
    {
        // The lowercased extension is matched against the filter patterns. For example, "song.MP3"
        // becomes "*.mp3", which the audio filter holds. A file without an extension becomes "*"
        // and never matches.
        var ours = files.Where(f => Filter.extensions.Contains("*" + Path.GetExtension(f).ToLowerInvariant())).ToArray();
        // A drop with no matching file opens no dialog. Matching files are queued on the
        // renderer's context.
        if (ours.Length > 0)
            InvokeAsync(() => Queue(ours));
    }

    private async Task Add()
    {
        var files = await FileDialogService.ShowOpenFileDialogAsync(Translater.Instant("Labels.Add"), true,
            BrowserState.GetLastFolder(MediaType), Filter);
        // An empty array means the dialog was cancelled.
        if (files.Length == 0)
            return;
        // The first picked file's folder is stored per media type as the start folder for the next
        // open dialog.
        BrowserState.SetLastFolder(MediaType, Path.GetDirectoryName(files[0])!);
        await Queue(files);
    }

    private async Task Queue(string[] files)
    {
        foreach (var file in await ConvertDialog(files))
            FileService.AddFile(file);
    }

    /// <summary>
    /// Fills what every queued file takes from the dialog's result
    /// </summary>
    protected static TFile NewFile<TFile>(string source, bool local, string? destination, string? outputFormat) where TFile : T, new() => new()
    {
        // A fresh Guid per file keys cancellation, server calls and the per-file log. A blank
        // destination sends output to the source's own folder, so C:\in\a.mp3 goes to C:\in.
        Uid = Guid.NewGuid(),
        SourceFilePath = source,
        State = FluxFileState.Queued,
        Processor = local ? ProcessorType.Local : ProcessorType.PelreZo,
        TargetDirectory = string.IsNullOrWhiteSpace(destination) ? Path.GetDirectoryName(source)! : destination,
        OutputFormat = outputFormat
    };

    private async Task Cancel(List<FluxFile> files)
    {
        foreach (var file in files)
        {
            // Local files in Processing state are stopped. Any other local file is marked failed,
            // and the processor skips failed files.
            if (file.Processor == ProcessorType.Local)
            {
                // A running file is stopped; a waiting one is failed, and the processor then passes it by.
                if (file.State == FluxFileState.Processing)
                    LocalProcessor.CancelFile(file.Uid);
                else
                    FileService.SetFailed(file, "Processing operation was canceled.");
            }
            else
            {
                try
                {
                    // Files in Processing or Downloading state are aborted. Any other server file
                    // is removed from the server's queue for this media type.
                    if (file.State is FluxFileState.Processing or FluxFileState.Downloading)
                        await RemoteProcessor.AbortFile(file.Uid);
                    else
                        await RemoteProcessor.RemoveFromQueue(MediaType, file.Uid);
                }
                catch (Exception ex)
                {
                    // The catch sits inside the loop, so one server error is logged as a warning
                    // and the remaining files are still cancelled.
                    Logger.WLog("Failed to cancel the file on the server: " + ex.Message);
                }
            }
        }
    }

    private async Task Clear()
    {
        // This is checked before ClearFinished<T> removes the finished files, because afterwards
        // they can no longer be inspected. The server is called only when a finished server file
        // existed.
        var remote = FileService.GetAll<T>().Any(f => f.Processor == ProcessorType.PelreZo && f.State is FluxFileState.Completed or FluxFileState.Failed);
        FileService.ClearFinished<T>();
        if (remote)
        {
            try
            {
                await PelreZoService.ClearFinished(MediaType);
            }
            catch (Exception ex)
            {
                // A server failure is only logged; the local list has already been cleared.
                Logger.WLog("Failed to clear finished files on the server: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The modal shows only the log lines recorded under this file's Uid.
    /// </summary>
    private Task ViewLog(FluxFile file)
        => ModalService.ShowModal<FileLogModal>(new FileLogModalOptions { Title = Path.GetFileName(file.SourceFilePath), Log = Logger.GetFileLog(file.Uid) });

    /// <summary>
    /// A finished file's size change in percent
    /// </summary>
    private static double? SizeChange(FluxFile file)
        => file.State == FluxFileState.Completed && file.OriginalSize > 0 && file.FinalSize > 0
            ? (file.FinalSize - file.OriginalSize) * 100.0 / file.OriginalSize
            : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<JobList>(0);
        // A new list is built on every render, so the JobList always gets the service's current
        // files.
        builder.AddComponentParameter(1, "Jobs", FileService.GetAll<T>().ToList());
        builder.AddComponentParameter(2, "OnAdd", EventCallback.Factory.Create(this, Add));
        builder.AddComponentParameter(3, "OnCancel", EventCallback.Factory.Create<List<FluxFile>>(this, Cancel));
        builder.AddComponentParameter(4, "OnClear", EventCallback.Factory.Create(this, Clear));
        builder.AddComponentParameter(5, "OnViewFileLog", EventCallback.Factory.Create<FluxFile>(this, ViewLog));
        // The size change is passed as Progress. For example, 1000 bytes shrunk to 250 gives (250
        // - 1000) * 100 / 1000 = -75. Unfinished files, or files with a zero size, give null.
        builder.AddComponentParameter(6, "Progress", (Func<FluxFile, double?>)SizeChange);
        builder.CloseComponent();
    }

    public void Dispose()
    {
        FileService.OnFileAdded -= Refresh;
        FileService.OnFileStateChanged -= Refresh;
        FileDropService.OnFileDrop -= OnDrop;
    }
}
