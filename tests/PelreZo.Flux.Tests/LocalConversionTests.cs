/*
 * Runs the local image and audio processors end to end on real files. Sources are made with
 * ImageMagick or with ffmpeg, so ffmpeg and ffprobe must be on the path. Each test builds its own
 * file service, starts a processor on it and adds a queued file. It then waits for a final state
 * and disposes the processor before checking the output on disk. The last test builds a second
 * file service on the same logger to check how a new run treats files left from an earlier one.
 */
using ImageMagick;
using PelreZo.Common;
using PelreZo.Flux.Models;
using PelreZo.Flux.Processors.Local;
using PelreZo.Shared.Models.FormulaData;
using Xunit;
using static PelreZo.Flux.Tests.TestEnvironment;

namespace PelreZo.Flux.Tests;

/// <summary>
/// The local image and audio jobs, run as the program joins them: a file added to the
/// FluxFileService is picked up by the processor's loop
/// </summary>
public class LocalConversionTests
{
    /// <summary>
    /// The output goes into an "out" folder beside the source, and every resize mode gets the same
    /// 100 by 100 box.
    /// </summary>
    private static ImageFluxFile QueueImage(string source, ResizeMode mode, string format = "webp") => new()
    {
        Uid = Guid.NewGuid(),
        SourceFilePath = source,
        TargetDirectory = Path.Combine(Path.GetDirectoryName(source)!, "out"),
        State = FluxFileState.Queued,
        Processor = ProcessorType.Local,
        ProcessingOptions = new ImageFormulaData { Format = format, ResizeMode = mode, ResizeWidth = 100, ResizeHeight = 100 }
    };

    /// <summary>
    /// A solid red 400 by 200 picture in a fresh folder. Its 2:1 shape is what makes the resize
    /// results tell the modes apart.
    /// </summary>
    private static string MakeImage()
    {
        var source = Path.Combine(NewFolder(), "photo.png");
        using var image = new MagickImage(MagickColors.Red, 400, 200);
        image.Write(source);
        return source;
    }

    [Fact]
    public async Task ImageIsConvertedToAnotherFormatWithResize()
    {
        var (files, logger) = NewFileService();
        var processor = new LocalImageProcessor(files, logger);
        var file = QueueImage(MakeImage(), ResizeMode.Contain);

        files.AddFile(file);
        var done = await WaitFor<ImageFluxFile>(files, file.Uid, FluxFileState.Completed, FluxFileState.Failed);
        // The processor is stopped before the checks so its loop is no longer touching the file.
        processor.Dispose();

        Assert.Equal(FluxFileState.Completed, done.State);
        Assert.Equal(Path.Combine(file.TargetDirectory, "photo.webp"), done.OutputFilePath);
        using var output = new MagickImage(done.OutputFilePath!);
        Assert.Equal(MagickFormat.WebP, output.Format);
        // Contain fits 400 by 200 into 100 by 100 with one scale, min(100/400, 100/200) = 0.25,
        // giving 100 by 50.
        Assert.Equal((100u, 50u), (output.Width, output.Height));
        Assert.Equal(new FileInfo(done.OutputFilePath!).Length, done.FinalSize);
        Assert.Equal(100, done.Progress);
    }

    /// <summary>
    /// Off keeps the source's 400 by 200, and the other modes end at the 100 by 100 box. The last
    /// value is the red of the top-left pixel.
    /// </summary>
    [Theory]
    [InlineData(ResizeMode.Off, 400, 200, 255)]
    [InlineData(ResizeMode.Cover, 100, 100, 255)]
    [InlineData(ResizeMode.Fill, 100, 100, 255)]
    [InlineData(ResizeMode.Pad, 100, 100, 0)]
    public async Task ResizeModesGiveTheirSizes(ResizeMode mode, int width, int height, int cornerRed)
    {
        var (files, logger) = NewFileService();
        var processor = new LocalImageProcessor(files, logger);
        var file = QueueImage(MakeImage(), mode, "png");

        files.AddFile(file);
        var done = await WaitFor<ImageFluxFile>(files, file.Uid, FluxFileState.Completed, FluxFileState.Failed);
        processor.Dispose();

        using var output = new MagickImage(done.OutputFilePath!);
        Assert.Equal(((uint)width, (uint)height), (output.Width, output.Height));
        // Pad letterboxes on black; the others keep the red source up to the corner.
        Assert.Equal(cornerRed, output.GetPixels().GetPixel(0, 0).ToColor()!.R);
    }

