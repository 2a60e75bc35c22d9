/*
 * Runs one background loop that takes queued media files of type T and passes each to the
 * subclass's Process method, recording state, progress and outcome through the file service. The
 * constructor finds ffmpeg and ffprobe, subscribes to new-file notifications, marks files left in
 * Processing as failed, enqueues files still Queued for local processing, and then starts the
 * loop. Both startup recovery and OnFileAdded feed one unbounded channel. While a file runs, its
 * cancellation source, linked to the processor-wide one, is stored by Uid so CancelFile can stop
 * it. Dispose unsubscribes, cancels the loop and completes the channel.
 */
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Models;
using PelreZo.Flux.Services;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Channels;
using System.Runtime.InteropServices;
using PelreZo.Flux.Helpers;
using System.Diagnostics.CodeAnalysis;
namespace PelreZo.Flux.Processors.Local;

/// <summary>
/// Base class for local media processors
/// </summary>
/// <typeparam name="T">The type of processed files</typeparam>
public abstract class LocalProcessor<T> where T : FluxFile
{
    private readonly string TypeName;
    private readonly Channel<T> _queue;
    private readonly CancellationTokenSource _cts;
    private readonly Task _processingTask;
    /// <summary>
    /// Holds entries only while ProcessFileAsync is running the file with that Uid. Entries are
    /// removed either in its finally block or by CancelFile.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _activeFileTokens = new();
    /// <summary>
    /// The logger
    /// </summary>
    protected readonly ILogger _logger;
    /// <summary>
    /// The FluxFile service
    /// </summary>
    protected readonly FluxFileService _fileService;

    /// <summary>
    /// Path to ffmpeg.exe
    /// </summary>
    protected readonly string _ffmpegPath;
    /// <summary>
    /// Path to ffprobe.exe
    /// </summary>
    protected readonly string _ffprobePath;

    /// <summary>
    /// Set from T in the constructor and used only to build _mediaTypeString.
    /// </summary>
    private readonly MediaType _mediaType;

    /// <summary>
    /// Lower-case name used in log messages, for example "audio".
    /// </summary>
    private readonly string _mediaTypeString;

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalProcessor{T}"/> class.
    /// </summary>
    /// <param name="fileService">The file service</param>
    /// <param name="logger">The logger</param>
    public LocalProcessor(FluxFileService fileService, ILogger logger)
    {
        TypeName = GetType().Name;
        // The test uses exact type equality, so only ImageFluxFile and AudioFluxFile map
        // explicitly. Any other T, including a subclass of either of those, becomes Video.
        _mediaType = typeof(T) == typeof(ImageFluxFile) ? MediaType.Image : (typeof(T) == typeof(AudioFluxFile) ? MediaType.Audio : MediaType.Video);
        _mediaTypeString = _mediaType.ToString().ToLower();
        _fileService = fileService;
        _logger = logger;
        // Both paths are resolved once at construction. When no known install location exists,
        // they hold only the executable name.
        _ffmpegPath = GetFFmpegPath("ffmpeg");
        _ffprobePath = GetFFmpegPath("ffprobe");

        _logger.ILog("Initializing " + TypeName + "...");
        // SingleReader is set because ProcessLoopAsync is the only reader. Because the channel is
        // unbounded, TryWrite fails only after Dispose has completed the writer.
        _queue = Channel.CreateUnbounded<T>(new UnboundedChannelOptions
        {
            SingleReader = true
        });

        _cts = new CancellationTokenSource();

        // Subscribe to file service notifications
        _fileService.OnFileAdded += OnFileAdded;

        // Must run after _queue is created, because it writes recovered files into the channel
        // before the loop starts reading them.
        InitializeUnprocessedFiles();

        // Start background processing loop
        _processingTask = Task.Run(() => ProcessLoopAsync(_cts.Token));
        _logger.ILog(TypeName + " background loop started.");
    }

