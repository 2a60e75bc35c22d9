/*
 * Before each test a server is built in-process on a free loopback port and started, the shared
 * settings are pointed at it, and an access token from its sign-in is stored; xUnit makes a new
 * instance per test, so each test gets its own server. Client() builds a fresh set of client
 * services, and a processor built on them takes up files added to its FluxFileService, reached
 * through the event stream and the HTTP service. Tests wait for files to reach a final state and
 * check the output on disk or on the server. Some tests swap in an HTTP handler or an event source
 * they control, to fix timing or responses. DisposeAsync stops every event stream a test created,
 * then the server.
 */
using System.Net;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Headers;
using System.Net.Sockets;
using ImageMagick;
using Microsoft.AspNetCore.Builder;
using PelreZo.Common;
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Models;
using PelreZo.Flux.Models.PelreZoModels;
using PelreZo.Flux.Processors.PelreZo;
using PelreZo.Flux.Services;
using PelreZo.Flux.Services.Remote;
using PelreZo.Shared.Models.FormulaData;
using Xunit;
using static PelreZo.Flux.Tests.TestEnvironment;

namespace PelreZo.Flux.Tests;

/// <summary>
/// Conversion on the server, against the stand-in server on a free loopback port, with the client
/// parts joined as Program.cs joins them
/// </summary>
public sealed class RemoteConversionTests : IAsyncLifetime
{
    private WebApplication _server = null!;
    private string _url = string.Empty;
    /// <summary>
    /// Every SseService a test creates is recorded here so DisposeAsync stops it before the server
    /// goes down.
    /// </summary>
    private readonly List<SseService> _streams = new();

    public async Task InitializeAsync()
    {
        // Port 0 makes the OS pick a free port, which is read and then freed for the server to
        // bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _url = $"http://127.0.0.1:{port}";
        _server = PelreZoServer.Server.Build(["--urls", _url]);
        await _server.StartAsync();
        // Both values go on the shared settings before any client is built.
        SettingsService.Get().ServerUrl = _url;
        SettingsService.Get().AccessToken = await SignIn();
    }

    public async Task DisposeAsync()
    {
        foreach (var stream in _streams)
            await stream.Stop();
        await _server.StopAsync();
    }

    /// <summary>
    /// The sign-in redirects to the callback with a fresh token
    /// </summary>
    private async Task<string> SignIn()
    {
        // Redirects are not followed, so the 302 itself is read and the token taken from its
        // Location query instead of requesting the callback URL.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var response = await client.GetAsync($"{_url}/flux/authorize?redirect_uri={Uri.EscapeDataString("http://localhost:5000/callback")}&client_id=tests");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return System.Web.HttpUtility.ParseQueryString(response.Headers.Location!.Query)["token"]!;
    }

    /// <summary>
    /// Each call makes a new file service, logger, settings and SSE stream; a passed registry
    /// replaces the new one, whose logger is still used. The PelreZoService gets a plain
    /// HttpClient.
    /// </summary>
    private (FluxFileService Files, PelreZoService Service, SseService Stream, ILogger Logger) Client(FluxFileService? files = null)
    {
        var (newFiles, logger) = NewFileService();
        var settings = new SettingsService();
        var stream = new SseService(settings, logger);
        _streams.Add(stream);
        return (files ?? newFiles, new PelreZoService(new HttpClient(), settings, logger), stream, logger);
    }

    private static async Task Connected(SseService stream)
    {
        stream.Start();
        // Polls for up to 100 × 50 ms, five seconds, before the assertion fails.
        for (var i = 0; i < 100 && !stream.IsConnected; i++)
            await Task.Delay(50);
        Assert.True(stream.IsConnected);
    }

    /// <summary>
    /// The 300x150 source resized with Contain into 100x100 keeps its 2:1 ratio and comes out
    /// 100x50. The output goes to a "converted" subfolder that does not exist yet.
    /// </summary>
    private static ImageFluxFile Image(string format, FluxFileState state = FluxFileState.Queued)
    {
        var source = Path.Combine(NewFolder(), "picture.jpg");
        using (var image = new MagickImage(MagickColors.Blue, 300, 150))
            image.Write(source);
        return new ImageFluxFile
        {
            Uid = Guid.NewGuid(), SourceFilePath = source, State = state, Processor = ProcessorType.PelreZo,
            TargetDirectory = Path.Combine(Path.GetDirectoryName(source)!, "converted"),
            ProcessingOptions = new ImageFormulaData { Format = format, ResizeMode = ResizeMode.Contain, ResizeWidth = 100, ResizeHeight = 100 }
        };
    }

