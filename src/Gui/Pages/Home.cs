namespace PelreZo.Flux.Gui.Pages;

/// <summary>
/// The start address: opens the page visited last, or the first page of the rail
/// </summary>
[Route("/")]
public class Home : ComponentBase
{
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;

    protected override void OnInitialized()
        => NavigationManager.NavigateTo(SettingsService.Get().LastPage?.EmptyAsNull() ?? "/images", replace: true);
}
