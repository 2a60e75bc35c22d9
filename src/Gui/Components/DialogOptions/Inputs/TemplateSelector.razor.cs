using PelreZo.Flux.Gui.Components.Dialogs;
using PelreZo.Flux.Gui.Services;
using PelreZo.Flux.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace PelreZo.Flux.Gui.Components.DialogOptions.Inputs;

public class TemplateSelector : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The scoped CSS attribute applied to every element of this component
    /// </summary>
    private const string CssScope = "b-baydsrkzh5";

    private ElementReference headerElement;
    private IJSObjectReference? jsModule;
    private bool isOpen;
    /// <summary>
    /// Keeps the menu hidden until the header has been measured once.
    /// </summary>
    private string dropdownStyle = "display: none;";

    private string lblVariable;

    private string lblCustomPlaceholder;
    [Inject] private IJSRuntime jsRuntime { get; set; }

    [Inject] private IModalService ModalService { get; set; }

    /// <summary>
    /// Gets or sets the selected value
    /// </summary>
    [Parameter] public string Value { get; set; }

    /// <summary>
    /// Gets or sets the event callback for value changes
    /// </summary>
    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    /// <summary>
    /// Gets or sets whether to allow a custom value
    /// </summary>
    [Parameter] public bool AllowCustom { get; set; }

    /// <summary>
    /// Gets or sets the custom value string
    /// </summary>
    [Parameter] public string CustomValue { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the variables dictionary for custom value insertion
    /// </summary>
    [Parameter] public Dictionary<string, object> Variables { get; set; }

    /// <summary>
    /// Gets or sets the event callback for custom value changes
    /// </summary>
    [Parameter] public EventCallback<string> CustomValueChanged { get; set; }

    /// <summary>
    /// Gets or sets the selectable options (name, value, example)
    /// </summary>
    [Parameter] public IEnumerable<TemplateOption> Options { get; set; } = Enumerable.Empty<TemplateOption>();

    /// <summary>
    /// Gets or sets the custom option label
    /// </summary>
    [Parameter] public string CustomLabel { get; set; } = "Custom";

    /// <summary>
    /// Gets if the custom option is selected
    /// </summary>
    public bool IsCustomSelected { get; private set; }

    /// <summary>
    /// Gets the currently selected option, or null if custom is selected
    /// </summary>
    private TemplateOption? SelectedOption =>
        IsCustomSelected ? null : Options.FirstOrDefault(o => o.Value == Value);

    protected override void OnInitialized()
    {
        // Labels are read once at initialisation, so the text stays the same for the life of this
        // component.
        lblVariable = Translater.Instant("Labels.Variable");
        lblCustomPlaceholder = Translater.Instant("Labels.CustomVariablePlaceholder");
    }

    protected override void OnParametersSet()
    {
        // A saved value that matches no option is a custom pattern, so custom mode and its input
        // come back with it.
        if (AllowCustom && !IsCustomSelected && !string.IsNullOrEmpty(Value) && Options.All(o => o.Value != Value))
        {
            IsCustomSelected = true;
            if (string.IsNullOrEmpty(CustomValue) && Value != "Custom")
                CustomValue = Value;
        }
    }
    private async Task ToggleDropdown()
    {
        isOpen = !isOpen;
        if (isOpen)
        {
            // The JS module is imported on the first open only and reused afterwards, so later
            // toggles cost one interop call instead of two.
            jsModule ??= await jsRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./Gui/Components/DialogOptions/Inputs/TemplateSelector.razor.js");
            // getBoundingClientRect gives viewport coordinates, which match position: fixed, so
            // the menu lines up under the header even inside scrolled or clipped containers.
            var rect = await jsModule.InvokeAsync<BoundingRect>("getBoundingClientRect", headerElement);
            // If no rect comes back, the previous style is kept, and on the first open that is
            // still "display: none;".
            if (rect != null)
            {
                // Places the menu 6px below the header at the same left edge and width, e.g.
                // Bottom 120, Left 40, Width 300 gives "top: 126px; left: 40px; width: 300px;".
                // Numbers are written with a dot whatever the culture, as CSS needs.
                dropdownStyle = FormattableString.Invariant($"position: fixed; top: {rect.Bottom + 6}px; left: {rect.Left}px; width: {rect.Width}px; z-index: 9999;");
            }
        }
    }

    private async Task SelectOption(TemplateOption option)
    {
        IsCustomSelected = false;
        isOpen = false;
        // Value is assigned locally before the callback so this component renders the new
        // selection even if the parent does not re-render.
        Value = option.Value;
        await ValueChanged.InvokeAsync(Value);
    }

    private async Task SelectCustom()
    {
        // IsCustomSelected is internal state. SelectCustom sets it, as does a Value from the parent
        // that matches no option, and only SelectOption clears it.
        IsCustomSelected = true;
        isOpen = false;
        // The parent receives the literal "Custom". The header and the highlight follow
        // IsCustomSelected rather than Value, so an option whose value is "Custom" is never shown
        // as selected while this flag is set.
        Value = "Custom";
        await ValueChanged.InvokeAsync(Value);
    }

    private async Task OnCustomInputChanged(ChangeEventArgs e)
    {
        // A null input value is stored as an empty string.
        CustomValue = e.Value?.ToString() ?? string.Empty;
        await CustomValueChanged.InvokeAsync(CustomValue);
    }

    private async Task OpenVariableDialog()
    {
        var vars = new VariableDialogOptions { Variables = this.Variables };
        var dlgResult = await ModalService.ShowModal<VariableDialog, string>(vars);
        // A failed or cancelled dialog, or a blank result, leaves CustomValue unchanged and raises
        // no event.
        if (dlgResult.IsFailed || string.IsNullOrWhiteSpace(dlgResult.Value))
            return;
        // The variable is appended at the end, not at the caret, so "ab" plus "c" gives "abc".
        CustomValue += dlgResult.Value;
        await CustomValueChanged.InvokeAsync(CustomValue);
    }

    /// <summary>
    /// Releases the imported JS module
    /// </summary>
    public async ValueTask DisposeAsync()
    {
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

    /// <summary>
    /// Renders the selector header, the optional custom input and the dropdown menu
    /// </summary>
    /// <param name="builder">the render tree builder</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers must stay fixed per source position for diffing, so keep them constant
        // when editing and never compute them at runtime.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "template-selector");
        builder.AddAttribute(2, CssScope);

        // header showing the current selection
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "selector-header " + (isOpen ? "open" : ""));
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDropdown));
        builder.AddAttribute(6, CssScope);
        // ToggleDropdown only runs from a click after a render, so headerElement is already
        // captured when it is measured.
        builder.AddElementReferenceCapture(7, reference => headerElement = reference);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "template-item");
        builder.AddAttribute(10, CssScope);
        // This is null when Value matches no option and custom is not chosen, and the header then
        // shows an empty item.
        var selected = SelectedOption;
        if (selected != null)
        {
            if (!string.IsNullOrEmpty(selected.IconClass))
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "item-icon");
                builder.AddAttribute(13, CssScope);
                builder.OpenElement(14, "i");
                builder.AddAttribute(15, "class", selected.IconClass);
                builder.AddAttribute(16, CssScope);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "item-content");
            builder.AddAttribute(19, CssScope);
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "item-pattern");
            builder.AddAttribute(22, CssScope);
            builder.AddContent(23, selected.Name);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(selected.Example))
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "item-preview");
                builder.AddAttribute(26, CssScope);
                builder.AddContent(27, selected.Example);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (IsCustomSelected)
        {
            builder.AddMarkupContent(28, "<div class=\"item-icon\" " + CssScope + "><i class=\"fas fa-cog\" " + CssScope + "></i></div>\n                ");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "item-content");
            builder.AddAttribute(31, CssScope);
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "item-pattern");
            builder.AddAttribute(34, CssScope);
            builder.AddContent(35, CustomLabel);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(36, "\n        ");
        builder.OpenElement(37, "i");
        builder.AddAttribute(38, "class", "fas fa-chevron-down chevron-icon " + (isOpen ? "rotated" : ""));
        builder.AddAttribute(39, CssScope);
        builder.CloseElement();
        builder.CloseElement();

        // custom pattern input
        if (AllowCustom && IsCustomSelected)
        {
            // The input appears only when both AllowCustom and custom mode are on. If AllowCustom
            // turns off, custom mode is kept and only the input is hidden.
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "custom-input-container");
            builder.AddAttribute(42, CssScope);
            builder.OpenElement(43, "input");
            builder.AddAttribute(44, "type", "text");
            builder.AddAttribute(45, "class", "custom-input");
            builder.AddAttribute(46, "value", CustomValue);
            // The value is bound one way and updated on every keystroke, so CustomValueChanged
            // fires once per input event.
            builder.AddAttribute(47, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCustomInputChanged));
            builder.AddAttribute(48, "placeholder", lblCustomPlaceholder);
            builder.AddAttribute(49, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n            \n            ");
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "type", "button");
            builder.AddAttribute(53, "class", "btn btn-primary btn-insert-variable");
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenVariableDialog));
            builder.AddAttribute(55, CssScope);
            builder.AddMarkupContent(56, "<i class=\"fas fa-plus\" " + CssScope + "></i> ");
            builder.AddContent(57, lblVariable);
            builder.CloseElement();
            builder.CloseElement();
        }

        // dropdown menu
        if (isOpen)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "dropdown-menu");
            builder.AddAttribute(60, "style", dropdownStyle);
            builder.AddAttribute(61, CssScope);

            bool anyIcons = false;
            // Every row reuses sequence numbers 62 to 83, and Blazor tells repeated rows apart by
            // their order in the list.
            foreach (var option in Options)
            {
                // Matching is by Value, so options with duplicate values are all marked selected,
                // while the header shows only the first one.
                bool isSelected = !IsCustomSelected && Value == option.Value;
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "dropdown-item template-item " + (isSelected ? "selected" : ""));
                builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectOption(option)));
                builder.AddAttribute(65, CssScope);
                if (!string.IsNullOrEmpty(option.IconClass))
                {
                    // This flag is complete before the custom row is rendered below, because that
                    // row comes after the loop.
                    anyIcons = true;
                    builder.OpenElement(66, "div");
                    builder.AddAttribute(67, "class", "item-icon");
                    builder.AddAttribute(68, CssScope);
                    builder.OpenElement(69, "i");
                    builder.AddAttribute(70, "class", option.IconClass);
                    builder.AddAttribute(71, CssScope);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "item-content");
                builder.AddAttribute(74, CssScope);
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "item-pattern");
                builder.AddAttribute(77, CssScope);
                builder.AddContent(78, option.Name);
                builder.CloseElement();
                if (!string.IsNullOrEmpty(option.Example))
                {
                    builder.OpenElement(79, "div");
                    builder.AddAttribute(80, "class", "item-preview");
                    builder.AddAttribute(81, CssScope);
                    builder.AddContent(82, option.Example);
                    builder.CloseElement();
                }
                builder.CloseElement();
                if (isSelected)
                    builder.AddMarkupContent(83, "<div class=\"check-icon\" " + CssScope + "><i class=\"fas fa-check\" " + CssScope + "></i></div>");
                builder.CloseElement();
            }

            if (AllowCustom)
            {
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "dropdown-item template-item " + (IsCustomSelected ? "selected" : ""));
                builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectCustom));
                builder.AddAttribute(87, CssScope);
                // The custom row gets a cog only when other rows have icons, which keeps the text
                // columns aligned. The header always shows the cog.
                if (anyIcons)
                    builder.AddMarkupContent(88, "<div class=\"item-icon\" " + CssScope + "><i class=\"fas fa-cog\" " + CssScope + "></i></div>");
                builder.OpenElement(89, "div");
                builder.AddAttribute(90, "class", "item-content");
                builder.AddAttribute(91, CssScope);
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "item-pattern");
                builder.AddAttribute(94, CssScope);
                builder.AddContent(95, CustomLabel);
                builder.CloseElement();
                builder.AddMarkupContent(96, "\n                        ");
                builder.OpenElement(97, "div");
                builder.AddAttribute(98, "class", "item-preview");
                builder.AddAttribute(99, CssScope);
                builder.AddContent(100, lblCustomPlaceholder);
                builder.CloseElement();
                builder.CloseElement();
                if (IsCustomSelected)
                    builder.AddMarkupContent(101, "<div class=\"check-icon\" " + CssScope + "><i class=\"fas fa-check\" " + CssScope + "></i></div>");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Represents a template option with name, value, and optional example
    /// </summary>
    public class TemplateOption
    {
        /// <summary>
        /// Gets or sets the display name
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the value
        /// </summary>
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the example/preview text
        /// </summary>
        public string? Example { get; set; }

        /// <summary>
        /// Gets or sets an optional icon class (e.g. "fas fa-copy")
        /// </summary>
        public string? IconClass { get; set; }
    }

    /// <summary>
    /// Represents a bounding rectangle from JavaScript
    /// </summary>
    public class BoundingRect
    {
        /// <summary>
        /// These are filled from the object the JS module returns, and the property names must
        /// match its fields.
        /// </summary>
        public double Top { get; set; }
        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Width { get; set; }
    }
}
