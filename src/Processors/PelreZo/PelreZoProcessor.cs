/*
 * Base for per-media processors that send queued local files to a remote server, follow their
 * remote status and save the results. A new file of type T, marked for this processor and in the
 * Queued state, is recorded as waiting and written to a channel. A single loop reads the channel
 * and uploads each file as a multipart form, with a formula built by the subclass. Status events,
 * and a reconciliation pass on connect, map the server's status onto local state and start a
 * download when the server reports Processed. The event handlers, the upload loop, the downloads
 * and the abort calls all share three concurrent dictionaries keyed by file Uid.
 */
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Models;
using PelreZo.Flux.Models.PelreZoModels;
using PelreZo.Flux.Services;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Channels;

namespace PelreZo.Flux.Processors.PelreZo;

public abstract class PelreZoProcessor<T> where T : FluxFile
{
    /// <summary>
    /// Only ProcessQueueAsync reads this channel and only OnFileAdded writes to it; being
    /// unbounded, writes never wait for the uploader.
    /// </summary>
    private readonly Channel<T> _queue;
    protected readonly PelreZoService PelreZoService;
    protected readonly IPelreZoSseService SseService;
    protected readonly SettingsService SettingsService;
    protected readonly ILogger _logger;
    protected readonly FluxFileService _fileService;

    private readonly string TypeName;
    private readonly MediaType _mediaType;

    /// <summary>
    /// Implemented by each subclass; the value is serialized to JSON and sent as the "formula" form
    /// field, and a failed result marks the file failed without sending anything.
    /// </summary>
    protected abstract Result<object> GetUploadFormula(T file);

    /// <summary>
    /// Used as a per-Uid claim so a file is downloaded once at a time; only the key matters, the
    /// stored task is a placeholder.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Task> _downloads = new();
    /// <summary>
    /// Holds the token of the upload in progress for each Uid, so AbortFile and RemoveFromQueue can
    /// cancel its POST.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _uploadTokens = new();
    /// <summary>
    /// Files written to the upload channel and not yet handed to the server
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _waiting = new();

    protected PelreZoProcessor(FluxFileService fileService, SettingsService settingsService, ILogger logger, 
        PelreZoService pelreZoService, IPelreZoSseService sseService)
    {
        this.PelreZoService = pelreZoService;
        this.SseService = sseService;
        this.SettingsService = settingsService;
        // Matches on the exact type name, so any other T (including a subclass of one of these
        // types) throws and the processor cannot be built; the value is lower-cased for the server
        // file list and used as written in the upload path.
        _mediaType = typeof(T).Name switch
        {
            nameof(AudioFluxFile) => MediaType.Audio,
            nameof(ImageFluxFile) => MediaType.Image,
            nameof(VideoFluxFile) => MediaType.Video,
            _ => throw new NotSupportedException()
        };

        TypeName = GetType().Name;
        _fileService = fileService;
        _logger = logger;

        _logger.ILog("Initializing " + TypeName + "...");

        _queue = Channel.CreateUnbounded<T>(
            new UnboundedChannelOptions
            {
                SingleReader = true // one uploader per processor
            });

        // ProcessQueueAsync starts only at the end of the constructor, but files written to the
        // channel before then stay buffered until it reads them.
        _fileService.OnFileAdded += OnFileAdded;

        // Not awaited, so the reconciliation runs alongside the rest of the constructor; its
        // exceptions are caught and logged inside.
        if(sseService.IsConnected)
            RepopulateFromServerAsync();
        
        sseService.OnFileUpdated += OnFileUpdated;
        sseService.OnConnectionStateChanged += OnConnectionStateChanged;
        
        _ = ProcessQueueAsync();
    }

    private void OnFileAdded(FluxFile file)
    {
        if (file is not T concrete)
            return;

        if (concrete.Processor != ProcessorType.PelreZo)
            return;
        
        if (concrete.State == FluxFileState.Queued)
        {
            _logger.ILog($"New PelreZo file received: '{concrete.SourceFilePath}' ({concrete.Uid})", concrete.Uid);
            // Set before the write so the uploader finds the entry when it reads the file;
            // AbortFile and RemoveFromQueue clear it to skip the upload.
            _waiting[concrete.Uid] = 0;
            if (_queue.Writer.TryWrite(concrete))
            {
                _logger.DLog($"Successfully enqueued PelreZo file ({concrete.Uid})", concrete.Uid);
            }
            else
            {
                _logger.WLog($"Failed to enqueue PelreZo file ({concrete.Uid})", concrete.Uid);
            }
        }
    }

