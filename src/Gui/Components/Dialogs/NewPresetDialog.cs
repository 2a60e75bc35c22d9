/*
 * Shows a modal that asks for a preset name and a category and hands the choice back to whoever
 * awaits TaskCompletionSource. OnInitialized copies the defaults and the name and category lists
 * from NewPresetDialogOptions, and the name is then checked again on every keystroke; _nameError
 * blocks saving, while _isDuplicate only warns and asks for confirmation. Create finishes the task
 * with a trimmed NewPresetResult, and Cancel or a click on the overlay finishes it as canceled.
 * The category field is a free-text combobox whose suggestion list is worked out again from the
 * typed text on each render.
 */
namespace PelreZo.Flux.Gui.Components.Dialogs;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PelreZo.Flux.Gui.Services;
using System.Linq;
using System.IO;
using PelreZo.Flux.Helpers;

/// <summary>
/// A dialog for creating a new preset or renaming an existing one
/// </summary>
public class NewPresetDialog : ComponentBase, IModal
{
    /// <summary>
    /// The scoped stylesheet attribute applied to every element
    /// </summary>
    private const string CssScope = "b-v42u2usews";

    private string Name { get; set; } = string.Empty;
    private string Category { get; set; } = "Custom";
    /// <summary>
    /// True while the category input has focus; the suggestion list is rendered only while this is
    /// set and at least one category matches.
    /// </summary>
    private bool _isDropdownOpen;
    /// <summary>
    /// Sorted and de-duplicated once in OnInitialized; _filteredCategories narrows it on each
    /// render.
    /// </summary>
    private List<string> _allCategories = new List<string>();
    /// <summary>
    /// Case-insensitive, so "Vocals" and "vocals" count as the same existing preset.
    /// </summary>
    private HashSet<string> _existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _builtInNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A non-empty value is shown under the name field and disables the Save button.
    /// </summary>
    private string _nameError = string.Empty;
    /// <summary>
    /// Only a warning: Save stays enabled, and Create asks for confirmation and then reports
    /// Overwrite.
    /// </summary>
    private bool _isDuplicate;

