/*
 * Renders the video page's conversion dialog and its parts with bUnit over the services the
 * program registers. ProgramContext clears the queue and stored dialog choices and answers file
 * dialogs from Picked; this class also empties the custom video presets, so only built-in presets
 * plus those a test saves are listed. Tests act through CSS selectors, pick select options by
 * visible label with Choose, and call TagInput's OnTagsChanged directly where tags would come in
 * through JavaScript. Results are read back from the FluxFileService and PresetService singletons,
 * or from the values the component callbacks hand out.
 */
using Bunit;
using Bunit.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using PelreZo.Flux.Gui.Components;
using PelreZo.Flux.Gui.Components.DialogOptions;
using PelreZo.Flux.Gui.Components.DialogOptions.Inputs;
using PelreZo.Flux.Gui.Pages;
using PelreZo.Flux.Gui.Services;
using PelreZo.Flux.Helpers;
using PelreZo.Flux.Models;
using PelreZo.Flux.Services;
using Xunit;
using static PelreZo.Flux.Tests.TestEnvironment;

namespace PelreZo.Flux.Tests;

/// <summary>
/// The video page's dialog with its presets, audio profiles and language lists
/// </summary>
public sealed class VideoDialogTests : ProgramContext
{
    public VideoDialogTests()
    {
        // Deletes custom video presets left by earlier tests, because the preset tests count the
        // custom presets they find.
        foreach (var preset in Directory.CreateDirectory(Path.Combine(DirectoryHelper.DataDirectory, "presets", "video")).GetFiles())
            preset.Delete();
    }

    private static void Choose(IRenderedComponent<ContainerFragment> page, string title, string label)
    {
        // Takes the select of the first option group whose title text matches exactly.
        var select = page.FindAll(".dialog-option-group").First(g => g.QuerySelector(".dialog-option-title")?.TextContent.Trim() == title).QuerySelector("select")!;
        var index = select.QuerySelectorAll("option").ToList().FindIndex(o => o.TextContent == label);
        // The select's value is the option's position as a string, not its label; a missing label
        // gives index -1.
        select.Change(index.ToString());
    }

    private IRenderedComponent<ContainerFragment> OpenVideoDialog()
    {
        // The picked path lies in a fresh folder and the file is never created.
        Picked.Open = [Path.Combine(NewFolder(), "film.mkv")];
        var page = RenderWithModals(b => { b.OpenComponent<Video>(0); b.CloseComponent(); });
        // The toolbar button asks the file dialog, which answers with Picked.Open, and then the
        // conversion dialog opens.
        page.Find(".section-toolbar .btn-primary").Click();
        page.WaitForElement(".video-conversion-dialog");
        return page;
    }

    [Fact]
    public void TheDialogQueuesTheChosenContainerCodecProfilesAndLanguages()
    {
        var page = OpenVideoDialog();
        Choose(page, "Container", "MP4");
        Choose(page, "Codec", "H.264");

        page.FindAll(".tab-button").Single(b => b.TextContent == "Audio").Click();
        // Choosing "Custom" turns off audio copying, which the CopyAudio false assertion below
        // checks.
        page.FindAll(".slide-button-btn").Single(b => b.TextContent == "Custom").Click();
        page.Find(".audio-profile-list__add-btn").Click();
        page.WaitForElement(".audio-profile-editor");
        // The last TagInput on the page belongs to the open profile editor; OnTagsChanged stands
        // in for the JavaScript tag entry.
        page.InvokeAsync(() => page.FindComponents<TagInput<string>>().Last().Instance.OnTagsChanged(["ger"]));
        Choose(page, "Channels", "Stereo");
        page.Find(".audio-profile-editor .btn-primary").Click();

        page.FindAll(".tab-button").Single(b => b.TextContent == "Subtitles").Click();
        // On the Subtitles tab the first TagInput is the list of wanted languages.
        page.InvokeAsync(() => page.FindComponent<TagInput<string>>().Instance.OnTagsChanged(["eng"]));
        Choose(page, "Set Default Track", "First");
        // The text box under the default-track choice holds the language, here German.
        page.Find(".dialog-text").Change("ger");
        page.Find(".video-conversion-dialog .modal-footer .btn-primary").Click();

        var files = Services.GetRequiredService<FluxFileService>();
        // Queuing may finish after the click, so the check is retried until one file is present.
        page.WaitForAssertion(() => Assert.Single(files.GetAll<VideoFluxFile>()));
        var options = files.GetAll<VideoFluxFile>().Single().ProcessingOptions!;
        Assert.Equal(("mp4", "h264", false), (options.Container, options.Video.Codec, options.Audio.CopyAudio));
        var profile = Assert.Single(options.Audio.Profiles);
        Assert.Equal(["ger"], profile.Languages);
        // "Stereo" is stored as channel layout 2.0.
        Assert.Equal(2.0, profile.ChannelLayout);
        Assert.Equal(["eng"], options.Subtitle.WantedLanguages);
        Assert.Equal(("1", "ger"), (options.Subtitle.DefaultTrack, options.Subtitle.DefaultTrackLanguage));
    }

