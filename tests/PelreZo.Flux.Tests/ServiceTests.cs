/*
 * Checks the file store, the settings and the preset service against the real data folder, which
 * TestEnvironment redirects into a temporary directory. Each test writes through one service and
 * then checks the result through a new instance or the files on disk, so only what survives a
 * reload counts. All tests share that folder, and the assembly turns off test parallelization.
 */
using PelreZo.Flux.Models;
using PelreZo.Flux.Services;
using PelreZo.Shared.Models.FormulaData;
using Xunit;
using static PelreZo.Flux.Tests.TestEnvironment;

namespace PelreZo.Flux.Tests;

/// <summary>
/// The store, settings and presets the conversion jobs rest on
/// </summary>
public class ServiceTests
{
    [Fact]
    public async Task FileStoreRaisesChangesAndReloadsFromFilesJson()
    {
        // NewFileService deletes files.json first, so the store starts empty; the logger is kept
        // so that more services can be built over the same file.
        var (files, logger) = NewFileService();
        var changed = new List<FluxFileState>();
        // The handler may run on another thread, so the list is locked; a null file is recorded as
        // Queued.
        files.OnFileStateChanged += f => { lock (changed) changed.Add(f?.State ?? FluxFileState.Queued); };
        var audio = new AudioFluxFile { Uid = Guid.NewGuid(), SourceFilePath = "/nowhere.wav", State = FluxFileState.Queued };
        var image = new ImageFluxFile { Uid = Guid.NewGuid(), SourceFilePath = "/nowhere.png", State = FluxFileState.Queued };

        files.AddFile(audio);
        files.AddFile(image);
        files.SetState(audio, FluxFileState.Processing);
        files.SetProgress(audio, 40);
        files.SetFailed(image, "broken");

        // A second instance reads the files.json that the first one wrote.
        var reloaded = new FluxFileService(logger);
        var storedAudio = Assert.Single(reloaded.GetAll<AudioFluxFile>());
        Assert.Equal((audio.Uid, FluxFileState.Processing), (storedAudio.Uid, storedAudio.State));
        Assert.Equal(0, storedAudio.Progress); // progress is not saved
        var storedImage = Assert.Single(reloaded.GetAll<ImageFluxFile>());
        Assert.Equal((FluxFileState.Failed, "broken"), (storedImage.State, storedImage.ErrorMessage));
        // A failed file gets a Finished stamp, and the stamp is persisted.
        Assert.NotNull(storedImage.Finished);

        // The removal is checked through a third instance, so it must have reached the file and
        // not just memory.
        reloaded.ClearFinished<ImageFluxFile>();
        Assert.Empty(new FluxFileService(logger).GetAll<ImageFluxFile>());
        // The list handed out is a copy, so files can be added while it is enumerated.
        foreach (var _ in reloaded.GetAll<AudioFluxFile>())
            reloaded.AddFile(new AudioFluxFile { Uid = Guid.NewGuid(), SourceFilePath = "/nowhere.wav", State = FluxFileState.Queued });
        // A store whose video list is null keeps its other files.
        var store = Path.Combine(Helpers.DirectoryHelper.DataDirectory, "files.json");
        // This relies on the store being written with exactly "Videos": [] in that spacing; if the
        // formatting differs, Replace changes nothing and the null case goes untested.
        File.WriteAllText(store, File.ReadAllText(store).Replace("\"Videos\": []", "\"Videos\": null"));
        // Two audio files: the one reloaded, plus the one added while the single-item list was
        // enumerated.
        Assert.Equal(2, new FluxFileService(logger).GetAll<AudioFluxFile>().Count);
        // The events are raised on the thread pool, so they may come a little later.
        for (var i = 0; i < 100 && changed.Count < 3; i++)
            await Task.Delay(50);
        // The count is read under the same lock the handler uses.
        lock (changed)
            Assert.Equal(3, changed.Count);
    }

    [Fact]
    public void AccessTokenSurvivesSaveAndReloadEncrypted()
    {
        // Get returns the shared settings object, so Save writes exactly what was set here.
        SettingsService.Get().AccessToken = "secret-token-123";
        SettingsService.Get().ServerUrl = "http://localhost:19999";
        SettingsService.Save();

        var path = Path.Combine(Helpers.DirectoryHelper.DataDirectory, "settings.json");
        Assert.DoesNotContain("secret-token-123", File.ReadAllText(path));
        // The key is random and kept apart, where only this user may read it.
        var key = Path.Combine(Helpers.DirectoryHelper.DataDirectory, "settings.key");
        // File.GetUnixFileMode throws PlatformNotSupportedException on Windows, so this check runs
        // only on Unix-like systems.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(key));
        // Reload reads from disk again, so the token can only come back by decrypting it with the
        // key file.
        SettingsService.Reload();
        Assert.Equal("secret-token-123", SettingsService.Get().AccessToken);
        Assert.Equal("http://localhost:19999", SettingsService.Get().ServerUrl);
    }

    [Fact]
    public void PresetsAreSavedRenamedDeletedAndExportedWithoutUid()
    {
        var presets = new PresetService();
        var data = new AudioFormulaData { Codec = "flac", BitrateKbps = 0 };

        var first = presets.Create(MediaType.Audio, "Lossless", data, "Archive");
        // The name clash ignores case: "Lossless" already exists, so "lossless" gets " (1)" added.
        var second = presets.Create(MediaType.Audio, "lossless", data);
        Assert.Equal("lossless (1)", second.Name);

        var loaded = presets.GetAll<AudioFormulaData>(MediaType.Audio).Single(p => p.Uid == first.Uid);
        Assert.Equal(("Lossless", "Archive", "flac"), (loaded.Name, loaded.Category, loaded.Data.Codec));

        presets.Rename<AudioFormulaData>(MediaType.Audio, first.Uid, "Archive FLAC");
        Assert.Equal("Archive FLAC", presets.GetAll<AudioFormulaData>(MediaType.Audio).Single(p => p.Uid == first.Uid).Name);

        presets.Delete(MediaType.Audio, first.Uid);
        presets.Delete(MediaType.Audio, second.Uid);
        Assert.DoesNotContain(presets.GetAll<AudioFormulaData>(MediaType.Audio), p => p.Uid == first.Uid || p.Uid == second.Uid);

        // The preset object from Create is still in memory after the delete, and Export works from
        // it alone.
        var export = presets.Export(first);
        Assert.DoesNotContain("Uid", export);
        Assert.Contains("\"Codec\": \"flac\"", export);
    }
}
