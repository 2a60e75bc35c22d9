// A stand-in for Photino.Blazor. The served Photino.Native needs a newer glibc than these machines
// have, so no native window can open. This stand-in hosts the same Blazor root components through
// the real WebViewManager, serves the app's wwwroot and _framework/blazor.webview.js over HTTP on
// 127.0.0.1, and carries the web view's messages over a WebSocket; a small script gives the page the
// window.external.sendMessage/receiveMessage a Photino window provides. Open the printed address in
// a browser. The port comes from the PHOTINO_STANDIN_PORT environment variable (default 5170).
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Photino.NET;

namespace Photino.Blazor;

/// <summary>
/// The root components to host, by selector
/// </summary>
public class RootComponentList : List<(Type Type, string Selector)>
{
    public void Add<TComponent>(string selector) where TComponent : IComponent
        => Add((typeof(TComponent), selector));
}

public class PhotinoBlazorAppBuilder
{
    public RootComponentList RootComponents { get; } = new();
    public IServiceCollection Services { get; } = new ServiceCollection();

    public static PhotinoBlazorAppBuilder CreateDefault(string[] args)
    {
        var builder = new PhotinoBlazorAppBuilder();
        builder.Services.AddBlazorWebView();
        builder.Services.AddLogging();
        return builder;
    }

    public PhotinoBlazorApp Build() => new(Services.BuildServiceProvider(), RootComponents);
}

public class PhotinoBlazorApp
{
    private const string Shim = """
        (() => {
            const callbacks = [];
            const pending = [];
            const socket = new WebSocket(location.origin.replace(/^http/, 'ws') + '/_standin/socket');
            socket.onopen = () => pending.splice(0).forEach(m => socket.send(m));
            socket.onmessage = e => callbacks.forEach(cb => cb(e.data));
            socket.onclose = () => document.title = '(disconnected) ' + document.title;
            window.external = {
                sendMessage: m => socket.readyState === 1 ? socket.send(m) : pending.push(m),
                receiveMessage: cb => callbacks.push(cb)
            };
        })();
        """;

    private readonly RootComponentList _rootComponents;

    internal PhotinoBlazorApp(IServiceProvider services, RootComponentList rootComponents)
    {
        Services = services;
        _rootComponents = rootComponents;
    }

    public IServiceProvider Services { get; }
    public PhotinoWindow MainWindow { get; } = new();

    /// <summary>
    /// Serves the app until the process ends
    /// </summary>
    public void Run()
    {
        var port = int.TryParse(Environment.GetEnvironmentVariable("PHOTINO_STANDIN_PORT"), out var p) ? p : 5170;
        var baseUri = new Uri($"http://127.0.0.1:{port}/");
        var files = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "wwwroot"));
        var manager = new SocketWebViewManager(Services, baseUri, files);
        foreach (var (type, selector) in _rootComponents)
            manager.Dispatcher.InvokeAsync(() => manager.AddRootComponentAsync(type, selector, ParameterView.Empty)).Wait();

        StartGLibLoop();

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(baseUri.ToString());
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var web = builder.Build();
        web.UseWebSockets();
        web.Map("/_standin/shim.js", () => Results.Text(Shim, "text/javascript"));
        web.Map("/_standin/socket", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            await manager.Serve(await context.WebSockets.AcceptWebSocketAsync(), context.RequestAborted);
        });
        web.MapFallback("{**path}", async context =>
        {
            var url = new Uri(baseUri, context.Request.Path + context.Request.QueryString).ToString();
            if (!manager.TryGetResponse(url, out var status, out var content, out var headers))
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.StatusCode = status;
            foreach (var (name, value) in headers)
                context.Response.Headers[name] = value;
            await using (content)
            {
                // The host page gets the script that stands in for the native window's bridge.
                if (headers.TryGetValue("Content-Type", out var type) && type.StartsWith("text/html"))
                {
                    var html = await new StreamReader(content).ReadToEndAsync();
                    html = html.Replace("<script src=\"_framework/blazor.webview.js\"", "<script src=\"_standin/shim.js\"></script><script src=\"_framework/blazor.webview.js\"");
                    context.Response.Headers.ContentLength = null;
                    await context.Response.WriteAsync(html);
                }
                else
                {
                    await content.CopyToAsync(context.Response.Body);
                }
            }
        });

        Console.WriteLine($"{MainWindow.Title}: open {baseUri} in a browser");
        web.Run();
    }

    /// <summary>
    /// A native window runs GTK's main loop; so does this, where GLib is present, so that GTK
    /// dialogs queued with g_idle_add open
    /// </summary>
    private static void StartGLibLoop()
    {
        if (!OperatingSystem.IsLinux() || !NativeLibrary.TryLoad("libglib-2.0.so.0", out _))
            return;
        new Thread(() => g_main_loop_run(g_main_loop_new(IntPtr.Zero, false))) { IsBackground = true, Name = "GLib main loop" }.Start();
    }

    [DllImport("libglib-2.0.so.0")] private static extern IntPtr g_main_loop_new(IntPtr context, bool isRunning);
    [DllImport("libglib-2.0.so.0")] private static extern void g_main_loop_run(IntPtr loop);

    /// <summary>
    /// The web view manager, with the page at the other end of a WebSocket
    /// </summary>
    private sealed class SocketWebViewManager(IServiceProvider services, Uri baseUri, IFileProvider files)
        : WebViewManager(services, Dispatcher.CreateDefault(), baseUri, files, new JSComponentConfigurationStore(), "index.html")
    {
        // Messages for the page, sent in order by the page's connection.
        private readonly Channel<string> _outbox = Channel.CreateUnbounded<string>();

        public bool TryGetResponse(string url, out int status, out Stream content, out IDictionary<string, string> headers)
            => TryGetResponseContent(url, true, out status, out _, out content, out headers);

        /// <summary>
        /// Carries one page's messages; a new page takes over from the last one
        /// </summary>
        public async Task Serve(WebSocket socket, CancellationToken token)
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
            var sending = Task.Run(async () =>
            {
                await foreach (var outgoing in _outbox.Reader.ReadAllAsync(stop.Token))
                    await socket.SendAsync(Encoding.UTF8.GetBytes(outgoing), WebSocketMessageType.Text, true, stop.Token);
            });
            var buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, token);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    var text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    MessageReceived(baseUri, text);
                }
            }
            finally
            {
                stop.Cancel();
                await sending.ContinueWith(_ => { });
            }
        }

        protected override void NavigateCore(Uri absoluteUri)
        {
            // The browser navigates itself.
        }

        protected override void SendMessage(string message) => _outbox.Writer.TryWrite(message);
    }
}
