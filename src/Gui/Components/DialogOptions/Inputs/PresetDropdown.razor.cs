/*
 * A generic Blazor dropdown that lists the presets PresetService holds for one MediaType and lets
 * the user select, save, rename, export, import or delete them. Every change goes through
 * PresetService and is followed by LoadPresets, which replaces _allPresets so the menu and the
 * name lists handed to NewPresetDialog reflect the stored set. A chosen preset is pushed to the
 * parent first through ActivePresetChanged, which pairs with ActivePreset for two-way binding,
 * then through OnPresetSelected. The settings to store come from the parent through
 * GetCurrentFormSettings, with a new TData as the fallback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PelreZo.Flux.Gui.Components.Dialogs;
using PelreZo.Flux.Gui.Services;
using PelreZo.Flux.Helpers;
using PelreZo.Flux.Models;
using PelreZo.Flux.Services;

namespace PelreZo.Flux.Gui.Components.DialogOptions.Inputs;

public partial class PresetDropdown<TData> : ComponentBase where TData : class, new()
{
    /// <summary>
    /// Scopes every PresetService call here, so the list, deletes, saves and imports all act on
    /// this media type's presets.
    /// </summary>
    [Parameter] public MediaType MediaType { get; set; }
    [Parameter] public Preset<TData>? ActivePreset { get; set; }
    [Parameter] public EventCallback<Preset<TData>?> ActivePresetChanged { get; set; }
    [Parameter] public EventCallback<Preset<TData>?> OnPresetSelected { get; set; }
    /// <summary>
    /// When null, saves store a blank new TData(), and renames fall back to it only if the preset
    /// is no longer in _allPresets.
    /// </summary>
    [Parameter] public Func<TData>? GetCurrentFormSettings { get; set; }

    [Inject] private IJSRuntime JSRuntime { get; set; }
    [Inject] private PresetService PresetService { get; set; }
    [Inject] private IModalService ModalService { get; set; }
    [Inject] private IFileDialogService FileDialogService { get; set; }
    [Inject] private MessageService MessageService { get; set; }

    private ElementReference _containerRef;
    private bool _isOpen;
    private bool _isPositioned;
    private string _menuStyle = string.Empty;
    /// <summary>
    /// Snapshot of the stored presets, valid only until the next service call; each mutating method
    /// reloads it afterwards.
    /// </summary>
    private List<Preset<TData>> _allPresets = new();

    private string lblPreset, lblSelectPreset, lblSaveCurrentSettings, lblRename, lblExport, lblDelete, lblImport;

    /// <summary>
    /// Recomputed from the current snapshot on every access, so they follow each LoadPresets.
    /// </summary>
    private IEnumerable<Preset<TData>> _customPresets => _allPresets.Where(p => p.IsCustom);
    private IEnumerable<Preset<TData>> _standardPresets => _allPresets.Where(p => !p.IsCustom);

    /// <summary>
    /// Presets grouped by category, with presets without a category in "Custom".
    /// The Custom group comes first, the other groups follow alphabetically.
    /// </summary>
    private IEnumerable<IGrouping<string, Preset<TData>>> GroupedPresets => _allPresets
        .GroupBy(p => string.IsNullOrWhiteSpace(p.Category) ? "Custom" : p.Category!)
        .OrderBy(g => g.Key == "Custom" ? 0 : 1)
        .ThenBy(g => g.Key);

    /// <summary>
    /// Labels and the preset list are read once here, when the component is first initialized.
    /// </summary>
    protected override void OnInitialized()
    {
        lblPreset = Translater.Instant("Labels.Preset");
        lblSelectPreset = Translater.Instant("Labels.SelectPreset");
        lblSaveCurrentSettings = Translater.Instant("Labels.SaveCurrentSettings");
        lblRename = Translater.Instant("Button.Rename");
        lblDelete = Translater.Instant("Button.Delete");
        lblExport = Translater.Instant("Button.Export");
        lblImport = Translater.Instant("Button.Import");

        LoadPresets();
    }

    private void LoadPresets()
    {
        _allPresets = PresetService.GetAll<TData>(MediaType).ToList();
    }

    /// <summary>
    /// Has no await, so it completes synchronously and only flips the open state.
    /// </summary>
    private async Task ToggleDropdown()
    {
        _isOpen = !_isOpen;
    }

    /// <summary>
    /// The local value is set before the callbacks, so this component shows the new choice even if
    /// the parent does not bind it back.
    /// </summary>
    private async Task SelectPreset(Preset<TData> preset)
    {
        ActivePreset = preset;
        await ActivePresetChanged.InvokeAsync(preset);
        await OnPresetSelected.InvokeAsync(preset);
        // The menu closes after a choice; saving or importing also selects, with the menu already shut.
        _isOpen = false;
    }


    private async Task StartRename(Preset<TData> preset)
    {
        _isOpen = false;
        _isPositioned = false;

        // Distinct non-blank categories with "Custom" first, then the rest sorted; for categories
        // Video and Audio the list becomes Custom, Audio, Video once "Custom" is inserted.
        var allCategories = _allPresets
            .Where(p => !string.IsNullOrWhiteSpace(p.Category))
            .Select(p => p.Category!)
            .Distinct()
            .OrderBy(c => c == "Custom" ? 0 : 1)
            .ThenBy(c => c)
            .ToList();

        if (!allCategories.Contains("Custom"))
            allCategories.Insert(0, "Custom");

        var options = new NewPresetDialogOptions
        {
            DefaultName = preset.Name,
            DefaultCategory = preset.Category ?? "Custom",
            Categories = allCategories,
            ExistingNames = _allPresets.Where(p => p.IsCustom && p.Uid != preset.Uid).Select(p => p.Name).Distinct().ToList(),
            BuiltInNames = _allPresets.Where(p => !p.IsCustom).Select(p => p.Name).Distinct().ToList(),
            IsRename = true
        };

        var result = await ModalService.ShowModal<NewPresetDialog, NewPresetResult>(options);
        // A cancelled or failed dialog leaves everything unchanged.
        if (result.IsFailed || result.Value == null)
            return;

        if (result.Value.Overwrite)
        {
            // Only another custom preset with the same name, ignoring case, is removed; the
            // renamed preset itself is excluded by Uid.
            var existing = _allPresets.FirstOrDefault(p => p.IsCustom && p.Name.Equals(result.Value.Name, StringComparison.OrdinalIgnoreCase) && p.Uid != preset.Uid);
            if (existing != null)
                PresetService.Delete(MediaType, existing.Uid);
        }

        // A case-insensitive match means the same preset under the same name, so it keeps its Uid
        // and is saved with the name as typed, which may differ in case, and its category.
        if (preset.Name.Equals(result.Value.Name, StringComparison.OrdinalIgnoreCase))
        {
            var existing = _allPresets.FirstOrDefault(p => p.Uid == preset.Uid);
            // Data comes from the snapshot copy, so the stored settings survive the rename; the
            // form settings are used only if that copy is gone.
            var updated = PresetService.Save(MediaType, preset.Uid, result.Value.Name, existing?.Data ?? GetCurrentFormSettings?.Invoke() ?? new TData(), result.Value.Category);
            LoadPresets();
            // The parent is told only when the renamed preset was the active one.
            if (ActivePreset?.Uid == preset.Uid)
                await SelectPreset(updated);
        }
        else
        {
            // Renamed — delete the old preset and create a new one
            var originalData = _allPresets.FirstOrDefault(p => p.Uid == preset.Uid);
            // Data was captured above because the old entry is deleted before the new one is
            // created.
            PresetService.Delete(MediaType, preset.Uid);
            var newPreset = PresetService.Create(MediaType, result.Value.Name, originalData?.Data ?? GetCurrentFormSettings?.Invoke() ?? new TData(), result.Value.Category);
            LoadPresets();
            if (ActivePreset?.Uid == preset.Uid)
                await SelectPreset(newPreset);
        }
    }

    private async Task ExportPreset(Preset<TData> preset)
    {
        var json = PresetService.Export(preset);
        var defaultDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // The preset name is used unchanged as the file name, so a preset called Fast suggests
        // Fast.json.
        var defaultName = preset.Name + ".json";

        var path = await FileDialogService.ShowSaveFileDialogAsync("Export Preset", defaultName, defaultDir, new[] { ("JSON files", new[] { ".json" }) });
        // A blank path means the dialog was cancelled and nothing is written.
        if (string.IsNullOrWhiteSpace(path)) return;

        // Replaces any file already at the chosen path.
        await File.WriteAllTextAsync(path, json);
    }

    /// <summary>
    /// Reads an exported preset file and selects the preset made from it
    /// </summary>
    private async Task ImportPreset()
    {
        _isOpen = false;
        var files = await FileDialogService.ShowOpenFileDialogAsync(lblImport, false,
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ("JSON files", new[] { "*.json" }));
        // An empty array means the dialog was cancelled; with multi-select off, only files[0] is
        // read.
        if (files.Length == 0)
            return;

        // The list is reloaded before selecting so the imported preset appears in the menu.
        var imported = PresetService.Import<TData>(MediaType, await File.ReadAllTextAsync(files[0]));
        LoadPresets();
        await SelectPreset(imported);
    }

    private async Task ConfirmDelete(Preset<TData> preset)
    {
        var title = Translater.Instant("Messages.DeletePresetConfirmTitle");
        var message = string.Format(Translater.Instant("Messages.DeletePresetConfirmMessage"), preset.Name);
        if (!await MessageService.Confirm(title, message, true))
            return;

        PresetService.Delete(MediaType, preset.Uid);

        // If we just deleted the active preset, fall back to the first standard one
        if (ActivePreset?.Uid == preset.Uid)
        {
            // This reads the snapshot taken before the delete; with no standard preset,
            // ActivePreset and the parent are left as they were, and OnPresetSelected is not
            // raised here.
            var firstStandard = _standardPresets.FirstOrDefault();
            if (firstStandard != null)
            {
                ActivePreset = firstStandard;
                await ActivePresetChanged.InvokeAsync(firstStandard);
            }
        }

        LoadPresets();
    }

    private async Task OpenSaveModal()
    {
        _isOpen = false;
        _isPositioned = false;

        var allCategories = _allPresets
            .Where(p => !string.IsNullOrWhiteSpace(p.Category))
            .Select(p => p.Category!)
            .Distinct()
            .OrderBy(c => c == "Custom" ? 0 : 1)
            .ThenBy(c => c)
            .ToList();

        if (!allCategories.Contains("Custom"))
            allCategories.Insert(0, "Custom");

        var options = new NewPresetDialogOptions
        {
            DefaultName = ActivePreset?.IsCustom == true ? ActivePreset.Name : "My Custom Preset",
            DefaultCategory = ActivePreset?.Category ?? "Custom",
            Categories = allCategories,
            ExistingNames = _allPresets.Where(p => p.IsCustom && p.Uid != (ActivePreset?.Uid ?? Guid.Empty)).Select(p => p.Name).Distinct().ToList(),
            BuiltInNames = _allPresets.Where(p => !p.IsCustom).Select(p => p.Name).Distinct().ToList()
        };

        var result = await ModalService.ShowModal<NewPresetDialog, NewPresetResult>(options);
        if (result.IsFailed || result.Value == null)
            return;

        if (result.Value.Overwrite)
        {
            // Remove the existing one with the same name before saving
            var existing = _allPresets.FirstOrDefault(p => p.IsCustom && p.Name.Equals(result.Value.Name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                PresetService.Delete(MediaType, existing.Uid);
        }

        await SavePresetAsync(result.Value);
    }

    private async Task SavePresetAsync(NewPresetResult presetResult)
    {
        if (string.IsNullOrWhiteSpace(presetResult.Name))
            return;

        // Settings are read after the dialog closes, so they reflect the form at the moment of
        // saving.
        var data = GetCurrentFormSettings?.Invoke() ?? new TData();

        Preset<TData> saved;
        // Example: with active custom preset Fast, typing fast updates it under its Uid; typing
        // Faster creates a new preset and leaves Fast in place.
        if (ActivePreset?.IsCustom == true && ActivePreset.Name.Equals(presetResult.Name, StringComparison.OrdinalIgnoreCase))
        {
            // Update existing preset in place
            saved = PresetService.Save(MediaType, ActivePreset.Uid, presetResult.Name, data, presetResult.Category);
        }
        else
        {
            // Create new one
            saved = PresetService.Create(MediaType, presetResult.Name, data, presetResult.Category);
        }

        LoadPresets();
        // Selecting the saved preset notifies the parent and closes the menu.
        await SelectPreset(saved);
    }
}