    [Fact]
    public async Task ImageIsConvertedOnTheServerAndDownloaded()
    {
        var (files, service, stream, logger) = Client();
        // The processor is only constructed; the test relies on it taking up files added to this
        // registry afterwards.
        _ = new PelreZoImageProcessor(files, new SettingsService(), logger, service, stream);
        await Connected(stream);
        var file = Image("png");

        files.AddFile(file);
        // Waits for either final state, so a failure ends the wait and its message is shown by the
        // next assertion.
        var done = await WaitFor<ImageFluxFile>(files, file.Uid, FluxFileState.Completed, FluxFileState.Failed);

        Assert.True(done.State == FluxFileState.Completed, done.ErrorMessage);
        // The output keeps the source's base name with the new extension.
        Assert.Equal(Path.Combine(file.TargetDirectory, "picture.png"), done.OutputFilePath);
        using var output = new MagickImage(done.OutputFilePath!);
        Assert.Equal((MagickFormat.Png, 100u, 50u), (output.Format, output.Width, output.Height));
        // FinalSize must equal the downloaded file's length on disk.
        Assert.Equal(new FileInfo(done.OutputFilePath!).Length, done.FinalSize);
        // The delete follows the completion.
        for (var i = 0; i < 100 && (await service.GetServerFiles("image")).Count > 0; i++)
            await Task.Delay(50);
        // Deletion on the server comes after completion, so the loop above polls for up to five
        // seconds before this check.
        Assert.Empty(await service.GetServerFiles("image")); // deleted on the server after the download
    }

    [Fact]
    public async Task VideoIsConvertedOnTheServerAsItsOptionsAsk()
    {
        var (files, service, stream, logger) = Client();
        _ = new PelreZoVideoProcessor(files, new SettingsService(), logger, service, stream);
        await Connected(stream);
        var source = Path.Combine(NewFolder(), "clip.mkv");
        // The source is a one-second 160x120 clip with mpeg4 video and AAC audio in Matroska, so
        // both the container and the video codec must change.
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=duration=1:size=160x120", "-f", "lavfi", "-i", "sine=duration=1",
            "-c:v", "mpeg4", "-c:a", "aac", source);
        var options = new VideoProcessOptions { Container = "mp4" };
        options.Video.Codec = "h264";
        var file = new VideoFluxFile
        {
            Uid = Guid.NewGuid(), SourceFilePath = source, TargetDirectory = Path.GetDirectoryName(source)!,
            State = FluxFileState.Queued, Processor = ProcessorType.PelreZo, ProcessingOptions = options
        };

        files.AddFile(file);
        var done = await WaitFor<VideoFluxFile>(files, file.Uid, FluxFileState.Completed, FluxFileState.Failed);

        Assert.True(done.State == FluxFileState.Completed, done.ErrorMessage);
        Assert.Equal(Path.Combine(file.TargetDirectory, "clip.mp4"), done.OutputFilePath);
        // With csv=p=0, ffprobe prints one "codec_name,codec_type" line per stream, so
        // "h264,video" means an H.264 video stream.
        Assert.Contains("h264,video", Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_name,codec_type", "-of", "csv=p=0", done.OutputFilePath!));
    }

    [Fact]
    public void VideoFormulaMapsDifferingChoicesByMeaning()
    {
        var options = new VideoProcessOptions();
        options.Video.OptimizeMode = PelreZo.Flux.Models.VideoOptimizeMode.Excellent;
        options.Subtitle.DefaultTrack = "forced";
        options.Subtitle.WantedLanguages = ["eng"];
        options.Audio.Profiles = [new AudioProfile { Codec = "opus", NormalizationMode = "Cinema" }];

        // Client choices go through the converter without a server: Excellent becomes Thorough,
        // string choices become enum values, and WantedLanguages becomes Languages.
        var formula = PelreZo.Wire.Public.VideoFormulaDataConverter.ToServerModel(options);

        Assert.Equal(PelreZo.Common.VideoOptimizeMode.Thorough, formula.Video.Profiles.Single().OptimizeMode);
        Assert.Equal(SubtitleDefaultTrack.Forced, formula.Subtitle.DefaultTrack);
        Assert.Equal(["eng"], formula.Subtitle.Languages);
        Assert.Equal(("opus", AudioNormalizationMode.Cinema), (formula.Audio.Profiles.Single().Codec, formula.Audio.Profiles.Single().NormalizationMode));
    }

