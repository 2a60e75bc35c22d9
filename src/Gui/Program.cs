/*
 * Starts the desktop app. Main builds a Photino Blazor host and calls AddServices to register its
 * singletons. It then resolves the services it needs, starts SSE and picks a translation language
 * from the saved settings. Next it hands the native window to the file dialog and window services,
 * sets the title and icon per OS, sizes the window from the primary screen and runs.
 * Translater.Init and the window setup happen before app.Run, so they are ready when the UI first
 * renders.
 */
using PelreZo.Flux.Gui.Pages;
using PelreZo.Flux.Gui.Services;
using PelreZo.Flux.Helpers;
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Processors.PelreZo;
using PelreZo.Flux.Processors.Local;
using PelreZo.Flux.Services;
using PelreZo.Flux.Services.Remote;
using Microsoft.Extensions.DependencyInjection;
using Photino.Blazor;

namespace PelreZo.Flux.Gui;

/// <summary>
/// Program class
/// </summary>
public class Program
{
    /// <summary>
    /// This value is only used on Windows, where it is passed to SetNotificationRegistrationId.
    /// </summary>
    private const string AppRegistrationId = "0e808441-9d60-4259-b6eb-5fcd2fd0098d"; // Set a unique ID for your app
    
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    /// <param name="args">Command-line arguments.</param>
    [STAThread]
    public static void Main(string[] args)
    {
        var appBuilder = PhotinoBlazorAppBuilder.CreateDefault(args);
        appBuilder.RootComponents.Add<App>("app");
        AddServices(appBuilder.Services);
        
        var app = appBuilder.Build();

        // Resolving these singletons here makes the container build them at startup rather than on
        // first use.
        var settingsService = app.Services.GetRequiredService<SettingsService>();
        var sseService = app.Services.GetRequiredService<SseService>();
        var localAudioProcessor = app.Services.GetRequiredService<LocalAudioProcessor>();
        var localImageProcessor = app.Services.GetRequiredService<LocalImageProcessor>();
        var localVideoProcessor = app.Services.GetRequiredService<LocalVideoProcessor>();
        var pelreZoAudioProcessor = app.Services.GetRequiredService<PelreZoAudioProcessor>();
        var pelreZoImageProcessor = app.Services.GetRequiredService<PelreZoImageProcessor>();
        var pelreZoVideoProcessor = app.Services.GetRequiredService<PelreZoVideoProcessor>();
        var logger = app.Services.GetRequiredService<ILogger>();
        logger.ILog("Initializing...");
        
        sseService.Start();
        var settings = settingsService.Load();
        // A null Language becomes "en". If EmptyAsNull yields null, the result is also "en".
        var lang = (settings.Language ?? "en").EmptyAsNull() ?? "en";
            
        var language = EmbeddedResourceReader.GetLanguage(lang);
        // If no text comes back for the chosen code, the English resource is loaded instead.
        if (string.IsNullOrWhiteSpace(language))
            language = EmbeddedResourceReader.GetLanguage("en");
        
        Translater.Init(language);
        
        var mainWindow = app.MainWindow;
        mainWindow.ContextMenuEnabled = false;
        // The casts only succeed because AddServices maps these interfaces to exactly these
        // classes. Changing either registration would make the cast throw InvalidCastException.
        var fileDialogService = (PhotinoFileDialogService)app.Services.GetRequiredService<IFileDialogService>();
        fileDialogService.SetWindow(mainWindow);
        var windowService = (PhotinoWindowService)app.Services.GetRequiredService<IPhotinoWindowService>();
        windowService.MainWindow = mainWindow;
        
        // Configure and show the Photino window
        if (OperatingSystem.IsWindows())
        {
            // only windows displays the tittle on the notification, on Linux it just says PelreZo Flux
            mainWindow.Title = "PelreZo Flux ";
            mainWindow.SetNotificationRegistrationId(AppRegistrationId);
            var basePath = AppContext.BaseDirectory;
            var wwwrootPath = Path.Combine(basePath, "wwwroot");
            // Takes the first path that exists, checking icon.ico before favicon.ico. If neither
            // exists the result is null and a warning is logged.
            var iconPath = new string[] {
                Path.Combine(wwwrootPath, "icon.ico"),
                Path.Combine(wwwrootPath, "favicon.ico"),
            }.FirstOrDefault(File.Exists);
            if (iconPath != null)
            {
                logger.ILog("Icon found at: " + iconPath);
                mainWindow.SetIconFile(iconPath);
            }
            else
            {
                logger.WLog("[Warning] No suitable icon file (.png or .ico) found in wwwroot.");
            }
        }
        else
        {
            mainWindow.Title = "PelreZo Flux";
        }

        var resolution = ScreenResolutionHelper.GetPrimaryScreenResolution();
        // Width is capped at 1440 on screens 1920 or wider; otherwise it is 85% of the screen with
        // a floor of 900. For example, 1366 gives 1161 and 1024 gives 870, which is raised to 900.
        int desiredWindowWidth = resolution.width >= 1920 ? 1440 : Math.Max(900, (int)(resolution.width * 0.85f));
        // Height is 1200 on screens 1400 or taller; otherwise it is 85% with a floor of 760. For
        // example, 1080 gives 918 and 768 gives 652, which is raised to 760.
        int desiredWindowHeight = resolution.height >= 1400 ? 1200 : Math.Max(760, (int)(resolution.height * 0.85f));

        logger.ILog($"Screen resolution: {resolution.width}x{resolution.height}");
        logger.ILog($"Window size: {desiredWindowWidth}x{desiredWindowHeight}");
        mainWindow.SetUseOsDefaultLocation(true);            
        mainWindow.SetSize(desiredWindowWidth, desiredWindowHeight);
        app.Run();
    }

    /// <summary>
    /// Registers the program's services
    /// </summary>
    public static void AddServices(IServiceCollection services)
    {
        services.AddSingleton<IPhotinoWindowService, PhotinoWindowService>();
        services.AddSingleton<ILogger, FileLogger>();
        services.AddSingleton<IFileDialogService, PhotinoFileDialogService>();
        // Concrete FileLogger requests resolve through ILogger, so both resolve to one shared
        // instance.
        services.AddSingleton<FileLogger>(sp => (FileLogger)sp.GetRequiredService<ILogger>());
        services.AddSingleton<SettingsService>();
        services.AddSingleton<LocalStorageService>();
        services.AddSingleton<SseService>();
        // IPelreZoSseService forwards to the SseService singleton, so the instance started in Main
        // is the one consumers receive.
        services.AddSingleton<IPelreZoSseService>(sp => sp.GetRequiredService<SseService>());
        services.AddSingleton<HttpClient>();
        services.AddSingleton<PelreZoService>();
        services.AddSingleton<IBrowserStateService, BrowserStateService>();
        // DialogService is scoped while its neighbours are singletons.
        services.AddScoped<IDialogService, DialogService>();
        services.AddSingleton<IModalService, ModalService>();
        services.AddSingleton<MessageService>();
        services.AddSingleton<FluxFileService>();
        
        // local processing workers
        services.AddSingleton<LocalAudioProcessor>();
        services.AddSingleton<LocalImageProcessor>();
        services.AddSingleton<LocalVideoProcessor>();
        
        // PelreZo worker
        services.AddSingleton<PelreZoAudioProcessor>();
        services.AddSingleton<PelreZoImageProcessor>();
        services.AddSingleton<PelreZoVideoProcessor>();

        services.AddSingleton<FileDropService>();
        services.AddSingleton<PresetService>();
    }
}