    /// <summary>
    /// Checks a fixed, per-OS list of install locations in order and returns the first file that
    /// exists. On any other OS the list is empty, so the fallback name is returned.
    /// </summary>
    private string GetFFmpegPath(string executable = "ffmpeg")
    {
        var paths = new List<string>();

        if (OperatingSystem.IsWindows())
        {
            // Appends .exe unless it is already present, so "ffprobe" becomes "ffprobe.exe".
            var executableName = executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? executable : executable + ".exe";
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            
            paths.AddRange(new[]
            {
                Path.Combine(localAppData, "Microsoft", "WinGet", "Links", executableName), // WinGet
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "chocolatey", "bin", executableName), // Chocolatey
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "scoop", "shims", executableName), // Scoop
                Path.Combine(programFiles, "ffmpeg", "bin", executableName),
                Path.Combine(programFiles, "FFmpeg", "bin", executableName),
                Path.Combine(programFilesX86, "ffmpeg", "bin", executableName),
                @"C:\ffmpeg\bin\" + executableName,
                @"C:\tools\ffmpeg\bin\" + executableName,
                @"C:\utils\ffmpeg\bin\" + executableName
            });
        }
        else if (OperatingSystem.IsLinux())
        {
            paths.AddRange(new[]
            {
                "/usr/bin/" + executable, // apt / dnf packages
                "/usr/local/bin/" + executable,
                "/usr/bin/X11/" + executable,
                "/snap/bin/" + executable, // Snap packages
                "/var/lib/flatpak/exports/bin/" + executable, // Flatpak
                "/opt/ffmpeg/bin/" + executable
            });
        }
        else if (OperatingSystem.IsMacOS())
        {
            paths.AddRange(new[]
            {
                "/opt/homebrew/bin/" + executable, // Homebrew Apple Silicon
                "/usr/local/bin/" + executable, // Homebrew Intel
                "/opt/local/bin/" + executable, // MacPorts
                "/usr/bin/" + executable
            });
        }

        // The first hit wins, so on Windows a WinGet link takes precedence over a copy under
        // Program Files.
        foreach (var path in paths)
        {
            if (File.Exists(path))
                return path;
        }

        // Keeps the bare name, with .exe on Windows, when nothing was found on disk.
        if (OperatingSystem.IsWindows() && !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return executable + ".exe";

        return executable;
    }



    /// <summary>
    /// Runs two passes over the repository. The first fails stale Processing files; the second
    /// re-enqueues Queued ones. Both passes are limited to the local processor and to type T.
    /// </summary>
    private void InitializeUnprocessedFiles()
    {
        // Recover files interrupted in 'Processing' state due to crash/power loss
        var interruptedFiles = _fileService.GetAll<T>()
            .Where(f => f.State == FluxFileState.Processing && f.Processor == ProcessorType.Local)
            .ToList();

        if (interruptedFiles.Count > 0)
        {
            _logger.WLog($"Found {interruptedFiles.Count} file(s) interrupted in 'Processing' state. Marking as failed.");
            foreach (var file in interruptedFiles)
            {
                // Interrupted files are marked failed, not re-enqueued, so a file that crashes the
                // application is not retried automatically at every start.
                _fileService.SetFailed(file, "Processing was interrupted by an unexpected application crash or shutdown.");
            }
        }

        var unprocessed = _fileService.GetAll<T>()
            .Where(f => f.State == FluxFileState.Queued && f.Processor == ProcessorType.Local)
            .ToList();

        if (unprocessed.Count == 0)
        {
            _logger.ILog("No queued files found on startup.");
            return;
        }

        _logger.ILog($"Found {unprocessed.Count} {this._mediaTypeString} file(s) on startup. Enqueuing...");
        foreach (var file in unprocessed)
        {
            if (_queue.Writer.TryWrite(file))
            {
                _logger.DLog($"Enqueued existing file: '{file.SourceFilePath}' ({file.Uid})", file.Uid);
            }
            else
            {
                _logger.WLog($"Failed to enqueue file on startup: '{file.SourceFilePath}' ({file.Uid})", file.Uid);
            }
        }
    }

    /// <summary>
    /// Notification handler called by FluxFileService when a new file is added to the repository.
    /// </summary>
    /// <param name="file">The newly added FluxFile</param>
    public void OnFileAdded(FluxFile file)
    {
        // Ignores files of another media type, files that are not Queued, and files assigned to a
        // different processor, so each typed processor enqueues only its own files.
        if (file is not T tFile || file.State != FluxFileState.Queued || file.Processor != ProcessorType.Local)
            return;

        _logger.ILog($"New file received: '{tFile.SourceFilePath}' ({tFile.Uid})", tFile.Uid);

        if (_queue.Writer.TryWrite(tFile))
        {
            _logger.DLog($"Successfully enqueued file ({tFile.Uid})", tFile.Uid);
        }
        else
        {
            _logger.WLog($"Failed to write file to processing channel ({tFile.Uid})", tFile.Uid);
        }
    }

    private async Task ProcessLoopAsync(CancellationToken cancellationToken)
    {
        _logger.DLog("ProcessLoopAsync entering wait state.");
        // Returns false once Dispose completes the writer and the channel is drained. If the token
        // is cancelled while waiting, it throws, and that ends _processingTask.
        while (await _queue.Reader.WaitToReadAsync(cancellationToken))
        {
            while (_queue.Reader.TryRead(out var file))
            {
                // A file cancelled while it waited has left the queue.
                if (file.State != FluxFileState.Queued)
                    continue;
                // Checked before each file, so after cancellation no further file starts. Items
                // still in the channel are left unread.
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.WLog("Cancellation requested. Exiting processing loop.");
                    return;
                }

                // Awaited inline, so files are handled one at a time in the order they were
                // written.
                await ProcessFileAsync(file, cancellationToken);
            }
        }
        _logger.DLog("ProcessLoopAsync completed channel reading.");
    }

    private async Task ProcessFileAsync(T file, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        _logger.ILog($"Starting processing for ({file.Uid}): '{file.SourceFilePath}'", file.Uid);

        // Linked to the loop token, so Dispose cancels the running file as well as the loop.
        var fileCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // If an entry for this Uid already exists, TryAdd returns false and CancelFile would reach
        // the older source, not this one.
        _activeFileTokens.TryAdd(file.Uid, fileCts);

        try
        {
            // State is set to Processing before any work. A crash from here on leaves the file in
            // Processing, which InitializeUnprocessedFiles later turns into a failure.
            _fileService.SetState(file, FluxFileState.Processing);
            _fileService.SetProgress(file, 0);

            // A missing or blank source path raises an exception that the general catch records as
            // a failure with this message.
            if (string.IsNullOrWhiteSpace(file.SourceFilePath) || !File.Exists(file.SourceFilePath))
            {
                throw new FileNotFoundException($"Source file not found: '{file.SourceFilePath}'");
            }

            // Process receives the per-file token, so CancelFile affects only this call.
            var result = await Process(file, fileCts.Token);

            // Failed reports the subclass's error text through the out parameter, and that text is
            // stored on the file as its failure reason.
            if (result.Failed(out var error))
            {
                stopwatch.Stop();
                _logger.ELog($"Failed to process {_mediaTypeString} ({file.Uid}) after {stopwatch.ElapsedMilliseconds}ms. Error: {error}", file.Uid);
                _fileService.SetFailed(file, error);
            }
            else
            {
                stopwatch.Stop();
                // The successful result is stored as the output path before progress reaches 100
                // and completion is recorded.
                file.OutputFilePath = result;
                _fileService.SetProgress(file, 100);
                _fileService.SetCompleted(file);

                _logger.ILog($"Successfully processed {_mediaTypeString} ({file.Uid}) in {stopwatch.ElapsedMilliseconds}ms -> '{file.OutputFilePath}'", file.Uid);
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when CancelFile or Dispose cancels the token and Process observes it. The
            // file is recorded as failed with a fixed message.
            stopwatch.Stop();
            _logger.WLog($"Processing canceled for {_mediaTypeString} ({file.Uid}) after {stopwatch.ElapsedMilliseconds}ms", file.Uid);
            _fileService.SetFailed(file, "Processing operation was canceled.");
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.ELog($"Failed to process {_mediaTypeString} ({file.Uid}) after {stopwatch.ElapsedMilliseconds}ms. Error: {ex.Message}", file.Uid);
            _fileService.SetFailed(file, ex.Message);
        }
        finally
        {
            // CancelFile may already have removed and disposed this source. Disposing a
            // CancellationTokenSource a second time is allowed.
            _activeFileTokens.TryRemove(file.Uid, out _);
            fileCts.Dispose();
        }
    }

    /// <summary>
    /// Cancel a running process for a file and clean up temp dirs.
    /// </summary>
    public void CancelFile(Guid fileUid)
    {
        // Affects only a file currently inside ProcessFileAsync; an unknown Uid does nothing. A
        // waiting file is skipped by the loop only if its state is no longer Queued.
        if (_activeFileTokens.TryRemove(fileUid, out var cts))
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    /// <summary>
    /// Escapes an argument for passing to ffmpeg/ffprobe processes.
    /// </summary>
    /// <param name="arg">The argument to escape</param>
    /// <returns>The escaped argument that can be safely passed</returns>
    protected static string QuoteArgument(string arg)
    {
        // Null or empty input becomes an empty quoted pair, so the argument still takes up its
        // position on the command line.
        if (string.IsNullOrEmpty(arg))
            return "\"\"";

        // Only arguments containing whitespace or a double quote are wrapped. Anything else,
        // backslashes included, is returned unchanged.
        if (arg.Any(c => char.IsWhiteSpace(c) || c == '"'))
        {
            var sb = new StringBuilder();
            sb.Append('"');
            for (int i = 0; i < arg.Length; i++)
            {
                // Counts a run of backslashes, because how they are written depends on the
                // character that follows the run.
                int backslashCount = 0;
                while (i < arg.Length && arg[i] == '\\')
                {
                    backslashCount++;
                    i++;
                }

                // Trailing backslashes are doubled so they do not escape the closing quote. For
                // example, a b\ becomes "a b\\".
                if (i == arg.Length)
                {
                    sb.Append('\\', backslashCount * 2);
                    break;
                }

                if (arg[i] == '"')
                {
                    // Backslashes before a quote are doubled, and one more escapes the quote
                    // itself. For example, a\"b becomes "a\\\"b", and say "hi" becomes "say
                    // \"hi\"".
                    sb.Append('\\', backslashCount * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    // Backslashes that do not precede a quote are copied as they are.
                    sb.Append('\\', backslashCount);
                    sb.Append(arg[i]);
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
        return arg;
    }

    /// <summary>
    /// Process the specific media type.
    /// </summary>
    /// <param name="file">The file to process</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Output file path or error string</returns>
    protected abstract Task<Result<string>> Process(T file, CancellationToken cancellationToken);

    #region Dispose

    /// <summary>
    /// Disposes of the processor and cancels any pending processing tasks.
    /// </summary>
    public void Dispose()
    {
        _logger.ILog("Disposing " + TypeName + " and stopping processing loop...");
        // Unsubscribing first stops new writes from OnFileAdded before the channel is completed.
        _fileService.OnFileAdded -= OnFileAdded;
        _cts.Cancel();
        // Completing the writer lets WaitToReadAsync return false once the channel is empty, and
        // makes any later TryWrite fail.
        _queue.Writer.TryComplete();
        _cts.Dispose();
        _logger.DLog(TypeName + " disposed.");
    }
    #endregion
}
