/*
 * Renders a modal dialog where the user picks audio conversion settings: destination folder,
 * rename pattern, codec, bitrate, sample rate, local or remote processing, and (for remote only)
 * loudness normalization. OnInitialized takes the destination from AudioConversionDialogOptions,
 * loads translated labels, and restores the last-used settings from local storage. The event
 * handlers change the shared Model or fields and then request a re-render. Process saves the
 * settings and completes the TaskCompletionSource parameter with an AudioConversionDialogResult.
 * Close and Cancel cancel that same source, so it is the only way the dialog reports its outcome.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Threading.Tasks;
using PelreZo.Flux.Gui.Services;
using PelreZo.Flux.Gui.Components.DialogOptions;
using PelreZo.Shared.Models.FormulaData;
using PelreZo.Flux.Helpers;

namespace PelreZo.Flux.Gui.Components.ConversionDialogs;

using PelreZo.Flux.Interfaces;

using System.Collections.Generic;

public class AudioConversionDialog : ComponentBase, IDialog
{
    [Inject] public LocalStorageService LocalStorage { get; set; } = null!;
    [Inject] public ILogger Logger { get; set; } = null!;
    /// <summary>
    /// Only the TrySet methods are used on this source, so a later Cancel after Process, or a
    /// second Process, does nothing instead of throwing.
    /// </summary>
    [Parameter] public TaskCompletionSource<object> TaskCompletionSource { get; set; } = null!;
    [Parameter] public IDialogOptions Options { get; set; } = null!;
    [Parameter] public DialogWrapper Wrapper { get; set; } = null!;
    [Inject] private IFileDialogService FileDialogService { get; set; } = null!;

    // Destination state
    private string DestinationPath { get; set; } = string.Empty;

    /// <summary>
    /// These display names are uppercase, and the selected one is stored in Model.Codec as-is. The
    /// result lowercases it, and GetExtensionForCodec compares it case-insensitively.
    /// </summary>
    private string[] AvailableCodecs { get; } = ["MP3", "AAC", "FLAC", "Opus"];

    /// <summary>
    /// These defaults apply only when local storage holds no saved AudioOptions, because
    /// OnInitialized replaces the whole object otherwise.
    /// </summary>
    private AudioFormulaData Model = new()
    {
        Codec = "MP3",
        BitrateKbps = 192,
        SampleRate = 0 // 0 = automatic, 1 = same as source
    };

    /// <summary>
    /// Process sets this to disable the Process button. Nothing in this class sets it back to
    /// false, so the button stays disabled for the life of the dialog.
    /// </summary>
    private bool IsProcessing { get; set; }

    /// <summary>
    /// Defaults to true and is overwritten from storage in OnInitialized. When false, the
    /// normalization section is rendered.
    /// </summary>
    private bool UseLocalProcessors = true;
    /// <summary>
    /// 0 and 1 are the special values noted on Model.SampleRate (automatic, same as source). Every
    /// other value is a rate in Hz. The type is int? because Model.SampleRate is nullable.
    /// </summary>
    private List<SelectOption<int?>> SampleRateOptions { get; } =
    [
        new SelectOption<int?>() { Label = Translater.Instant("Labels.Automatic"), Value = 0 },
        new SelectOption<int?>() { Label = "Same as source", Value = 1 },
        new SelectOption<int?>() { Label = "44100", Value = 44100 },
        new SelectOption<int?>() { Label = "48000", Value = 48000 },
        new SelectOption<int?>() { Label = "88200", Value = 88200 },
        new SelectOption<int?>() { Label = "96000", Value = 96000 },
        new SelectOption<int?>() { Label = "176400", Value = 176400 },
        new SelectOption<int?>() { Label = "192000", Value = 192000 },
    ];


    // Translated label fields
    private string lblConversion = string.Empty;
    private string lblCodec = string.Empty;
    private string lblBitrate = string.Empty;
    private string lblSampleRate = string.Empty;
    private string lblNormalization = string.Empty;
    private string lblProcess = string.Empty;
    private string lblCancel = string.Empty;
    private string lblSaveConvertedAudio = string.Empty;
    private string lblSelectOutputFolder = string.Empty;

    private string StartPath = string.Empty;

    /// <summary>
    /// The order matters: destination first, then labels, then stored settings. The saved Model
    /// replaces the defaults wholesale, including the rename pattern fields.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Options is AudioConversionDialogOptions options)
        {
            DestinationPath = options.DestinationPath;
            this.StartPath = options.StartPath;
        }

        // Load translated labels
        this.lblConversion = Translater.Instant("Dialog.Conversion");
        this.lblCodec = Translater.Instant("Labels.Codec");
        this.lblBitrate = Translater.Instant("Labels.Bitrate");
        this.lblSampleRate = Translater.Instant("Labels.SampleRate");
        this.lblNormalization = Translater.Instant("Labels.Normalization");
        this.lblProcess = Translater.Instant("Buttons.Process");
        this.lblCancel = Translater.Instant("Labels.Cancel");
        this.lblSaveConvertedAudio = Translater.Instant("Dialog.SaveConvertedAudio");
        this.lblSelectOutputFolder = Translater.Instant("Dialog.SelectOutputFolder");

        // Load last-used options
        if (this.LocalStorage.TryGet<AudioFormulaData>("AudioOptions", out var savedOptions))
        {
            // A saved null sample rate becomes 0, so the select shows the Automatic option instead
            // of matching no item.
            savedOptions.SampleRate = savedOptions.SampleRate ?? 0;
            this.Model = savedOptions;
        }

        // This is stored under its own key rather than inside AudioOptions, and it falls back to
        // true when the key is absent.
        UseLocalProcessors = LocalStorage.GetItem<bool>("Audio-UseLocalProcessors", true);
    }

    /// <summary>
    /// Each handler below updates state and then calls StateHasChanged through InvokeAsync, so the
    /// re-render runs on the renderer's dispatcher.
    /// </summary>
    private async Task HandleCodecChanged(string codec)
    {
        this.Model.Codec = codec;
        await InvokeAsync(StateHasChanged);
    }

    private async Task HandleDestinationChanged(string path)
    {
        this.DestinationPath = path;
        await InvokeAsync(StateHasChanged);
    }

    private async Task HandleFormatChanged(string format)
    {
        // A null from the child becomes empty, which ResolveRenameFormat treats as "no rename".
        this.Model.RenamePattern = format ?? string.Empty;
        await InvokeAsync(StateHasChanged);
    }

    private async Task HandleCustomFormatChanged(string format)
    {
        this.Model.RenameCustomPattern = format ?? string.Empty;
        await InvokeAsync(StateHasChanged);
    }

    private string[] AvailableNormalizationModes { get; } = ["Music", "Broadcast", "Voice"];

    /// <summary>
    /// Any value other than Off counts as enabled.
    /// </summary>
    private bool NormalizationEnabled => this.Model.Normalization != PelreZo.Common.AudioFileNormalization.Off;

    /// <summary>
    /// Maps the enum to the button text shown by the mode group. Off and unknown values fall back
    /// to "Music", but the group is only rendered when normalization is enabled.
    /// </summary>
    private string SelectedNormalizationLabel => Model.Normalization switch
    {
        PelreZo.Common.AudioFileNormalization.Music => "Music",
        PelreZo.Common.AudioFileNormalization.Broadcast => "Broadcast",
        PelreZo.Common.AudioFileNormalization.Voice => "Voice",
        _ => "Music",
    };

    /// <summary>
    /// Turning normalization on always starts at Music, so the previously chosen mode is not
    /// remembered across an off/on toggle.
    /// </summary>
    private async Task ToggleNormalization()
    {
        if (this.Model.Normalization == PelreZo.Common.AudioFileNormalization.Off)
        {
            this.Model.Normalization = PelreZo.Common.AudioFileNormalization.Music;
        }
        else
        {
            this.Model.Normalization = PelreZo.Common.AudioFileNormalization.Off;
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Labels match AvailableNormalizationModes. Any other string is treated as Music.
    /// </summary>
    private async Task HandleNormalizationModeChanged(string label)
    {
        this.Model.Normalization = label switch
        {
            "Music" => PelreZo.Common.AudioFileNormalization.Music,
            "Broadcast" => PelreZo.Common.AudioFileNormalization.Broadcast,
            "Voice" => PelreZo.Common.AudioFileNormalization.Voice,
            _ => PelreZo.Common.AudioFileNormalization.Music
        };

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Marks the dialog as busy and re-renders first, so the Process button is disabled before any
    /// storage writes or the result is produced.
    /// </summary>
    private async Task Process()
    {
        this.IsProcessing = true;
        await InvokeAsync(StateHasChanged);
        
        // The Model is saved with its uppercase codec, so restoring it later still matches an
        // AvailableCodecs entry for the codec buttons.
        LocalStorage.SetItem("Audio-UseLocalProcessors", UseLocalProcessors);
        LocalStorage.SetItem("AudioOptions", Model);

        // Determine the extension to use in the result
        string extension = GetExtensionForCodec(Model.Codec);

        // Work out the effective rename format to pass back.
        // We always send the resolved pattern string (or null to disable renaming).
        var renameFormat = ResolveRenameFormat(Model);

        // The result receives a new AudioFormulaData built from the Model, with the codec
        // lowercased (for example "FLAC" becomes "flac"). ReplaceExisting is true exactly when
        // DestinationPath is blank. Normalization is passed through even in local mode, where its
        // controls are hidden, so a value restored from storage can still be sent.
        TaskCompletionSource.TrySetResult(new AudioConversionDialogResult()
        {
            LocalProcessing = UseLocalProcessors,
            DestinationPath = this.DestinationPath,
            RenameFormat = renameFormat,
            Options = new AudioFormulaData()
            {
                Codec = Model.Codec.ToLower(),
                BitrateKbps = Model.BitrateKbps,
                SampleRate = Model.SampleRate,
                RenamePattern = Model.RenamePattern,
                RenameCustomPattern = Model.RenameCustomPattern,
                Normalization = NormalizationEnabled ? Model.Normalization : PelreZo.Common.AudioFileNormalization.Off
            },
            ReplaceExisting = string.IsNullOrWhiteSpace(DestinationPath),
            Extension = extension
        });
    }

    /// <summary>
    /// Turns the two rename fields into one pattern. For example, an empty pattern gives null;
    /// "Custom" with custom "{x}" gives "{x}"; "Custom" with a blank custom value gives null; any
    /// other key is returned unchanged.
    /// </summary>
    private static string? ResolveRenameFormat(AudioFormulaData model)
    {
        if (string.IsNullOrWhiteSpace(model.RenamePattern))
            return null; // no rename

        if (model.RenamePattern == "Custom")
        {
            // The custom pattern holds the actual pattern string
            return string.IsNullOrWhiteSpace(model.RenameCustomPattern) ? null : model.RenameCustomPattern;
        }

        // Named format key
        return model.RenamePattern;
    }

    /// <summary>
    /// Close and Cancel do the same thing. If Process has already set a result, cancelling has no
    /// effect.
    /// </summary>
    public void Close()
    {
        TaskCompletionSource.TrySetCanceled();
    }

    public void Cancel()
    {
        TaskCompletionSource.TrySetCanceled();
    }

    /// <summary>
    /// Overlay clicks do nothing, so the dialog closes only through the × button, Cancel or
    /// Process.
    /// </summary>
    private async Task OnOverlayClick()
    {
    }

    /// <summary>
    /// Get the file extension for a given audio codec
    /// </summary>
    /// <param name="codec">The codec name</param>
    /// <returns>The file extension without the leading dot</returns>
    private static string GetExtensionForCodec(string codec)
    {
        // Matching is case-insensitive, and AAC maps to the m4a container. Any unrecognized codec
        // falls back to mp3.
        return codec.ToLowerInvariant() switch
        {
            "mp3" => "mp3",
            "aac" => "m4a",
            "flac" => "flac",
            "opus" => "opus",
            _ => "mp3"
        };
    }

    /// <summary>
    /// The sequence numbers are fixed literals that Blazor's diffing relies on. Each must stay
    /// unique and unchanged between renders, including inside the conditional normalization block.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOverlayClick));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal-content");
        // Stops clicks inside the content from bubbling to the overlay's onclick handler.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        // Header
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-header");
        builder.OpenElement(8, "h3");
        builder.AddAttribute(9, "class", "modal-title");
        builder.AddContent(10, lblConversion);
        builder.CloseElement();
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "modal-close");
        // The header × button goes through Cancel, just like the footer button.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(15, "×");
        builder.CloseElement();
        builder.CloseElement();

        // Body
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "modal-body");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "dialog-form");

        builder.OpenComponent<OptionPath>(20);
        builder.AddComponentParameter(21, "Value", DestinationPath);
        builder.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<string>(this, HandleDestinationChanged));
        builder.CloseComponent();

        builder.OpenComponent<OptionAudioRename>(23);
        // The extension is recomputed on every render, so the rename preview follows codec
        // changes.
        builder.AddComponentParameter(24, "Extension", GetExtensionForCodec(Model.Codec));
        builder.AddComponentParameter(25, "Value", Model.RenamePattern);
        builder.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<string>(this, HandleFormatChanged));
        builder.AddComponentParameter(27, "CustomValue", Model.RenameCustomPattern);
        builder.AddComponentParameter(28, "CustomValueChanged", EventCallback.Factory.Create<string>(this, HandleCustomFormatChanged));
        builder.CloseComponent();

        builder.OpenComponent<OptionButtonGroup>(29);
        builder.AddComponentParameter(30, "Title", lblCodec);
        builder.AddComponentParameter(31, "Items", AvailableCodecs);
        builder.AddComponentParameter(32, "Icon", "fas fa-file-audio");
        builder.AddComponentParameter(33, "SelectedItem", Model.Codec);
        builder.AddComponentParameter(34, "OnSelectedChanged", EventCallback.Factory.Create<string>(this, HandleCodecChanged));
        builder.CloseComponent();

        builder.OpenComponent<OptionSlider<int>>(35);
        builder.AddComponentParameter(36, "Title", lblBitrate);
        builder.AddComponentParameter(37, "Icon", "fas fa-tachometer-alt");
        builder.AddComponentParameter(38, "Unit", " kbps");
        builder.AddComponentParameter(39, "Min", 64d);
        builder.AddComponentParameter(40, "Max", 320d);
        builder.AddComponentParameter(41, "Step", 16d);
        builder.AddComponentParameter(42, "Value", Model.BitrateKbps);
        // The slider allows 64 to 320 in steps of 16, giving 17 values (64, 80 … 320). The
        // callback writes straight to the Model, and the EventCallback bound to this component
        // triggers the re-render.
        builder.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Model.BitrateKbps = value));
        builder.CloseComponent();

        builder.OpenComponent<OptionSelect<int?>>(44);
        builder.AddComponentParameter(45, "Title", lblSampleRate);
        builder.AddComponentParameter(46, "Icon", "fas fa-wave-square");
        builder.AddComponentParameter(47, "Items", SampleRateOptions);
        builder.AddComponentParameter(48, "Value", Model.SampleRate);
        builder.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => Model.SampleRate = value));
        builder.CloseComponent();

        // Normalization controls appear only when remote processing is selected. Flipping the
        // BoolSlider re-renders the dialog, which adds or removes this block.
        if (!UseLocalProcessors)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "dialog-option-group");

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "dialog-option-header");
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "dialog-option-title");
            builder.AddMarkupContent(56, "<i class=\"fas fa-volume-up\"></i> ");
            builder.AddContent(57, lblNormalization);
            builder.CloseElement();
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "type", "button");
            // Produces "dialog-toggle active" when enabled and "dialog-toggle " (with a trailing
            // space) otherwise.
            builder.AddAttribute(60, "class", "dialog-toggle " + (NormalizationEnabled ? "active" : ""));
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNormalization));
            builder.AddAttribute(62, "aria-pressed", NormalizationEnabled);
            builder.AddMarkupContent(63, "<span class=\"dialog-toggle-thumb\"></span>");
            builder.CloseElement();
            builder.CloseElement();

            // The mode buttons are shown only while normalization is on, so turning it off also
            // hides the selected mode.
            if (NormalizationEnabled)
            {
                builder.OpenComponent<OptionButtonGroup>(64);
                builder.AddComponentParameter(65, "Items", AvailableNormalizationModes);
                builder.AddComponentParameter(66, "SelectedItem", SelectedNormalizationLabel);
                builder.AddComponentParameter(67, "OnSelectedChanged", EventCallback.Factory.Create<string>(this, HandleNormalizationModeChanged));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        // These two closes end dialog-form and then modal-body, so they must stay after the
        // conditional block.
        builder.CloseElement();
        builder.CloseElement();

        // Footer
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "modal-footer with-slide-button");

        // False means remote processing and true means local; the value is bound to
        // UseLocalProcessors.
        builder.OpenComponent<DialogOptions.Inputs.BoolSlider>(70);
        // "PelreZo" labels the remote position and "Labels.Local" the local one; neither goes
        // through Translater here.
        builder.AddComponentParameter(71, "FalseLabel", "PelreZo");
        builder.AddComponentParameter(72, "TrueLabel", "Labels.Local");
        builder.AddComponentParameter(73, "Value", UseLocalProcessors);
        builder.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => UseLocalProcessors = value));
        builder.CloseComponent();

        builder.AddMarkupContent(75, "<div class=\"spacer\"></div>");

        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "type", "button");
        builder.AddAttribute(78, "class", "btn btn-primary");
        builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Process));
        // Bound to IsProcessing, so the button becomes disabled as soon as Process re-renders.
        builder.AddAttribute(80, "disabled", IsProcessing);
        builder.AddContent(81, lblProcess);
        builder.CloseElement();

        builder.OpenElement(82, "button");
        builder.AddAttribute(83, "type", "button");
        builder.AddAttribute(84, "class", "btn");
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(86, lblCancel);
        builder.CloseElement();

        // Closes the footer; the next two close modal-content and then the overlay, in the reverse
        // of their opening order.
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
