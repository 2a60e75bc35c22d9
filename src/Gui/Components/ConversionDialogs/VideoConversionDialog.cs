/*
 * Builds, by hand with RenderTreeBuilder, a modal that collects video conversion settings and
 * hands them back to whoever awaits TaskCompletionSource. OnInitialized loads the destination from
 * the options, the localized labels, the local-processing flag and the last saved
 * VideoProcessOptions, then narrows the encoder list to fit that flag and the current OS. Every
 * input's ValueChanged writes straight into Model through Bind, so Model is the state shared by
 * all render methods, and each change triggers a re-render that can change which fields are shown.
 * Process saves Model and the flag to local storage and completes the task with a
 * VideoConversionDialogResult; Cancel and Close cancel it instead. The Model setter moves the
 * OnProfileChanged subscription to each new instance, and Dispose removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PelreZo.Flux.Gui.Components.DialogOptions;
using PelreZo.Flux.Gui.Components.DialogOptions.Inputs;
using PelreZo.Flux.Helpers;
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Gui.Services;
using PelreZo.Flux.Models;

namespace PelreZo.Flux.Gui.Components.ConversionDialogs;

/// <summary>
/// Dialog for video conversion processing options
/// </summary>
public class VideoConversionDialog : ComponentBase, IDialog, IDisposable
{
    /// <summary>
    /// The logger
    /// </summary>
    [Inject] public ILogger Logger { get; set; } = null!;
    
    /// <summary>
    /// The local storage
    /// </summary>
    [Inject] public LocalStorageService LocalStorage { get; set; } = null!;

    /// <summary>
    /// Gets or sets the task completion source used to return results
    /// </summary>
    [Parameter]
    public TaskCompletionSource<object> TaskCompletionSource { get; set; } = null!;

    /// <summary>
    /// Gets or sets the dialog options
    /// </summary>
    [Parameter]
    public IDialogOptions Options { get; set; } = null!;
    
    /// <summary>
    /// Gets or sets the dialog wrapper reference for size controls support
    /// </summary>
    [Parameter]
    public DialogWrapper Wrapper { get; set; } = null!;
    
    [Inject] private IFileDialogService FileDialogService { get; set; } = null!;


    /// <summary>
    /// Gets or sets the dialog result model
    /// </summary>
    protected VideoProcessOptions Model
    {
        get => _model;
        set
        {
            // Unhooks the old options object before replacing it, so a model that is no longer
            // shown cannot keep forcing this dialog to re-render.
            if (_model != null)
                _model.OnProfileChanged -= OnModelProfileChanged;
            _model = value;
            // A null value is stored without subscribing. Render code dereferences Model freely,
            // so callers are expected to assign non-null instances.
            if (_model != null)
                _model.OnProfileChanged += OnModelProfileChanged;
        }
    }
    /// <summary>
    /// The same key is read in OnInitialized and LoadSettings and written in Process, so the
    /// settings of the last processed conversion become the starting point the next time the dialog
    /// opens.
    /// </summary>
    private const string LocalStorageKey = "VideoProcessOptions_LastSettings";
    /// <summary>
    /// The field initializer bypasses the Model setter, so this first instance has no
    /// OnProfileChanged handler until OnInitialized attaches one.
    /// </summary>
    private VideoProcessOptions _model = new VideoProcessOptions();

    /// <summary>
    /// The scoped style attribute applied to the rendered elements
    /// </summary>
    private const string CssScope = "b-2my2q0or14";
 
    /// <summary>
    /// The value "gif" matters beyond the label: BuildRenderTree swaps the tabbed layout for a
    /// reduced form when it is selected.
    /// </summary>
    private readonly List<SelectOption<string>> AvailableVideoContainers = new()
    {
        new() { Label = "MKV", Value = "mkv" },
        new() { Label = "MP4", Value = "mp4" },
        new() { Label = "WebM", Value = "webm" },
        new() { Label = "Animated GIF", Value = "gif" },
    };

    private readonly List<SelectOption<string>> AvailableVideoCodecs = new()
    {
        new() { Label = Translater.Instant("Labels.Copy"), Value = "copy" },
        new() { Label = "H.264", Value = "h264" },
        new() { Label = "H.265 / HEVC", Value = "hevc" },
        new() { Label = "AV1", Value = "av1" },
        new() { Label = "VP9", Value = "vp9" },
    };

    /// <summary>
    /// This list instance is passed as Items to the encoder select and is refilled in place by
    /// UpdateAvailableEncoders. The empty value stands for the Automatic choice.
    /// </summary>
    private List<SelectOption<string>> AvailableVideoEncoders = new()
    {
        new() { Label = Translater.Instant("Labels.Automatic"), Value = "" },
        new() { Label = "CPU / Software", Value = "cpu" },
        new() { Label = "NVIDIA (NVENC)", Value = "nvidia" },
        new() { Label = "Intel QSV", Value = "intel" },
        new() { Label = "AMD (AMF)", Value = "amd" },
        new() { Label = "VAAPI (Linux)", Value = "vaapi" },
        new() { Label = "Apple VideoToolbox", Value = "videotoolbox" },
        new() { Label = "Vulkan", Value = "vulkan" },
    };

    private List<SelectOption<VideoResolution>> AvailableResolutions { get; } = new()
    {
        new() { Label = Translater.Instant("Labels.Automatic"), Value = VideoResolution.Automatic },
        new() { Label = "SD", Value = VideoResolution.Sd },
        new() { Label = "720p", Value = VideoResolution.Hd720p },
        new() { Label = "1080p", Value = VideoResolution.FullHd1080p },
        new() { Label = "1440p / 2K", Value = VideoResolution.Qhd1440p },
        new() { Label = "4K", Value = VideoResolution.Uhd4k },
    };

    /// <summary>
    /// A value of 0.0 is the Automatic entry; every other entry is a whole frames-per-second
    /// number.
    /// </summary>
    private List<SelectOption<double>> AvailableFrameRates { get; } = new()
    {
        new() { Label = Translater.Instant("Labels.Automatic"), Value = 0.0 },
        new() { Label = "10 FPS", Value = 10 },
        new() { Label = "12 FPS", Value = 12 },
        new() { Label = "15 FPS", Value = 15 },
        new() { Label = "24 FPS", Value = 24 },
        new() { Label = "30 FPS", Value = 30 },
        new() { Label = "60 FPS", Value = 60 },
    };

    /// <summary>
    /// Values are in kbps, matching the labels. This list is offered only when the encoding method
    /// is neither Quality nor Optimized.
    /// </summary>
    private List<SelectOption<int>> AvailableVideoBitrates { get; } = new()
    {
        new() { Label = "500 kbps", Value = 500 },
        new() { Label = "1000 kbps", Value = 1000 },
        new() { Label = "2000 kbps", Value = 2000 },
        new() { Label = "5000 kbps", Value = 5000 },
        new() { Label = "10000 kbps", Value = 10000 },
        new() { Label = "20000 kbps", Value = 20000 },
    };

    private readonly List<SelectOption<VideoOptimizeMode>> AvailableVideoOptimizeModes = new()
    {
        new() { Label = Translater.Instant("Dialog.VideoConversion.Video.OptimizeModes.Balanced"), Value = VideoOptimizeMode.Balanced },
        new() { Label = Translater.Instant("Dialog.VideoConversion.Video.OptimizeModes.FastScan"), Value = VideoOptimizeMode.FastScan },
        new() { Label = Translater.Instant("Dialog.VideoConversion.Video.OptimizeModes.Excellent"), Value = VideoOptimizeMode.Excellent },
    };

    /// <summary>
    /// The stored value is a string, where empty means no default track. The default-language text
    /// field in the subtitles tab is shown only while this value is non-empty.
    /// </summary>
    private List<SelectOption<string>> SubtitleDefaultTrackOptions { get; } = new()
    {
        new() { Label = Translater.Instant("Dialog.VideoConversion.Subtitle.SetDefaultTrackOptions.None"), Value = "" },
        new() { Label = Translater.Instant("Dialog.VideoConversion.Subtitle.SetDefaultTrackOptions.First"), Value = "1" },
        new() { Label = Translater.Instant("Dialog.VideoConversion.Subtitle.SetDefaultTrackOptions.ForcedOnly"), Value = "forced" },
    };



    /// <summary>
    /// An empty or whitespace path makes Process report ReplaceExisting as true.
    /// </summary>
    private string DestinationPath { get; set; } = string.Empty;

    private string RenameFormat { get; set; }

    /// <summary>
    /// These labels are filled once in OnInitialized and read on every render.
    /// </summary>
    private string lblConversion = string.Empty;
    private string lblFormat = string.Empty;
    private string lblProcess = string.Empty;
    private string lblCancel = string.Empty;

    private bool useLocalProcessors = true;
    /// <summary>
    /// Switching this flag also changes the rendered form: it filters the encoder list, hides the
    /// Optimized encoding method when true, and hides crop, missing-language, subtitle-generation
    /// and image-subtitle options when true.
    /// </summary>
    public bool UseLocalProcessors
    {
        get => useLocalProcessors;
        set
        {
            // An unchanged value returns early without rebuilding encoders. In OnInitialized,
            // loading the default true therefore does nothing here, which is why
            // UpdateAvailableEncoders is also called explicitly there.
            if (useLocalProcessors == value)
                return;
            useLocalProcessors = value;
            UpdateAvailableEncoders();
        } 
    }

    /// <summary>
    /// Starts from the full eight-entry list on every call, so turning local processing off brings
    /// back entries removed earlier. Traced results: remote gives all eight; local on Windows gives
    /// cpu, nvidia, intel, amd and vulkan; local on macOS gives cpu and videotoolbox; local
    /// elsewhere gives the six without Automatic and videotoolbox.
    /// </summary>
    private void UpdateAvailableEncoders()
    {
        IEnumerable<SelectOption<string>> encoders = new List<SelectOption<string>>
        {
            new() { Label = Translater.Instant("Labels.Automatic"), Value = "" },
            new() { Label = "CPU / Software", Value = "cpu" },
            new() { Label = "NVIDIA (NVENC)", Value = "nvidia" },
            new() { Label = "Intel QSV", Value = "intel" },
            new() { Label = "AMD (AMF)", Value = "amd" },
            new() { Label = "VAAPI (Linux)", Value = "vaapi" },
            new() { Label = "Apple VideoToolbox", Value = "videotoolbox" },
            new() { Label = "Vulkan", Value = "vulkan" },
        };
        if (UseLocalProcessors)
        {
            // Local processing needs a concrete encoder, so the Automatic entry with the empty
            // value is removed.
            encoders = encoders.Where(e => e.Value != "");
            if (OperatingSystem.IsMacOS())
            {
                encoders = encoders.Where(e => e.Value == "cpu" || e.Value == "videotoolbox");
            }
            else
            {
                encoders = encoders.Where(e => e.Value != "videotoolbox");
                if (OperatingSystem.IsWindows())
                {
                    encoders = encoders.Where(e => e.Value != "vaapi");
                }
            }
        }
        // The LINQ chain is deferred and reads from the local list, so clearing the field first
        // does not empty the source. AddRange enumerates the filters at this point.
        AvailableVideoEncoders.Clear();
        AvailableVideoEncoders.AddRange(encoders);
        // Falls back to "cpu" when filtering leaves nothing, so the model never ends up with an
        // encoder value the select cannot show.
        if (AvailableVideoEncoders.Any() == false)
        {
            Model.Video.Encoder = "cpu";
        }
        else if (AvailableVideoEncoders.Any(e => e.Value == Model.Video.Encoder) == false)
        {
            // Keeps the model consistent with the list. For example, a remote model set to
            // Automatic ("") that switches to local on Windows becomes "cpu", and "nvidia" on
            // macOS also becomes "cpu".
            Model.Video.Encoder = AvailableVideoEncoders.First().Value;
        }

        // Schedules a re-render on the renderer's context without awaiting it, so this method can
        // run from property setters and event handlers alike.
        InvokeAsync(StateHasChanged);
    }

    protected override void OnInitialized()
    {
        // Options of any other type leave DestinationPath empty, which later means
        // ReplaceExisting.
        if (Options is VideoConversionDialogOptions videoConversionOptions)
        {
            DestinationPath = videoConversionOptions.DestinationPath;
        }
        
        // Prepare localized strings in component context
        lblConversion = Translater.Instant("Dialog.Conversion");
        lblFormat = Translater.Instant("Labels.Format");
        lblProcess = Translater.Instant("Buttons.Process");
        lblCancel = Translater.Instant("Labels.Cancel");

        // The flag is loaded before the model. UpdateAvailableEncoders runs again at the end of
        // this method, once the final model is in place, so the stored encoder is checked against
        // the filtered list.
        UseLocalProcessors = LocalStorage.GetItem<bool>("Video-UseLocalProcessors", true);

        // LoadSettings below reads the same key again. When an entry exists, it replaces this
        // instance after filling an empty subtitle title format, and on any exception it resets to
        // defaults.
        if (LocalStorage.TryGet<VideoProcessOptions>(LocalStorageKey, out var stored))
        {
            Model = stored;
            
        }
        
        LoadSettings();
        // Must follow model loading, because it may overwrite Model.Video.Encoder when the saved
        // encoder is not offered in the current mode.
        UpdateAvailableEncoders();

        // hook up profile change event once
        Model.OnProfileChanged -= OnModelProfileChanged;
        // The setter has already subscribed if storage supplied a model. The removal just before
        // this keeps the handler single and still covers the initial field-initialized instance,
        // which never went through the setter.
        Model.OnProfileChanged += OnModelProfileChanged;
    }

    /// <summary>
    /// Ignores a null preset or a preset without data. Otherwise the preset's options become Model,
    /// and encoders are reconciled because the preset may name an encoder the current mode does not
    /// offer.
    /// </summary>
    private void OnPresetSelected(Preset<VideoProcessOptions> selectedPreset)
    {
        if (selectedPreset?.Data == null)
            return;

        Model = selectedPreset.Data;
        UpdateAvailableEncoders();
           
        // Trigger UI refresh
        InvokeAsync(StateHasChanged);
    }
    
    /// <summary>
    /// Passed to the preset dropdown as a delegate, so it reads whatever Model is at the moment the
    /// dropdown asks, even after a preset or storage load has replaced it.
    /// </summary>
    private VideoProcessOptions GetModel() => Model;

    /// <summary>
    /// The new profile value is not used; the event only serves as a signal to re-render with the
    /// model's current contents.
    /// </summary>
    private void OnModelProfileChanged(string newProfile)
    {
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Detaches only from the current model; earlier models were already detached by the Model
    /// setter.
    /// </summary>
    public void Dispose()
    {
        if (_model != null)
            _model.OnProfileChanged -= OnModelProfileChanged;
    }

    /// <summary>
    /// Reads the saved options with a null default. A blank subtitle title format is filled with
    /// "{lang}" before use, and any exception while reading resets Model to a fresh default
    /// instance.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            var stored = LocalStorage.GetItem<VideoProcessOptions>(LocalStorageKey, null);
            if (stored != null)
            {
                if (string.IsNullOrWhiteSpace(stored.Subtitle.TitleFormat))
                    stored.Subtitle.TitleFormat = "{lang}";

                Model = stored;
            }
        }
        catch (Exception)
        {
            Model = new VideoProcessOptions();
        }
    }

    /// <summary>
    /// Called by the OptionPath input. The re-render updates the displayed path.
    /// </summary>
    private async Task HandleDestinationChanged(string path)
    {
        DestinationPath = path;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Saves the options and the local flag before completing, so they are kept for the next dialog
    /// even if the caller does nothing with the result. TrySetResult has no effect if the task has
    /// already been completed or cancelled.
    /// </summary>
    private async Task Process()
    {
        // Lets any pending render settle before the model is saved and returned.
        await InvokeAsync(StateHasChanged);
        // Persist the selected options so they are shared across dialog usages
        LocalStorage.SetItem(LocalStorageKey, Model);
        LocalStorage.SetItem("Video-UseLocalProcessors", UseLocalProcessors);

        // ReplaceExisting is derived from the destination: with no destination path the result
        // asks to replace existing files, and with any path it does not.
        TaskCompletionSource.TrySetResult(new VideoConversionDialogResult
        {
            DestinationPath = DestinationPath,
            RenameFormat = RenameFormat,
            LocalProcessing = UseLocalProcessors,
            Options = Model,
            ReplaceExisting = string.IsNullOrWhiteSpace(DestinationPath),
        });
    }

    /// <summary>
    /// Closes the dialog
    /// </summary>
    public void Close()
    {
        // Cancels the awaiting task, so a caller awaiting it gets a cancellation exception.
        // Nothing is written to local storage on this path.
        TaskCompletionSource.TrySetCanceled();
    }
    
    /// <summary>
    /// Cancels the dialog
    /// </summary>
    public void Cancel()
    {
        // Behaves the same as Close; it is used by both the header × button and the footer cancel
        // button.
        TaskCompletionSource.TrySetCanceled();
    }
    
    private async Task OnOverlayClick()
    {
        // No action needed - modal cannot be closed by clicking outside
    }

    /// <summary>
    /// Builds the dialog markup
    /// </summary>
    /// <param name="builder">the render tree builder</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals for each position, which Blazor's diffing relies on.
        // Conditional branches use separate ranges (60 for tabs, 70 and 80 for the gif fields) so
        // they never share frames.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOverlayClick));
        // The scope name is added as a valueless attribute so the component's scoped styles match
        // these elements.
        builder.AddAttribute(3, CssScope);
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-content video-conversion-dialog");
        // Stops clicks inside the dialog from reaching the overlay's click handler.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        builder.AddAttribute(7, CssScope);

        // header
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "modal-header");
        builder.AddAttribute(12, CssScope);
        builder.OpenElement(13, "h3");
        builder.AddAttribute(14, "class", "modal-title");
        builder.AddAttribute(15, CssScope);
        builder.AddContent(16, lblConversion);
        builder.CloseElement();
        // True on this slider means local processing. Setting it goes through the
        // UseLocalProcessors setter, which refilters encoders.
        builder.OpenComponent<BoolSlider>(17);
        builder.AddComponentParameter(18, "FalseLabel", "PelreZo");
        builder.AddComponentParameter(19, "TrueLabel", "Labels.Local");
        builder.AddComponentParameter(20, "Value", UseLocalProcessors);
        builder.AddComponentParameter(21, "ValueChanged", Bind<bool>(value => UseLocalProcessors = value));
        builder.CloseComponent();
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "modal-close");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(26, CssScope);
        builder.AddMarkupContent(27, "&times;");
        builder.CloseElement();
        builder.CloseElement();

        // body
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "modal-body");
        builder.AddAttribute(32, CssScope);
        builder.OpenElement(33, "section");
        builder.AddAttribute(34, "class", "dialog-form");
        builder.AddAttribute(35, CssScope);
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "top-form");
        builder.AddAttribute(38, CssScope);
        builder.OpenElement(39, "section");
        builder.AddAttribute(40, "class", "settings-group");
        builder.AddAttribute(41, CssScope);
        builder.OpenComponent<OptionPath>(42);
        builder.AddComponentParameter(43, "Value", DestinationPath);
        builder.AddComponentParameter(44, "AlwaysShowPath", true);
        builder.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, HandleDestinationChanged));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(46, "section");
        builder.AddAttribute(47, "class", "settings-group");
        builder.AddAttribute(48, CssScope);
        // AddOptionSelect takes sequences 50 through 55 here, all below the 60 used by the branch
        // that follows.
        AddOptionSelect(builder, 50, "Dialog.VideoConversion.Video.Container", AvailableVideoContainers, "fas fa-file-video",
            Model.Container, value => Model.Container = value);
        builder.CloseElement();
        builder.CloseElement();

        // For gif only resolution and frame rate are shown. Codec, audio and subtitle values stay
        // in the model unchanged and are still returned by Process.
        if (Model.Container != "gif")
        {
            builder.OpenComponent<Tabs>(60);
            // The method group is cast to RenderFragment so the Tabs component receives it as its
            // child content.
            builder.AddAttribute(61, "ChildContent", (RenderFragment)RenderTabs);
            builder.CloseComponent();
        }
        else
        {
            // A null icon makes AddOptionSelect skip the Icon parameter for these two reduced
            // fields.
            AddOptionSelect(builder, 70, "Dialog.VideoConversion.Video.Resolution", AvailableResolutions, null,
                Model.Video.Resolution, value => Model.Video.Resolution = value);
            AddOptionSelect(builder, 80, "Dialog.VideoConversion.Video.FrameRate", AvailableFrameRates, null,
                Model.Video.FrameRate, value => Model.Video.FrameRate = value);
        }
        builder.CloseElement();
        builder.CloseElement();

        // footer
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "modal-footer with-slide-button");
        builder.AddAttribute(92, CssScope);
        builder.OpenComponent<PresetDropdown<VideoProcessOptions>>(93);
        builder.AddComponentParameter(94, "MediaType", MediaType.Video);
        builder.AddComponentParameter(95, "OnPresetSelected", EventCallback.Factory.Create<Preset<VideoProcessOptions>>(this, OnPresetSelected));
        // Passed as a delegate rather than a value, so saving a preset captures the form's state
        // at the time of saving.
        builder.AddComponentParameter(96, "GetCurrentFormSettings", (Func<VideoProcessOptions>)GetModel);
        builder.CloseComponent();
        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "spacer");
        builder.AddAttribute(99, CssScope);
        builder.CloseElement();
        builder.OpenElement(100, "button");
        builder.AddAttribute(101, "type", "button");
        builder.AddAttribute(102, "class", "btn btn-primary");
        builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Process));
        builder.AddAttribute(104, CssScope);
        builder.AddContent(105, lblProcess);
        builder.CloseElement();
        builder.OpenElement(106, "button");
        builder.AddAttribute(107, "type", "button");
        builder.AddAttribute(108, "class", "btn");
        builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(110, CssScope);
        builder.AddContent(111, lblCancel);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTabs(RenderTreeBuilder builder)
    {
        // Each tab's content is a RenderFragment delegate built from this component's methods, so
        // it reads the current Model whenever Tabs renders it.
        AddTab(builder, 0, "Dialog.VideoConversion.Tabs.Video", "fas fa-video", "tab-pane-video", RenderVideoTab);
        AddTab(builder, 1, "Dialog.VideoConversion.Tabs.Audio", "fas fa-headphones", "tab-pane-audio", RenderAudioTab);
        AddTab(builder, 2, "Dialog.VideoConversion.Tabs.Subtitles", "fas fa-closed-captioning", "tab-pane-subtitles", RenderSubtitlesTab);
    }

    /// <summary>
    /// Sequence gaps follow the helpers' reserved ranges. A select at 3 uses 3 to 8 before the next
    /// at 10, and the quality slider at 30 uses 30 to 38 before the speed slider at 40.
    /// </summary>
    private void RenderVideoTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "tab-form-field horizontal");
        builder.AddAttribute(2, CssScope);
        AddOptionSelect(builder, 3, "Dialog.VideoConversion.Video.Codec", AvailableVideoCodecs, "fas fa-video",
            Model.Video.Codec, value => Model.Video.Codec = value);
        AddOptionSelect(builder, 10, "Dialog.VideoConversion.Video.Encoder", AvailableVideoEncoders, "fas fa-microchip",
            Model.Video.Encoder, value => Model.Video.Encoder = value);
        builder.CloseElement();

        builder.OpenElement(20, "section");
        builder.AddAttribute(21, "class", "tab-form-field vertical");
        builder.AddAttribute(22, CssScope);
        builder.OpenComponent<OptionEnumSlider<VideoEncodingMethod>>(23);
        builder.AddComponentParameter(24, "Title", "Dialog.VideoConversion.Video.EncodingMethod");
        builder.AddComponentParameter(25, "Icon", "fas fa-filter");
        builder.AddComponentParameter(26, "TranslationPrefix", "Dialog.VideoConversion.Video");
        // The Optimized method is offered only when processing is not local.
        builder.AddComponentParameter(27, "ItemFilter",
            (Func<VideoEncodingMethod, bool>)(e => e != VideoEncodingMethod.Optimized || !UseLocalProcessors));
        builder.AddComponentParameter(28, "Value", Model.Video.EncodingMethod);
        builder.AddComponentParameter(29, "ValueChanged", Bind<VideoEncodingMethod>(value => Model.Video.EncodingMethod = value));
        builder.CloseComponent();
        // The encoding method picks the rate control shown. Quality shows quality (1 to 9) and
        // speed (1 to 5) sliders, Optimized shows the optimize-mode select, and any other method
        // shows the bitrate select.
        if (Model.Video.EncodingMethod == VideoEncodingMethod.Quality)
        {
            AddOptionSlider(builder, 30, "Dialog.VideoConversion.Video.Quality", "fas fa-star", 1, 9,
                Model.Video.Quality, value => Model.Video.Quality = value);
            AddOptionSlider(builder, 40, "Dialog.VideoConversion.Video.Speed", "fas fa-running", 1, 5,
                Model.Video.Speed, value => Model.Video.Speed = value);
        }
        else if (Model.Video.EncodingMethod == VideoEncodingMethod.Optimized)
        {
            AddOptionSelect(builder, 50, "Dialog.VideoConversion.Video.OptimizeMode", AvailableVideoOptimizeModes, "fas fa-search",
                Model.Video.OptimizeMode, value => Model.Video.OptimizeMode = value);
        }
        else
        {
            AddOptionSelect(builder, 60, "Dialog.VideoConversion.Video.Bitrate", AvailableVideoBitrates, "fas fa-signal",
                Model.Video.Bitrate, value => Model.Video.Bitrate = value);
        }
        builder.CloseElement();

        // Black-bar cropping is offered only when local processing is off.
        if (!UseLocalProcessors)
        {
            builder.OpenElement(70, "section");
            builder.AddAttribute(71, "class", "tab-form-field vertical");
            builder.AddAttribute(72, CssScope);
            AddOptionToggle(builder, 73, "Dialog.VideoConversion.Video.CropBlackBars", "fas fa-crop",
                Model.Video.CropBlackBars, value => Model.Video.CropBlackBars = value);
            builder.CloseElement();
        }

        builder.OpenElement(80, "section");
        builder.AddAttribute(81, "class", "tab-form-field horizontal");
        builder.AddAttribute(82, CssScope);
        AddOptionSelect(builder, 83, "Dialog.VideoConversion.Video.Resolution", AvailableResolutions, "fas fa-image",
            Model.Video.Resolution, value => Model.Video.Resolution = value);
        AddOptionSelect(builder, 90, "Dialog.VideoConversion.Video.FrameRate", AvailableFrameRates, "fas fa-clock",
            Model.Video.FrameRate, value => Model.Video.FrameRate = value);
        builder.CloseElement();
    }

    private void RenderAudioTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "tab-form-field vertical");
        builder.AddAttribute(2, CssScope);
        // Setting missing languages is offered only when local processing is off.
        if (!UseLocalProcessors)
        {
            AddOptionToggle(builder, 3, "Dialog.VideoConversion.Audio.SetMissingLanguages", "fas fa-search",
                Model.Audio.SetMissingLanguages, value => Model.Audio.SetMissingLanguages = value);
        }
        AddOptionToggle(builder, 10, "Dialog.VideoConversion.Audio.TitleFormat", "fas fa-signature",
            Model.Audio.TitleSetFormat, value => Model.Audio.TitleSetFormat = value);
        // The audio title template is shown only while TitleSetFormat is on, but its stored value
        // is kept either way.
        builder.OpenComponent<OptionTemplate>(20);
        builder.AddComponentParameter(21, "Mode", (TemplateMode?)TemplateMode.Audio);
        builder.AddComponentParameter(22, "Visible", Model.Audio.TitleSetFormat);
        builder.AddComponentParameter(23, "Value", Model.Audio.TitleFormat);
        builder.AddComponentParameter(24, "ValueChanged", Bind<string>(value => Model.Audio.TitleFormat = value));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(30, "section");
        builder.AddAttribute(31, "class", "tab-form-field vertical");
        builder.AddAttribute(32, CssScope);
        // Bound to CopyAudio; the custom profile list below is visible only while CopyAudio is
        // false.
        builder.OpenComponent<OptionBoolSlider>(33);
        builder.AddComponentParameter(34, "Title", "Dialog.VideoConversion.Audio.AudioTracks");
        builder.AddComponentParameter(35, "TrueLabel", "Dialog.VideoConversion.Audio.CopyAll");
        builder.AddComponentParameter(36, "FalseLabel", "Dialog.VideoConversion.Audio.Custom");
        builder.AddComponentParameter(37, "Icon", "fas fa-file-audio");
        builder.AddComponentParameter(38, "Inverse", true);
        builder.AddComponentParameter(39, "Value", Model.Audio.CopyAudio);
        builder.AddComponentParameter(40, "ValueChanged", Bind<bool>(value => Model.Audio.CopyAudio = value));
        builder.CloseComponent();
        builder.OpenComponent<AudioProfileList>(41);
        builder.AddComponentParameter(42, "Visible", !Model.Audio.CopyAudio);
        builder.AddComponentParameter(43, "Value", Model.Audio.Profiles);
        builder.AddComponentParameter(44, "ValueChanged", Bind<List<AudioProfile>>(value => Model.Audio.Profiles = value));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderSubtitlesTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "tab-form-field vertical");
        builder.AddAttribute(2, CssScope);
        // Edits write the whole list back into Model.Subtitle.WantedLanguages through the
        // ValueChanged callback.
        builder.OpenComponent<OptionLanguageList>(3);
        builder.AddComponentParameter(4, "Title", "Dialog.VideoConversion.Subtitle.WantedLanguages");
        builder.AddComponentParameter(5, "Value", Model.Subtitle.WantedLanguages);
        builder.AddComponentParameter(6, "ValueChanged", Bind<List<string>>(value => Model.Subtitle.WantedLanguages = value));
        builder.CloseComponent();
        builder.OpenComponent<OptionEnumList<SubtitleType>>(7);
        builder.AddComponentParameter(8, "Title", "Dialog.VideoConversion.Subtitle.SubtitleFormats");
        builder.AddComponentParameter(9, "Icon", "fas fa-filter");
        builder.AddComponentParameter(10, "TranslationPrefix", "Dialog.VideoConversion.Subtitle.SubtitleFormat");
        builder.AddComponentParameter(11, "Value", Model.Subtitle.Types);
        builder.AddComponentParameter(12, "ValueChanged", Bind<SubtitleType>(value => Model.Subtitle.Types = value));
        builder.CloseComponent();
        builder.CloseElement();

        // Generating missing subtitles and converting image subtitles are offered only when local
        // processing is off.
        if (!UseLocalProcessors)
        {
            builder.OpenElement(20, "section");
            builder.AddAttribute(21, "class", "tab-form-field vertical");
            builder.AddAttribute(22, CssScope);
            AddOptionToggle(builder, 23, "Dialog.VideoConversion.Subtitle.GenerateIfMissing", "fas fa-gavel",
                Model.Subtitle.GenerateIfMissing, value => Model.Subtitle.GenerateIfMissing = value);
            AddOptionToggle(builder, 30, "Dialog.VideoConversion.Subtitle.ConvertImageSubtitles", "fas fa-eye",
                Model.Subtitle.ConvertImageSubtitles, value => Model.Subtitle.ConvertImageSubtitles = value);
            builder.CloseElement();
        }

        builder.OpenElement(40, "section");
        builder.AddAttribute(41, "class", "tab-form-field vertical");
        builder.AddAttribute(42, CssScope);
        AddOptionToggle(builder, 43, "Dialog.VideoConversion.Subtitle.TitleFormat", "fas fa-signature",
            Model.Subtitle.TitleSetFormat, value => Model.Subtitle.TitleSetFormat = value);
        // Mirrors the audio template: shown only while the subtitle TitleSetFormat toggle is on.
        builder.OpenComponent<OptionTemplate>(50);
        builder.AddComponentParameter(51, "Mode", (TemplateMode?)TemplateMode.Subtitles);
        builder.AddComponentParameter(52, "Visible", Model.Subtitle.TitleSetFormat);
        builder.AddComponentParameter(53, "Value", Model.Subtitle.TitleFormat);
        builder.AddComponentParameter(54, "ValueChanged", Bind<string>(value => Model.Subtitle.TitleFormat = value));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(60, "section");
        builder.AddAttribute(61, "class", "tab-form-field horizontal");
        builder.AddAttribute(62, CssScope);
        AddOptionSelect(builder, 63, "Dialog.VideoConversion.Subtitle.SetDefaultTrack", SubtitleDefaultTrackOptions, "fas fa-check-circle",
            Model.Subtitle.DefaultTrack, value => Model.Subtitle.DefaultTrack = value);
        builder.OpenComponent<OptionText>(70);
        builder.AddComponentParameter(71, "Title", "Dialog.VideoConversion.Subtitle.DefaultTrackLanguage");
        builder.AddComponentParameter(72, "Icon", "fas fa-check-circle");
        // The language field appears only when a default-track option other than None is chosen.
        builder.AddComponentParameter(73, "Visible", !string.IsNullOrWhiteSpace(Model.Subtitle.DefaultTrack));
        builder.AddComponentParameter(74, "Value", Model.Subtitle.DefaultTrackLanguage);
        builder.AddComponentParameter(75, "ValueChanged", Bind<string>(value => Model.Subtitle.DefaultTrackLanguage = value));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The region gives each tab its own sequence space starting at 0, while the caller's sequence
    /// identifies the region itself.
    /// </summary>
    private static void AddTab(RenderTreeBuilder builder, int sequence, string name, string icon, string paneClass, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Tab>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Icon", icon);
        builder.AddComponentParameter(3, "TabPaneClass", paneClass);
        builder.AddAttribute(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Reserves sequence through sequence+5 of the caller's range. When icon is null the +3 slot is
    /// skipped, which is allowed because sequence numbers only need to increase.
    /// </summary>
    private void AddOptionSelect<T>(RenderTreeBuilder builder, int sequence, string title, List<SelectOption<T>> options,
        string? icon, T value, Action<T> setter)
    {
        builder.OpenComponent<OptionSelect<T>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Title", title);
        builder.AddComponentParameter(sequence + 2, "Items", options);
        if (icon != null)
            builder.AddComponentParameter(sequence + 3, "Icon", icon);
        builder.AddComponentParameter(sequence + 4, "Value", value);
        builder.AddComponentParameter(sequence + 5, "ValueChanged", Bind(setter));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence through sequence+4, so callers leave a gap of at least five before the next
    /// number.
    /// </summary>
    private void AddOptionToggle(RenderTreeBuilder builder, int sequence, string title, string icon, bool value, Action<bool> setter)
    {
        builder.OpenComponent<OptionToggle>(sequence);
        builder.AddComponentParameter(sequence + 1, "Title", title);
        builder.AddComponentParameter(sequence + 2, "Icon", icon);
        builder.AddComponentParameter(sequence + 3, "Value", value);
        builder.AddComponentParameter(sequence + 4, "ValueChanged", Bind(setter));
        builder.CloseComponent();
    }

    /// <summary>
    /// Min and Max are passed as doubles while the value stays an int, with a step of 1 and an
    /// empty unit. The slider uses sequence through sequence+8.
    /// </summary>
    private void AddOptionSlider(RenderTreeBuilder builder, int sequence, string title, string icon, double min, double max,
        int value, Action<int> setter)
    {
        builder.OpenComponent<OptionSlider<int>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Title", title);
        builder.AddComponentParameter(sequence + 2, "Icon", icon);
        builder.AddComponentParameter(sequence + 3, "Unit", "");
        builder.AddComponentParameter(sequence + 4, "Min", min);
        builder.AddComponentParameter(sequence + 5, "Max", max);
        builder.AddComponentParameter(sequence + 6, "Step", 1d);
        builder.AddComponentParameter(sequence + 7, "Value", value);
        builder.AddComponentParameter(sequence + 8, "ValueChanged", Bind(setter));
        builder.CloseComponent();
    }

    /// <summary>
    /// Creates the callback with this component as receiver. ComponentBase then re-renders after
    /// the setter runs, which is how a change such as picking gif immediately reshapes the form.
    /// </summary>
    private EventCallback<T> Bind<T>(Action<T> setter) => EventCallback.Factory.Create(this, setter);
}
