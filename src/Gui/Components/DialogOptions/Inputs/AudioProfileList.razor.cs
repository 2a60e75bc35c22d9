/*
 * Renders an editable list of audio profiles as cards, each showing its languages, codec and
 * either channel and normalization details or a pass-through note. Add, duplicate and edit open
 * the AudioProfileEditor through the modal service and change the list only when the modal returns
 * a profile; delete and clear act at once. Every change mutates the Value list in place, raises
 * ValueChanged with that same list and then re-renders. Drag reordering comes from a JavaScript
 * module loaded after the first render, which is handed a .NET reference so it can call
 * OnMoveProfile; DisposeAsync tears that module down again.
 */
using PelreZo.Flux.Gui.Services;
using PelreZo.Flux.Helpers;
using PelreZo.Flux.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PelreZo.Flux.Gui.Components.Dialogs;

namespace PelreZo.Flux.Gui.Components.DialogOptions.Inputs;

/// <summary>
/// Component for managing a list of audio profiles with drag-drop reordering
/// </summary>
public class AudioProfileList : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime jsRuntime { get; set; } = null!;
    [Inject] private IModalService ModalService { get; set; } = null!;
    
    [Parameter]
    public List<AudioProfile> Value { get; set; } = null!;
    
    [Parameter]
    public EventCallback<List<AudioProfile>> ValueChanged { get; set; }
    
    [Parameter]
    public bool Visible { get; set; } = true;
    
    private ElementReference containerElement;
    /// <summary>
    /// Captured from the items container while rendering; this is the element handed to the JS
    /// module for drag-drop setup and teardown.
    /// </summary>
    private ElementReference listElement;
    /// <summary>
    /// Stays null if the import fails, which also makes DisposeAsync skip teardown.
    /// </summary>
    private IJSObjectReference? jsModule;
    
    // Localized strings
    private string lblAddProfile = string.Empty;
    private string lblClearAll = string.Empty;
    private string lblNoProfiles = string.Empty;
    private string lblChannels = string.Empty;
    private string lblNormalization = string.Empty;
    private string lblPassThrough = string.Empty;
    private string lblDuplicate = string.Empty;
    private string lblEdit = string.Empty;
    private string lblDelete = string.Empty;
    private string lblDragToReorder = string.Empty;
    
    /// <summary>
    /// Labels are resolved once here. A null Value is replaced with an empty list locally, without
    /// raising ValueChanged, so rendering and the handlers always have a list to work on.
    /// </summary>
    protected override void OnInitialized()
    {
        lblAddProfile = Translater.Instant("Dialog.VideoConversion.AudioProfiles.AddProfile");
        lblClearAll = Translater.Instant("Dialog.VideoConversion.AudioProfiles.ClearAll");
        lblNoProfiles = Translater.Instant("Dialog.VideoConversion.AudioProfiles.NoProfiles");
        lblChannels = Translater.Instant("Dialog.VideoConversion.AudioProfiles.Channels");
        lblNormalization = Translater.Instant("Dialog.VideoConversion.AudioProfiles.Normalization");
        lblPassThrough = Translater.Instant("Dialog.VideoConversion.AudioProfiles.PassThrough");
        lblDuplicate = Translater.Instant("Dialog.VideoConversion.AudioProfiles.Duplicate");
        lblEdit = Translater.Instant("Dialog.VideoConversion.AudioProfiles.Edit");
        lblDelete = Translater.Instant("Dialog.VideoConversion.AudioProfiles.Delete");
        lblDragToReorder = Translater.Instant("Dialog.VideoConversion.AudioProfiles.DragToReorder");
        
        if (Value == null)
            Value = new List<AudioProfile>();
    }
    
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The module is imported and drag-drop wired only after the first render, once listElement
        // has been captured; any failure is swallowed, leaving the list usable without drag
        // reordering.
        if (firstRender)
        {
            try
            {
                jsModule = await jsRuntime.InvokeAsync<IJSObjectReference>(
                    "import", "./Gui/Components/DialogOptions/Inputs/AudioProfileList.razor.js");
                
                // The DotNetObjectReference lets the script call back into the JSInvokable
                // OnMoveProfile on this instance.
                await jsModule.InvokeVoidAsync("initDragDrop", listElement,
                    DotNetObjectReference.Create(this));
            }
            catch
            {
                // Ignore JS module load failures
            }
        }
    }
    
    /// <summary>
    /// Both indices must be valid positions in the current list, otherwise the call is ignored.
    /// Example: [A, B, C] with oldIndex 0 and newIndex 2 removes A to give [B, C], then inserts at
    /// 2 to give [B, C, A].
    /// </summary>
    [JSInvokable]
    public async Task OnMoveProfile(int oldIndex, int newIndex)
    {
        if (Value == null || oldIndex < 0 || newIndex < 0 || oldIndex >= Value.Count || newIndex >= Value.Count)
            return;

        var item = Value[oldIndex];
        Value.RemoveAt(oldIndex);
        Value.Insert(newIndex, item);
        
        await ValueChanged.InvokeAsync(Value);
        StateHasChanged();
    }
    
    /// <summary>
    /// A blank profile is edited; it is appended only if the modal succeeds with a non-null
    /// profile, so cancelling leaves the list and the parent untouched.
    /// </summary>
    private async Task AddProfile()
    {
        // Open editor with new profile
        var newProfile = new AudioProfile();
        var options = new AudioProfileEditorOptions { Profile = newProfile };

        var result = await ModalService.ShowModal<AudioProfileEditor, AudioProfile>(options);
        
        if (result.IsFailed || result.Value == null)
            return;
        
        if (Value == null)
            Value = new List<AudioProfile>();
        
        Value.Add(result.Value);
        await ValueChanged.InvokeAsync(Value);
        StateHasChanged();
    }
    
    private async Task DuplicateProfile(AudioProfile profile)
    {
        // Create a clone with a new ID
        var clonedProfile = profile.Clone();
        clonedProfile.Id = Guid.NewGuid().ToString();
        
        // Open editor with cloned profile
        var options = new AudioProfileEditorOptions { Profile = clonedProfile };

        var result = await ModalService.ShowModal<AudioProfileEditor, AudioProfile>(options);
        
        if (result.IsFailed || result.Value == null)
            return;
        
        if (Value == null)
            Value = new List<AudioProfile>();
        
        // Insert the duplicated profile after the original
        var index = Value.IndexOf(profile);
        // Example: duplicating A in [A, B] gives [A, A', B]; if the original is no longer found in
        // the list, for example because it was removed while the modal was open, the copy is
        // appended instead.
        if (index >= 0)
            Value.Insert(index + 1, result.Value);
        else
            Value.Add(result.Value);
        
        await ValueChanged.InvokeAsync(Value);
        StateHasChanged();
    }
    
    /// <summary>
    /// Editing a clone means a cancelled modal leaves the profile in the list exactly as it was.
    /// </summary>
    private async Task EditProfile(AudioProfile profile)
    {
        // Create a clone for editing (preserves ID)
        var profileToEdit = profile.Clone();
        
        var options = new AudioProfileEditorOptions { Profile = profileToEdit };

        var result = await ModalService.ShowModal<AudioProfileEditor, AudioProfile>(options);
        
        if (result.IsFailed || result.Value == null)
            return;
        
        // The result replaces the original at its current position; if the original can no longer
        // be found in Value, the edit is dropped and ValueChanged is not raised.
        var index = Value?.IndexOf(profile) ?? -1;
        if (index >= 0 && Value != null)
        {
            Value[index] = result.Value;
            await ValueChanged.InvokeAsync(Value);
            StateHasChanged();
        }
    }
    
    private async Task DeleteProfile(AudioProfile profile)
    {
        if (Value == null)
            return;
            
        // List.Remove does nothing when the profile is absent, but ValueChanged is still raised
        // afterwards.
        Value.Remove(profile);
        await ValueChanged.InvokeAsync(Value);
        StateHasChanged();
    }
    
    private async Task ClearAll()
    {
        // Returns early on an empty list so the parent is not notified of a change that did not
        // happen.
        if (Value == null || !Value.Any())
            return;
        
        Value.Clear();
        await ValueChanged.InvokeAsync(Value);
        StateHasChanged();
    }
    
    /// <summary>
    /// Null or empty Languages show the translated any-language label; otherwise the codes are
    /// joined, so ["eng", "fre"] shows as "eng, fre".
    /// </summary>
    private string GetLanguagesSummary(AudioProfile profile)
    {
        if (profile.Languages == null || !profile.Languages.Any())
            return Translater.Instant("Dialog.VideoConversion.AudioProfiles.AnyLanguage");
        
        return string.Join(", ", profile.Languages);
    }
    
    public async ValueTask DisposeAsync()
    {
        if (jsModule != null)
        {
            try
            {
                // Drag-drop listeners are removed from the list element before the module itself
                // is disposed; errors from either call are swallowed so disposal does not throw.
                await jsModule.InvokeVoidAsync("destroyDragDrop", listElement);
                await jsModule.DisposeAsync();
            }
            catch
            {
                // Ignore cleanup errors
            }
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Visible false only adds the hidden class; the list is still rendered and keeps its
        // state.
        builder.AddAttribute(1, "class", "audio-profile-list  " + (Visible ? "" : "hidden"));

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "audio-profile-list__items");
        builder.AddElementReferenceCapture(4, reference => listElement = reference);
        if (Value != null && Value.Any())
        {
            for (int i = 0; i < Value.Count; i++)
                RenderProfileCard(builder, i, Value[i]);
        }
        else
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "audio-profile-list__empty");
            builder.AddContent(7, lblNoProfiles);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "audio-profile-list__add-btn");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddProfile));
        builder.AddMarkupContent(12, "<i class=\"fas fa-plus\"></i>\n        ");
        builder.OpenElement(13, "span");
        builder.AddContent(14, lblAddProfile);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders a single profile card
    /// </summary>
    private void RenderProfileCard(RenderTreeBuilder builder, int index, AudioProfile profile)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "audio-profile-card");
        // Carries the card's position in Value, the same kind of index OnMoveProfile receives.
        builder.AddAttribute(102, "data-index", index);

        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "audio-profile-card__drag-handle");
        builder.AddAttribute(105, "title", lblDragToReorder);
        builder.AddMarkupContent(106, "<i class=\"fas fa-grip-vertical\"></i>");
        builder.CloseElement();

        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "audio-profile-card__content");
        // Clicking the card body opens the editor; the action buttons sit in a sibling container,
        // so their clicks do not also trigger this edit.
        builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditProfile(profile)));

        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "audio-profile-card__title-row");
        builder.OpenElement(112, "span");
        builder.AddAttribute(113, "class", "audio-profile-card__name");
        builder.AddContent(114, GetLanguagesSummary(profile));
        builder.CloseElement();
        builder.OpenElement(115, "span");
        builder.AddAttribute(116, "class", "audio-profile-card__badge");
        // The codec is shown uppercased, so "aac" appears as "AAC".
        builder.AddContent(117, profile.Codec.ToUpper());
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "audio-profile-card__details");
        // A codec of "copy", in any letter case, means pass-through, so channel and normalization
        // details are replaced by the pass-through label.
        if (!profile.Codec.Equals("copy", StringComparison.OrdinalIgnoreCase))
        {
            builder.OpenElement(120, "span");
            builder.AddAttribute(121, "class", "audio-profile-card__detail");
            builder.OpenElement(122, "strong");
            builder.AddContent(123, lblChannels);
            builder.AddContent(124, ":");
            builder.CloseElement();
            builder.AddContent(125, " ");
            builder.AddContent(126, profile.ChannelLayout);
            builder.CloseElement();

            // The divider and normalization detail appear only when NormalizationMode is not
            // blank.
            if (!string.IsNullOrWhiteSpace(profile.NormalizationMode))
            {
                builder.AddMarkupContent(127, "<span class=\"audio-profile-card__detail-divider\">•</span>\n");
                builder.OpenElement(128, "span");
                builder.AddAttribute(129, "class", "audio-profile-card__detail");
                builder.OpenElement(130, "strong");
                builder.AddContent(131, lblNormalization);
                builder.AddContent(132, ":");
                builder.CloseElement();
                builder.AddContent(133, " ");
                builder.AddContent(134, profile.NormalizationMode);
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(135, "span");
            builder.AddAttribute(136, "class", "audio-profile-card__detail");
            builder.AddContent(137, lblPassThrough);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(138, "div");
        builder.AddAttribute(139, "class", "audio-profile-card__actions");
        // The three buttons start at sequences 140, 150 and 160, each inside its own region.
        RenderActionButton(builder, 140, "audio-profile-card__action-btn",
            () => DuplicateProfile(profile), lblDuplicate, "fa-clone");
        RenderActionButton(builder, 150, "audio-profile-card__action-btn audio-profile-card__action-btn--edit",
            () => EditProfile(profile), lblEdit, "fa-edit");
        RenderActionButton(builder, 160, "audio-profile-card__action-btn audio-profile-card__action-btn--delete",
            () => DeleteProfile(profile), lblDelete, "fa-times");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders an icon button for a profile card
    /// </summary>
    private void RenderActionButton(RenderTreeBuilder builder, int sequence, string cssClass,
        Func<Task> onClick, string title, string icon)
    {
        // Opening a region at the caller's sequence gives the button its own numbering from 0, so
        // the helper can be called several times within one card without clashing sequence
        // numbers.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(4, "title", title);
        builder.AddMarkupContent(5, "<i class=\"fas " + icon + "\"></i>");
        builder.CloseElement();
        builder.CloseRegion();
    }
}
