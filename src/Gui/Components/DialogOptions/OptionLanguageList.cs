/*
 * Shows a header and a TagInput for a list of language codes. The sorted three-letter codes of the
 * runtime's neutral cultures are offered as suggestions. Each change replaces the list and is
 * reported through ValueChanged.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components.Rendering;
using PelreZo.Flux.Gui.Components.DialogOptions.Inputs;

namespace PelreZo.Flux.Gui.Components.DialogOptions;

/// <summary>
/// A titled list of language codes, typed as tags with the ISO 639-2 codes as suggestions
/// </summary>
public class OptionLanguageList : ComponentBase
{
    /// <summary>
    /// Built once from CultureInfo. Names that are not exactly three letters are dropped,
    /// duplicates are removed and the rest is sorted.
    /// </summary>
    private static readonly string[] Languages = CultureInfo.GetCultures(CultureTypes.NeutralCultures)
        .Select(c => c.ThreeLetterISOLanguageName).Where(c => c.Length == 3).Distinct().Order().ToArray();

    [Parameter] public string Title { get; set; } = string.Empty;
    [Parameter] public string Icon { get; set; } = "fas fa-language";
    [Parameter] public List<string> Value { get; set; } = new();
    [Parameter] public EventCallback<List<string>> ValueChanged { get; set; }

    /// <summary>
    /// The list that TagInput hands over replaces Value outright; it is not merged into the old
    /// list.
    /// </summary>
    private async Task Changed(List<string> languages)
    {
        Value = languages;
        await ValueChanged.InvokeAsync(languages);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-option-group");
        builder.OpenRegion(2);
        OptionHeader.Render(builder, Icon, Title);
        builder.CloseRegion();
        builder.OpenComponent<TagInput<string>>(3);
        builder.AddComponentParameter(4, "Placeholder", "eng");
        builder.AddComponentParameter(5, "Value", Value);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<List<string>>(this, Changed));
        // Array covariance lets the string array pass as IEnumerable<object> without copying.
        builder.AddComponentParameter(7, "AvailableSuggestions", (IEnumerable<object>)Languages);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