    [Fact]
    public async Task UnknownTokenKeepsTheEventStreamDisconnected()
    {
        // The token is set before the stream exists; a full second later the stream must still
        // report no connection.
        SettingsService.Get().AccessToken = "not-issued-by-the-server";
        var (_, _, stream, _) = Client();
        stream.Start();
        await Task.Delay(1000);
        Assert.False(stream.IsConnected);
    }

    [Fact]
    public async Task AFileTheServerFailsEndsFailed()
    {
        var (files, service, stream, logger) = Client();
        _ = new PelreZoImageProcessor(files, new SettingsService(), logger, service, stream);
        await Connected(stream);
        // The server cannot produce "no-such-format", and the client records its fixed failure
        // message instead of any server detail.
        var file = Image("no-such-format");

        files.AddFile(file);
        var done = await WaitFor<ImageFluxFile>(files, file.Uid, FluxFileState.Completed, FluxFileState.Failed);

        Assert.Equal("PelreZo remote processing failed.", done.ErrorMessage);
    }

    [Fact]
    public async Task AbortAndRemoveFromQueueStopTheServerJobs()
    {
        var (files, service, stream, logger) = Client();
        var processor = new PelreZoAudioProcessor(files, new SettingsService(), logger, service, stream);
        await Connected(stream);
        var source = Path.Combine(NewFolder(), "long.wav");
        // 2400 seconds at 8000 Hz makes a long job, so the first file is still converting and the
        // second still queued when the test acts.
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=duration=2400:sample_rate=8000", source);
        AudioFluxFile Audio() => new()
        {
            Uid = Guid.NewGuid(), SourceFilePath = source, TargetDirectory = Path.GetDirectoryName(source)!,
            State = FluxFileState.Queued, Processor = ProcessorType.PelreZo, ProcessingOptions = new AudioFormulaData { Codec = "mp3" }
        };
        var running = Audio();
        var waiting = Audio();
        files.AddFile(running);
        files.AddFile(waiting);
        // Wait until the server converts the first and holds the second in its queue.
        for (var i = 0; i < 400 && (await service.GetServerFiles("audio")).Count(f =>
                 f.Uid == running.Uid && f.Status == FileStatus.Processing || f.Uid == waiting.Uid && f.Status == FileStatus.Unprocessed) < 2; i++)
            await Task.Delay(50);

        await processor.AbortFile(running.Uid);
        await processor.RemoveFromQueue("audio", waiting.Uid);

        // The aborted job ends Failed, the removed one carries the removal message, and only one
        // entry, the failed one, is left on the server.
        Assert.Equal(FluxFileState.Failed, files.GetAll<AudioFluxFile>().Single(f => f.Uid == running.Uid).State);
        Assert.Equal("Job removed by user.", files.GetAll<AudioFluxFile>().Single(f => f.Uid == waiting.Uid).ErrorMessage);
        var onServer = await service.GetServerFiles("audio");
        Assert.Equal(FileStatus.ProcessingFailed, Assert.Single(onServer).Status);
    }