    /// <summary>
    /// Handles connection being established so incase files were missed.
    /// </summary>
    /// <param name="connected">whether the connection is enabled</param>
    private async void OnConnectionStateChanged(bool connected)
    {
        // An async void handler, so an exception here would escape to the caller;
        // RepopulateFromServerAsync catches its own, so none do.
        if (connected)
            await RepopulateFromServerAsync();
    }

    private async Task RepopulateFromServerAsync()
    {
        try
        {
            var serverFiles = await PelreZoService.GetServerFiles(_mediaType.ToString().ToLower());
            // Keyed by Uid and emptied as server files are matched, so whatever remains afterwards
            // is local files the server does not list; a duplicate Uid makes ToDictionary throw,
            // and the catch below only logs it.
            var existingFiles = _fileService.GetAll<T>().Where(f => f.Processor == ProcessorType.PelreZo).ToDictionary(f => f.Uid);

            foreach (var serverFile in serverFiles)
            {
                // Server files without a local match are ignored, and local files already
                // Completed or Failed keep their state.
                if (existingFiles.Remove(serverFile.Uid, out var localFile))
                {
                    if (localFile.State is not FluxFileState.Completed and not FluxFileState.Failed)
                    {
                        switch (serverFile.Status)
                        {
                            case FileStatus.Processed:
                                // The returned task is not awaited; the download runs in the
                                // background and handles its own errors.
                                DownloadCompletedFile(localFile); // Server finished, download it
                                break;
                            case FileStatus.ProcessingFailed:
                                _fileService.SetFailed(localFile, "PelreZo remote processing failed.");
                                break;
                            case FileStatus.Processing:
                                _fileService.SetState(localFile, FluxFileState.Processing);
                                break;
                            default:
                                _fileService.SetState(localFile, FluxFileState.Queued);
                                break;
                        }
                    }
                }
            }

            // Edge Case: Files where uploaded but server died before the client could know, mark them failed.
            // Files still waiting for or in their upload are not on the server yet.
            foreach (var missingFile in existingFiles.Values)
            {
                // A file whose POST is still in flight keeps its waiting entry until the upload's
                // finally block, so it is not failed here; a Queued file that has been uploaded
                // but no longer appears on the server is.
                if (missingFile.State is not FluxFileState.Completed and not FluxFileState.Failed && !_waiting.ContainsKey(missingFile.Uid))
                {
                    _fileService.SetState(missingFile, FluxFileState.Failed);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.WLog("Failed to repopulate files from server: " + ex.Message);
        }
    }

    private void OnFileUpdated(LibraryFileModel update)
    {
        try
        {
            // Logs the full update as indented JSON on every event.
            _logger?.ILog("File Updated:\n" + JsonSerializer.Serialize(update,
                new JsonSerializerOptions()
                {
                    WriteIndented = true
                }));
            
            // A Uid that belongs to another media type finds nothing in this processor's list and
            // is ignored.
            T file = _fileService.GetAll<T>().FirstOrDefault(x => x.Uid == update.Uid);
            // As in the repopulate pass, Completed and Failed are terminal locally, so a late or
            // repeated event leaves them as they are.
            if (file == null || file.State is FluxFileState.Completed or FluxFileState.Failed)
                return;
            switch (update.Status)
            {
                case FileStatus.Processed:
                    DownloadCompletedFile(file);
                    break;
                case FileStatus.ProcessingFailed:
                    _fileService.SetFailed(file, "PelreZo remote processing failed.");
                    break;
                case FileStatus.Processing:
                    _fileService.SetState(file, FluxFileState.Processing);
                    break;
                default:
                    _fileService.SetState(file, FluxFileState.Queued);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger?.WLog($"Error processing file update for {update.Uid}: {ex.Message}");
        }
    }

    // ------------------------------------------------------------
    // Queue Processor
    // ------------------------------------------------------------
    private async Task ProcessQueueAsync()
    {
        // Uploads run one after another because each is awaited; WaitToReadAsync returns false
        // only once the writer is completed and the channel is empty, which ends the loop.
        while (true)
        {
            while (_queue.Reader.TryRead(out var file))
            {
                await UploadToPelreZoAsync(file);
            }

            if (!await _queue.Reader.WaitToReadAsync())
                break;
        }
    }

    // ------------------------------------------------------------
    // Uploader
    // ------------------------------------------------------------

    private async Task UploadToPelreZoAsync(T file)
    {
        // A file aborted or removed while it waited in the channel is not uploaded.
        if (!_waiting.ContainsKey(file.Uid))
            return;
        var cts = new CancellationTokenSource();
        _uploadTokens.TryAdd(file.Uid, cts);

        try
        {
            // The state is set before the formula is built, so a formula failure goes from
            // Uploading to Failed.
            _fileService.SetState(file, FluxFileState.Uploading);

            var formula = GetUploadFormula(file);
            if (formula.Failed(out var failedReason))
            {
                _fileService.SetFailed(file, failedReason);
                return;
            }

            // With no naming policy, property names are written exactly as they are declared in
            // C#.
            string formulaJson = JsonSerializer.Serialize(formula.Value, new JsonSerializerOptions
            {
                PropertyNamingPolicy = null
            });

            using var content = new MultipartFormDataContent();
            // The stream is read while the request is sent; a missing or locked source file throws
            // and is recorded as the failure reason.
            using var fileStream = File.OpenRead(file.SourceFilePath);

            content.Add(new StreamContent(fileStream),
                "file",
                Path.GetFileName(file.SourceFilePath));

            content.Add(new StringContent(formulaJson),
                "formula");

            // The enum name is used as written, e.g. "/flux/queue/Video/{uid}"; cancelling the
            // token throws, and the catch below marks the file failed with that message.
            using var response = await PelreZoService.PostAsync($"/flux/queue/{this._mediaType}/{file.Uid}", content, cts.Token);

            if (!response.IsSuccessStatusCode)
            {
                string errorDetail = await response.Content.ReadAsStringAsync();
                // The response body goes into the failure reason, e.g. "Server returned 500: "
                // followed by the body text.
                throw new Exception($"Server returned {(int)response.StatusCode}: {errorDetail}");
            }

            // A successful upload means the server has accepted the job; the local state goes back
            // to Queued until status events report progress, unless an event already moved it on.
            if (file.State == FluxFileState.Uploading)
                _fileService.SetState(file, FluxFileState.Queued);
        }
        catch (Exception ex)
        {
            _fileService.SetFailed(file, ex.Message);
        }
        finally
        {
            // The token and the waiting entry are cleared whether the upload succeeded, failed or
            // was cancelled, so later abort calls and the reconciliation pass no longer treat this
            // file as pending.
            _uploadTokens.TryRemove(file.Uid, out _);
            _waiting.TryRemove(file.Uid, out _);
            cts.Dispose();
        }
    }

    public async Task AbortFile(Guid fileUid)
    {
        // Cancels a running upload if one exists, or keeps a waiting one from starting; the server
        // is told to abort either way, so jobs already uploaded are stopped too.
        _waiting.TryRemove(fileUid, out _);
        // Removing the token first means the upload's finally block finds no entry left to remove.
        if (_uploadTokens.TryRemove(fileUid, out CancellationTokenSource? cts))
        {
            cts.Cancel();
            cts.Dispose();
        }

        // 2. Tell Server to abort job
        await PelreZoService.AbortAsync(fileUid);

        // 3. Update UI State
        var localFile = _fileService.GetAll<T>().FirstOrDefault(f => f.Uid == fileUid);
        // Reached only if the server call did not throw; files already Completed or Failed keep
        // their state.
        if (localFile != null && localFile.State != FluxFileState.Failed && localFile.State != FluxFileState.Completed)
        {
            _fileService.SetFailed(localFile, "Job canceled by user.");
        }
    }

    /// <summary>
    /// The media type segment comes from the caller rather than from this processor's own type.
    /// </summary>
    public async Task RemoveFromQueue(string mediaType, Guid fileUid)
    {
        // 1. Cancel local upload token, or keep a waiting upload from starting
        _waiting.TryRemove(fileUid, out _);
        if (_uploadTokens.TryRemove(fileUid, out CancellationTokenSource? cts))
        {
            cts.Cancel();
            cts.Dispose();
        }

        // 2. Tell Server to remove job
        await PelreZoService.RemoveFromQueueAsync(mediaType, fileUid);

        // 3. Update UI State
        var localFile = _fileService.GetAll<T>().FirstOrDefault(f => f.Uid == fileUid);
        if (localFile != null && localFile.State != FluxFileState.Failed && localFile.State != FluxFileState.Completed)
        {
            _fileService.SetFailed(localFile, "Job removed by user.");
        }
    }

    // ------------------------------------------------------------
    // Download Completion
    // ------------------------------------------------------------
    private async Task DownloadCompletedFile(T file)
    {
        // A second call for the same Uid while one is running returns at once; the claim is
        // released in the finally block.
        if (!_downloads.TryAdd(file.Uid, Task.CompletedTask))
            return; // We only add a CompletedTask to prevent the issue of calling this twice...

        string downloadUrl = $"/flux/download/{file.Uid}";

        try
        {
            _fileService.SetState(file, FluxFileState.Downloading);

            // Falls back from TargetDirectory to the source file's folder, then to the working
            // directory; e.g. "/media/in/clip.mp4" with no target gives "/media/in".
            string targetDir = string.IsNullOrWhiteSpace(file.TargetDirectory)
                ? Path.GetDirectoryName(file.SourceFilePath) ?? Directory.GetCurrentDirectory()
                : file.TargetDirectory;

            Directory.CreateDirectory(targetDir);

            // Ask the Service Layer to handle the HTTP work
            var (stream, fileNameFromServer)
                = await PelreZoService.GetStreamAsync(downloadUrl);
            await using var download = stream;
            
            // Only the last path segment of the server's name is kept, e.g. "../x/out.mp4" becomes
            // "out.mp4"; "." and ".." are rejected and the source file's name is used instead.
            string? serverFileName = string.IsNullOrWhiteSpace(fileNameFromServer)
                ? null
                : Path.GetFileName(fileNameFromServer);

            string finalFilename = !string.IsNullOrWhiteSpace(serverFileName) && serverFileName != "." && serverFileName != ".."
                ? serverFileName
                : Path.GetFileName(file.SourceFilePath);


            // An output path already set on the file takes priority over the computed target
            // directory and file name.
            string outputPath = file.OutputFilePath;

            if (string.IsNullOrWhiteSpace(outputPath))
            {
                outputPath = Path.Combine(targetDir, finalFilename);
            }


            string? dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            
            _logger.ILog("Saving file to: " + outputPath, file.Uid);

            // FileMode.Create replaces any existing file at the output path.
            await using var fileStream = new FileStream(
                outputPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.ReadWrite);

            await stream.CopyToAsync(fileStream);
            // Closed here so the size read on completion, and any rename, see the whole file.
            await fileStream.DisposeAsync();

            file.OutputFilePath = outputPath;

            // Concrete processors can rename after download without touching temp ownership/lifetime.
            string? renamedOutputPath = await TryApplyRenameAsync(file, outputPath);
            // The rename is applied only when the hook returns a non-blank path that differs from
            // the current one.
            if (!string.IsNullOrWhiteSpace(renamedOutputPath) && renamedOutputPath != outputPath)
            {
                outputPath = renamedOutputPath;
                file.OutputFilePath = outputPath;
            }

            // The server-side delete comes after the local completion, so a failed delete cannot
            // undo it.
            _fileService.SetCompleted(file);
            // Runs only after SetCompleted; a failed delete leaves the completed file as it is.
            try
            {
                await PelreZoService.DeleteFile(file.Uid);
            }
            catch (Exception ex)
            {
                _logger.WLog($"Failed to delete job {file.Uid} from the server: {ex.Message}", file.Uid);
            }
        }
        catch (Exception ex)
        {
            // Any error up to and including SetCompleted ends here, and the file is marked failed.
            _fileService.SetFailed(file, "Download failed: " + ex.Message);
            _logger.ELog($"Download failed for job {file.Uid}: {ex.Message}\n{downloadUrl}", file.Uid);
        }
        finally
        {
            _downloads.TryRemove(file.Uid, out _);
        }
    }

    /// <summary>
    /// The default returns null, which DownloadCompletedFile treats as no rename.
    /// </summary>
    protected virtual Task<string?> TryApplyRenameAsync(T file, string currentPath)
        => Task.FromResult<string?>(null);
}
