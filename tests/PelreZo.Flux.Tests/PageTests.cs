/*
 * Each test renders a page, or one option component, inside ProgramContext and drives it through
 * CSS selectors the way a user would, by clicking, changing inputs or dropping files. It then
 * checks the FluxFileService registry, the rendered markup or the value handed to a callback.
 * Paths placed in Picked.Open and Picked.Folder are what the page gets when it asks for files or a
 * folder. NewFolder gives each test its own directory, and Run calls ffmpeg to make audio.
 * Conversion and queue work run in the background, so most checks on files go through
 * WaitForAssertion rather than asserting once.
 */
using Bunit;
using Bunit.Rendering;
using ImageMagick;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using PelreZo.Common;
using PelreZo.Flux.Gui.Components;
using PelreZo.Flux.Gui.Components.DialogOptions;
using PelreZo.Flux.Gui.Pages;
using PelreZo.Flux.Gui.Services;
using PelreZo.Flux.Helpers;
using PelreZo.Flux.Models;
using PelreZo.Flux.Services;
using Xunit;
using static PelreZo.Flux.Tests.TestEnvironment;

namespace PelreZo.Flux.Tests;

/// <summary>
/// The Images and Audio pages with their dialogs, and the option components those dialogs use
/// </summary>
public sealed class PageTests : ProgramContext
{
    /// <summary>
    /// The page goes into a fragment given to RenderWithModals, so dialogs the page opens render in
    /// the returned container and page.Find reaches them; 0 is the render-tree sequence number of
    /// the one component.
    /// </summary>
    private IRenderedComponent<ContainerFragment> RenderPage<TPage>() where TPage : IComponent
        => RenderWithModals(builder => { builder.OpenComponent<TPage>(0); builder.CloseComponent(); });

    /// <summary>
    /// Writes a 400x300 solid green image into a fresh folder under the given name, and ImageMagick
    /// picks the written format from the name's extension, so "c.png" is a PNG and "a.jpg" a JPEG.
    /// </summary>
    private static string Image(string name)
    {
        var path = Path.Combine(NewFolder(), name);
        using var image = new MagickImage(MagickColors.Green, 400, 300);
        image.Write(path);
        return path;
    }

    /// <summary>
    /// Resolved from the test's service provider on each read, so it is the registry the rendered
    /// pages and processors work on.
    /// </summary>
    private FluxFileService Files => Services.GetRequiredService<FluxFileService>();

    [Fact]
    public void ImagesAreAddedThroughTheDialog()
    {
        // The open picker hands back two real images, and the folder picker a new empty folder
        // that must become the target.
        Picked.Open = [Image("a.jpg"), Image("b.jpg")];
        Picked.Folder = NewFolder();
        var page = RenderPage<Images>();

        // The toolbar's primary button takes the picked files and opens the conversion dialog,
        // which is awaited as .modal-content.
        page.Find(".section-toolbar .btn-primary").Click();
        page.WaitForElement(".modal-content");
        page.Find(".btn-select-folder").Click();
        page.FindAll(".dialog-option-button").Single(b => b.TextContent == "PNG").Click();
        page.FindAll(".dialog-option-button").Single(b => b.TextContent == "Cover").Click();
        // Width 64 and height 32 are typed as strings, as the input's change event delivers them,
        // and must come back as the ints checked below.
        page.Find(".resize-width").Change("64");
        page.Find(".resize-height").Change("32");
        page.Find(".modal-footer .btn-primary").Click();

        // Files are registered only after the dialog's confirm button closes it, so the count is
        // polled until both appear.
        page.WaitForAssertion(() => Assert.Equal(2, Files.GetAll<ImageFluxFile>().Count));
        Assert.All(Files.GetAll<ImageFluxFile>(), file =>
        {
            // Comparing tuples lets one assertion show every mismatched value at once.
            Assert.Equal((ProcessorType.Local, Picked.Folder), (file.Processor, file.TargetDirectory));
            Assert.Equal(("PNG", ResizeMode.Cover, 64, 32), (file.ProcessingOptions!.Format, file.ProcessingOptions.ResizeMode, file.ProcessingOptions.ResizeWidth, file.ProcessingOptions.ResizeHeight));
        });
        // The local processor converts them.
        page.WaitForAssertion(() => Assert.All(Files.GetAll<ImageFluxFile>(), f => Assert.Equal(FluxFileState.Completed, f.State)), TimeSpan.FromSeconds(20));
        // One job card is shown per file.
        Assert.Equal(2, page.FindAll(".job-card").Count);
    }

