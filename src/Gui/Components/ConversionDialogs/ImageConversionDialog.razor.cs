using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PelreZo.Common;
using PelreZo.Flux.Gui.Components.DialogOptions;
using PelreZo.Flux.Gui.Services;
using PelreZo.Flux.Helpers;
using PelreZo.Flux.Interfaces;
using PelreZo.Shared.Models.FormulaData;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PelreZo.Flux.Gui.Components.ConversionDialogs;

/// <summary>
/// Image conversion dialog
/// </summary>
public class ImageConversionDialog : ComponentBase, IDialog
{
    /// <summary>
    /// Gets or sets the local storage service.
    /// </summary>
    [Inject] public LocalStorageService LocalStorage { get; set; }
    
    /// <summary>
    /// Gets or sets the logger.
    /// </summary>
    [Inject] public ILogger Logger { get; set; }
    
    /// <summary>
    /// Gets or sets the file dialog service.
    /// </summary>
    [Inject] private IFileDialogService FileDialogService { get; set; }

    /// <summary>
    /// Gets or sets the task completion source.
    /// </summary>
    [Parameter] public TaskCompletionSource<object> TaskCompletionSource { get; set; }
    
    /// <summary>
    /// Gets or sets the dialog options.
    /// </summary>
    [Parameter] public IDialogOptions Options { get; set; }
    
    /// <summary>
    /// Gets or sets the dialog wrapper.
    /// </summary>
    [Parameter] public DialogWrapper Wrapper { get; set; }
    
    // available formats
    private string[] AvailableFormats { get; } = 
    [
        "JPEG",
        "PNG",
        "WebP",
        "Icon",
        "Icns"
    ];
    
    // destination path
    private string DestinationPath { get; set; } = string.Empty;
    
    // model containing conversion options
    private ImageFormulaData Model = new()
    {
        Format = "JPEG",
        Quality = 85,
        ResizeMode = ResizeMode.Off,
        ResizeWidth = 1920,
        ResizeHeight = 1080
    };
    
    private string lblConversion = string.Empty;
    private string lblFormat = string.Empty;
    private string lblQuality = string.Empty;
    private string lblProcess = string.Empty;
    private string lblCancel = string.Empty;
    
    /// <summary>
    /// Compares against the display names in AvailableFormats, so the strings must match exactly.
    /// </summary>
    private bool FormatSupportsQuality => Model.Format == "JPEG" || Model.Format == "WebP";

    // Flag indicating whether to use local processors for this conversion
    private bool UseLocalProcessors = true;
    
    /// <summary>
    /// Called when the component is initialized
    /// </summary>
    protected override void OnInitialized()
    {
        // set the default destination path if provided in options
        if (Options is ImageConversionDialogOptions o)
        {
            // May be null when the caller's options leave DestinationPath unset.
            DestinationPath = o.DestinationPath;
        }
        lblConversion = Translater.Instant("Dialog.Conversion");
        lblFormat = Translater.Instant("Labels.Format");
        lblQuality = Translater.Instant("Labels.Quality");
        lblProcess = Translater.Instant("Buttons.Process");
        lblCancel = Translater.Instant("Labels.Cancel");
        // A stored model replaces the built-in defaults completely, including the format, quality
        // and resize values.
        if (LocalStorage.TryGet<ImageFormulaData>("ImageOptions", out var prevModel))
            this.Model = prevModel!;

        // Defaults to local processing when nothing has been stored yet.
        UseLocalProcessors = LocalStorage.GetItem<bool>("Image-UseLocalProcessors", true);
    }
    
    /// <summary>
    /// Handles the destination changed event
    /// </summary>
    /// <param name="path">the new destination path</param>
    private async Task HandleDestinationChanged(string path)
    {
        DestinationPath = path;
        await InvokeAsync(StateHasChanged);
    }
    
    /// <summary>
    /// Handles the format changed event
    /// </summary>
    /// <param name="format">the selected format</param>
    private async Task HandleFormatChanged(string format)
    {
        this.Model.Format = format;
        await InvokeAsync(StateHasChanged);
    }
    