    [Fact]
    public async Task IconHoldsEverySizeEvenFromALargerSource()
    {
        var (files, logger) = NewFileService();
        var processor = new LocalImageProcessor(files, logger);
        var file = QueueImage(MakeImage(), ResizeMode.Off, "ico");

        files.AddFile(file);
        var done = await WaitFor<ImageFluxFile>(files, file.Uid, FluxFileState.Completed, FluxFileState.Failed);
        processor.Dispose();

        Assert.True(done.State == FluxFileState.Completed, done.ErrorMessage);
        using var icon = new MagickImageCollection(done.OutputFilePath!);
        Assert.Equal([256u, 128u, 96u, 64u, 48u, 40u, 32u, 24u, 20u, 16u], icon.Select(i => i.Width).ToArray());
    }

    /// <summary>
    /// Writes a 440 Hz tone with artist, album, title and track tags. The duration can be raised to
    /// keep an encode running.
    /// </summary>
    private static string MakeTaggedWav(double seconds = 2)
    {
        var source = Path.Combine(NewFolder(), "take 1.wav");
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}",
            "-metadata", "artist=The Testers", "-metadata", "album=Probe", "-metadata", "title=Sine Song",
            "-metadata", "track=3/12", source);
        return source;
    }

    /// <summary>
    /// Output stays beside the source. OutputFormat carries the rename template, and null keeps the
    /// source file name. The codec defaults to mp3 at 128 kbps.
    /// </summary>
    private static AudioFluxFile QueueAudio(string source, string? renameFormat) => new()
    {
        Uid = Guid.NewGuid(),
        SourceFilePath = source,
        TargetDirectory = Path.GetDirectoryName(source)!,
        State = FluxFileState.Queued,
        Processor = ProcessorType.Local,
        OutputFormat = renameFormat,
        ProcessingOptions = new AudioFormulaData { Codec = "mp3", BitrateKbps = 128 }
    };

    [Fact]
    public async Task AudioIsConvertedToMp3AndNamedFromItsTags()
    {
        var (files, logger) = NewFileService();
        var processor = new LocalAudioProcessor(files, logger);
        var file = QueueAudio(MakeTaggedWav(), "{AlbumArtist} - {Track} - {Title}");

        files.AddFile(file);
        var done = await WaitFor<AudioFluxFile>(files, file.Uid, FluxFileState.Completed, FluxFileState.Failed);
        processor.Dispose();

        Assert.Equal(FluxFileState.Completed, done.State);
        // The template gives "The Testers - 3 - Sine Song": only an artist tag was written, yet it
        // fills {AlbumArtist}, and track "3/12" gives 3.
        Assert.Equal(Path.Combine(file.TargetDirectory, "The Testers - 3 - Sine Song.mp3"), done.OutputFilePath);
        var probe = Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_name:format_tags=title", "-of", "default=nw=1", done.OutputFilePath!);
        Assert.Contains("codec_name=mp3", probe);
        Assert.Contains("TAG:title=Sine Song", probe);
    }

    /// <summary>
    /// Each codec name sets the file's extension; for "ogg" the stream ffprobe reports is vorbis.
    /// </summary>
    [Theory]
    [InlineData("opus", "opus", "opus")]
    [InlineData("ogg", "ogg", "vorbis")]
    public async Task CodecNamesGiveTheirOwnFileType(string codec, string extension, string written)
    {
        var (files, logger) = NewFileService();
        var processor = new LocalAudioProcessor(files, logger);
        var file = QueueAudio(MakeTaggedWav(), null);
        file.ProcessingOptions!.Codec = codec;

        files.AddFile(file);
        var done = await WaitFor<AudioFluxFile>(files, file.Uid, FluxFileState.Completed, FluxFileState.Failed);
        processor.Dispose();

        Assert.Equal(Path.Combine(file.TargetDirectory, "take 1." + extension), done.OutputFilePath);
        Assert.Contains("codec_name=" + written, Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_name", "-of", "default=nw=1", done.OutputFilePath!));
    }

    [Fact]
    public async Task AudioRenameWithAMissingTagKeepsTheSourceName()
    {
        var (files, logger) = NewFileService();
        var processor = new LocalAudioProcessor(files, logger);
        // No genre tag was written, so the whole template is dropped and the name stays "take
        // 1.mp3" rather than keeping a partial name.
        var file = QueueAudio(MakeTaggedWav(), "{Genre} - {Title}");

        files.AddFile(file);
        var done = await WaitFor<AudioFluxFile>(files, file.Uid, FluxFileState.Completed, FluxFileState.Failed);
        processor.Dispose();

        Assert.Equal(Path.Combine(file.TargetDirectory, "take 1.mp3"), done.OutputFilePath);
    }

    [Fact]
    public async Task MissingSourceFailsTheJob()
    {
        var (files, logger) = NewFileService();
        var processor = new LocalImageProcessor(files, logger);
        // The new folder is empty, so this source path never exists.
        var file = QueueImage(Path.Combine(NewFolder(), "gone.png"), ResizeMode.Off);

        files.AddFile(file);
        var done = await WaitFor<ImageFluxFile>(files, file.Uid, FluxFileState.Completed, FluxFileState.Failed);
        processor.Dispose();

        Assert.Equal(FluxFileState.Failed, done.State);
        Assert.Contains("Source file not found", done.ErrorMessage);
    }

    [Fact]
    public async Task CancelFileStopsTheRunningConversion()
    {
        var (files, logger) = NewFileService();
        var processor = new LocalAudioProcessor(files, logger);
        // A 900 second tone keeps the encode running long enough to cancel. The short delay lets
        // the conversion get under way after the state turns to Processing.
        var file = QueueAudio(MakeTaggedWav(seconds: 900), null);

        files.AddFile(file);
        await WaitFor<AudioFluxFile>(files, file.Uid, FluxFileState.Processing);
        await Task.Delay(300);
        processor.CancelFile(file.Uid);
        var done = await WaitFor<AudioFluxFile>(files, file.Uid, FluxFileState.Completed, FluxFileState.Failed);
        processor.Dispose();

        Assert.Equal(FluxFileState.Failed, done.State);
        Assert.Equal("Processing operation was canceled.", done.ErrorMessage);
    }

    /// <summary>
    /// The first service has no processor, so one file is left marked Processing and the other
    /// still Queued when the second service starts.
    /// </summary>
    [Fact]
    public async Task RestartFailsInterruptedFilesAndRequeuesWaitingOnes()
    {
        var (files, logger) = NewFileService();
        var interrupted = QueueImage(MakeImage(), ResizeMode.Off);
        var waiting = QueueImage(MakeImage(), ResizeMode.Off);
        files.AddFile(interrupted);
        files.AddFile(waiting);
        files.SetState(interrupted, FluxFileState.Processing);

        // A new run reads files.json before its processor starts.
        var restarted = new PelreZo.Flux.Services.FluxFileService(logger);
        var processor = new LocalImageProcessor(restarted, logger);
        // The file left Processing is failed with an "interrupted" message, and the queued one is
        // picked up and converted by the new processor.
        var failed = await WaitFor<ImageFluxFile>(restarted, interrupted.Uid, FluxFileState.Failed);
        var completed = await WaitFor<ImageFluxFile>(restarted, waiting.Uid, FluxFileState.Completed);
        processor.Dispose();

        Assert.Contains("interrupted", failed.ErrorMessage);
        Assert.True(File.Exists(completed.OutputFilePath));
    }
}
