/*
 * Turns a probed file's metadata into the output tracks for one transcode. CreateTracks reads the
 * track list and sorts entries into video, audio, subtitle and attachment groups by their Type
 * value. It builds a track object for each selected entry, choosing audio through copy mode,
 * language profiles or a single default. Each track receives its index among source tracks of its
 * type and its position in its own output list. The result also carries a chapter flag and a
 * combined list in video, image, audio, subtitle order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Models;

namespace PelreZo.Flux.Processors.Local;

public static class TrackFactory
{
    public static TrackCollection CreateTracks(
        VideoProcessOptions options,
        Dictionary<string, object> metadata,
        AvailableFilters filters,
        ILogger logger,
        Guid fileUid)
    {
        // A missing Tracks entry, or one of another type, yields an empty list, so every group
        // below is empty.
        var allTracks = ExtractTracks(metadata);

        // Type is compared case-insensitively; entries with no Type, or a Type other than these
        // four names, are dropped.
        var videoDefs = allTracks.Where(t => IsType(t, "video")).ToList();
        var audioDefs = allTracks.Where(t => IsType(t, "audio")).ToList();
        var subtitleDefs = allTracks.Where(t => IsType(t, "subtitle")).ToList();
        var imageDefs = allTracks.Where(t => IsType(t, "attachment")).ToList();

        // Only subtitle and image tracks receive the container here.
        var outContainer = options.Container ?? "mkv";

        // ---- Video Tracks ----
        VideoTrack? video = null;
        if (videoDefs.Any())
        {
            var encoder = VideoTrack.ResolveEncoder(options.Video.Codec, options.Video.Encoder);
            // Only the first video entry is used and later video streams get no track. Both
            // indexes are 0 because it is first of its type and the only video output.
            video = new VideoTrack(options, videoDefs[0], encoder, filters, logger, fileUid, 0, 0);
        }

        // ---- Audio Tracks ----
        var audio = new List<AudioTrack>();
        if (options.Audio.CopyAudio)
        {
            for (int i = 0; i < audioDefs.Count; i++)
            {
                // Copy mode keeps each audio track in source order with no profile, so both
                // indexes match: the third track gets 2 and 2.
                audio.Add(new AudioTrack(audioDefs[i], options.Audio, null, logger, fileUid, i, audio.Count));
            }
        }
        else if (options.Audio.Profiles?.Count > 0)
        {
            foreach (var profile in options.Audio.Profiles)
            {
                // Each profile takes the first track its languages accept. Nothing is removed once
                // chosen, so two profiles that both accept English add the same source track
                // twice, at output indexes 0 and 1.
                var (matchingTrack, matchingIndex) = FindMatchingAudioTrack(audioDefs, profile);
                if (matchingTrack == null)
                {
                    logger.WLog(
                        "No matching audio track found for audio profile (languages: " +
                        string.Join(", ", profile.Languages ?? new List<string>()) + ")",
                        fileUid);
                    continue;
                }

                audio.Add(new AudioTrack(matchingTrack, options.Audio, profile, logger, fileUid, matchingIndex, audio.Count));
            }

            // Fallback: if no profile matched, encode all audio
            if (audio.Count == 0 && audioDefs.Any())
            {
                // The output list is empty when this runs, so each track's output index equals its
                // source index.
                for (int i = 0; i < audioDefs.Count; i++)
                {
                    audio.Add(new AudioTrack(audioDefs[i], options.Audio, null, logger, fileUid, i, audio.Count));
                }
            }
        }
        else if (audioDefs.Any())
        {
            // With neither copy mode nor profiles, only the first audio track is kept and it is
            // forced to be the default.
            audio.Add(new AudioTrack(audioDefs[0], options.Audio, null, logger, fileUid, 0, 0, forceDefault: true));
        }

        // ---- Subtitle Tracks ----
        var subtitle = new List<SubtitleTrack>();
        var wantedLanguages = options.Subtitle.WantedLanguages;
        bool filterByLanguage = wantedLanguages?.Count > 0;

        for (int i = 0; i < subtitleDefs.Count; i++)
        {
            var track = subtitleDefs[i];

            if (filterByLanguage)
            {
                // A track without a Language value compares as an empty string, so it is dropped
                // unless the wanted list holds an empty entry.
                var lang = track.GetValueOrDefault("Language")?.ToString() ?? string.Empty;
                if (!wantedLanguages!.Contains(lang, StringComparer.OrdinalIgnoreCase))
                    continue;
            }

            // i counts every subtitle entry, skipped ones included, while the output index counts
            // only kept ones: keeping the second and fourth gives (1,0) and (3,1).
            subtitle.Add(new SubtitleTrack(track, options.Subtitle, outContainer, logger, fileUid, i, subtitle.Count));
        }

        if (filterByLanguage && subtitle.Count == 0)
        {
            logger.ILog("No matching subtitle tracks found for wanted languages: " +
                         string.Join(", ", wantedLanguages!), fileUid);
        }

        // ---- Image Tracks (cover art) ----
        var image = new List<ImageTrack>();
        for (int i = 0; i < imageDefs.Count; i++)
        {
            image.Add(new ImageTrack(imageDefs[i], outContainer, logger, fileUid, i, image.Count));
        }

        // ---- Chapter detection ----
        bool hasChapters = false;
        // Chapters count only when the value is a JSON array with at least one element; any other
        // type or an empty array leaves the flag false.
        if (metadata.TryGetValue("Chapters", out var chapters))
        {
            if (chapters is System.Text.Json.JsonElement jsonChapters &&
                jsonChapters.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                hasChapters = jsonChapters.GetArrayLength() > 0;
            }
        }

        // ---- All tracks in processing order (for HW param aggregation) ----
        var wantedTracks = new List<Track>();
        if (video != null) wantedTracks.Add(video);
        foreach (var img in image) wantedTracks.Add(img);
        foreach (var a in audio) wantedTracks.Add(a);
        foreach (var s in subtitle) wantedTracks.Add(s);

        return new TrackCollection(video, audio, subtitle, image, wantedTracks, hasChapters);
    }

    private static List<Dictionary<string, object>> ExtractTracks(Dictionary<string, object> metadata)
    {
        if (metadata.TryGetValue("Tracks", out var tracksObj) &&
            tracksObj is List<Dictionary<string, object>> tracks)
        {
            return tracks;
        }
        return new List<Dictionary<string, object>>();
    }

    private static bool IsType(Dictionary<string, object> track, string type) =>
        track.GetValueOrDefault("Type")?.ToString()?.Equals(type, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Find the first audio track whose language matches the profile's language list.
    /// </summary>
    private static (Dictionary<string, object>? track, int originalIndex) FindMatchingAudioTrack(
        List<Dictionary<string, object>> audioTracks,
        AudioProfile profile)
    {
        for (int i = 0; i < audioTracks.Count; i++)
        {
            var track = audioTracks[i];
            var trackLang = track.GetValueOrDefault("Language")?.ToString() ?? string.Empty;

            if (ProfileMatchesLanguage(profile, trackLang))
                return (track, i);
        }
        // Callers test the returned track for null; the -1 index is not read.
        return (null, -1);
    }

    private static bool ProfileMatchesLanguage(AudioProfile profile, string trackLang)
    {
        var languages = profile.Languages;
        // A profile whose language list is null, empty or starts with a null or empty entry
        // accepts any track. Otherwise the track language must appear case-insensitively, or the
        // list must contain "*".
        return string.IsNullOrEmpty(languages?.FirstOrDefault()) ||
               languages.Contains(trackLang, StringComparer.OrdinalIgnoreCase) ||
               languages.Contains("*");
    }
}