    /// <summary>
    /// Handles the resize mode changed event
    /// </summary>
    /// <param name="mode">the new resize mode</param>
    private async Task HandleResizeModeChanged(ResizeMode mode)
    {
        this.Model.ResizeMode = mode;
        await InvokeAsync(StateHasChanged);
    }
    
    /// <summary>
    /// Handles the resize changed event
    /// </summary>
    /// <param name="state">the new resize width, height, and mode</param>
    private async Task HandleResizeChanged((int width, int height, ResizeMode mode) state)
    {
        this.Model.ResizeWidth = state.width;
        this.Model.ResizeHeight = state.height;
        // The resize control reports the mode together with the size, so all three values are
        // taken from the same event.
        this.Model.ResizeMode = state.mode;
        await InvokeAsync(StateHasChanged);
    }

    #region Dialog Actions 

    private async Task Process()
    {
        await InvokeAsync(StateHasChanged);
        // Saving happens on every Process, before the result is set, so the next dialog opens with
        // these choices even if the caller then aborts.
        LocalStorage.SetItem("ImageOptions", Model);
        LocalStorage.SetItem("Image-UseLocalProcessors", UseLocalProcessors);
        
        // The mapping happens after both values are persisted, so stored options keep "Icon" and
        // the button group can still match it on the next open. Because this instance is handed
        // back as the result, the caller receives "ico".
        if(Model.Format == "Icon")
            Model.Format = "ico";
        
        // Lower-cased format with a leading dot, e.g. "PNG" becomes ".png", "Icon" becomes ".ico"
        // and "Icns" becomes ".icns".
        string extension = "." + (Model.Format.ToLowerInvariant());
        // TrySetResult is ignored if the task has already completed, so a Process click after
        // Cancel or Close returns nothing new.
        TaskCompletionSource.TrySetResult(new ImageConversionDialogResult()
        {
            LocalProcessing = UseLocalProcessors,
            DestinationPath = DestinationPath,
            Options = Model,
            ReplaceExisting = string.IsNullOrWhiteSpace(DestinationPath),
            Extension = extension
        });
    }

    /// <summary>
    /// Closes the dialog
    /// </summary>
    public void Close()
    {
        // Close and Cancel both cancel the task, so the caller sees cancellation rather than a
        // null result.
        TaskCompletionSource.TrySetCanceled();
    }

    /// <summary>
    /// Cancels the dialog
    /// </summary>
    public void Cancel()
    {
        TaskCompletionSource.TrySetCanceled();
    }
    
    /// <summary>
    /// Handles clicks on the modal overlay  
    /// </summary>
    private async Task OnOverlayClick()
    {
    }

    #endregion