    [Fact]
    public void DroppedAudioIsQueuedForTheServer()
    {
        var source = Path.Combine(NewFolder(), "tone.wav");
        // ffmpeg's lavfi source writes a one-second sine tone as WAV, a real audio file for the
        // page to accept.
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=duration=1", source);
        var page = RenderPage<Audio>();

        // Files of another type are left to their own page.
        Services.GetRequiredService<FileDropService>().TriggerFileDrop([source, Image("c.png")]);
        // The drop opens the audio dialog; the PNG dropped with the WAV must not show up among
        // audio files, which the Single below confirms.
        page.WaitForElement(".modal-content");
        page.FindAll(".dialog-option-button").Single(b => b.TextContent == "FLAC").Click();
        // The slide button picks the processor; "PelreZo" sends the job to the server instead of
        // converting locally.
        page.FindAll(".slide-button-btn").Single(b => b.TextContent == "PelreZo").Click();
        page.Find(".modal-footer .btn-primary").Click();

        page.WaitForAssertion(() => Assert.Single(Files.GetAll<AudioFluxFile>()));
        var file = Files.GetAll<AudioFluxFile>().Single();
        // The codec is stored in lower case although the button read "FLAC", and with no folder
        // chosen the target is the source's own folder.
        Assert.Equal((source, ProcessorType.PelreZo, "flac", Path.GetDirectoryName(source)),
            (file.SourceFilePath, file.Processor, file.ProcessingOptions!.Codec, file.TargetDirectory));
    }

    [Fact]
    public void CancelStopsTheRunningAndDropsTheWaitingThenClearEmptiesTheList()
    {
        var source = Path.Combine(NewFolder(), "long.wav");
        // A 900-second tone keeps the first local conversion running long enough to be cancelled.
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=duration=900", source);
        var page = RenderPage<Audio>();
        // Both files are identical local mp3 jobs, so the processor runs one and leaves the other
        // waiting.
        AudioFluxFile Queue() => new()
        {
            Uid = Guid.NewGuid(), SourceFilePath = source, TargetDirectory = Path.GetDirectoryName(source)!,
            State = FluxFileState.Queued, Processor = ProcessorType.Local, ProcessingOptions = new() { Codec = "mp3" }
        };
        var running = Queue();
        var waiting = Queue();
        Files.AddFile(running);
        Files.AddFile(waiting);
        // The abort button appears once a file is processing, so this waits for the first
        // conversion to start.
        page.WaitForAssertion(() => page.Find(".btn-abort"), TimeSpan.FromSeconds(10));

        // Both clicks sit inside WaitForAssertion so they retry until the element exists and the
        // page has re-rendered.
        page.WaitForAssertion(() => page.FindAll(".section-toolbar .btn-danger").Single().Click());
        page.WaitForAssertion(() => page.Find(".btn-abort").Click());

        // The running file and the waiting file both end Failed, with the same cancellation
        // message.
        page.WaitForAssertion(() => Assert.All(Files.GetAll<AudioFluxFile>(), f => Assert.Equal(FluxFileState.Failed, f.State)), TimeSpan.FromSeconds(10));
        Assert.All(Files.GetAll<AudioFluxFile>(), f => Assert.Equal("Processing operation was canceled.", f.ErrorMessage));
        // The secondary toolbar button clears the list, which then has to become empty.
        page.WaitForAssertion(() => page.FindAll(".section-toolbar .btn-secondary").Single().Click());
        page.WaitForAssertion(() => Assert.Empty(Files.GetAll<AudioFluxFile>()));
    }

