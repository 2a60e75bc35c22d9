/*
 * Renders the app's shell, pages and dialog hosts with bUnit on top of the services set up by
 * ProgramContext, and checks their markup, navigation and answers. Translater is static, so the
 * constructor and Dispose both put English back. Tests that switch the language then cannot
 * relabel the tests that follow. Dialog and modal tests render the matching renderer component
 * first, then drive the service and read its result.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using PelreZo.Flux.Gui;
using PelreZo.Flux.Gui.Components;
using PelreZo.Flux.Gui.Pages;
using PelreZo.Flux.Gui.Services;
using PelreZo.Flux.Helpers;
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Services;
using Xunit;

namespace PelreZo.Flux.Tests;

/// <summary>
/// The shell, pages and GUI services, with the services Program registers
/// </summary>
public sealed class GuiTests : ProgramContext
{
    /// <summary>
    /// Each test starts from English labels, even if an earlier test switched to German.
    /// </summary>
    public GuiTests() => Translater.Init(EmbeddedResourceReader.GetLanguage("en"));

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Runs after the base disposal so that nothing left over in the context can switch the
        // language once English is back.
        Translater.Init(EmbeddedResourceReader.GetLanguage("en"));
    }

    [Fact]
    public void ShellShowsTheRailAndTheServerAddress()
    {
        SettingsService.Get().ServerUrl = "http://localhost:19200";
        var shell = Render<MainLayout>(p => p.Add(l => l.Body, (RenderFragment)(b => b.AddContent(0, "page body"))));

        var links = shell.FindAll("a.rail-nav-item").Select(a => a.GetAttribute("href")).ToList();
        Assert.Equal(["/images", "/audio", "/video", "/logs", "/settings"], links);
        Assert.Equal("localhost:19200", shell.Find(".connection-address").TextContent.Trim());
        Assert.Contains("page body", shell.Markup);

        // Init runs through the renderer's dispatcher, and the relabel is only checked once it has
        // rendered. Indices 0 and 4 pick the images and settings links.
        shell.InvokeAsync(() => Translater.Init(EmbeddedResourceReader.GetLanguage("de")));
        shell.WaitForAssertion(() => Assert.Equal(["Bilder", "Einstellungen"],
            shell.FindAll("a.rail-nav-item").Where((_, i) => i is 0 or 4).Select(a => a.GetAttribute("title"))));
    }

    [Fact]
    public void LanguageSwitchRelabelsTheSettingsPage()
    {
        var page = Render<Settings>();
        Assert.Contains("Server URL", page.Markup);

        page.FindAll(".language-option").Single(b => b.TextContent.Contains("DE")).Click();

        page.WaitForAssertion(() => Assert.Contains("Server-URL", page.Markup));
        Assert.Equal("de", SettingsService.Get().Language);
        // Switches back to English so the saved language setting does not stay "de".
        page.FindAll(".language-option").Single(b => b.TextContent.Contains("EN")).Click();
    }

    [Fact]
    public void LogsPageListsTheLoggedLines()
    {
        // A warning logged through the registered ILogger shows up as a line ending in "[Warning]"
        // and the message.
        Services.GetRequiredService<ILogger>().WLog("disk nearly full");
        var page = Render<Logs>();
        Assert.Contains(page.FindAll(".log-line"), line => line.TextContent.EndsWith("[Warning] disk nearly full"));
    }

    [Fact]
    public void StartAddressOpensTheLastPage()
    {
        // Rendering Home alone is enough to redirect to the saved last page.
        SettingsService.SetLastPage("/video");
        Render<Home>();
        Assert.EndsWith("/video", Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public void TranslaterFallsBackToEnglishThenToTheKey()
    {
        // The loaded language has only Labels.Yes. Labels.No falls back to the English text, an
        // unknown key comes back as itself, and text that is not a key passes through unchanged.
        Translater.Init("""{ "Labels": { "Yes": "Ja" } }""");
        Assert.Equal("Ja", Translater.Instant("Labels.Yes"));
        Assert.Equal("No", Translater.Instant("Labels.No"));
        Assert.Equal("Labels.Missing", Translater.Instant("Labels.Missing"));
        Assert.Equal("plain words", Translater.TranslateIfNeeded("plain words"));
        Assert.False(Translater.HasTranslation("Labels.Missing"));
    }

    /// <summary>
    /// The least a dialog is: it answers with the text it was opened with
    /// </summary>
    private sealed class EchoDialog : ComponentBase, IDialog
    {
        [Parameter] public TaskCompletionSource<object> TaskCompletionSource { get; set; } = null!;
        [Parameter] public IDialogOptions Options { get; set; } = null!;
        [Parameter] public DialogWrapper Wrapper { get; set; } = null!;
        /// <summary>
        /// Answers with the text the dialog was opened with, so a test can tell which dialog was
        /// closed.
        /// </summary>
        public void Close() => TaskCompletionSource.TrySetResult(((EchoOptions)Options).Text);
        public void Cancel() => TaskCompletionSource.TrySetCanceled();
        protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, ((EchoOptions)Options).Text);
    }

    private sealed class EchoOptions : IDialogOptions
    {
        public string Text { get; init; } = string.Empty;
    }

    [Fact]
    public async Task DialogsAnswerAndEscapeClosesTheNewest()
    {
        // The renderer has to be on the page before ShowDialog, or there is nothing to wait on in
        // its markup.
        var renderer = Render<DialogRenderer>();
        var dialogs = (DialogService)Services.GetRequiredService<IDialogService>();
        var first = dialogs.ShowDialog<EchoDialog, string>(new EchoOptions { Text = "first" });
        var second = dialogs.ShowDialog<EchoDialog, string>(new EchoOptions { Text = "second" });
        renderer.WaitForAssertion(() => Assert.Contains("second", renderer.Markup));

        // Escape cancels only the newest dialog: its result is failed while the first stays open
        // and pending.
        dialogs.OnEscapePressed();
        Assert.True((await second).IsFailed);
        Assert.False(first.IsCompleted);

        ((IDialog)dialogs.GetActiveDialogs().Single().Instance!).Close();
        // Closing the one remaining dialog completes the first call with its own text, and the
        // renderer then drops it.
        Assert.Equal("first", (await first).Value);
        renderer.WaitForAssertion(() => Assert.DoesNotContain("first", renderer.Markup));
    }

    [Fact]
    public async Task ConfirmAnswersYesNoOrCancelled()
    {
        var renderer = Render<ModalRenderer>();
        var modals = Services.GetRequiredService<IModalService>();

        var yes = modals.Confirm("Delete?", "Really?");
        // The first button answers yes and the second no. Clicking inside WaitForAssertion retries
        // until the modal has rendered its buttons.
        renderer.WaitForAssertion(() => renderer.FindAll("button")[0].Click());
        Assert.True(await yes);

        var no = modals.Confirm("Delete?", "Really?");
        renderer.WaitForAssertion(() => renderer.FindAll("button")[1].Click());
        Assert.False(await no);

        var cancelled = modals.Confirm("Delete?", "Really?");
        // Waits until the modal is registered, since cancelling too early would find no active
        // modal. Cancel answers false, like "no".
        renderer.WaitForState(() => modals.GetActiveModals().Count == 1);
        modals.GetActiveModals().Single().Cancel();
        Assert.False(await cancelled);
    }
}
