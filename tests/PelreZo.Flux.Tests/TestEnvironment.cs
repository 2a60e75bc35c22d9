using System.Diagnostics;
using Bunit;
using Bunit.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using PelreZo.Flux.Gui.Components;
using System.Runtime.CompilerServices;
using PelreZo.Flux.Gui.Services;
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Models;
using PelreZo.Flux.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelreZo.Flux.Tests;

/// <summary>
/// Keeps the program's data folder (ApplicationData follows XDG_CONFIG_HOME) and the test files
/// in a temporary folder, and holds what the tests share
/// </summary>
public static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "pelrezo-flux-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    public static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
    }

    /// <summary>
    /// A fresh work folder for one test
    /// </summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A file service over an empty store, with the logger the program uses
    /// </summary>
    public static (FluxFileService Files, ILogger Logger) NewFileService()
    {
        File.Delete(Path.Combine(Helpers.DirectoryHelper.DataDirectory, "files.json"));
        var logger = new Helpers.FileLogger(new SettingsService());
        return (new FluxFileService(logger), logger);
    }

    /// <summary>
    /// Waits until the stored file reaches one of the states
    /// </summary>
    public static async Task<T> WaitFor<T>(FluxFileService files, Guid uid, params FluxFileState[] states) where T : FluxFile
    {
        var until = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < until)
        {
            var file = files.GetAll<T>().FirstOrDefault(f => f.Uid == uid);
            if (file != null && states.Contains(file.State))
                return file;
            await Task.Delay(50);
        }
        throw new TimeoutException($"File {uid} did not reach {string.Join("/", states)}");
    }

    /// <summary>
    /// Runs ffmpeg or ffprobe and returns its standard output
    /// </summary>
    public static string Run(string tool, params string[] args)
    {
        var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        var stderr = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{tool} failed: {stderr.Result}");
        return output;
    }
}

/// <summary>
/// The user's picks in the file dialogs
/// </summary>
public sealed class PickedFiles : IFileDialogService
{
    public string[] Open = [];
    public string? Save;
    public string? Folder;
    public Task<string[]> ShowOpenFileDialogAsync(string title, bool multiSelect, string? startDirectory = null, params (string description, string[] extensions)[] filters) => Task.FromResult(Open);
    public Task<string?> ShowSaveFileDialogAsync(string title, string defaultName, string? startDirectory = null, params (string description, string[] extensions)[] filters) => Task.FromResult(Save);
    public Task<string?> ShowFolderSelectDialogAsync(string title, string? startDirectory = null) => Task.FromResult(Folder);
}

/// <summary>
/// A component test context with the services Program registers, an empty queue and stored
/// dialog choices, and the file dialogs answering with Picked
/// </summary>
public abstract class ProgramContext : BunitContext
{
    protected readonly PickedFiles Picked = new();

    protected ProgramContext()
    {
        File.Delete(Path.Combine(Helpers.DirectoryHelper.DataDirectory, "files.json"));
        File.Delete(Path.Combine(Helpers.DirectoryHelper.DataDirectory, "local-storage.dat"));
        JSInterop.Mode = JSRuntimeMode.Loose;
        PelreZo.Flux.Gui.Program.AddServices(Services);
        Services.AddSingleton<IFileDialogService>(Picked);
    }

    protected override void Dispose(bool disposing)
    {
        // The web view disposes its services asynchronously, as the DialogService needs.
        if (disposing)
            DisposeAsync().AsTask().GetAwaiter().GetResult();
        else
            base.Dispose(disposing);
    }

    /// <summary>
    /// Renders the content with the dialog and modal renderers beside it, as MainLayout does
    /// </summary>
    protected IRenderedComponent<ContainerFragment> RenderWithModals(RenderFragment content) => Render(builder =>
    {
        builder.AddContent(0, content);
        builder.OpenComponent<DialogRenderer>(1);
        builder.CloseComponent();
        builder.OpenComponent<ModalRenderer>(2);
        builder.CloseComponent();
    });
}
