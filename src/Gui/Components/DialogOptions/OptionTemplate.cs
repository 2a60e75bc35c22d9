namespace PelreZo.Flux.Gui.Components.DialogOptions;

using PelreZo.Flux.Gui.Components.DialogOptions.Inputs;
using static PelreZo.Flux.Gui.Components.DialogOptions.Inputs.TemplateSelector;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// Template option selection
/// </summary>
public class OptionTemplate : ComponentBase
{
    /// <summary>
    /// Gets or sets the title of the template option
    /// </summary>
    [Parameter] public string Title { get; set; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the icon to display next to the title
    /// </summary>
    [Parameter] public string Icon { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether the component is disabled
    /// </summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Gets or sets the current value
    /// </summary>
    [Parameter] public string Value { get; set; }

    /// <summary>
    /// Gets or sets the custom template value
    /// </summary>
    [Parameter] public string CustomValue { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether this dialog option is visible
    /// </summary>
    [Parameter] public bool Visible { get; set; } = true;
    
    /// <summary>
    /// Gets or sets the value change callback
    /// </summary>
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    
    /// <summary>
    /// Gets or sets the custom template value change callback
    /// </summary>
    [Parameter] public EventCallback<string> CustomValueChanged { get; set; }
    
    /// <summary>
    /// Gets or sets if this should display inline within the header
    /// </summary>
    [Parameter] public bool Inline { get; set; }
    
    /// <summary>
    /// Gets or sets the template mode
    /// </summary>
    [Parameter] public TemplateMode? Mode{ get; set; }
    
    
    /// <summary>
    /// Gets or sets the value change callback
    /// </summary>
    [Parameter] public EventCallback<string> OnValueChanged { get; set; }

    private string lblTitle = string.Empty;
    
    /// <summary>
    /// Gets or sets the variables that will be available to the template option
    /// <para>Default variables like {lang}, etc will already be here</para>
    /// </summary>
    [Parameter] public Dictionary<string, object> Variables { get; set; } = new();
    
    /// <summary>
    /// Gets or sets the options to be displayed in the template option selector
    /// </summary>
    [Parameter] public List<TemplateOption> Options { get; set; }

    private List<TemplateOption> _Options = new List<TemplateOption>();
    private Dictionary<string, object> _Variables = new Dictionary<string, object>();

    /// <summary>
    /// Called when the component is initialized.
    /// Sets the title from the Title parameter or falls back to "Labels.Select".
    /// </summary>
    protected override void OnInitialized()
    {
        // Title defaults to an empty string, so the "Labels.Select" fallback applies only when a
        // caller passes null. It is translated once here, so a later change to Title does not
        // update the header.
        lblTitle = Translater.TranslateIfNeeded(Title ?? "Labels.Select");
        _Variables = Variables ?? new Dictionary<string, object>();
        // Caller Options take priority over Mode, and an empty list counts as none. With no
        // Options and no matching Mode, the selector gets an empty list.
        if (Options != null && Options.Count > 0)
        {
            _Options = Options;
        }
        else if(Mode == TemplateMode.Audio)
        {
            // The mode presets replace _Variables as well, so any Variables passed by the caller
            // are dropped in that case.
            AudioMode();
        }
        else if(Mode == TemplateMode.Subtitles)
        {
            SubtitleMode();
        }
    }

    /// <summary>
    /// Value is updated locally first so this component shows the new value even when the parent
    /// has no binding. A null value becomes an empty string.
    /// </summary>
    private async Task HandleValueChanged(string newValue)
    {
        Value = newValue ?? string.Empty;

        if (ValueChanged.HasDelegate)
        {
            await ValueChanged.InvokeAsync(Value);
        }
        await OnValueChanged.InvokeAsync(Value);
    }

    /// <summary>
    /// The parent always hears about the custom value first. A non-empty custom value then also
    /// becomes Value and raises ValueChanged, so a bound parent sees two callbacks in that order.
    /// Clearing the custom value leaves Value as it was.
    /// </summary>
    private async Task HandleCustomValueChanged(string newCustomValue)
    {
        CustomValue = newCustomValue ?? string.Empty;

        if (CustomValueChanged.HasDelegate)
        {
            await CustomValueChanged.InvokeAsync(CustomValue);
        }
        
        if (string.IsNullOrEmpty(CustomValue) == false)
        {
            Value = CustomValue;
            if (ValueChanged.HasDelegate)
            {
                await ValueChanged.InvokeAsync(Value);
            }
            await OnValueChanged.InvokeAsync(Value);
        }
    }

    private void AudioMode()
    {
        _Options = new List<TemplateOption>
        {
            new()
            {
                Name = Translater.Instant("Dialog.VariableDialog.AudioTemplates.LanguageOnly"),
                Value = "{lang}", 
                Example = "English"
            },
            new()
            {
                Name = Translater.Instant("Dialog.VariableDialog.AudioTemplates.LanguageWithCodec"),
                Value = "{lang} ({codec!})", 
                Example = "English (AAC)"
            },
            new()
            {
                Name = Translater.Instant("Dialog.VariableDialog.AudioTemplates.LanguageWithChannels"),
                Value = "{lang} ({channels|channels})", 
                Example = "English (5.1)"
            },
            new()
            {
                Name = Translater.Instant("Dialog.VariableDialog.AudioTemplates.LanguageCodecChannels"),
                Value = "{lang} ({codec!}, {channels|channels})", 
                Example = "English (AAC, 5.1)"
            },
            new()
            {
                Name = Translater.Instant("Dialog.VariableDialog.AudioTemplates.Full"),
                Value = "{lang} ({codec!}, {channels|channels}, {bitrate|bitrate})", 
                Example = "English (AAC, 5.1, 640 kbps)"
            },
        };
        // These are sample values the selector fills into the templates. Bitrate is a plain
        // number, and 640000 is what the Full example shows as "640 kbps".
        _Variables = new Dictionary<string, object>
        {
            { "lang", "English" },
            { "lang-iso1", "en" },
            { "lang-iso2", "eng" },
            { "codec", "AAC" },
            { "channels", "5.1" },
            { "bitrate", 640000 }
        };
    }
    private void SubtitleMode()
    {
        _Options = new List<TemplateOption>
        {
            new()
            {
                Name = Translater.Instant("Dialog.VariableDialog.SubtitleTemplates.LanguageOnly"),
                Value = "{lang}", 
                Example = "English"
            },
            new()
            {
                Name = Translater.Instant("Dialog.VariableDialog.SubtitleTemplates.LanguageWithTags"),
                Value = "{lang} ({sdh}) ({forced})", 
                Example = "English (SDH) (Forced)"
            },
            new()
            {
                Name = Translater.Instant("Dialog.VariableDialog.SubtitleTemplates.LanguageWithTagsBrackets"),
                Value = "{lang} [{sdh}] [{forced}]", 
                Example = "English [SDH] [Forced]"
            },
        };
        // These use the same language keys as the audio set plus the subtitle flags. "default" is
        // offered as a variable, but no preset here uses it.
        _Variables = new Dictionary<string, object>
        {
            { "lang", "English" },
            { "lang-iso1", "en" },
            { "lang-iso2", "eng" },
            { "forced", "Forced" },
            { "default", "Default" },
            { "sdh", "SDH" }
        };
    }

    /// <summary>
    /// Renders the option group with its header and the template selector
    /// </summary>
    /// <param name="builder">the render tree builder</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Visible only adds a CSS class, so a hidden option stays rendered and keeps its state.
        builder.AddAttribute(1, "class", "dialog-option-group " + (Visible ? "" : "hidden"));

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dialog-option-header");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "dialog-option-title");
        if (string.IsNullOrWhiteSpace(Icon) == false)
        {
            builder.OpenElement(6, "i");
            builder.AddAttribute(7, "class", Icon);
            builder.CloseElement();
        }
        builder.AddContent(8, lblTitle);
        builder.CloseElement();
        // Inline puts the selector inside the header; otherwise it goes into a separate body
        // below. Only one branch runs, so the selector is rendered exactly once.
        if (Inline)
        {
            RenderSelector(builder);
        }
        builder.CloseElement();

        if (Inline == false)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "dialog-option-body");
            RenderSelector(builder);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the template selector bound to this option
    /// </summary>
    /// <param name="builder">the render tree builder</param>
    private void RenderSelector(RenderTreeBuilder builder)
    {
        // Sequence numbers start at 100 so they never collide with the wrapper elements, whichever
        // parent the selector is placed in.
        builder.OpenComponent<TemplateSelector>(100);
        builder.AddComponentParameter(101, "Value", Value);
        builder.AddComponentParameter(102, "ValueChanged", EventCallback.Factory.Create<string>(this, HandleValueChanged));
        builder.AddComponentParameter(103, "CustomValue", CustomValue);
        builder.AddComponentParameter(104, "CustomValueChanged", EventCallback.Factory.Create<string>(this, HandleCustomValueChanged));
        builder.AddComponentParameter(105, "Options", _Options);
        // The custom entry is always offered, and its text reaches HandleCustomValueChanged.
        builder.AddComponentParameter(106, "AllowCustom", true);
        builder.AddComponentParameter(107, "Variables", _Variables);
        builder.CloseComponent();
    }
}