    [Fact]
    public void CancellingAServerJobWhileTheServerIsDownIsLoggedAndThePageKeepsWorking()
    {
        // Binding port 0 lets the OS choose a free loopback port; stopping the listener leaves
        // nothing on it, so server calls to this URL fail to connect.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        SettingsService.Get().ServerUrl = $"http://127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var page = RenderPage<Images>();
        // A PelreZo file already in Processing gives its card an abort button without any upload
        // taking place.
        Files.AddFile(new ImageFluxFile { Uid = Guid.NewGuid(), SourceFilePath = "/nowhere/x.png", TargetDirectory = "/nowhere", State = FluxFileState.Processing, Processor = ProcessorType.PelreZo });

        page.WaitForAssertion(() => page.Find(".btn-abort").Click());

        // The failed cancel call must surface as a log line with this prefix, waited for up to 10
        // seconds.
        page.WaitForAssertion(() => Assert.Contains(Services.GetRequiredService<PelreZo.Flux.Interfaces.ILogger>().GetTail(),
            line => line.Message.StartsWith("Failed to cancel the file on the server")), TimeSpan.FromSeconds(10));
        // With an empty pick the toolbar button still responds, and the one existing card stays.
        Picked.Open = [];
        page.Find(".section-toolbar .btn-primary").Click();
        Assert.Single(page.FindAll(".job-card"));
    }

    [Fact]
    public void AFinishedFilesLogOpensFromItsMenu()
    {
        var page = RenderPage<Images>();
        // The source path does not exist, so the local processor fails the file, and that failure
        // fills the log opened below.
        var file = new ImageFluxFile { Uid = Guid.NewGuid(), SourceFilePath = "/nowhere/x.png", TargetDirectory = "/nowhere", State = FluxFileState.Queued, Processor = ProcessorType.Local };
        Files.AddFile(file);
        page.WaitForAssertion(() => Assert.Equal(FluxFileState.Failed, Files.GetAll<ImageFluxFile>().Single().State), TimeSpan.FromSeconds(10));

        // Right-clicking the card opens its context menu; the click repeats until the card is
        // rendered.
        page.WaitForAssertion(() => page.Find(".job-card").ContextMenu());
        page.Find(".context-menu-item").Click();

        page.WaitForAssertion(() => Assert.Contains("Source file not found", page.Find(".file-log-modal .log-view").TextContent));
    }

    [Theory]
    [InlineData("Icon", ".ico")]
    [InlineData("WebP", ".webp")]
    public async Task ImageFormatGivesTheResultsExtension(string format, string extension)
    {
        // DialogRenderer is rendered alone to host what IDialogService shows; ShowDialog returns a
        // task that completes when the dialog closes.
        var page = Render<DialogRenderer>();
        var result = Services.GetRequiredService<IDialogService>().ShowDialog<PelreZo.Flux.Gui.Components.ConversionDialogs.ImageConversionDialog, PelreZo.Flux.Gui.Components.ConversionDialogs.ImageConversionDialogResult>(
            new PelreZo.Flux.Gui.Components.ConversionDialogs.ImageConversionDialogOptions());
        page.WaitForElement(".modal-content");
        page.FindAll(".dialog-option-button").Single(b => b.TextContent == format).Click();
        page.Find(".modal-footer .btn-primary").Click();
        // The result is awaited only after the confirm click, since that click closes the dialog.
        Assert.Equal(extension, (await result).Value.Extension);
    }

    [Fact]
    public void OptionSelectAndSliderHandBackTheChosenValue()
    {
        int? chosen = null;
        var select = Render<OptionSelect<int?>>(p => p
            .Add(c => c.Items, [new SelectOption<int?> { Label = "Labels.Automatic", Value = 0 }, new SelectOption<int?> { Label = "48000", Value = 48000 }])
            .Add(c => c.Value, 0)
            .Add(c => c.ValueChanged, value => chosen = value));
        // The label "Labels.Automatic" is shown as "Automatic", so labels are looked up as text
        // keys.
        Assert.Equal("Automatic", select.Find("option").TextContent);
        // The option value "1" selects the second item, so option values are list indexes and
        // 48000 is handed back.
        select.Find("select").Change("1");
        Assert.Equal(48000, chosen);

        var slid = 0;
        var slider = Render<OptionSlider<int>>(p => p.Add(c => c.Min, 64d).Add(c => c.Max, 320d).Add(c => c.Unit, " kbps").Add(c => c.Value, 192)
            .Add(c => c.ValueChanged, value => slid = value));
        // 500 is above Max 320, so the slider clamps it and shows the clamped value with its unit.
        slider.Find("input").Input("500");
        Assert.Equal(320, slid); // kept within Max
        Assert.Equal("320 kbps", slider.Find(".dialog-option-value").TextContent);
    }