    /// <summary>
    /// These translated labels are set once in OnInitialized and are not refreshed afterwards.
    /// </summary>
    private string lblTitle { get; set; } = string.Empty;
    private string lblRenameTitle { get; set; } = string.Empty;
    private string lblName { get; set; } = string.Empty;
    private string lblCategory { get; set; } = string.Empty;
    private string lblCreate { get; set; } = string.Empty;
    private string lblCancel { get; set; } = string.Empty;
    private string lblNamePlaceholder { get; set; } = string.Empty;
    private string lblCategoryPlaceholder { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the task completion source to signal when the dialog is completed
    /// </summary>
    [Parameter] public TaskCompletionSource<object> TaskCompletionSource { get; set; } = null!;
    /// <summary>
    /// Gets or sets the dialog options
    /// </summary>
    [Parameter] public IModalOptions Options { get; set; } = null!;
    /// <summary>
    /// Gets or sets the modal wrapper instance
    /// </summary>
    [Parameter] public ModalWrapper Wrapper { get; set; } = null!;

    /// <summary>
    /// Gets or sets the message service
    /// </summary>
    [Inject] private MessageService MessageService { get; set; } = null!;

    /// <summary>
    /// Gets the filtered categories based on current input
    /// </summary>
    private List<string> _filteredCategories => _allCategories
        .Where(c => c.Contains(Category, StringComparison.OrdinalIgnoreCase))
        .Distinct()
        .OrderBy(c => c == "Custom" ? 0 : 1)
        .ThenBy(c => c)
        .ToList();

    /// <summary>
    /// Called when the component is initialized
    /// </summary>
    protected override void OnInitialized()
    {
        // With any other options type, the empty name, the "Custom" category and the empty name
        // sets stay as they are, so ValidateName reports that a name is required.
        if (Options is NewPresetDialogOptions args)
        {
            Name = args.DefaultName ?? string.Empty;
            Category = string.IsNullOrWhiteSpace(args.DefaultCategory) ? "Custom" : args.DefaultCategory;
            // "Custom" is always sorted first, then the rest alphabetically; for example Video,
            // Custom, Audio, Video becomes Custom, Audio, Video.
            _allCategories = args.Categories?
                .Distinct()
                .OrderBy(c => c == "Custom" ? 0 : 1)
                .ThenBy(c => c)
                .ToList() ?? new List<string>();
            // Null lists from the options become empty sets, so the Contains checks in
            // ValidateName and Create never meet null.
            _existingNames = new HashSet<string>(args.ExistingNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            _builtInNames = new HashSet<string>(args.BuiltInNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }

        // The rename flag only changes the title; the save path and the returned result are the
        // same as for a new preset.
        bool isRename = Options is NewPresetDialogOptions isRenameOptions && isRenameOptions.IsRename;
        lblRenameTitle = Translater.Instant("Dialog.NewPresetDialog.RenameTitle");
        lblTitle = isRename ? lblRenameTitle : Translater.Instant("Dialog.NewPresetDialog.Title");
        lblName = Translater.Instant("Dialog.NewPresetDialog.Name");
        lblCategory = Translater.Instant("Dialog.NewPresetDialog.Category");
        lblCreate = Translater.Instant("Buttons.Save");
        lblCancel = Translater.Instant("Buttons.Cancel");
        lblNamePlaceholder = Translater.Instant("Dialog.NewPresetDialog.NamePlaceholder");
        lblCategoryPlaceholder = Translater.Instant("Dialog.NewPresetDialog.CategoryPlaceholder");
        // Validating at once means a preset-filled name shows its error or duplicate warning on
        // first render, and an empty name starts with Save disabled.
        ValidateName();
    }

    /// <summary>
    /// Validates the current name
    /// </summary>
    private void ValidateName()
    {
        // Both flags are reset first, so only the current text decides the outcome.
        _nameError = string.Empty;
        _isDuplicate = false;

        if (string.IsNullOrWhiteSpace(Name))
        {
            _nameError = "Name is required";
            return;
        }

        // The checks below use the trimmed text, while Name keeps what was typed so the input is
        // not rewritten; " a " trims to "a", which fails the length rule.
        string trimmed = Name.Trim();

        if (trimmed.Length < 2)
        {
            _nameError = "Name must be at least 2 characters";
            return;
        }

        // Check for invalid file path characters
        char[] invalidChars = Path.GetInvalidFileNameChars();
        // Path.GetInvalidFileNameChars depends on the operating system and is short on Unix-like
        // systems, which is why the explicit check below follows.
        if (trimmed.IndexOfAny(invalidChars) >= 0)
        {
            _nameError = "Name contains invalid characters";
            return;
        }

        // Rejects ':', '\\' and '/' on every platform, whatever the OS list above contains.
        if (trimmed.Contains(':') || trimmed.Contains('\\') || trimmed.Contains("/"))
        {
            _nameError = "Name contains invalid characters";
            return;
        }

        // Built-in names are checked before existing names, so a name found in both sets shows the
        // blocking error and not the overwrite warning.
        if (_builtInNames.Contains(trimmed))
        {
            _nameError = "Cannot use a built-in preset name";
            return;
        }

        // Reached only when every blocking rule passes, so _isDuplicate is never set together with
        // _nameError.
        if (_existingNames.Contains(trimmed))
        {
            _isDuplicate = true;
        }
    }

    private void OnNameChanged(ChangeEventArgs e)
    {
        // A null event value becomes an empty string, which ValidateName then reports as required.
        Name = e.Value?.ToString() ?? string.Empty;
        ValidateName();
    }

    private void ShowDropdown()
    {
        _isDropdownOpen = true;
    }

    /// <summary>
    /// Closing is delayed by 150 ms so that a click on a dropdown item can still reach
    /// SelectCategory before the list leaves the render tree.
    /// </summary>
    private async Task OnCategoryBlur()
    {
        await Task.Delay(150);
        _isDropdownOpen = false;
        // Called explicitly because the flag changes after the await, and the render after the
        // handler's first await has already happened.
        StateHasChanged();
    }

    private void SelectCategory(string category)
    {
        // The picked text replaces whatever was typed, which also widens the filter back to that
        // category's matches.
        Category = category;
        _isDropdownOpen = false;
    }

    /// <summary>
    /// Empty on purpose; it only gives each dropdown item an onmousedown callback.
    /// </summary>
    private void PreventBlur()
    {
    }

    private async Task Create()
    {
        // Returns without an error message; the Save button is normally disabled already in this
        // state because ValidateName has set _nameError.
        if (string.IsNullOrWhiteSpace(Name))
            return;

        string trimmed = Name.Trim();

        // Prevent saving with a built-in name
        if (_builtInNames.Contains(trimmed))
        {
            // Checked again here without relying on _nameError; setting the error also disables
            // Save on the next render.
            _nameError = "Cannot use a built-in preset name";
            return;
        }

        // If duplicate, ask for confirmation before overwriting
        if (_isDuplicate)
        {
            string title = Translater.Instant("Messages.ClearCompletedConfirmTitle");
            string message = string.Format(
                "A preset named '{0}' already exists. Do you want to overwrite it?",
                trimmed);
            // If the user declines, the dialog stays open and the task is not completed.
            var result = await MessageService.Confirm(title, message, true);
            if (!result)
                return;
        }

        // An empty or whitespace category falls back to "Custom", and both values are trimmed, so
        // "  Drums " is saved as "Drums".
        var resultObj = new NewPresetResult(
            trimmed,
            string.IsNullOrWhiteSpace(Category) ? "Custom" : Category.Trim(),
            _isDuplicate);
        // TrySetResult completes the task only once; later calls from Create, Close or Cancel
        // leave the first outcome in place.
        TaskCompletionSource.TrySetResult(resultObj);
    }

    /// <inheritdoc />
    public void Close() => TaskCompletionSource.TrySetResult(null!);
    /// <inheritdoc />
    public void Cancel() => TaskCompletionSource.TrySetCanceled();

    /// <summary>
    /// A click anywhere on the dimmed overlay counts as cancel; clicks inside the content do not
    /// get here because they stop propagating.
    /// </summary>
    private void OnOverlayClick() => Cancel();

    /// <summary>
    /// Renders the dialog
    /// </summary>
    /// <param name="builder">the render tree builder</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants so Blazor can diff frames between renders; the loop
        // reuses 71 to 76 for each item, which it allows.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOverlayClick));
        // The scope attribute is added to each element so the component's scoped stylesheet
        // selectors match it.
        builder.AddAttribute(3, CssScope);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-content");
        // Without stopping propagation, any click in the dialog body would bubble up to the
        // overlay and cancel the dialog.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        builder.AddAttribute(7, CssScope);

        // header
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-header");
        builder.AddAttribute(10, CssScope);
        builder.OpenElement(11, "h3");
        builder.AddAttribute(12, "class", "modal-title");
        builder.AddAttribute(13, CssScope);
        builder.AddContent(14, lblTitle);
        builder.CloseElement();
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "modal-close");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(19, CssScope);
        builder.AddContent(20, "×");
        builder.CloseElement();
        builder.CloseElement();

        // body
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "modal-body");
        builder.AddAttribute(23, CssScope);
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "dialog-form");
        builder.AddAttribute(26, CssScope);

