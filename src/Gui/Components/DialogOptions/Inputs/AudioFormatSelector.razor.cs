/*
 * A Blazor dropdown for choosing an audio file-naming pattern, with its markup built by hand in
 * BuildRenderTree. Three parallel static arrays give each built-in choice its pattern, sample name
 * and icon. RebuildOptions combines them with the current Extension and adds a translated custom
 * entry, and it runs again whenever Extension changes. Clicking the header toggles the menu; on
 * opening, a JS module is imported once and measures the header so the menu can be fixed just
 * below it. Picking an entry writes Value and raises ValueChanged, and on first render an empty
 * Value becomes the first pattern.
 */
namespace PelreZo.Flux.Gui.Components.DialogOptions.Inputs;

using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

public class AudioFormatSelector : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Entries line up index for index with BasePatterns and IconClasses. RebuildOptions reads all
    /// three with the same index up to BasePatterns.Length, so a shorter array here would throw
    /// IndexOutOfRangeException. The file extension is added later.
    /// </summary>
    private static readonly string[] BasePreviews =
    [
        "The Beatles - Help! - 13 - Yesterday",
        "The Beatles - 13 - Yesterday",
        "Help! - 13 - Yesterday",
        "The Beatles - Yesterday",
        "13 - Yesterday",
        "Yesterday",
        $"The Beatles{Path.DirectorySeparatorChar}Help!{Path.DirectorySeparatorChar}13. Yesterday"
    ];
    
    /// <summary>
    /// In the last entry the doubled braces are literal braces inside the interpolated string,
    /// giving {AlbumArtist}, {Album} and "{Track}. {Title}" joined by the platform's directory
    /// separator.
    /// </summary>
    private static readonly string[] BasePatterns =
    [
        "{AlbumArtist} - {Album} - {Track} - {Title}",
        "{AlbumArtist} - {Track} - {Title}",
        "{Album} - {Track} - {Title}",
        "{AlbumArtist} - {Title}",
        "{Track} - {Title}",
        "{Title}",
        $"{{AlbumArtist}}{Path.DirectorySeparatorChar}{{Album}}{Path.DirectorySeparatorChar}{{Track}}. {{Title}}"
    ];

    private static readonly string[] IconClasses =
    [
        "fas fa-star",          // 🌟 All 4 elements
        "fas fa-music",          // 🎵 3 elements
        "far fa-dot-circle",   // 3 elements
        "far fa-user",        // 👤 2 elements
        "far fa-file-alt",    // 2 elements
        "fas fa-tag",              // 🏷️ 1 element
        "fas fa-folder",          // 📁 All of them, arranged as a folder structure
    ];

    /// <summary>
    /// Filled by the capture in BuildRenderTree, so it only holds an element after the first
    /// render. That is always true by the time a click reaches ToggleDropdown.
    /// </summary>
    private ElementReference headerElement;
    /// <summary>
    /// Imported on the first opening and reused after that; it stays null if the menu is never
    /// opened.
    /// </summary>
    private IJSObjectReference? jsModule;
    private bool isOpen = false;
    
    [Inject]
    IJSRuntime? jsRuntime { get; set; }
    
    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }
    
    [Parameter]
    public string Extension { get; set; } = "mp3";
    
    /// <summary>
    /// Stays "display: none;" until a measurement succeeds, so if the JS call returns null the open
    /// menu is rendered but hidden.
    /// </summary>
    private string dropdownStyle = "display: none;";
    /// <summary>
    /// Holds the extension that Options was last built for. It starts as "mp3" to match the
    /// constructor's build, which runs before any parameter is set.
    /// </summary>
    private string _lastExtension = "mp3";
    
    private List<FormatOption> Options = new();

    public AudioFormatSelector()
    {
        RebuildOptions();
    }

    private void RebuildOptions()
    {
        // A null or blank extension falls back to mp3. For example, "flac" gives "Yesterday.flac"
        // and "" gives "Yesterday.mp3".
        var ext = string.IsNullOrWhiteSpace(Extension) ? "mp3" : Extension;
        Options = new List<FormatOption>();
        
        for (int i = 0; i < BasePatterns.Length; i++)
        {
            Options.Add(new FormatOption
            {
                Pattern = BasePatterns[i],
                Preview = BasePreviews[i] + "." + ext,
                IconClass = IconClasses[i]
            });
        }
        
        // The Pattern of this entry is translated label text, not a naming pattern, which is why
        // SelectOption stores "Custom" for it instead.
        Options.Add(new FormatOption
        {
            Pattern = Translater.Instant("Dialog.AudioFormatSelector.Custom"),
            Preview = Translater.Instant("Dialog.AudioFormatSelector.Custom-Preview"),
            IconClass = "fas fa-cog",
            IsCustom = true
        });
    }


    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The default is applied only once and only when Value is null or empty, and the parent
        // learns of it through ValueChanged.
        if (firstRender && string.IsNullOrEmpty(Value))
        {
            Value = BasePatterns[0];
            await ValueChanged.InvokeAsync(Value);
        }
    }

    protected override void OnParametersSet()
    {
        // A change such as "mp3" to "flac" rebuilds every preview. A null Extension also counts as
        // a change and rebuilds with the mp3 fallback.
        if (Extension != _lastExtension)
        {
            _lastExtension = Extension;
            RebuildOptions();
        }
    }

    /// <summary>
    /// Releases the imported JS module
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Disposal only has work to do if the menu was opened at least once.
        if (jsModule != null)
        {
            try
            {
                await jsModule.DisposeAsync();
            }
            catch
            {
                // Ignore cleanup errors; there may be no browser to reach during disposal
            }
        }
    }

    private async Task ToggleDropdown()
    {
        isOpen=!isOpen;
        if (isOpen)
        {
            // The module is imported only once; later openings reuse it.
            jsModule ??= await jsRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./Gui/Components/DialogOptions/Inputs/AudioFormatSelector.razor.js");
            // The header is measured on every opening, so the menu follows the header if it has
            // moved.
            var rect = await jsModule.InvokeAsync<BoundingRect>("getBoundingClientRect", headerElement);

            if (rect != null)
            {
                // The menu sits 6px below the header. For example, Bottom 120, Left 40 and Width
                // 300 give top 126px, left 40px and width 300px, and Invariant keeps the decimal
                // point regardless of culture.
                double top = rect.Bottom + 6;
                double left = rect.Left;
                double width = rect.Width;
                dropdownStyle = FormattableString.Invariant($"position: fixed; top: {top}px; left: {left}px; width: {width}px; z-index: 9999;");
            }
        }
    }
    
    public class BoundingRect
    {
        public double Top { get; set; }
        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Width { get; set; }
    }

    /// <summary>
    /// Value is matched against each Pattern, and any value with no match, such as "Custom" or a
    /// typed pattern, falls back to the first entry. Options is never empty, so the result is never
    /// null.
    /// </summary>
    private FormatOption? SelectedOption => Options.FirstOrDefault(o => o.Pattern == Value) ?? Options.First();

    private async Task SelectOption(FormatOption option)
    {
        Value = option.IsCustom ? "Custom" : option.Pattern;
        // The flag is cleared before the callback, so the re-render that follows closes the menu.
        isOpen = false;
        await ValueChanged.InvokeAsync(Value);
    }

    /// <summary>
    /// Renders the selected format header and, when open, the dropdown of formats
    /// </summary>
    /// <param name="builder">the render tree builder</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "audio-format-selector");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "selector-header " + (isOpen ? "open" : ""));
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDropdown));
        builder.AddElementReferenceCapture(5, value => headerElement = value);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "template-item");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "item-icon");
        builder.OpenElement(10, "i");
        builder.AddAttribute(11, "class", SelectedOption?.IconClass);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n            ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "item-content");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "item-pattern");
        builder.AddContent(17, SelectedOption?.Pattern);
        builder.CloseElement();
        // The sample line is left out for the custom entry because its Preview is only help text.
        if (SelectedOption?.IsCustom == false)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "item-preview");
            builder.AddContent(20, SelectedOption?.Preview);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n        ");
        builder.OpenElement(22, "i");
        builder.AddAttribute(23, "class", "fas fa-chevron-down chevron-icon " + (isOpen ? "rotated" : ""));
        builder.CloseElement();
        builder.CloseElement();

        if (isOpen)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "dropdown-menu");
            builder.AddAttribute(26, "style", dropdownStyle);
            foreach (var option in Options)
            {
                // Selection is decided by comparing Value with the Pattern text, so at most the
                // entries whose pattern equals Value get the check mark.
                bool isSelected = Value == option.Pattern;
                // Every item reuses the same sequence numbers on each pass of the loop, which
                // Blazor accepts for repeated content inside a loop.
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "dropdown-item template-item " + (isSelected ? "selected" : ""));
                // Each pass of the foreach loop gets a fresh option variable, so every item's
                // handler selects its own entry.
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectOption(option)));
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "item-icon");
                builder.OpenElement(32, "i");
                builder.AddAttribute(33, "class", option.IconClass);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(34, "\n                    ");
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "item-content");
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "item-pattern");
                builder.AddContent(39, option.Pattern);
                builder.CloseElement();
                builder.AddMarkupContent(40, "\n                        ");
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "item-preview");
                builder.AddContent(43, option.Preview);
                builder.CloseElement();
                builder.CloseElement();
                if (isSelected)
                {
                    builder.AddMarkupContent(44, "<div class=\"check-icon\"><i class=\"fas fa-check\"></i></div>");
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }
    
    public class FormatOption
    {
        public string Pattern { get; set; } = string.Empty;
        public string Preview { get; set; } = string.Empty;
        public string IconClass { get; set; } = string.Empty;
        /// <summary>
        /// Only the entry appended last by RebuildOptions sets this flag.
        /// </summary>
        public bool IsCustom { get; set; } = false;
    }
}
