/*
 * Runs the local video processor end to end with real ffmpeg and ffprobe on generated clips, and
 * unit-tests the parts it uses: quality mapping, error analysis and TrackFactory argument
 * building. Each end-to-end test builds a LocalVideoProcessor over a fresh FluxFileService and
 * queues a VideoFluxFile marked for the local processor with AddFile. It then polls with WaitFor
 * until the file is Completed or Failed, disposes the processor, and inspects the output with
 * ffprobe. The argument tests skip ffmpeg: they give TrackFactory dictionaries shaped like probed
 * tracks and compare the ffmpeg arguments each wanted track builds.
 */
using PelreZo.Flux.Models;
using PelreZo.Flux.Processors.Local;
using Xunit;
using static PelreZo.Flux.Tests.TestEnvironment;

namespace PelreZo.Flux.Tests;

/// <summary>
/// The local video job and the track rules it rests on
/// </summary>
public class VideoConversionTests
{
    /// <summary>
    /// A clip with a test pattern, an English and a French audio track and an English subtitle
    /// </summary>
    private static string MakeClip(int seconds = 2)
    {
        // Each clip gets its own folder, so outputs from different tests never meet.
        var dir = NewFolder();
        var srt = Path.Combine(dir, "subs.srt");
        File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:01,000\nHello\n");
        var clip = Path.Combine(dir, "clip.mkv");
        // Four inputs, with one stream taken from each by -map in order, give stream order video,
        // English audio (440 Hz), French audio (660 Hz), English subtitle; the tests below depend
        // on that order.
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", $"testsrc=duration={seconds}:size=320x240:rate=25",
            "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}", "-f", "lavfi", "-i", $"sine=frequency=660:duration={seconds}",
            "-i", srt, "-map", "0", "-map", "1", "-map", "2", "-map", "3",
            "-metadata:s:a:0", "language=eng", "-metadata:s:a:1", "language=fre", "-metadata:s:s:0", "language=eng",
            "-c:v", "mpeg4", "-c:a", "aac", "-c:s", "srt", clip);
        return clip;
    }

    /// <summary>
    /// The output goes to an "out" folder beside the source, and the expected OutputFilePath is
    /// built from it.
    /// </summary>
    private static VideoFluxFile QueueVideo(string source, VideoProcessOptions options) => new()
    {
        Uid = Guid.NewGuid(),
        SourceFilePath = source,
        TargetDirectory = Path.Combine(Path.GetDirectoryName(source)!, "out"),
        State = FluxFileState.Queued,
        Processor = ProcessorType.Local,
        ProcessingOptions = options
    };

    /// <summary>
    /// Wants one French audio track in stereo AAC and only English subtitles, so the MakeClip clip
    /// should lose its English audio track.
    /// </summary>
    private static VideoProcessOptions Mp4WithFrenchAudio()
    {
        var options = new VideoProcessOptions { Container = "mp4" };
        options.Video.Codec = "h264";
        options.Video.Preset = "ultrafast";
        options.Audio.Profiles = [new AudioProfile { Languages = ["fre"], Codec = "aac", ChannelLayout = 2, BitratePerChannel = 64 }];
        options.Subtitle.WantedLanguages = ["eng"];
        return options;
    }

    [Fact]
    public async Task VideoIsConvertedWithTheChosenCodecAndTracks()
    {
        var (files, logger) = NewFileService();
        var processor = new LocalVideoProcessor(files, logger);
        var file = QueueVideo(MakeClip(), Mp4WithFrenchAudio());
        var progress = new List<double>();
        // Records the progress of every change event for this file, which the end of the test
        // scans for 100.
        files.OnFileStateChanged += f => { if (f?.Uid == file.Uid) lock (progress) progress.Add(f.Progress); };

        files.AddFile(file);
        var done = await WaitFor<VideoFluxFile>(files, file.Uid, FluxFileState.Completed, FluxFileState.Failed);
        processor.Dispose();

        Assert.True(done.State == FluxFileState.Completed, done.ErrorMessage);
        // The output keeps the source name and takes the container's extension: clip.mkv becomes
        // clip.mp4.
        Assert.Equal(Path.Combine(file.TargetDirectory, "clip.mp4"), done.OutputFilePath);
        var streams = Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_type,codec_name:stream_tags=language",
            "-of", "csv=p=0", done.OutputFilePath!).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Each row reads codec_name,codec_type,language. The video has no language tag ("und"),
        // only the French audio is kept, and the SRT subtitle is stored as mov_text in MP4.
        Assert.Equal(["h264,video,und", "aac,audio,fre", "mov_text,subtitle,eng"], streams);
        // The change events are raised on the thread pool, so the last may come a little later.
        for (var i = 0; i < 100 && !progress.Contains(100); i++)
            await Task.Delay(50);
        // Read under the lock the handler uses, because the handler may still be running.
        lock (progress)
            Assert.Equal(100, progress.Max());
    }

    [Fact]
    public async Task Mp4SubtitlesGoIntoMkvAsSubRipTitledAndDefaultByLanguage()
    {
        // Makes an MP4 that holds the same SRT twice as mov_text, tagged English and German, with
        // no audio.
        var dir = NewFolder();
        var srt = Path.Combine(dir, "subs.srt");
        File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:01,000\nHello\n");
        var clip = Path.Combine(dir, "clip.mp4");
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=duration=1:size=160x120:rate=25", "-i", srt, "-i", srt,
            "-map", "0", "-map", "1", "-map", "2", "-metadata:s:s:0", "language=eng", "-metadata:s:s:1", "language=ger",
            "-c:v", "mpeg4", "-c:s", "mov_text", clip);
        var options = new VideoProcessOptions { Container = "mkv" };
        options.Video.Codec = "h264";
        options.Video.Preset = "ultrafast";
        options.Subtitle.TitleSetFormat = true;
        // With "{lang-iso1}" the title is the two-letter code, so eng and ger become en and de in
        // the expected rows.
        options.Subtitle.TitleFormat = "{lang-iso1}";
        // DefaultTrack "1" together with DefaultTrackLanguage "ger" is expected to mark only the
        // German track as default.
        options.Subtitle.DefaultTrack = "1";
        options.Subtitle.DefaultTrackLanguage = "ger";
        var (files, logger) = NewFileService();
        var processor = new LocalVideoProcessor(files, logger);
        var file = QueueVideo(clip, options);

        files.AddFile(file);
        var done = await WaitFor<VideoFluxFile>(files, file.Uid, FluxFileState.Completed, FluxFileState.Failed);
        processor.Dispose();

        Assert.True(done.State == FluxFileState.Completed, done.ErrorMessage);
        var subtitles = Run("ffprobe", "-v", "error", "-select_streams", "s", "-show_entries", "stream=codec_name:stream_tags=title:stream_disposition=default",
            "-of", "csv=p=0", done.OutputFilePath!).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Rows read codec_name, the default flag and the title, so MKV gets SubRip, English is not
        // default and German is.
        Assert.Equal(["subrip,0,en", "subrip,1,de"], subtitles);
    }

    [Fact]
    public async Task UnreadableInputFailsWithTheAnalyzedMessage()
    {
        var (files, logger) = NewFileService();
        var processor = new LocalVideoProcessor(files, logger);
        var source = Path.Combine(NewFolder(), "broken.mkv");
        // Plain text with an .mkv name, which ffmpeg cannot read as a container.
        File.WriteAllText(source, "this is not a video");
        var file = QueueVideo(source, Mp4WithFrenchAudio());

        files.AddFile(file);
        var done = await WaitFor<VideoFluxFile>(files, file.Uid, FluxFileState.Completed, FluxFileState.Failed);
        processor.Dispose();

        Assert.Equal(FluxFileState.Failed, done.State);
        Assert.StartsWith("FFmpeg exited with error code", done.ErrorMessage);
        // Compared against the whole message built from exit code 1 and ffmpeg's line, so the
        // analyzer must have picked that line as the cause.
        Assert.Equal(FFmpegErrorAnalyzer.BuildFailureMessage(1, "Invalid data found when processing input"), done.ErrorMessage);
    }

    [Fact]
    public void FailuresAreNamedByTheirCauseNotByTheStreamMapping()
    {
        // ffmpeg lists its stream mapping on every run, before a full disk stops the write.
        var full = Assert.Throws<InvalidOperationException>(() => Run("ffmpeg", "-xerror", "-f", "lavfi", "-i", "sine=duration=1", "-f", "wav", "-y", "/dev/full")).Message;
        // /dev/full is a Linux device whose writes fail with "no space left"; -xerror makes ffmpeg
        // stop at that error. Run puts ffmpeg's stderr into the exception message.
        Assert.StartsWith("There is not enough disk space", FFmpegErrorAnalyzer.Analyze(full));
        // -map 0:v asks for a video stream from a sine source that has only audio, so the mapping
        // itself fails.
        var unmapped = Assert.Throws<InvalidOperationException>(() => Run("ffmpeg", "-f", "lavfi", "-i", "sine=duration=1", "-map", "0:v", "-f", "wav", "-y", "/dev/null")).Message;
        Assert.StartsWith("Stream mapping failed", FFmpegErrorAnalyzer.Analyze(unmapped));
    }

    [Fact]
    public async Task CancelStopsFfmpeg()
    {
        var (files, logger) = NewFileService();
        var processor = new LocalVideoProcessor(files, logger);
        var options = Mp4WithFrenchAudio();
        // A 120-second clip with the slowest preset keeps ffmpeg busy long enough for the cancel
        // to come while it runs.
        options.Video.Preset = "veryslow";
        var file = QueueVideo(MakeClip(seconds: 120), options);

        files.AddFile(file);
        await WaitFor<VideoFluxFile>(files, file.Uid, FluxFileState.Processing);
        // Gives the processor time to start ffmpeg after the state changes to Processing.
        await Task.Delay(1500);
        processor.CancelFile(file.Uid);
        var done = await WaitFor<VideoFluxFile>(files, file.Uid, FluxFileState.Completed, FluxFileState.Failed);
        processor.Dispose();

        Assert.Equal("Processing operation was canceled.", done.ErrorMessage);
        // This checks every process on the machine named ffmpeg, not just the one this job
        // started.
        Assert.Empty(System.Diagnostics.Process.GetProcessesByName("ffmpeg"));
    }

    /// <summary>
    /// The same quality number lands on a different scale for each encoder: 7 becomes 20 for
    /// libx264, 29 for libaom-av1 and 94 for hevc_videotoolbox, while 23 stays 23 for libx264.
    /// </summary>
    [Theory]
    [InlineData("libx264", 7, 20)]
    [InlineData("libaom-av1", 7, 29)]
    [InlineData("hevc_videotoolbox", 12, 94)]
    [InlineData("libx264", 23, 23)]
    public void QualityMapsToEachEncodersScale(string encoder, int quality, int expected)
        => Assert.Equal(expected, LocalVideoQuality.MapQualityToCrf(encoder, quality));

    /// <summary>
    /// Every track gets six channels, 1080p and yuv420p, whatever its type; Index counts within the
    /// track's type, matching the 0:a:0 style maps in the expected arguments.
    /// </summary>
    private static Dictionary<string, object> Track(string type, string language, int index, string codec = "aac", bool forced = false) => new()
    {
        ["Type"] = type, ["Language"] = language, ["Index"] = index, ["Codec"] = codec, ["Channels"] = 6,
        ["Width"] = 1920, ["Height"] = 1080, ["PixelFormat"] = "yuv420p",
        ["Tags"] = new Dictionary<string, string>(), ["Disposition"] = new Dictionary<string, int> { ["forced"] = forced ? 1 : 0 }
    };

    private static List<string> BuildAll(VideoProcessOptions options, params Dictionary<string, object>[] tracks)
    {
        var metadata = new Dictionary<string, object> { ["Tracks"] = tracks.ToList() };
        // NewFileService is called here only for its logger, but it also deletes files.json.
        var collection = TrackFactory.CreateTracks(options, metadata, new AvailableFilters(), new Helpers.PrefixedLogger(NewFileService().Logger, "test"), Guid.NewGuid());
        // Each wanted track's arguments are joined in track order, and the tests compare the
        // joined lines.
        return collection.WantedTracks.SelectMany(t => t.Build()).ToList();
    }

    [Fact]
    public void TrackArgumentsFollowTheOptions()
    {
        // No quality is set, and the expected -crf 20 below comes from the option defaults.
        var options = new VideoProcessOptions { Container = "mkv" };
        options.Video.Codec = "hevc";
        options.Video.Resolution = VideoResolution.Hd720p;
        options.Audio.TitleSetFormat = true;
        // The format turns the two-letter "en" into "eng" and six channels into "5.1", giving the
        // title "eng 5.1".
        options.Audio.TitleFormat = "{lang|ISO 639-2} {channels|channels}";
        // "forced" makes the forced subtitle the default (index 3 gives 0:s:1) and clears the flag
        // on the other one with disposition 0.
        options.Subtitle.DefaultTrack = "forced";
        var args = string.Join(" ", BuildAll(options,
            Track("video", "", 0, "h264"), Track("audio", "en", 1), Track("subtitle", "eng", 2, "subrip"),
            Track("subtitle", "eng", 3, "subrip", forced: true)));

        Assert.Contains("-map 0:v:0 -c:v:0 libx265 -crf 20", args);
        Assert.Matches(@"-filter:v:0 scale=[^ ]*720", args);
        // No profile and no copy: the first audio track alone, marked default.
        Assert.Contains("-map 0:a:0 -c:a:0 copy -metadata:s:a:0 title=eng 5.1 -disposition:a:0 default", args);
        Assert.Contains("-map 0:s:0 -c:s:0 copy -disposition:s:0 0", args);
        Assert.Contains("-map 0:s:1 -c:s:1 copy -disposition:s:1 default", args);
    }

    [Fact]
    public void EncoderChoicesGiveArgumentsTheirEncoderTakes()
    {
        var options = new VideoProcessOptions { Container = "mkv" };
        options.Video.Codec = "h264";
        options.Video.Encoder = "VAAPI";
        options.Video.Resolution = VideoResolution.Hd720p;
        string Args() => string.Join(" ", BuildAll(options, Track("video", "", 0, "h264")));

        // Without scale_vaapi the decoder hands over system-memory frames: scaled there, then uploaded.
        Assert.Contains("-filter:v:0 scale=1280:720,format=nv12,hwupload", Args());
        options.Video.Encoder = "amd";
        // AMF takes -qp_p instead of -crf, with the same value 20.
        Assert.Contains("-c:v:0 h264_amf -qp_p 20", Args());
        options.Video.Encoder = "CPU";
        options.Video.Preset = "veryfast";
        // Only the CPU encoder is expected to carry the -preset argument.
        Assert.Contains("-c:v:0 libx264 -crf 20 -preset veryfast", Args());
    }

    [Fact]
    public void PictureSubtitlesAreLeftOutOfMp4()
    {
        // The PGS picture subtitle is dropped. The SubRip track keeps its source index in both the
        // map and the codec slot (s:1) and is converted to mov_text.
        var args = BuildAll(new VideoProcessOptions { Container = "mp4" }, Track("subtitle", "eng", 0, "hdmv_pgs_subtitle"), Track("subtitle", "ger", 1, "subrip"));
        Assert.Equal(["-map", "0:s:1", "-c:s:1", "mov_text", "-disposition:s:1", "0"], args);
    }
}