    /// <summary>
    /// Builds the dialog layout
    /// </summary>
    /// <param name="builder">the render tree builder</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOverlayClick));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal-content");
        // Stops clicks inside the content from bubbling to the overlay handler.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        // header
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-header");
        builder.OpenElement(8, "h3");
        builder.AddAttribute(9, "class", "modal-title");
        builder.AddContent(10, lblConversion);
        builder.CloseElement();
        // Sequence numbers are fixed constants per call site so the renderer can diff the tree;
        // each conditional block keeps its own range (32–40 and 41–46).
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "modal-close");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(16, "×");
        builder.CloseElement();
        builder.CloseElement();

        // body
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "modal-body");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "dialog-form");

        builder.OpenComponent<OptionPath>(22);
        builder.AddComponentParameter(23, "Value", DestinationPath);
        builder.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, HandleDestinationChanged));
        builder.CloseComponent();

        builder.OpenComponent<OptionButtonGroup>(26);
        builder.AddComponentParameter(27, "Title", lblFormat);
        builder.AddComponentParameter(28, "Items", AvailableFormats);
        builder.AddComponentParameter(29, "Icon", "fas fa-image");
        builder.AddComponentParameter(30, "SelectedItem", Model.Format);
        builder.AddComponentParameter(31, "OnSelectedChanged", EventCallback.Factory.Create<string>(this, HandleFormatChanged));
        builder.CloseComponent();

        // The slider shows only for lossy formats; Quality keeps its last value when another
        // format is selected and is still returned.
        if (FormatSupportsQuality)
        {
            builder.OpenComponent<OptionSlider<int>>(32);
            builder.AddComponentParameter(33, "Title", lblQuality);
            builder.AddComponentParameter(34, "Icon", "fas fa-percent");
            builder.AddComponentParameter(35, "Unit", "%");
            builder.AddComponentParameter(36, "Min", 1d);
            builder.AddComponentParameter(37, "Max", 100d);
            builder.AddComponentParameter(38, "Step", 1d);
            builder.AddComponentParameter(39, "Value", Model.Quality);
            // This lambda sets Quality without an explicit StateHasChanged, because nothing else
            // in the layout depends on it.
            builder.AddComponentParameter(40, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { Model.Quality = value; }));
            builder.CloseComponent();
        }

        // Resize settings are hidden for the icon formats, but the stored ResizeMode still travels
        // in the result unchanged.
        if (Model.Format != "Icon" && Model.Format != "Icns")
        {
            builder.OpenComponent<OptionImageResize>(41);
            builder.AddComponentParameter(42, "Mode", Model.ResizeMode);
            builder.AddComponentParameter(43, "ModeChanged", EventCallback.Factory.Create<ResizeMode>(this, HandleResizeModeChanged));
            builder.AddComponentParameter(44, "Width", Model.ResizeWidth);
            builder.AddComponentParameter(45, "Height", Model.ResizeHeight);
            builder.AddComponentParameter(46, "Changed", EventCallback.Factory.Create<(int, int, ResizeMode)>(this, HandleResizeChanged));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();

        // footer
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "modal-footer with-slide-button");
        builder.OpenComponent<DialogOptions.Inputs.BoolSlider>(50);
        // "PelreZo" is the off position, meaning server processing, and the on position means
        // local processing.
        builder.AddComponentParameter(51, "FalseLabel", "PelreZo");
        builder.AddComponentParameter(52, "TrueLabel", "Labels.Local");
        builder.AddComponentParameter(53, "Value", UseLocalProcessors);
        // Only the field changes here; the value is persisted when Process runs.
        builder.AddComponentParameter(54, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { UseLocalProcessors = value; }));
        builder.CloseComponent();
        builder.AddMarkupContent(55, "<div class=\"spacer\"></div>");

        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "type", "button");
        builder.AddAttribute(58, "class", "btn btn-primary");
        builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Process));
        builder.AddContent(60, lblProcess);
        builder.CloseElement();

        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "type", "button");
        builder.AddAttribute(64, "class", "btn");
        builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(66, lblCancel);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}


/// <summary>
/// Options for image conversion
/// </summary>
public class ImageConversionDialogOptions : IDialogOptions
{
    /// <summary>
    /// Gets or sets the starting path, ie the path of the first file being converted
    /// </summary>
    public string StartPath { get; set; }
    
    /// <summary>
    /// Gets or sets the destination path, a path selected by the user for output files
    /// </summary>
    public string DestinationPath { get; set; }

    /// <summary>
    /// Gets or sets the number of files being converted
    /// </summary>
    public int FileCount { get; set; }
    
    /// <summary>
    /// Gets or sets the default name for conversion operations
    /// </summary>
    public string DefaultName { get; set; }
}

/// <summary>
/// Represents the result of an image conversion dialog
/// </summary>
public class ImageConversionDialogResult
{
    /// <summary>
    /// Gets or sets if the image processing should be processed locally
    /// </summary>
    public bool LocalProcessing { get; set; }
    
    /// <summary>
    /// Gets or sets the image formula data with options.
    /// </summary>
    public ImageFormulaData Options { get; set; }
    
    /// <summary>
    /// Gets or sets a value indicating whether to replace exising files.
    /// </summary>
    public bool ReplaceExisting { get; set; }
    
    /// <summary>
    /// Gets or sets the destination path
    /// </summary>
    public string DestinationPath { get; set; }
    
    /// <summary>
    /// Gets or sets the file extension
    /// </summary>
    public string Extension { get; set; }
}