    [Fact]
    public void ReopeningTheDialogShowsTheLastSettings()
    {
        var page = OpenVideoDialog();
        Choose(page, "Container", "WebM");
        page.Find(".video-conversion-dialog .modal-footer .btn-primary").Click();
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".video-conversion-dialog")));

        page.Find(".section-toolbar .btn-primary").Click();
        page.WaitForElement(".video-conversion-dialog");
        // The reopened dialog shows WebM as selected, so the choice from the first run was kept.
        Assert.Equal("WebM", page.Find(".video-conversion-dialog .settings-group select option[selected]").TextContent);
    }

    [Fact]
    public void PickingAPresetSetsTheSelectsValues()
    {
        var page = OpenVideoDialog();
        Choose(page, "Container", "WebM");

        page.Find(".presets-trigger").Click();
        page.FindAll(".preset-item").Single(i => i.TextContent.Contains("Discord")).Click();

        var container = page.FindAll(".dialog-option-group").First(g => g.QuerySelector(".dialog-option-title")?.TextContent.Trim() == "Container").QuerySelector("select")!;
        // The select's value attribute is an index into its options, so the text of that option is
        // read back.
        page.WaitForAssertion(() => Assert.Equal("MP4", container.QuerySelectorAll("option")[int.Parse(container.GetAttribute("value")!)].TextContent));
    }

    /// <summary>
    /// Renders the preset dropdown on its own. Saving captures whatever form holds at that moment,
    /// and each selection, including a null one, is added to picked.
    /// </summary>
    private (IRenderedComponent<ContainerFragment> Page, VideoProcessOptions Form, List<Preset<VideoProcessOptions>?> Picked) Presets()
    {
        var form = new VideoProcessOptions { Container = "webm" };
        var picked = new List<Preset<VideoProcessOptions>?>();
        var page = RenderWithModals(b =>
        {
            b.OpenComponent<PresetDropdown<VideoProcessOptions>>(0);
            b.AddComponentParameter(1, "MediaType", MediaType.Video);
            b.AddComponentParameter(2, "GetCurrentFormSettings", (Func<VideoProcessOptions>)(() => form));
            b.AddComponentParameter(3, "OnPresetSelected", EventCallback.Factory.Create<Preset<VideoProcessOptions>?>(this, p => picked.Add(p)));
            b.CloseComponent();
        });
        return (page, form, picked);
    }

    private static void OpenMenu(IRenderedComponent<ContainerFragment> page)
    {
        // Clicks the trigger only when no menu is shown.
        if (page.FindAll(".presets-menu").Count == 0)
            page.Find(".presets-trigger").Click();
    }

    private static void SaveAs(IRenderedComponent<ContainerFragment> page, string name)
    {
        OpenMenu(page);
        page.Find(".save-action").Click();
        page.WaitForElement(".modal-content input").Input(name);
        page.Find(".modal-content .btn-primary").Click();
    }

    /// <summary>
    /// Reads from PresetService on every use and leaves out built-in presets.
    /// </summary>
    private IEnumerable<Preset<VideoProcessOptions>> Custom => Services.GetRequiredService<PresetService>().GetAll<VideoProcessOptions>(MediaType.Video).Where(p => p.IsCustom);

    [Fact]
    public void PresetsAreSavedPickedRenamedExportedImportedAndDeleted()
    {
        var (page, form, picked) = Presets();

        SaveAs(page, "Web Small");
        page.WaitForAssertion(() => Assert.Equal("webm", Custom.Single(p => p.Name == "Web Small").Data.Container));
        // Saving also selects the new preset, so it is the last one handed out.
        Assert.Equal("Web Small", picked.Last()!.Name);

        OpenMenu(page);
        page.FindAll(".preset-item").Single(i => i.TextContent.Contains("Discord")).Click();
        Assert.Equal("mp4", picked.Last()!.Data.Container);

        OpenMenu(page);
        // The first Rename button is taken, and the renamed preset is expected to be the only
        // custom one.
        page.Find(".preset-item button[title=Rename]").Click();
        page.WaitForElement(".modal-content input").Input("Web Tiny");
        page.Find(".modal-content .btn-primary").Click();
        page.WaitForAssertion(() => Assert.Equal("Web Tiny", Custom.Single().Name));

        Picked.Save = Path.Combine(NewFolder(), "exported.json");
        OpenMenu(page);
        page.Find(".preset-item button[title=Export]").Click();
        // Export writes to the path the save dialog answers with.
        page.WaitForAssertion(() => Assert.Contains("\"Container\": \"webm\"", File.ReadAllText(Picked.Save)));

        Picked.Open = [Picked.Save];
        OpenMenu(page);
        page.Find(".import-action").Click();
        // Importing a preset whose name already exists adds " (1)", as Create does.
        page.WaitForAssertion(() => Assert.Equal(["Web Tiny", "Web Tiny (1)"], Custom.Select(p => p.Name).Order()));

        OpenMenu(page);
        // The first delete button is clicked, and after the confirm one custom preset must remain.
        page.Find(".preset-item button.delete").Click();
        page.WaitForElement(".confirm-modal .btn-primary").Click();
        page.WaitForAssertion(() => Assert.Single(Custom));
    }

    [Fact]
    public void SavingUnderATakenNameAsksThenOverwritesAndBuiltInNamesAreRefused()
    {
        var (page, form, _) = Presets();
        SaveAs(page, "Mine");
        page.WaitForAssertion(() => Assert.Single(Custom));

        // Saving under the active preset's own name updates it; under another's it clashes.
        OpenMenu(page);
        page.FindAll(".preset-item").Single(i => i.TextContent.Contains("Discord")).Click();
        form.Container = "mkv";
        SaveAs(page, "Discord (Small File)");
        // A built-in name is refused with an error in the form.
        page.WaitForAssertion(() => Assert.Contains("built-in", page.Find(".form-error").TextContent));
        page.Find(".modal-content input").Input("mine");
        // "mine" differs from the saved "Mine" only in case, and it gives a warning instead of an
        // error.
        page.WaitForAssertion(() => page.Find(".form-warning"));
        page.Find(".modal-content .btn-primary").Click();
        page.WaitForElement(".confirm-modal .btn-primary").Click();

        // After the confirm, the one custom preset takes the new name's casing and the current
        // form's mkv container.
        page.WaitForAssertion(() => Assert.Equal(("mine", "mkv"), (Custom.Single().Name, Custom.Single().Data.Container)));
    }

    [Fact]
    public void AudioProfilesAreReorderedAndEdited()
    {
        List<AudioProfile> profiles = [new() { Codec = "aac", Languages = ["eng"] }, new() { Codec = "opus", Languages = ["ger"] }];
        List<AudioProfile>? changed = null;
        var page = RenderWithModals(b =>
        {
            b.OpenComponent<AudioProfileList>(0);
            b.AddComponentParameter(1, "Value", profiles);
            b.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<List<AudioProfile>>(this, value => changed = value));
            b.CloseComponent();
        });

        // Moves the profile at index 1 to index 0; ValueChanged carries the new order.
        page.InvokeAsync(() => page.FindComponent<AudioProfileList>().Instance.OnMoveProfile(1, 0));
        Assert.Equal(["opus", "aac"], changed!.Select(p => p.Codec));

        // After the move, the second card is the AAC profile, and it is switched to FLAC.
        page.FindAll(".audio-profile-card__content")[1].Click();
        page.WaitForElement(".audio-profile-editor");
        Choose(page, "Codec", "FLAC");
        page.Find(".audio-profile-editor .btn-primary").Click();
        page.WaitForAssertion(() => Assert.Equal(["opus", "flac"], changed!.Select(p => p.Codec)));
    }

    [Fact]
    public void ProfileSelectorGroupsAndMapsTheChoiceBack()
    {
        string? chosen = null;
        var selector = Render<ProfileSelector<string>>(p => p
            .Add(c => c.Items, [
                new SelectOption<string> { Label = "None", Value = "" },
                new SelectOptionGroup<string> { Label = "Web", Items = [new() { Label = "Small", Value = "s" }, new() { Label = "Large", Value = "l" }] }])
            .Add(c => c.ValueChanged, value => chosen = value));

        Assert.Equal("Web", selector.Find("optgroup").GetAttribute("label"));
        Assert.Equal(2, selector.FindAll("optgroup option").Count);
        // The index counts every option across groups: None is 0, Small is 1 and Large is 2, so
        // "l" comes back.
        selector.Find("select").Change("2");
        Assert.Equal("l", chosen);
    }

    [Fact]
    public async Task TagInputHandsOnTheTags()
    {
        List<string>? tags = null;
        var input = Render<TagInput<string>>(p => p.Add(c => c.Value, ["eng"]).Add(c => c.ValueChanged, value => tags = value));
        // The component loads its JavaScript module through an "import" call, which loose
        // JSInterop records.
        Assert.Contains(JSInterop.Invocations, i => i.Identifier == "import" && ((string)i.Arguments[0]!).EndsWith("TagInput.razor.js"));

        await input.InvokeAsync(() => input.Instance.OnTagsChanged(["eng", "fre"]));
        Assert.Equal(["eng", "fre"], tags);
        // OnTagsChanged updates the component's own Value as well as raising ValueChanged.
        Assert.Equal(["eng", "fre"], input.Instance.Value);
    }
}
