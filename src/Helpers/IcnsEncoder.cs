/*
 * Builds an Apple .icns container in memory and then copies it to the output path. The source is
 * first padded to a square. Then, for each table entry, a clone is resized, encoded as PNG and
 * appended as a chunk. Each chunk is a 4-byte ASCII type, a 4-byte big-endian length and the PNG
 * bytes. The file header's total length is patched in after every chunk has been written.
 */
using ImageMagick;

namespace PelreZo.Flux.Helpers;

/// <summary>
/// Minimal .icns encoder: wraps each square PNG size with the correct ICNS OSType magic.
/// Writes the ic07–ic14, icp4 and icp5 entries.
/// </summary>
public static class IcnsEncoder
{
    // OSType and pixel size for each entry.
    private static readonly (string OsType, uint Size)[] IcnsTypes =
    [
        ("ic07", 128),
        ("ic08", 256),
        ("ic09", 512),
        ("ic10", 1024),
        ("ic11", 32),
        ("ic12", 64),
        ("ic13", 256),
        ("ic14", 512),
        ("icp4", 16),
        ("icp5", 32),
    ];

    public static async Task EncodeAsync(MagickImage sourceImage, string outputPath, CancellationToken cancellationToken)
    {
        // MakeSquare always returns a new image, so resizing never changes the caller's source;
        // the using disposes that copy.
        using var squareImage = MakeSquare(sourceImage);
        await using var ms = new MemoryStream();

        await ms.WriteAsync(System.Text.Encoding.ASCII.GetBytes("icns"), cancellationToken);
        // Four zero bytes reserve the header's length field until the final stream length is
        // known.
        ms.Write(new byte[4]); // placeholder total size

        foreach (var (osType, size) in IcnsTypes)
        {
            using var frame = squareImage.Clone();
            frame.Resize(new MagickGeometry(size, size));
            await using var pngStream = new MemoryStream();
            await frame.WriteAsync(pngStream, MagickFormat.Png32, cancellationToken);
            var pngData = pngStream.ToArray();

            // Write OSType
            var osTypeBytes = System.Text.Encoding.ASCII.GetBytes(osType);
            await ms.WriteAsync(osTypeBytes, cancellationToken);

            // Write size = pngData.Length + 8
            var sz = (uint)(pngData.Length + 8);
            var szBytes = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(szBytes, sz);
            await ms.WriteAsync(szBytes, cancellationToken);

            await ms.WriteAsync(pngData, cancellationToken);
        }

        // Patch total size
        var totalSize = (uint)ms.Length;
        // After this write the position is 8, so the stream is rewound below; CopyToAsync copies
        // from the current position and would otherwise drop the header.
        ms.Position = 4;
        var totalSizeBytes = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(totalSizeBytes, totalSize);
        await ms.WriteAsync(totalSizeBytes, cancellationToken);

        ms.Position = 0;
        await using var fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true);
        await ms.CopyToAsync(fileStream, cancellationToken);
    }

    /// <summary>
    /// For a 300×200 source, the result is a 300×300 transparent canvas with the source drawn at
    /// (0, 50); an odd gap such as 301×200 gives offset 50 because of integer division.
    /// </summary>
    private static MagickImage MakeSquare(MagickImage source)
    {
        if (source.Width == source.Height)
            return (MagickImage)source.Clone();

        var size = (uint)Math.Max(source.Width, source.Height);
        var canvas = new MagickImage(MagickColors.Transparent, size, size);
        var offsetX = (int)((size - source.Width) / 2);
        var offsetY = (int)((size - source.Height) / 2);
        canvas.Composite(source, offsetX, offsetY, CompositeOperator.Over);
        return canvas;
    }
}
