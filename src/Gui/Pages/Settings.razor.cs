/*
 * Shows a settings page with three groups: a language picker, a server address field and a button
 * that obtains an access token through the system browser. OnInitialized fills the labels and
 * loads the stored settings, and BuildRenderTree draws the page from these fields. Changes go back
 * through SettingsService.SaveWithEvents. To authorize, OnAuthorizeClick opens the server's
 * authorize page in the browser. It then waits in ListenForToken for the browser to call back on a
 * local port, and stores the token it receives. The _authCts field is shared by both methods:
 * while it is set an authorization is running, and a second click cancels it.
 */
using PelreZo.Flux.Gui.Services;
using PelreZo.Flux.Helpers;
using PelreZo.Flux.Models;
using PelreZo.Flux.Services;
using PelreZo.Flux.Services.Remote;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Photino.NET;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace PelreZo.Flux.Gui.Pages;

/// <summary>
/// Settings page for the PelreZo Flux client
/// Includes language selection and server connection settings
/// </summary>
[Route("/settings")]
public class Settings : ComponentBase, IDisposable
{
    /// <summary>
    /// The scoped CSS attribute applied to the elements of this page
    /// </summary>
    private const string CssScope = "b-6v4a3dlcij";

    /// <summary>
    /// Gets or sets the Photino window service
    /// </summary>
    [Inject]
    private IPhotinoWindowService PhotinoWindowService { get; set; }
    
    /// <summary>
    /// Gets or sets the settings service
    /// </summary>
    [Inject]
    private SettingsService SettingsService { get; set; }
    
    /// <summary>
    /// Gets or sets the SSE service, used to reconnect after a new token is obtained
    /// </summary>
    [Inject]
    private SseService _sseService { get; set; }

    /// <summary>
    /// Only an initial value; OnInitialized replaces it with the stored server URL before the first
    /// render.
    /// </summary>
    private string ServerUrl { get; set; } = "http://localhost:19200";
    /// <summary>
    /// Non-null exactly while OnAuthorizeClick is waiting for a callback; it is both the
    /// in-progress flag and the source of the token that stops the listener.
    /// </summary>
    private CancellationTokenSource? _authCts;
    private string SelectedLanguage { get; set; } = "en";
    /// <summary>
    /// An empty value adds the auth-status--hidden class to the status span.
    /// </summary>
    private string AuthStatus { get; set; } = string.Empty;
    /// <summary>
    /// Switches the authorize button's text to the cancel label while a request is running.
    /// </summary>
    private bool IsAuthorizing { get; set; } = false;
    /// <summary>
    /// Gets the list of available languages
    /// </summary>
    private List<LanguageOption> AvailableLanguages { get; } = new()
    {
        new("en", "🇬🇧", "English"),
        new("de", "🇩🇪", "German"),
        new("es", "🇪🇸", "Spanish"),
        new("fr", "🇫🇷", "French"),
        new("ja", "🇯🇵", "Japanese"),
        new("ko", "🇰🇷", "Korean"),
        new("pt", "🇧🇷", "Portuguese"),
        new("zh", "🇨🇳", "Chinese")
    };

