/*
 * Keeps a persistent queue of audio, image and video FluxFile records in files.json under
 * DataDirectory, loading it once at construction and rewriting the whole file after every change.
 * Each public method takes one binary semaphore, works on the in-memory store, saves it and then
 * raises an event on the thread pool. Callers add a file first, then report progress, state,
 * completion or failure by the file's Uid, and finally clear finished entries per media type.
 */
using System.Text.Json;
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Models;

namespace PelreZo.Flux.Services;

public class FluxFileService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Root object of files.json, with one list per media type.
    /// </summary>
    public class FluxFileStore
    {
        public List<AudioFluxFile> Audio { get; set; } = new();
        public List<ImageFluxFile> Images { get; set; } = new();
        public List<VideoFluxFile> Videos { get; set; } = new();
    }
    
    private readonly string _jsonPath;
    private readonly ILogger _logger;
    /// <summary>
    /// Binary semaphore that guards _data and the JSON file; it is not reentrant, so helpers ending
    /// in Locked run while it is held and must not wait on it again.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Starts empty so the service still works when files.json is missing or fails to load;
    /// LoadData replaces it whole.
    /// </summary>
    private FluxFileStore _data = new();

    /// <summary>
    /// Handlers are invoked through Task.Run, so they run on a thread-pool thread rather than on
    /// the caller's thread.
    /// </summary>
    public event Action<FluxFile> OnFileAdded;
    public event Action<FluxFile> OnFileStateChanged;
    
    public FluxFileService(ILogger logger)
    {
        _logger = logger;
        _jsonPath = Path.Combine(DirectoryHelper.DataDirectory, "files.json");
        LoadData();
    }

    private void LoadData()
    {
        if (!File.Exists(_jsonPath))
            return;

        try
        {
            using var fs = File.OpenRead(_jsonPath);
            var loaded = JsonSerializer.Deserialize<FluxFileStore>(fs, JsonOptions);
            if (loaded != null)
            {
                // A stored explicit null for a list overrides the property initializer, so each
                // null list is swapped for an empty one before use.
                loaded.Audio ??= new ();
                loaded.Images ??= new ();
                loaded.Videos ??= new ();
                _logger.ILog($"Loaded File Store: {loaded.Audio.Count} audio files, {loaded.Images.Count} image files, {loaded.Videos.Count} video files");
                _data = loaded;
            }
        }
        catch (Exception ex)
        {
            // On failure _data stays empty, and the next save overwrites files.json with only what
            // is in memory.
            _logger.ELog($"Failed to load flux files: {ex}");
        }
    }

    private void SaveDataLocked()
    {
        // File.Create truncates the existing file; any I/O or serialization exception reaches the
        // calling method's catch block.
        using var fs = File.Create(_jsonPath);
        JsonSerializer.Serialize(fs, _data, JsonOptions);
    }

    /// <summary>
    /// Adds a new file to the queue
    /// </summary>
    public void AddFile(FluxFile file)
    {
        // get the file size
        if (File.Exists(file.SourceFilePath))
        {
            // Read before taking the lock so disk access on the source file does not hold it; a
            // missing source leaves OriginalSize unchanged.
            file.OriginalSize = new FileInfo(file.SourceFilePath).Length;
        }

        _lock.Wait();
        try
        {
            file.Created = DateTime.Now;
            switch (file)
            {
                case AudioFluxFile af: _data.Audio.Add(af); break;
                case ImageFluxFile img: _data.Images.Add(img); break;
                case VideoFluxFile vf: _data.Videos.Add(vf); break;
                // Other FluxFile subtypes are not stored, saved or announced; the finally block
                // still releases the lock.
                default: return;
            }
            SaveDataLocked();
            // Raising the event off this thread means a handler that calls back into this service,
            // such as GetAll, waits for the lock to be released instead of blocking forever on the
            // non-reentrant semaphore.
            _ = Task.Run(() => OnFileAdded?.Invoke(file));
        }
        catch (Exception ex)
        {
            _logger.ELog($"Failed to add file {file.Uid}: {ex}");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Updates a file state
    /// </summary>
    public void SetState(FluxFile file, FluxFileState state)
    {
        _lock.Wait();
        try
        {
            // Only the argument's Uid is used; changes go to the stored instance, which is also
            // what the event carries, and an unknown Uid returns silently.
            var match = FindFileLocked(file.Uid);
            if (match == null)
                return;
            match.State = state;
            SaveDataLocked();
            _ = Task.Run(() => OnFileStateChanged?.Invoke(match));
        }
        catch (Exception ex)
        {
            _logger.ELog($"Failed to update state for file {file.Uid}: {ex}");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Change a file to completed
    /// </summary>
    public void SetCompleted(FluxFile file)
    {
        _lock.Wait();
        try
        {
            var match = FindFileLocked(file.Uid);
            if (match == null)
                return;
            match.State = FluxFileState.Completed;
            // The output path is taken from the argument, and FinalSize is set only when that path
            // names an existing file.
            match.OutputFilePath = file.OutputFilePath;
            match.Finished = DateTime.Now;
            // get the file size
            if (!string.IsNullOrWhiteSpace(match.OutputFilePath) && File.Exists(match.OutputFilePath))
            {
                match.FinalSize = new FileInfo(match.OutputFilePath).Length;
            }
            SaveDataLocked();
            _ = Task.Run(() => OnFileStateChanged?.Invoke(match));
        }
        catch (Exception ex)
        {
            _logger.ELog($"Failed to set completed state for file {file.Uid}: {ex}");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Change a file to failed
    /// </summary>
    public void SetFailed(FluxFile file, string errorMessage)
    {
        _lock.Wait();
        try
        {
            var match = FindFileLocked(file.Uid);
            if (match == null)
                return;
            match.State = FluxFileState.Failed;
            match.ErrorMessage = errorMessage;
            match.Finished = DateTime.Now;
            SaveDataLocked();
            _ = Task.Run(() => OnFileStateChanged?.Invoke(match));
        }
        catch (Exception ex)
        {
            _logger.ELog($"Failed to set failed state for file {file.Uid}: {ex}");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Updates a file's progress
    /// </summary>
    public void SetProgress(FluxFile file, double progress)
    {
        _lock.Wait();
        try
        {
            var match = FindFileLocked(file.Uid);
            if (match == null)
                return;
            match.Progress = progress;
            // Every progress update rewrites the entire JSON file.
            SaveDataLocked();
            _ = Task.Run(() => OnFileStateChanged?.Invoke(match));
        }
        catch (Exception ex)
        {
            _logger.ELog($"Failed to update progress for file {file.Uid}: {ex}");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Gets all of the files of the specific type
    /// </summary>
    public IReadOnlyList<T> GetAll<T>() where T : FluxFile
    {
        // A copy taken under the lock, so callers can enumerate it while files are added or cleared
        _lock.Wait();
        try
        {
            if (typeof(T) == typeof(AudioFluxFile))
                return (IReadOnlyList<T>)(object)_data.Audio.ToList();
            if (typeof(T) == typeof(ImageFluxFile))
                return (IReadOnlyList<T>)(object)_data.Images.ToList();
            if (typeof(T) == typeof(VideoFluxFile))
                return (IReadOnlyList<T>)(object)_data.Videos.ToList();
            // Any other FluxFile type gives an empty array rather than an exception.
            return Array.Empty<T>();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Clears finished files (completed or failed) from the queue
    /// </summary>
    public void ClearFinished<T>() where T : FluxFile
    {
        _lock.Wait();
        try
        {
            if (typeof(T) == typeof(ImageFluxFile))
                _data.Images.RemoveAll(f => f.State is FluxFileState.Completed or FluxFileState.Failed);
            else if (typeof(T) == typeof(AudioFluxFile))
                _data.Audio.RemoveAll(f => f.State is FluxFileState.Completed or FluxFileState.Failed);
            else if (typeof(T) == typeof(VideoFluxFile))
                _data.Videos.RemoveAll(f => f.State is FluxFileState.Completed or FluxFileState.Failed);
            // The store is saved even when T matched none of the three lists.
            SaveDataLocked();
        }
        catch (Exception ex)
        {
            _logger.ELog($"Failed to clear finished files: {ex}");
        }
        finally
        {
            _lock.Release();
        }
        // Raised after the lock is released and whether or not clearing succeeded, with null as
        // the argument, so handlers must not dereference the file they receive.
        _ = Task.Run(() => OnFileStateChanged?.Invoke(null!));
    }

    private FluxFile? FindFileLocked(Guid uid)
    {
        // Searches Images, then Audio, then Videos, and returns the first match; the casts give
        // the three results one type so ?? can chain them. The caller must hold _lock.
        return (FluxFile?)_data.Images.FirstOrDefault(f => f.Uid == uid)
            ?? (FluxFile?)_data.Audio.FirstOrDefault(f => f.Uid == uid)
            ?? (FluxFile?)_data.Videos.FirstOrDefault(f => f.Uid == uid);
    }
}