    [Fact]
    public async Task ReconnectDownloadsWhatFinishedAndFailsWhatTheServerLost()
    {
        var (files, service, stream, logger) = Client();
        var finished = Image("webp", FluxFileState.Processing);
        var lost = Image("webp", FluxFileState.Processing);
        // Three files start in Processing; the one given the Local processor must be left alone by
        // the server processor.
        var local = Image("webp", FluxFileState.Processing);
        local.Processor = ProcessorType.Local;
        foreach (var file in new[] { finished, lost, local })
            files.AddFile(file);

        // The server converted one upload while this client was away.
        using (var content = new MultipartFormDataContent())
        {
            // Only "finished" is uploaded, straight through the service and before any processor
            // exists; "lost" never reaches the server.
            content.Add(new StreamContent(File.OpenRead(finished.SourceFilePath)), "file", "picture.jpg");
            content.Add(new StringContent(System.Text.Json.JsonSerializer.Serialize(finished.ProcessingOptions)), "formula");
            (await service.PostAsync($"/flux/queue/Image/{finished.Uid}", content, CancellationToken.None)).EnsureSuccessStatusCode();
        }
        // Single throws unless the server lists exactly one image; polls up to five seconds for
        // Processed.
        for (var i = 0; i < 100 && (await service.GetServerFiles("image")).Single().Status != FileStatus.Processed; i++)
            await Task.Delay(50);

        _ = new PelreZoImageProcessor(files, new SettingsService(), logger, service, stream);
        await Connected(stream);

        // Once connected, the processor downloads the file the server finished and fails the one
        // the server has never seen.
        var downloaded = await WaitFor<ImageFluxFile>(files, finished.Uid, FluxFileState.Completed);
        Assert.True(File.Exists(downloaded.OutputFilePath));
        await WaitFor<ImageFluxFile>(files, lost.Uid, FluxFileState.Failed);
        Assert.Equal(FluxFileState.Processing, files.GetAll<ImageFluxFile>().Single(f => f.Uid == local.Uid).State);
    }