        // name
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "form-group");
        builder.AddAttribute(29, CssScope);
        builder.OpenElement(30, "label");
        builder.AddAttribute(31, "class", "form-label");
        builder.AddAttribute(32, CssScope);
        builder.AddContent(33, lblName);
        builder.CloseElement();
        builder.OpenElement(34, "input");
        builder.AddAttribute(35, "type", "text");
        builder.AddAttribute(36, "class", "form-control");
        builder.AddAttribute(37, "value", Name);
        // Uses oninput rather than onchange so validation and the warning update on each
        // keystroke.
        builder.AddAttribute(38, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnNameChanged));
        builder.AddAttribute(39, "placeholder", lblNamePlaceholder);
        builder.AddAttribute(40, CssScope);
        builder.CloseElement();
        // Errors take priority over the duplicate warning; the two flags are never set together
        // anyway.
        if (!string.IsNullOrEmpty(_nameError))
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "form-error");
            builder.AddAttribute(43, CssScope);
            builder.AddContent(44, _nameError);
            builder.CloseElement();
        }
        else if (_isDuplicate)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "form-warning");
            builder.AddAttribute(47, CssScope);
            builder.AddContent(48, "A preset with this name already exists. Click Save to overwrite.");
            builder.CloseElement();
        }
        builder.CloseElement();

        // category
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "form-group");
        builder.AddAttribute(51, CssScope);
        builder.OpenElement(52, "label");
        builder.AddAttribute(53, "class", "form-label");
        builder.AddAttribute(54, CssScope);
        builder.AddContent(55, lblCategory);
        builder.CloseElement();
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "combobox-container");
        builder.AddAttribute(58, CssScope);
        builder.OpenElement(59, "input");
        builder.AddAttribute(60, "type", "text");
        builder.AddAttribute(61, "class", "form-control combobox-input");
        builder.AddAttribute(62, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, ShowDropdown));
        builder.AddAttribute(63, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnCategoryBlur));
        builder.AddAttribute(64, "placeholder", lblCategoryPlaceholder);
        // Together with CreateBinder and SetUpdatesAttributeName this is a manual two-way binding:
        // each keystroke writes Category, and the next render shows it.
        builder.AddAttribute(65, "value", BindConverter.FormatValue(Category));
        builder.AddAttribute(66, "oninput", EventCallback.Factory.CreateBinder(this, value => Category = value, Category));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(67, CssScope);
        builder.CloseElement();
        // String.Contains with an empty string is true, so an empty category lists all known
        // categories; typing "o" in Audio, Custom, Video still lists all three, with Custom first.
        if (_isDropdownOpen && _filteredCategories.Any())
        {
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "combobox-dropdown");
            builder.AddAttribute(70, CssScope);
            foreach (var cat in _filteredCategories)
            {
                builder.OpenElement(71, "div");
                // The highlight uses an exact, case-sensitive match, while the filter ignores
                // case, so "custom" filters to Custom without highlighting it.
                builder.AddAttribute(72, "class", "combobox-item " + (cat == Category ? "selected" : ""));
                builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCategory(cat)));
                builder.AddAttribute(74, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, PreventBlur));
                builder.AddAttribute(75, CssScope);
                builder.AddContent(76, cat);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // footer
        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "modal-footer");
        builder.AddAttribute(79, CssScope);
        builder.OpenElement(80, "button");
        builder.AddAttribute(81, "type", "button");
        builder.AddAttribute(82, "class", "btn btn-primary");
        builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
        // Only blocking errors disable Save; a duplicate name leaves it enabled so Create can ask
        // to overwrite.
        builder.AddAttribute(84, "disabled", !string.IsNullOrEmpty(_nameError));
        builder.AddAttribute(85, CssScope);
        builder.AddContent(86, lblCreate);
        builder.CloseElement();
        builder.OpenElement(87, "button");
        builder.AddAttribute(88, "type", "button");
        builder.AddAttribute(89, "class", "btn");
        // Cancel here, the header close button and the overlay all end the dialog the same way,
        // with a canceled task.
        builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(91, CssScope);
        builder.AddContent(92, lblCancel);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>
