/*
 * Edits an AudioProfile in a modal, with a language list, drop-downs for codec, channel layout,
 * sample rate and normalization, and a slider for bitrate per channel. Each control writes its
 * change straight to the Profile held by the AudioProfileEditorOptions, so that object changes
 * while the user edits. Save completes the task with that same profile object, and Cancel cancels
 * the task. The choice lists are static and shared by all instances.
 */
using Microsoft.AspNetCore.Components.Rendering;
using PelreZo.Flux.Gui.Components.DialogOptions;
using PelreZo.Flux.Models;

namespace PelreZo.Flux.Gui.Components.Dialogs;

/// <summary>
/// Edits one audio profile of a video conversion; Save hands the edited profile back
/// </summary>
public class AudioProfileEditor : ComponentBase, IModal
{
    /// <summary>
    /// Labels are shown as written, and the lower-case values are what Profile.Codec holds.
    /// </summary>
    private static readonly List<SelectOption<string>> Codecs =
    [
        new() { Label = "AAC", Value = "aac" }, new() { Label = "AC-3", Value = "ac3" }, new() { Label = "E-AC-3", Value = "eac3" },
        new() { Label = "Opus", Value = "opus" }, new() { Label = "MP3", Value = "mp3" }, new() { Label = "FLAC", Value = "flac" }
    ];
    /// <summary>
    /// Stored as the numbers 1.0, 2.0, 5.1 and 7.1. A profile's value must equal one of them
    /// exactly to appear as selected.
    /// </summary>
    private static readonly List<SelectOption<double>> Layouts =
    [
        new() { Label = "Mono", Value = 1.0 }, new() { Label = "Stereo", Value = 2.0 }, new() { Label = "5.1", Value = 5.1 }, new() { Label = "7.1", Value = 7.1 }
    ];
    /// <summary>
    /// 0 is the value paired with the Automatic label.
    /// </summary>
    private static readonly List<SelectOption<int>> SampleRates =
    [
        new() { Label = "Labels.Automatic", Value = 0 }, new() { Label = "44100", Value = 44100 }, new() { Label = "48000", Value = 48000 }
    ];
    /// <summary>
    /// One entry for each AudioNormalizationMode name, in the order Enum.GetNames returns them. The
    /// Off entry's value is the empty string rather than "Off", so a profile holding "" shows as
    /// Off.
    /// </summary>
    private static readonly List<SelectOption<string>> Normalizations =
        Enum.GetNames<PelreZo.Common.AudioNormalizationMode>().Select(n => new SelectOption<string> { Label = n, Value = n == "Off" ? "" : n }).ToList();

    [Parameter] public TaskCompletionSource<object> TaskCompletionSource { get; set; } = null!;
    [Parameter] public IModalOptions Options { get; set; } = null!;
    [Parameter] public ModalWrapper Wrapper { get; set; } = null!;

    /// <summary>
    /// Read again on every access. The cast throws if the options are not
    /// AudioProfileEditorOptions.
    /// </summary>
    private AudioProfile Profile => ((AudioProfileEditorOptions)Options).Profile;

    public void Close() => TaskCompletionSource.TrySetResult(Profile);

    public void Cancel() => TaskCompletionSource.TrySetCanceled();

    /// <summary>
    /// Emits an OptionSelect that uses five sequence numbers starting at sequence, which is why the
    /// callers space their bases ten apart (10, 20, 40, 50).
    /// </summary>
    private void Option<T>(RenderTreeBuilder builder, int sequence, string title, List<SelectOption<T>> items, T value, Action<T> set)
    {
        builder.OpenComponent<OptionSelect<T>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Title", title);
        builder.AddComponentParameter(sequence + 2, "Items", items);
        builder.AddComponentParameter(sequence + 3, "Value", value);
        // The Action<T> becomes an EventCallback<T> bound to this component, so this editor
        // re-renders after each change.
        builder.AddComponentParameter(sequence + 4, "ValueChanged", EventCallback.Factory.Create(this, set));
        builder.CloseComponent();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal audio-profile-editor");
        builder.OpenElement(4, "h3");
        builder.AddContent(5, Translater.Instant("Dialog.VideoConversion.AudioProfiles.Edit"));
        builder.CloseElement();
        builder.OpenComponent<OptionLanguageList>(6);
        builder.AddComponentParameter(7, "Title", "Dialog.VideoConversion.Subtitle.WantedLanguages");
        builder.AddComponentParameter(8, "Value", Profile.Languages);
        // The new list replaces the profile's list; the old list is not edited.
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<List<string>>(this, value => Profile.Languages = value));
        builder.CloseComponent();
        Option(builder, 10, "Labels.Codec", Codecs, Profile.Codec, value => Profile.Codec = value);
        Option(builder, 20, "Dialog.VideoConversion.AudioProfiles.Channels", Layouts, Profile.ChannelLayout, value => Profile.ChannelLayout = value);
        builder.OpenComponent<OptionSlider<int>>(30);
        builder.AddComponentParameter(31, "Title", "Labels.Bitrate");
        builder.AddComponentParameter(32, "Unit", " kbps / ch");
        // Min, Max and Step are passed as doubles to match the slider's double parameters. The
        // range runs from 32 to 320 in steps of 16, for example 128 kbps per channel.
        builder.AddComponentParameter(33, "Min", 32d);
        builder.AddComponentParameter(34, "Max", 320d);
        builder.AddComponentParameter(35, "Step", 16d);
        builder.AddComponentParameter(36, "Value", Profile.BitratePerChannel);
        builder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Profile.BitratePerChannel = value));
        builder.CloseComponent();
        Option(builder, 40, "Labels.SampleRate", SampleRates, Profile.SampleRate, value => Profile.SampleRate = value);
        Option(builder, 50, "Labels.Normalization", Normalizations, Profile.NormalizationMode, value => Profile.NormalizationMode = value);
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "modal-buttons");
        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "class", "btn btn-primary");
        builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(65, Translater.Instant("Buttons.Save"));
        builder.CloseElement();
        builder.OpenElement(66, "button");
        builder.AddAttribute(67, "class", "btn");
        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(69, Translater.Instant("Labels.Cancel"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>
/// The profile an AudioProfileEditor edits
/// </summary>
public class AudioProfileEditorOptions : IModalOptions
{
    public AudioProfile Profile { get; set; } = new();
}