    /// <summary>
    /// Holds the uploads to the server until released, and notes what was posted and when the
    /// status was answered
    /// </summary>
    private sealed class HeldUploads() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Uploads wait on this until the test completes it; after that every later upload passes
        /// at once.
        /// </summary>
        public readonly TaskCompletionSource Release = new();
        /// <summary>
        /// Last path segment of each queue POST, which is the file's Uid, kept in arrival order and
        /// locked since requests can run on different threads.
        /// </summary>
        public readonly List<string> Posted = new();
        /// <summary>
        /// Set after the first /flux/status/ response and never cleared, since |= only adds true.
        /// </summary>
        public bool StatusAnswered;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Method == System.Net.Http.HttpMethod.Post && request.RequestUri!.AbsolutePath.StartsWith("/flux/queue/"))
            {
                lock (Posted)
                    Posted.Add(request.RequestUri.Segments[^1]);
                // The Uid is recorded before the wait, so the posting order is kept even while
                // uploads are held.
                await Release.Task;
            }
            var response = await base.SendAsync(request, cancellationToken);
            StatusAnswered |= request.RequestUri!.AbsolutePath.StartsWith("/flux/status/");
            return response;
        }
    }

    /// <summary>
    /// An event stream whose events the test raises
    /// </summary>
    private sealed class RaisedEvents : IPelreZoSseService
    {
        public bool IsConnected { get; private set; }
        public event Action<LibraryFileModel>? OnFileUpdated;
        public event Action<bool>? OnConnectionStateChanged;
        public void Raise(LibraryFileModel file) => OnFileUpdated?.Invoke(file);
        /// <summary>
        /// The assignment sets IsConnected to true and passes that same value to the handlers.
        /// </summary>
        public void Connect() => OnConnectionStateChanged?.Invoke(IsConnected = true);
        public void Start() { }
        public Task Stop() => Task.CompletedTask;
        public Task Reconnect() => Task.CompletedTask;
        /// <summary>
        /// Subscribe throws, so this test path must not call it.
        /// </summary>
        public IDisposable Subscribe(Action<string> handler) => throw new NotSupportedException();
        public void Dispose() { }
    }

    [Fact]
    public async Task UploadQueueKeepsWaitingFilesThroughAReconnectSkipsRemovedOnesAndIgnoresLateEvents()
    {
        var (files, _, _, logger) = Client();
        var held = new HeldUploads();
        var events = new RaisedEvents();
        var processor = new PelreZoImageProcessor(files, new SettingsService(), logger, new PelreZoService(new HttpClient(held), new SettingsService(), logger), events);
        var (uploading, waiting, removed, last) = (Image("png"), Image("png"), Image("png"), Image("png"));
        // One at a time, so they queue in this order.
        foreach (var file in new[] { uploading, waiting, removed, last })
        {
            files.AddFile(file);
            // Each file waits for its "enqueued" log line, up to two seconds, before the next is
            // added, which fixes the queue order.
            for (var i = 0; i < 100 && !logger.GetTail(500).Any(m => m.Message.Contains($"enqueued PelreZo file ({file.Uid})")); i++)
                await Task.Delay(20);
        }
        // This file is removed while the first upload is held and the other files are still
        // waiting behind it.
        await processor.RemoveFromQueue("image", removed.Uid);

        // The server knows none of them yet: they are still waiting for or in their upload.
        events.Connect();
        // Connecting makes the processor check status with the server; the extra 200 ms gives any
        // wrong failure time to land before the check.
        for (var i = 0; i < 100 && !held.StatusAnswered; i++)
            await Task.Delay(50);
        await Task.Delay(200);
        Assert.All(files.GetAll<ImageFluxFile>().Where(f => f.Uid != removed.Uid), f => Assert.NotEqual(FluxFileState.Failed, f.State));

        // Releasing the hold lets uploads go in order; the removed file must never be posted.
        held.Release.SetResult();
        for (var i = 0; i < 100 && !held.Posted.Contains(last.Uid.ToString()); i++)
            await Task.Delay(50);
        Assert.Equal([uploading.Uid, waiting.Uid, last.Uid], held.Posted.Select(Guid.Parse));

        // A late status for a file that has finished changes nothing.
        files.SetCompleted(uploading);
        events.Raise(new LibraryFileModel { Uid = uploading.Uid, Status = FileStatus.Processing });
        Assert.Equal(FluxFileState.Completed, files.GetAll<ImageFluxFile>().Single(f => f.Uid == uploading.Uid).State);
    }

    /// <summary>
    /// Answers every request with one file whose name climbs out of the folder
    /// </summary>
    private sealed class ClimbingNameHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var content = new ByteArrayContent([1, 2, 3]);
            // The quoted file name holds parent segments; the service must hand back a name kept
            // inside the download folder.
            content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = "\"../../outside/__SEP__../evil.png\"" };
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }
    }

    [Fact]
    public async Task ServerFileNamesWithParentSegmentsStayInside()
    {
        var service = new PelreZoService(new HttpClient(new ClimbingNameHandler()), new SettingsService(), NewFileService().Logger);
        var (_, name) = await service.GetStreamAsync("/flux/download/" + Guid.NewGuid());
        // Only "outside" and "evil.png" survive, joined by the platform separator.
        Assert.Equal(Path.Combine("outside", "evil.png"), name);
    }

    [Fact]
    public async Task AuthorizeSavesTheTokenFromTheCallbackAndReconnects()
    {
        // The "browser" the program opens follows the sign-in's redirect to the local callback.
        var bin = NewFolder();
        var browser = Path.Combine(bin, "xdg-open");
        // A script named xdg-open placed first on PATH plays the browser: it fetches the URL it is
        // given with python3, whose urlopen follows the sign-in's redirect to the program's
        // callback.
        File.WriteAllText(browser, "#!/bin/sh\nexec python3 -c 'import sys, urllib.request; urllib.request.urlopen(sys.argv[1]).read()' \"$1\"\n");
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        // The token is cleared so the success message and the non-empty token can only come from
        // this sign-in.
        SettingsService.Get().AccessToken = null;
        try
        {
            // A separate bUnit context with the program's own registrations; Loose JS interop
            // gives defaults for JS calls nobody set up.
            using var context = new BunitContext();
            context.JSInterop.Mode = JSRuntimeMode.Loose;
            PelreZo.Flux.Gui.Program.AddServices(context.Services);
            var page = context.Render<PelreZo.Flux.Gui.Pages.Settings>();

            page.FindAll("button").Single(b => b.TextContent.Contains("Authorize")).Click();

            page.WaitForAssertion(() => Assert.Contains("Authorized successfully.", page.Markup), TimeSpan.FromSeconds(20));
            Assert.False(string.IsNullOrEmpty(SettingsService.Get().AccessToken));
            var stream = context.Services.GetRequiredService<SseService>();
            // The stream from this container is recorded so DisposeAsync stops it.
            _streams.Add(stream);
            for (var i = 0; i < 100 && !stream.IsConnected; i++)
                await Task.Delay(50);
            Assert.True(stream.IsConnected);
        }
        finally
        {
            // PATH is restored even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
