// A stand-in for the PelreZo server, which is another product and cannot be had here. It serves
// only the endpoints PelreZo Flux calls, on loopback, and does the real work: images are
// converted with Magick.NET, audio and video with ffmpeg, as each upload's formula asks.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using ImageMagick;
using PelreZo.Common;
using PelreZo.Flux.Models.PelreZoModels;
using PelreZo.Shared.Models.FormulaData;

namespace PelreZoServer;

/// <summary>
/// One uploaded file and what became of it
/// </summary>
public class Job
{
    public required LibraryFileModel Model { get; init; }
    public required string Type { get; init; }
    public required string Formula { get; init; }
    public string OutputPath { get; set; } = string.Empty;
    public CancellationTokenSource Cancel { get; } = new();
}

public static class Server
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Builds the server; "--urls" sets the address (default http://localhost:19200)
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:19200");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Uploads are whole media files, well over Kestrel's 30 MB default.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);
        builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(form => form.MultipartBodyLengthLimit = long.MaxValue);
        var app = builder.Build();

        var workDir = Path.Combine(Path.GetTempPath(), "pelrezo-server-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        var tokens = new ConcurrentDictionary<string, bool>();
        var jobs = new ConcurrentDictionary<Guid, Job>();
        var listeners = new ConcurrentDictionary<Channel<string>, bool>();
        var queue = Channel.CreateUnbounded<Job>();

        void Publish(Job job, FileStatus status)
        {
            job.Model.Status = status;
            var data = JsonSerializer.Serialize(job.Model);
            foreach (var listener in listeners.Keys)
                listener.Writer.TryWrite(data);
        }

        // Only the sign-in and the icon are open; the API takes only the tokens this server issued.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? string.Empty;
            var auth = context.Request.Headers.Authorization.ToString();
            if (path.StartsWith("/flux/") && path != "/flux/authorize" &&
                !(auth.StartsWith("Bearer ") && tokens.ContainsKey(auth[7..])))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        app.MapGet("/flux/authorize", (string redirect_uri, string client_id) =>
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            tokens[token] = true;
            return Results.Redirect(redirect_uri + (redirect_uri.Contains('?') ? "&" : "?") + "token=" + token);
        });

        app.MapPost("/flux/queue/{type}/{uid:guid}", async (string type, Guid uid, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var upload = form.Files["file"];
            if (upload == null)
                return Results.BadRequest("No file");
            var dir = Directory.CreateDirectory(Path.Combine(workDir, uid.ToString("N"))).FullName;
            var source = Path.Combine(dir, Path.GetFileName(upload.FileName));
            await using (var stream = File.Create(source))
                await upload.CopyToAsync(stream);
            var job = new Job
            {
                Type = type.ToLowerInvariant(),
                Formula = form["formula"].ToString(),
                Model = new LibraryFileModel { Uid = uid, RemotePath = source, OriginalSize = upload.Length, MediaType = type.ToLowerInvariant() }
            };
            jobs[uid] = job;
            Publish(job, FileStatus.Unprocessed);
            queue.Writer.TryWrite(job);
            return Results.Ok();
        });

        app.MapGet("/flux/status/{type}", (string type) =>
        {
            var ofType = jobs.Values.Where(j => j.Type == type.ToLowerInvariant()).Select(j => j.Model).ToList();
            return new FluxSyncData
            {
                Queue = ofType.Where(m => m.Status == FileStatus.Unprocessed).ToList(),
                Processing = ofType.Where(m => m.Status == FileStatus.Processing).ToList(),
                Completed = ofType.Where(m => m.Status == FileStatus.Processed).ToList(),
                Failed = ofType.Where(m => m.Status == FileStatus.ProcessingFailed).ToList()
            };
        });

        app.MapGet("/flux/events", async (HttpContext context) =>
        {
            var listener = Channel.CreateUnbounded<string>();
            listeners[listener] = true;
            try
            {
                context.Response.ContentType = "text/event-stream";
                await context.Response.WriteAsync(": connected\n\n", context.RequestAborted);
                await context.Response.Body.FlushAsync(context.RequestAborted);
                await foreach (var data in listener.Reader.ReadAllAsync(context.RequestAborted))
                {
                    await context.Response.WriteAsync("data: " + data + "\n\n", context.RequestAborted);
                    await context.Response.Body.FlushAsync(context.RequestAborted);
                }
            }
            catch (OperationCanceledException)
            {
                // The client went away
            }
            finally
            {
                listeners.TryRemove(listener, out _);
            }
        });

        app.MapGet("/flux/download/{uid:guid}", (Guid uid) =>
            jobs.TryGetValue(uid, out var job) && job.Model.Status == FileStatus.Processed
                ? Results.File(job.OutputPath, "application/octet-stream", job.Model.OutputFileName)
                : Results.NotFound());

        app.MapDelete("/flux/delete/{uid:guid}", (Guid uid) =>
        {
            if (!jobs.TryRemove(uid, out _))
                return Results.NotFound();
            Directory.Delete(Path.Combine(workDir, uid.ToString("N")), true);
            return Results.Ok();
        });

        app.MapPost("/flux/abort/{uid:guid}", (Guid uid) =>
        {
            if (!jobs.TryGetValue(uid, out var job))
                return Results.NotFound();
            job.Cancel.Cancel();
            if (job.Model.Status is FileStatus.Unprocessed or FileStatus.Processing)
                Publish(job, FileStatus.ProcessingFailed);
            return Results.Ok();
        });

        app.MapDelete("/flux/queue/{type}/{uid:guid}", (string type, Guid uid) =>
        {
            if (!jobs.TryRemove(uid, out var job))
                return Results.NotFound();
            job.Cancel.Cancel();
            return Results.Ok();
        });

        app.MapDelete("/flux/queue/{type}/clear", (string type) =>
        {
            foreach (var job in jobs.Values.Where(j => j.Type == type.ToLowerInvariant() &&
                         j.Model.Status is FileStatus.Processed or FileStatus.ProcessingFailed))
                jobs.TryRemove(job.Model.Uid, out _);
            return Results.Ok();
        });

        app.MapGet("/favicon.svg", () => Results.Content(
            "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 16 16\"><rect width=\"16\" height=\"16\" fill=\"#888\"/></svg>",
            "image/svg+xml"));

        // One worker converts the uploads in turn.
        _ = Task.Run(async () =>
        {
            await foreach (var job in queue.Reader.ReadAllAsync())
            {
                if (job.Cancel.IsCancellationRequested || !jobs.ContainsKey(job.Model.Uid))
                    continue;
                Publish(job, FileStatus.Processing);
                try
                {
                    job.OutputPath = job.Type switch
                    {
                        "image" => await ConvertImage(job),
                        "audio" => await RunFfmpeg(job, AudioArguments(JsonSerializer.Deserialize<AudioFormulaData>(job.Formula, Json)!)),
                        "video" => await RunFfmpeg(job, VideoArguments(JsonSerializer.Deserialize<VideoFormulaData>(job.Formula, Json)!)),
                        _ => throw new NotSupportedException("Unknown media type " + job.Type)
                    };
                    job.Model.OutputFileName = Path.GetFileName(job.OutputPath);
                    job.Model.FinalSize = new FileInfo(job.OutputPath).Length;
                    Publish(job, FileStatus.Processed);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"{job.Model.Uid} failed: {ex.Message}");
                    if (!job.Cancel.IsCancellationRequested)
                        Publish(job, FileStatus.ProcessingFailed);
                }
            }
        });

        return app;
    }

    private static async Task<string> ConvertImage(Job job)
    {
        var formula = JsonSerializer.Deserialize<ImageFormulaData>(job.Formula, Json)!;
        var name = formula.Format.ToLowerInvariant() switch { "jpg" => "jpeg", "tif" => "tiff", var f => f };
        if (!Enum.TryParse<MagickFormat>(name, true, out var format))
            throw new NotSupportedException("Unknown image format " + formula.Format);
        using var image = new MagickImage(job.Model.RemotePath);
        uint width = (uint)Math.Max(0, formula.ResizeWidth), height = (uint)Math.Max(0, formula.ResizeHeight);
        if (width > 0 && height > 0)
        {
            switch (formula.ResizeMode)
            {
                case ResizeMode.Contain:
                    image.Resize(new MagickGeometry(width, height));
                    break;
                case ResizeMode.Fill:
                    image.Resize(new MagickGeometry(width, height) { IgnoreAspectRatio = true });
                    break;
                case ResizeMode.Cover:
                    image.Resize(new MagickGeometry(width, height) { FillArea = true });
                    image.Crop(width, height, Gravity.Center);
                    break;
                case ResizeMode.Pad:
                    image.Resize(new MagickGeometry(width, height));
                    image.Extent(width, height, Gravity.Center, MagickColors.Black);
                    break;
            }
        }
        if (formula.Quality > 0)
            image.Quality = (uint)formula.Quality;
        var output = OutputPath(job, formula.Format.ToLowerInvariant());
        await image.WriteAsync(output, format, job.Cancel.Token);
        return output;
    }

    private static (string Extension, List<string> Args) AudioArguments(AudioFormulaData formula)
    {
        var (encoder, extension) = formula.Codec.ToLowerInvariant() switch
        {
            "mp3" or "libmp3lame" => ("libmp3lame", "mp3"),
            "aac" => ("aac", "m4a"),
            "flac" => ("flac", "flac"),
            "ogg" or "vorbis" or "libvorbis" => ("libvorbis", "ogg"),
            "opus" => ("libopus", "opus"),
            "wav" or "pcm_s16le" => ("pcm_s16le", "wav"),
            _ => throw new NotSupportedException("Unknown audio codec " + formula.Codec)
        };
        var args = new List<string> { "-vn", "-c:a", encoder };
        if (formula.BitrateKbps > 0 && extension is not ("flac" or "wav"))
            args.AddRange(["-b:a", formula.BitrateKbps + "k"]);
        if (formula.SampleRate > 1)
            args.AddRange(["-ar", formula.SampleRate.ToString()!]);
        return (extension, args);
    }

    private static (string Extension, List<string> Args) VideoArguments(VideoFormulaData formula)
    {
        var container = formula.Container.ToLowerInvariant();
        var profile = formula.Video.Profiles.FirstOrDefault();
        var video = formula.Video.CopyVideo || profile == null ? "copy" : profile.Codec.ToLowerInvariant() switch
        {
            "h264" => "libx264",
            "hevc" or "h265" => "libx265",
            "av1" => "libaom-av1",
            "vp9" => "libvpx-vp9",
            "copy" => "copy",
            _ => throw new NotSupportedException("Unknown video codec " + profile.Codec)
        };
        var audio = formula.Audio.CopyAudio || formula.Audio.Profiles.Count == 0 ? "copy" : formula.Audio.Profiles[0].Codec switch
        {
            "mp3" => "libmp3lame",
            "opus" => "libopus",
            var codec => codec
        };
        var subtitles = container switch { "mp4" or "mov" => "mov_text", "webm" => "webvtt", _ => "copy" };
        var args = new List<string> { "-map", "0:v:0", "-map", "0:a?", "-map", "0:s?", "-c:v", video, "-c:a", audio, "-c:s", subtitles };
        if (video != "copy" && profile?.Quality > 0)
            args.AddRange(["-crf", PelreZo.Flux.Processors.Local.LocalVideoQuality.MapQualityToCrf(video, profile.Quality).ToString()]);
        return (container, args);
    }

    /// <summary>
    /// The converted file: the upload's name with the new extension, in an "out" folder beside it
    /// </summary>
    private static string OutputPath(Job job, string extension)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(job.Model.RemotePath)!, "out")).FullName;
        return Path.Combine(dir, Path.GetFileNameWithoutExtension(job.Model.RemotePath) + "." + extension);
    }

    private static async Task<string> RunFfmpeg(Job job, (string Extension, List<string> Args) command)
    {
        var output = OutputPath(job, command.Extension);
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { "-y", "-v", "error", "-i", job.Model.RemotePath }.Concat(command.Args).Append(output))
            psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        using var kill = job.Cancel.Token.Register(() => process.Kill(true));
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException(error.Trim());
        return output;
    }
}
