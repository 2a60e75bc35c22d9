using System.Collections.Generic;
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Models;

namespace PelreZo.Flux.Processors.Local;

/// <summary>
/// Represents a track that is an image (i.e. cover art or thumbnail), these are always copied over and set as attachments
/// when the container supports it
/// </summary>
public class ImageTrack : Track
{
    private readonly Dictionary<string, object> _trackMetadata;

    private readonly string _container;
    private readonly ILogger _logger;
    private readonly Guid _fileUid;
    private readonly int _sourceIndex;
    private readonly int _outputIndex;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImageTrack"/> class
    /// </summary>
    /// <param name="trackMetadata">The track metadata.</param>
    /// <param name="container">The container.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="fileUid">The file UID.</param>
    /// <param name="sourceIndex">The tracks source index.</param>
    /// <param name="outputIndex">The tracks output index.</param>
    public ImageTrack(Dictionary<string, object> trackMetadata, string container,
        ILogger logger, Guid fileUid, int sourceIndex, int outputIndex)
    {
        _trackMetadata = trackMetadata; 
        _container = container;
        _logger = logger;
        _fileUid = fileUid;
        _sourceIndex = sourceIndex;
        _outputIndex = outputIndex;
    }

    /// <inheritdoc />
    public override List<string> Build()
    {
        var args = new List<string>();

        // A probe-supplied "Index" overrides the constructor's source index. Any object type is
        // accepted through ToString.
        string mapIndex = _trackMetadata.GetValueOrDefault("Index")?.ToString() ?? _sourceIndex.ToString();

        // Always map the attached picture stream as a video stream
        args.Add("-map");
        // Input file 0 is assumed. mapIndex is an absolute stream index, not one relative to the
        // video streams.
        args.Add($"0:{mapIndex}");

        // Always copy the image (never transcode cover art)
        args.Add($"-c:v:{_outputIndex}");
        args.Add("copy");

        // Set as attached picture for containers that support it
        if (_container.Equals("mp4", StringComparison.OrdinalIgnoreCase) ||
            _container.Equals("mov", StringComparison.OrdinalIgnoreCase))
        {
            args.Add($"-disposition:v:{_outputIndex}");
            args.Add("attached_pic");
        }

        return args;
    }
}