/// Options for the new preset dialog
/// </summary>
public class NewPresetDialogOptions : IModalOptions
{
    /// <summary>
    /// Gets or sets the default name for the preset
    /// </summary>
    public string? DefaultName { get; set; }
    
    /// <summary>
    /// Gets or sets the default category for the preset
    /// </summary>
    public string? DefaultCategory { get; set; }
    
    /// <summary>
    /// Gets or sets the available categories for dropdown
    /// </summary>
    public IEnumerable<string>? Categories { get; set; }

    /// <summary>
    /// Gets or sets the existing preset names to validate against
    /// </summary>
    public IEnumerable<string>? ExistingNames { get; set; }

    /// <summary>
    /// Gets or sets the built-in preset names that cannot be overwritten
    /// </summary>
    public IEnumerable<string>? BuiltInNames { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this dialog is a rename operation
    /// </summary>
    public bool IsRename { get; set; }

    /// <summary>
    /// Gets or sets the user-owned preset Uid for rename operations.
    /// </summary>
    public Guid? RenameTargetUid { get; set; }
}

/// <summary>
/// The dialog result
/// </summary>
/// <param name="Name">the preset name</param>
/// <param name="Category">the preset category</param>
/// <param name="Overwrite">whether this is an overwrite of an existing preset</param>
public record NewPresetResult(string Name, string Category, bool Overwrite = false);
