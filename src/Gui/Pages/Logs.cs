/*
 * Renders the shared logger's last 500 entries as one div per line. Each line gets a
 * log-<severity> class, for example log-warning, so levels can be styled apart. Creating the page
 * records /logs as the last page.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace PelreZo.Flux.Gui.Pages;

/// <summary>
/// The tail of the program's log, with time and severity
/// </summary>
[Route("/logs")]
public class Logs : ComponentBase
{
    [Inject] private ILogger Logger { get; set; } = null!;

    protected override void OnInitialized() => SettingsService.SetLastPage("/logs");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "log-view");
        // The tail is read only while rendering, so newer entries appear only on a later render.
        foreach (var message in Logger.GetTail(500))
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "log-line log-" + message.Severity.ToString().ToLowerInvariant());
            builder.AddContent(4, $"{message.Timestamp:yyyy-MM-dd HH:mm:ss} [{message.Severity}] {message.Message}");
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
