/*
 * Blazor component that shows a collection of FluxFile jobs in three state-based groups: active,
 * queued and finished. It forwards user actions to the parent through its callbacks. Cancelling
 * sends a list of jobs, double-clicking opens the output location, and a right-click menu can show
 * a file's log. When no folder handler is bound, a double-click reveals the output path in the
 * operating system's file manager. Context-menu position and target are kept in component state
 * between the right-click and the menu action.
 */
using PelreZo.Flux.Helpers;
using PelreZo.Flux.Models;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace PelreZo.Flux.Gui.Components;

public partial class JobList : ComponentBase
{
    /// <summary>
    /// These labels are set once in OnInitialized, so later changes to the Empty* parameters do not
    /// update the empty-state texts.
    /// </summary>
    public string lblProcessing;
    public string lblQueue;
    public string lblCompleted;
    public string lblAdd;
    public string lblCancel;
    public string lblClear;
    public string lblAbort;
    public string lblEmptyTitle;
    public string lblEmptyMessage;
    public string lblEmptyButton;

    [Parameter] public EventCallback OnAdd { get; set; }
    [Parameter] public EventCallback<List<FluxFile>> OnCancel { get; set; }
    [Parameter] public EventCallback OnClear { get; set; }
    [Parameter] public EventCallback<string> OnOpenFolder { get; set; }
    [Parameter] public EventCallback<FluxFile> OnViewFileLog { get; set; }
    /// <summary>
    /// The empty default lets the grouped views enumerate safely when the parent supplies no jobs.
    /// </summary>
    [Parameter] public IEnumerable<FluxFile> Jobs { get; set; } = Array.Empty<FluxFile>();
    [Parameter] public Func<FluxFile, double?> Progress { get; set; }
    [Parameter] public RenderFragment<FluxFile> Icon { get; set; }
    [Parameter] public string EmptyIcon { get; set; }
    [Parameter] public string EmptyMessageTitle { get; set; }
    [Parameter] public string EmptyMessage { get; set; }
    [Parameter] public string EmptyButton { get; set; }
    /// <summary>
    /// Each access re-runs the query over Jobs. Downloading jobs count as active, and the oldest
    /// Created comes first.
    /// </summary>
    private IEnumerable<FluxFile> ProcessingJobs =>
        Jobs.Where(f => f.State == FluxFileState.Processing || f.State == FluxFileState.Downloading)
            .OrderBy(f => f.Created);

    private IEnumerable<FluxFile> QueuedJobs =>
        Jobs.Where(f => f.State == FluxFileState.Queued || f.State == FluxFileState.Uploading)
            .OrderBy(f => f.Created);

    /// <summary>
    /// Newest Finished comes first. A null Finished sorts as DateTime.MinValue, so jobs finished at
    /// 10:05, at 10:00 and never are listed in that order.
    /// </summary>
    private IEnumerable<FluxFile> FinishedJobs =>
        Jobs.Where(f => f.State == FluxFileState.Completed || f.State == FluxFileState.Failed)
            .OrderByDescending(f => f.Finished ?? DateTime.MinValue).ThenBy(f => f.Created);

    protected override void OnInitialized()
    {
        lblProcessing = Translater.Instant("Labels.Processing");
        lblQueue = Translater.Instant("Labels.Queue");
        lblCompleted = Translater.Instant("Labels.Completed");
        lblAdd = Translater.Instant("Labels.Add");
        lblCancel = Translater.Instant("Labels.Cancel");
        lblClear = Translater.Instant("Labels.Clear");
        lblAbort = Translater.Instant("Labels.Abort");
        // A null parameter, or one EmptyAsNull maps to null, falls back to the default translation
        // key.
        lblEmptyTitle = Translater.TranslateIfNeeded(EmptyMessageTitle?.EmptyAsNull() ?? "Labels.EmptyFiles.Title");
        lblEmptyMessage = Translater.TranslateIfNeeded(EmptyMessage?.EmptyAsNull() ?? "Labels.EmptyFiles.Message");
        lblEmptyButton = Translater.TranslateIfNeeded(EmptyButton?.EmptyAsNull() ?? "Labels.EmptyFiles.Button");
    }

    private async Task CancelJob(FluxFile job)
    {
        // A single job is wrapped in a one-item list so OnCancel serves both single and bulk
        // cancels.
        await OnCancel.InvokeAsync(new List<FluxFile> { job });
    }

    private async Task CancelAllQueued()
    {
        // ToList snapshots the queue at click time, and an empty queue raises no callback.
        var list = QueuedJobs.ToList();
        if (list.Any())
            await OnCancel.InvokeAsync(list);
    }

    private async Task HandleDoubleClick(FluxFile job)
    {
        // Only allow for finished files where the output location is known
        if (string.IsNullOrWhiteSpace(job.OutputFilePath))
            return;

        // A bound parent handler takes precedence over the built-in reveal behaviour.
        if (OnOpenFolder.HasDelegate)
        {
            await OnOpenFolder.InvokeAsync(job.OutputFilePath);
        }
        else
        {
            OpenInFileExplorer(job.OutputFilePath);
        }
    }

    // Default cross‑platform "reveal in file explorer" behaviour.
    private static void OpenInFileExplorer(string filePath)
    {
        try
        {
            // The path may name a file or a directory. If neither exists, nothing is launched.
            bool fileExists = File.Exists(filePath);
            bool dirExists = Directory.Exists(filePath);

            if (!fileExists && !dirExists)
                return;

            // On platforms other than these three, nothing happens. The quotes keep a Windows path
            // containing spaces as a single argument.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Selects the file in File Explorer
                Process.Start("explorer.exe", $"/select,\"{filePath}\"");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Reveal in Finder
                var psi = new ProcessStartInfo("open");
                // ArgumentList passes each argument separately, so the path needs no manual
                // quoting.
                psi.ArgumentList.Add("-R");
                psi.ArgumentList.Add(filePath);
                Process.Start(psi);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // No standard "reveal" on Linux – open the containing folder
                var folder = Path.GetDirectoryName(filePath) ?? filePath;
                // The folder is the parent directory, or the path itself when GetDirectoryName
                // returns null (a root). A directory path therefore opens its parent.
                var psi = new ProcessStartInfo("xdg-open");
                psi.ArgumentList.Add(folder);
                Process.Start(psi);
            }
        }
        catch
        {
            // swallow – user may not have a file manager configured
        }
    }

    // --- Context menu state (right-click to view log) ---
    private bool ContextMenuVisible { get; set; }
    private double ContextMenuX { get; set; }
    private double ContextMenuY { get; set; }
    private FluxFile? ContextMenuJob { get; set; }

    private string ContextMenuXpx => $"{ContextMenuX:F0}px";
    private string ContextMenuYpx => $"{ContextMenuY:F0}px";

    private void HandleContextMenu(MouseEventArgs e, FluxFile job)
    {
        ContextMenuJob = job;
        // These are viewport coordinates. The *px properties format them with F0, so 123.6 becomes
        // "124px".
        ContextMenuX = e.ClientX;
        ContextMenuY = e.ClientY;
        ContextMenuVisible = true;
    }

    private async Task HandleViewFileLog(FluxFile? job)
    {
        // The menu is hidden first so it closes even when there is no job or no handler. The job
        // reference is cleared only after a successful invoke.
        ContextMenuVisible = false;
        if (job == null || !OnViewFileLog.HasDelegate)
            return;

        await OnViewFileLog.InvokeAsync(job);
        ContextMenuJob = null;
    }

    private void CloseContextMenu()
    {
        ContextMenuVisible = false;
        ContextMenuJob = null;
    }
}