    [Fact]
    public void OptionPathPicksAndClearsTheFolder()
    {
        Picked.Folder = "/srv/out";
        // Starting from "unset" proves the callback ran; clearing reports an empty string, not
        // null.
        var folder = "unset";
        var path = Render<OptionPath>(p => p.Add(c => c.ValueChanged, value => folder = value));
        path.Find(".btn-select-folder").Click();
        Assert.Equal("/srv/out", folder);
        path.Find(".btn-clear-folder").Click();
        Assert.Equal(string.Empty, folder);
    }

    [Fact]
    public void OptionImageResizeReportsModeAndSize()
    {
        var reported = (0, 0, ResizeMode.Off);
        var resize = Render<OptionImageResize>(p => p.Add(c => c.Mode, ResizeMode.Off).Add(c => c.Width, 100).Add(c => c.Height, 80)
            .Add(c => c.Changed, value => reported = value));
        // While the mode is Off no size inputs are rendered.
        Assert.Empty(resize.FindAll("input")); // no size while resizing is off

        resize.FindAll("button").Single(b => b.TextContent == "Pad").Click();
        // After switching to Pad only the height is changed, and the reported tuple keeps width
        // 100 beside it.
        resize.Find(".resize-height").Change("40");
        Assert.Equal((100, 40, ResizeMode.Pad), reported);
    }

    [Fact]
    public void OptionTemplateReportsThePickPlacesItsMenuAndBringsBackACustomPattern()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // German culture writes decimals with a comma, which the style string must not pick up.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            // The module's getBoundingClientRect call is answered for any arguments with a fixed
            // rectangle.
            JSInterop.SetupModule("./Gui/Components/DialogOptions/Inputs/TemplateSelector.razor.js")
                .Setup<PelreZo.Flux.Gui.Components.DialogOptions.Inputs.TemplateSelector.BoundingRect>("getBoundingClientRect", _ => true)
                .SetResult(new() { Bottom = 120.5, Left = 40.25, Width = 300.5 });
            string? picked = null;
            var template = Render<OptionTemplate>(p => p.Add(c => c.Mode, TemplateMode.Audio).Add(c => c.OnValueChanged, value => picked = value));
            template.Find(".selector-header").Click();
            // CSS takes numbers with a dot whatever the culture.
            Assert.Contains("top: 126.5px; left: 40.25px; width: 300.5px;", template.Find(".dropdown-menu").GetAttribute("style"));
            template.FindAll(".dropdown-item")[1].Click();
            // The second item hands back its pattern text.
            Assert.Equal("{lang} ({codec!})", picked);
        }
        finally
        {
            // Restoring the culture keeps German formatting out of later tests on this thread.
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }

        // A saved pattern that is none of the offered ones opens in custom mode.
        var saved = Render<OptionTemplate>(p => p.Add(c => c.Mode, TemplateMode.Audio).Add(c => c.Value, "{lang} [{codec!}]"));
        // The header reads "Custom" and the input holds the saved pattern unchanged.
        Assert.Equal("Custom", saved.Find(".selector-header .item-pattern").TextContent);
        Assert.Equal("{lang} [{codec!}]", saved.Find(".custom-input").GetAttribute("value"));
    }

    [Fact]
    public void OptionAudioRenameTakesACustomPattern()
    {
        string custom = string.Empty;
        // With "Custom" as the value the custom input is shown, and what is typed there goes to
        // CustomValueChanged.
        var rename = Render<OptionAudioRename>(p => p.Add(c => c.Value, "Custom").Add(c => c.CustomValueChanged, value => custom = value));
        rename.Find(".custom-input").Change("{Artist}/{Title}");
        Assert.Equal("{Artist}/{Title}", custom);
    }
}