    // Translated labels
    private string lblTitle = string.Empty;
    private string lblLanguage = string.Empty;
    private string lblLanguageDescription = string.Empty;
    private string lblServerUrl = string.Empty;
    private string lblServerUrlDescription = string.Empty;
    private string lblAuthorization = string.Empty;
    private string lblAuthorizationDescription = string.Empty;
    /// <summary>
    /// These status texts are copied into AuthStatus when an authorization step happens, so a
    /// status already shown keeps the wording of the language that was active then.
    /// </summary>
    private string lblWaitingForAuthorization = string.Empty;
    private string lblNoTokenReceived = string.Empty;
    private string lblAuthorizedSuccessfully = string.Empty;
    private string lblAuthorizationCancelled = string.Empty;
    private string lblError = string.Empty;
    private string btnAuthorize = string.Empty;
    private string btnCancel = string.Empty;

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        // Records this route as the last visited page.
        SettingsService.SetLastPage("/settings");
        // Labels are read in whatever language Translater already holds, before the stored
        // settings are consulted.
        LoadTranslations();
        var settings = SettingsService.Load();
        ServerUrl = settings.ServerUrl;
        // A blank or whitespace-only stored language falls back to "en", so one button in the grid
        // is still marked active.
        SelectedLanguage = string.IsNullOrWhiteSpace(settings.Language) ? "en" : settings.Language;
    }

    /// <inheritdoc />
    protected override void OnAfterRender(bool firstRender)
    {
        // Subscribes only once per component instance; later renders would otherwise add the
        // handler again and StateHasChanged would run several times per change.
        if (firstRender)
        {
            // The handler only re-renders; it does not call LoadTranslations, so the label fields
            // change only through SelectLanguage or a new initialization.
            Translater.LanguageChanged += StateHasChanged;
        }
    }

    /// <summary>
    /// Loads all translated labels from the current language
    /// </summary>
    private void LoadTranslations()
    {
        // Page headings
        lblTitle = Translater.Instant("Pages.Settings.Title");
        // Each label is read once into a field, so rendering does no dictionary lookups; every
        // field must be refreshed here when the language changes.
        lblLanguage = Translater.Instant("Pages.Settings.Language");
        lblLanguageDescription = Translater.Instant("Pages.Settings.LanguageDescription");
        lblServerUrl = Translater.Instant("Pages.Settings.ServerUrl");
        lblServerUrlDescription = Translater.Instant("Pages.Settings.ServerUrlDescription");
        lblAuthorization = Translater.Instant("Pages.Settings.Authorization");
        lblAuthorizationDescription = Translater.Instant("Pages.Settings.AuthorizationDescription");
        lblWaitingForAuthorization = Translater.Instant("Pages.Settings.WaitingForAuthorization");
        lblNoTokenReceived = Translater.Instant("Pages.Settings.NoTokenReceived");
        lblAuthorizedSuccessfully = Translater.Instant("Pages.Settings.AuthorizedSuccessfully");
        lblAuthorizationCancelled = Translater.Instant("Pages.Settings.AuthorizationCancelled");
        lblError = Translater.Instant("Pages.Settings.Error");
        btnAuthorize = Translater.Instant("Buttons.Authorize");
        // The cancel text comes from the shared Labels section, not the page's own keys.
        btnCancel = Translater.Instant("Labels.Cancel");
    }

    /// <summary>
    /// Disposes of resources
    /// </summary>
    public void Dispose()
    {
        // Unsubscribe from language changes
        Translater.LanguageChanged -= StateHasChanged;
    }

    /// <summary>
    /// Handles language selection
    /// </summary>
    /// <param name="code">The language code to select</param>
    private void SelectLanguage(string code)
    {
        // Set first so the active marker in the grid moves even if loading the language text fails
        // further down.
        SelectedLanguage = code;
        
        // Update settings
        var settings = SettingsService.Load();
        // The change is made on the object returned by Load, and SaveWithEvents is then called
        // with no argument.
        settings.Language = code;
        SettingsService.SaveWithEvents();
        
        // Load translations for the selected language
        var langContent = EmbeddedResourceReader.GetLanguage(code);
        // An unknown code or an empty resource makes Translater fall back to English text, while
        // SelectedLanguage and the saved setting keep the requested code.
        if (string.IsNullOrWhiteSpace(langContent))
        {
            // Fall back to English if language not found
            langContent = EmbeddedResourceReader.GetLanguage("en");
        }
        // The translation table must be replaced before the names and labels below are read, or
        // they would still come from the previous language.
        Translater.Init(langContent);
        
        // Update language option names from translations
        foreach (var lang in AvailableLanguages)
        {
            // The key is built from the language's English name, which stays put while Name changes.
            var key = $"Languages.{new System.Globalization.CultureInfo(lang.Code).EnglishName}";
            // Names without a translation key keep their previous text instead of being replaced
            // by the raw key.
            if (Translater.HasTranslation(key))
            {
                // Example: choosing "de" looks up "Languages.English" for the "en" entry and
                // replaces its Name with the German word for English.
                lang.Name = Translater.Instant(key);
            }
        }
        
        // Reload all translations
        LoadTranslations();
        
        // Called explicitly because this method runs from a lambda in the render tree, and the new
        // labels must show at once.
        StateHasChanged();
    }

    /// <summary>
    /// Saves the server URL
    /// </summary>
    private void SaveServerUrl()
    {
        // Runs on blur, after the change binder has copied the input's text into ServerUrl.
        var settings = SettingsService.Load();
        settings.ServerUrl = ServerUrl;
        // Stored as typed, with no trimming or checking; OnAuthorizeClick trims a trailing slash
        // only when it uses the value.
        SettingsService.SaveWithEvents();
    }

    /// <summary>
    /// Opens the default browser to the PelreZo authorize URL
    /// and waits for the callback with the generated token
    /// </summary>
    private async Task OnAuthorizeClick()
    {
        // A second click, made while the first call is still awaiting, cancels that call. The
        // first call's catch and finally then set the status and clear the state, so this branch
        // returns without touching them.
        if (_authCts != null)
        {
            // already authorizing, clicking the button again cancels
            await _authCts.CancelAsync();
            return;
        }

        var baseUrl = ServerUrl.TrimEnd('/');
        // An empty field, or one made only of slashes, starts nothing; no status is shown and
        // _authCts stays null.
        if (string.IsNullOrEmpty(baseUrl))
            return;

        _authCts = new CancellationTokenSource();
        IsAuthorizing = true;
        AuthStatus = lblWaitingForAuthorization;
        // Renders the cancel label and waiting text before the long await below.
        StateHasChanged();

        PhotinoWindow? authWindow = null;
        try
        {
            // Find a free port for the temporary authorization listener
            int port;
            // Binding to port 0 lets the operating system pick an unused loopback port. The probe
            // is disposed at the end of the block, which releases the port for the HttpListener to
            // bind.
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
            }

            // Must match the HttpListener prefix in ListenForToken exactly, including the trailing
            // slash, or the callback request is not routed to it.
            var redirectUri = $"http://localhost:{port}/callback/";
            // Both values are escaped, so the colons and slashes of the redirect URI reach the
            // server as one query parameter.
            var authorizeUrl =
                $"{baseUrl}/flux/authorize?redirect_uri={Uri.EscapeDataString(redirectUri)}&client_id={Uri.EscapeDataString(Globals.ClientId)}";

            // open the authorization page in the system default browser
            Process.Start(new ProcessStartInfo(authorizeUrl) { UseShellExecute = true });

            // Waits with no timeout; it ends only when a callback arrives or the button is clicked
            // again.
            var token = await ListenForToken(baseUrl, port, _authCts.Token);

            // A callback without a token query parameter comes back as an empty string; nothing is
            // stored, and the finally block still resets the state.
            if (string.IsNullOrWhiteSpace(token))
            {
                AuthStatus = lblNoTokenReceived;
                return;
            }

            AuthStatus = lblAuthorizedSuccessfully;

            // save the token and reconnect SSE with it
            var settings = SettingsService.Load();
            settings.AccessToken = token;
            SettingsService.SaveWithEvents();

            // The reconnect comes after the save, so the new token is already stored when it runs.
            _sseService.Reconnect();
        }
        catch (OperationCanceledException)
        {
            // This catch must come before the general Exception catch, because
            // OperationCanceledException derives from Exception and would otherwise be reported as
            // an error.
            AuthStatus = lblAuthorizationCancelled;
        }
        catch (Exception ex)
        {
            // The exception text follows the translated error label, for example "Error: " plus
            // the listener's message.
            AuthStatus = lblError + ": " + ex.Message;
        }
        finally
        {
            // Runs on every exit, including the early return for a missing token. It clears
            // _authCts so the next click starts a new authorization instead of cancelling.
            authWindow?.Close();
            IsAuthorizing = false;
            // The source is disposed here only after the listener has finished with its token.
            _authCts?.Dispose();
            _authCts = null;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Listens for the authorization callback, extracts the token and renders a success page
    /// </summary>
    /// <param name="baseUrl">The PelreZo server base URL</param>
    /// <param name="port">The local port listened on for the callback</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>The token received from the callback, or an empty string if none was received</returns>
    private async Task<string?> ListenForToken(string baseUrl, int port, CancellationToken ct)
    {
        var favIcon = baseUrl.TrimEnd('/') + "/favicon.svg";
        var listener = new HttpListener();
        // HttpListener requires a prefix that ends with a slash; this one only receives requests
        // under /callback/ on the chosen port.
        listener.Prefixes.Add($"http://localhost:{port}/callback/");
        try
        {
            listener.Start();
            // GetContextAsync takes no cancellation token, so cancelling stops the listener
            // instead, which makes the pending wait fail. Errors from stopping are swallowed
            // because the listener may already be closed.
            using var registration = ct.Register(() =>
            {
                try
                {
                    listener.Stop();
                }
                catch { }
            });

            var context = await listener.GetContextAsync();
            // Takes only the first request that arrives on the prefix; a missing token parameter
            // becomes an empty string, so the caller never sees null from this path.
            var token = context.Request.QueryString.Get("token") ?? string.Empty;

            // Disposing the response at the end of the block closes it, which completes the page
            // sent to the browser.
            using var response = context.Response;
            var html = GetSuccessHtml(favIcon);
            var buffer = System.Text.Encoding.UTF8.GetBytes(html);
            // The token is returned only after the page is written; cancelling during the write
            // ends up as a cancellation instead.
            await response.OutputStream.WriteAsync(buffer, 0, buffer.Length, ct);
            return token;
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }
        finally
        {
            try
            {
                // Stop is skipped when the registration already stopped the listener. Errors are
                // swallowed so cleanup cannot replace the exception or result already on its way
                // out.
                if (listener.IsListening)
                    listener.Stop();
                listener.Close();
            }
            catch { }
        }
    }

    /// <summary>
    /// Gets the success HTML page rendered after authorization
    /// </summary>
    private string GetSuccessHtml(string favIcon)
    {
        // The string is an interpolated verbatim string, so every literal CSS brace is doubled and
        // every attribute quote is written twice. The two translated texts are looked up when the
        // page is built, so they use the language active at the time of the callback.
        return $@"
<html>
<head>
    <title>PelreZo Flux</title>
    <link rel=""icon"" href=""{favIcon}"">
    <style>
        html, body {{
            font-size: 14px;
            min-height: 100%;
        }}
        body {{
            --base-darker: rgb(14, 14, 14);
            --base-darkest: rgb(7, 7, 7);
            --base: rgb(21, 21, 21);
            --base-lighter: rgb(28, 28, 28);
            --color: rgb(240, 240, 240);
            --accent: rgb(255, 0, 144);
            --accent-rgb: 255, 0, 144;
            --muted: rgb(196, 196, 196);
            --success: #19622a;
            --font-family: ""Montserrat"", -apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, ""Helvetica Neue"", Arial, sans-serif, ""Apple Color Emoji"", ""Segoe UI Emoji"", ""Segoe UI Symbol"";
            font-family: var(--font-family);
            font-weight: 400;
            color: var(--color) !important;
            background:
                radial-gradient(55rem 55rem at 8% -10%, rgba(255, 0, 144, 0.2), transparent 60%),
                radial-gradient(40rem 40rem at 100% 110%, rgba(14, 150, 255, 0.12), transparent 65%),
                linear-gradient(135deg, #080808 0%, #121212 45%, #0b0b0b 100%) !important;
            line-height: 2.2;
            padding: 0;
            margin: 0;
            display: flex;
            place-content: center;
            min-height: 100vh;
            align-items: center;
            overflow: hidden;
        }}
        .page {{
            display: flex;
            place-content: center;
            min-height: 100vh;
            align-items: center;
            padding: 1.5rem;
        }}
        .inner {{
            width: min(38rem, 100%);
            padding: 2rem 2rem 1.8rem;
            background: linear-gradient(160deg, rgba(37, 37, 37, 0.78), rgba(18, 18, 18, 0.88));
            border-radius: 1.25rem;
            border: 1px solid rgba(255, 255, 255, 0.08);
            box-shadow:
                0 1rem 2.5rem rgba(0, 0, 0, 0.45),
                inset 0 1px 0 rgba(255, 255, 255, 0.06);
            backdrop-filter: blur(8px);
            text-align: center;
            animation: card-enter 420ms cubic-bezier(0.2, 0.8, 0.2, 1);
        }}
        .logo {{
            text-align: center;
            margin-bottom: 1.2rem;
        }}
        .logo svg {{
            width: auto;
            height: 6rem;
            transform-origin: center;
            animation: logo-in 700ms cubic-bezier(0.2, 0.8, 0.2, 1);
        }}
        .title {{
            margin: 0 0 0.65rem;
            font-size: 1.25rem;
            line-height: 1.35;
            letter-spacing: 0.015em;
            color: var(--color);
        }}
        .content {{
            white-space: pre-line;
            color: var(--muted);
            font-size: 0.96rem;
            line-height: 1.8;
            animation: message-in 500ms ease;
        }}
        @keyframes card-enter {{
            from {{ opacity: 0; transform: translateY(12px) scale(0.985); }}
            to {{ opacity: 1; transform: translateY(0) scale(1); }}
        }}
        @keyframes logo-in {{
            from {{ opacity: 0; transform: translateY(4px); }}
            to {{ opacity: 1; transform: translateY(0); }}
        }}
        @keyframes message-in {{
            from {{ opacity: 0; transform: translateY(6px); }}
            to {{ opacity: 1; transform: translateY(0); }}
        }}
        @media (max-width: 460px) {{
            .inner {{ padding: 1.35rem 1rem 1rem; }}
            .logo img {{ width: 10.5rem; }}
            .title {{ font-size: 1.1rem; }}
        }}
        @media (prefers-reduced-motion: reduce) {{
            *, *::before, *::after {{
                animation: none !important;
                transition: none !important;
            }}
        }}
    </style>
</head>
<body>
    <div class=""page"">
        <div class=""inner"">
            <div class=""logo"">
                <svg version=""1.2"" xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 512 512"" width=""512"" height=""512"">
                    <style>
                        .s0 {{ fill: #ff0090;stroke: #fffbfb;stroke-width: .4 }}
                        .s1 {{ fill: #ffffff;stroke: #ffffff;paint-order:stroke fill markers;stroke-linejoin: round;stroke-width: 12 }}
                    </style>
                    <path id=""Shape 1"" fill-rule=""evenodd"" class=""s0"" d=""m256 512c-141.57 0-256-114.43-256-256 0-141.57 114.43-256 256-256 141.57 0 256 114.43 256 256 0 141.57-114.43 256-256 256z""/>
                    <path class=""s1"" d=""m371.55 312.47h-35.55c-16.29 0-30.6 10.87-35.04 26.17h-109.59c-20.24 0-37.02-16.78-37.02-37.02 0-20.24 16.78-37.02 37.02-37.02h129.34c30.1 0 54.29-24.19 54.29-54.3 0-30.12-24.19-54.31-54.29-54.31h-108.12v-2.46c0-20.24-16.29-36.53-36.52-36.53h-35.54c-20.24 0-36.53 16.29-36.53 36.53v9.38c0 20.24 16.29 36.53 36.53 36.53h35.54c16.29 0 30.61-10.87 35.05-26.16h109.59c20.23 0 37.02 16.78 37.02 37.02 0 20.24-16.79 37.02-37.02 37.020h-129.34c-30.11 0-54.3 24.19-54.3 54.3 0 30.11 24.19 54.3 54.3 54.3h108.1v2.47c0 20.24 16.29 36.52 36.53 36.52h35.55c20.24 0 36.53-16.28 36.53-36.52v-9.39c0-20.24-16.79-36.53-36.53-36.53zm-176.23-149.07c0 10.37-8.39 19.25-19.25 19.25h-35.54c-10.37 0-19.25-8.39-19.25-19.25v-9.38c0-10.37 8.39-19.25 19.25-19.25h35.54c10.37 0 19.25 8.39 19.25 19.25zm195.48 194.98c0 10.37-8.39 19.26-19.25 19.26h-35.55c-10.36 0-19.24-8.4-19.24-19.26v-9.37c0-10.37 8.39-19.26 19.24-19.26h35.55c10.36 0 19.25 8.39 19.25 19.26z""/>
                </svg>
            </div>
            <h1 class=""title"">{Translater.Instant("Messages.AuthorizationSuccessful")}</h1>
            <div class=""content"">{Translater.Instant("Messages.YouCanSafelyCloseThisWindow")}</div>
        </div>
    </div>
</body>
</html>";
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Language selection
        builder.OpenElement(0, "div");
        // The attribute with no value is the scoped CSS marker; every element this page creates
        // gets it so the page's scoped styles apply.
        builder.AddAttribute(1, "class", "settings-group");
        builder.AddAttribute(2, CssScope);
        RenderHeader(builder, 3, "fa-globe", lblLanguage, lblLanguageDescription);
        builder.AddMarkupContent(4, " ");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "settings-value language-grid");
        builder.AddAttribute(7, CssScope);
        // The sequence numbers inside the loop stay the same on every pass, because they identify
        // the place in the code, not the item; the diffing relies on this.
        foreach (var lang in AvailableLanguages)
        {
            var isActive = SelectedLanguage == lang.Code;
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            // Inactive buttons get the class "language-option " with a trailing space, which the
            // browser ignores.
            builder.AddAttribute(10, "class", "language-option " + (isActive ? "active" : ""));
            // Each pass captures its own lang, so each button selects its own code.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectLanguage(lang.Code)));
            // The tooltip shows Name, which SelectLanguage may have replaced with a translated
            // name.
            builder.AddAttribute(12, "title", lang.Name);
            builder.AddAttribute(13, CssScope);
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "language-flag");
            builder.AddAttribute(16, CssScope);
            builder.AddContent(17, lang.Flag);
            builder.CloseElement();
            builder.AddMarkupContent(18, " ");
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "language-code");
            builder.AddAttribute(21, CssScope);
            // The button text shows the code in upper case, for example "DE".
            builder.AddContent(22, lang.Code.ToUpper());
            builder.CloseElement();
            // The check icon is emitted only for the active code, so at most one button carries
            // it.
            if (isActive)
                builder.AddMarkupContent(23, $"<i class=\"fas fa-check language-check\" {CssScope}></i>");
            builder.CloseElement();
        }
        // These two calls close the language grid and its settings group.
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, " ");

        // Server URL
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "settings-group");
        builder.AddAttribute(27, CssScope);
        RenderHeader(builder, 28, "fa-link", lblServerUrl, lblServerUrlDescription);
        builder.AddMarkupContent(29, " ");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "settings-value");
        builder.AddAttribute(32, CssScope);
        builder.OpenElement(33, "input");
        builder.AddAttribute(34, "class", "settings-input");
        builder.AddAttribute(35, "placeholder", "http://localhost:19200");
        // The browser fires change before blur, so the binder below has updated ServerUrl by the
        // time this saves.
        builder.AddAttribute(36, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, SaveServerUrl));
        builder.AddAttribute(37, "value", BindConverter.FormatValue(ServerUrl));
        // The binder and the value attribute together act like a two-way binding, and
        // SetUpdatesAttributeName tells the renderer that onchange keeps the value attribute in
        // step.
        builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => ServerUrl = value, ServerUrl));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(39, CssScope);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, " ");

        // Authorization
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "settings-group");
        builder.AddAttribute(43, CssScope);
        RenderHeader(builder, 44, "fa-shield-alt", lblAuthorization, lblAuthorizationDescription);
        builder.AddMarkupContent(45, " ");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "settings-value auth-row");
        builder.AddAttribute(48, CssScope);
        builder.OpenElement(49, "button");
        builder.AddAttribute(50, "class", "btn btn-primary");
        // EventCallback awaits the async handler and re-renders once it completes, on top of the
        // handler's own StateHasChanged calls.
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAuthorizeClick));
        builder.AddAttribute(52, CssScope);
        builder.AddMarkupContent(53, $"<i class=\"fas fa-lock\" {CssScope}></i> ");
        // While a request runs the same button shows the cancel text and, through the first check
        // in OnAuthorizeClick, cancels on click.
        builder.AddContent(54, IsAuthorizing ? btnCancel : btnAuthorize);
        builder.CloseElement();
        builder.AddMarkupContent(55, " ");
        builder.OpenElement(56, "span");
        // The span stays in the tree when empty and is only hidden by class, so the layout of the
        // row does not change.
        builder.AddAttribute(57, "class", "auth-status " + (string.IsNullOrEmpty(AuthStatus) ? "auth-status--hidden" : ""));
        builder.AddAttribute(58, CssScope);
        builder.AddContent(59, AuthStatus);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the header of a settings group with its icon, label and description
    /// </summary>
    /// <param name="builder">The render tree builder</param>
    /// <param name="sequence">The sequence number of the header region</param>
    /// <param name="icon">The font awesome icon class</param>
    /// <param name="label">The label text</param>
    /// <param name="description">The description text</param>
    private void RenderHeader(RenderTreeBuilder builder, int sequence, string icon, string label, string description)
    {
        // The region gives the header its own sequence numbers from 0, so they cannot collide with
        // the caller's; the caller's own number (3, 28 or 44) marks the whole header.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-header");
        builder.AddAttribute(2, CssScope);
        // The icon name is inserted into raw markup, so callers pass only icon class names.
        builder.AddMarkupContent(3, $"<div class=\"settings-icon\" {CssScope}><i class=\"fas {icon}\" {CssScope}></i></div> ");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-header-text");
        builder.AddAttribute(6, CssScope);
        builder.OpenElement(7, "label");
        builder.AddAttribute(8, "class", "settings-label");
        builder.AddAttribute(9, CssScope);
        // Label and description go in as text content, so the translated strings are HTML-encoded.
        builder.AddContent(10, label);
        builder.CloseElement();
        builder.AddMarkupContent(11, " ");
        builder.OpenElement(12, "p");
        builder.AddAttribute(13, "class", "settings-description");
        builder.AddAttribute(14, CssScope);
        builder.AddContent(15, description);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
    
    /// <summary>
    /// Language option for the selector
    /// </summary>
    private class LanguageOption
    {
        /// <summary>Gets the language code (e.g., "en", "de")</summary>
        public string Code { get; set; }
        
        /// <summary>Gets the emoji flag for the language</summary>
        public string Flag { get; set; }
        
        /// <summary>Gets the display name of the language</summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Creates a new language option
        /// </summary>
        /// <param name="code">The language code</param>
        /// <param name="flag">The emoji flag</param>
        /// <param name="name">The display name</param>
        public LanguageOption(string code, string flag, string name)
        {
            // Code and Flag are fixed once set; Name starts as the English name and SelectLanguage
            // may replace it with a translated name.
            Code = code;
            Flag = flag;
            Name = name;
        }
    }
}
