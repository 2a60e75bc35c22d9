namespace PelreZo.Flux.Processors.Local;

using ImageMagick;
using Interfaces;
using Models;
using Services;

/// <summary>
/// Local image processor implementation that uses ImageMagick.
/// </summary>
public class LocalImageProcessor : LocalProcessor<ImageFluxFile>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LocalImageProcessor"/> class
    /// </summary>
    /// <param name="fileService">The process file service.</param>
    /// <param name="logger">The logger.</param>
    public LocalImageProcessor(FluxFileService fileService, ILogger logger) : base(fileService, logger)
    {
    }

    /// <summary>
    /// Processes the specified image file using ImageMagick.
    /// </summary>
    /// <param name="file">The image file to process.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>The result output file path or an error result.</returns>
    protected override async Task<Result<string>> Process(ImageFluxFile file, CancellationToken cancellationToken)
    {
        var options = file.ProcessingOptions;
        if (options == null)
            return Result<string>.Fail($"No processing options provided for image: {file.Uid}");

        // The image is disposed when this method returns. A separate canvas, if one is made, is
        // disposed in the finally block.
        using var image = new MagickImage();

        // For SVG sources, explicitly set a transparent background and a high DPI to preserve
        // the SVG's transparent areas and render at a usable size.
        bool isSvg = Path.GetExtension(file.SourceFilePath)
            .Equals(".svg", StringComparison.OrdinalIgnoreCase);

        // The transparent background and 300 DPI settings are applied only to SVG reads; other
        // formats read with default settings.
        var settings = new MagickReadSettings
        {
            BackgroundColor = MagickColors.Transparent,
            Density = new Density(300)
        };

        _logger.DLog($"Reading source image: '{file.SourceFilePath}'", file.Uid);
        await image.ReadAsync(file.SourceFilePath, isSvg ? settings : null, cancellationToken);
        _logger.DLog($"Source image loaded. Dimensions: {image.Width}x{image.Height}, Format: {image.Format}", file.Uid);

        // Extract EXIF metadata and file fallback info for variables ({Year}, {Month}, {FileName})
        var metadata = ExtractMetadata(file.SourceFilePath, image);

        // Parse target format
        var format = ParseFormat(options.Format, file.SourceFilePath);
        // For Unknown formats this falls back to the source extension, and the write below uses
        // MagickFormat.Unknown.
        var extension = GetExtensionForFormat(format, file.SourceFilePath);
        
        _logger.DLog($"Target format resolved to '{format}' (.{extension}) for file ({file.Uid})", file.Uid);

        // Resolve output file path (supports optional OutputFormat with variables)
        file.OutputFilePath = ResolveOutputFilePath(file, metadata, extension);

        MagickImage? canvas = null;
        try
        {
            // Handle resizing based on ResizeMode
            if (options.ResizeMode is not Common.ResizeMode.Off && options.ResizeWidth > 0 && options.ResizeHeight > 0)
            {
                uint width = (uint)options.ResizeWidth;
                uint height = (uint)options.ResizeHeight;

                _logger.DLog($"Resizing image ({file.Uid}) to {width}x{height} using mode '{options.ResizeMode}'", file.Uid);

                switch (options.ResizeMode)
                {
                    case Common.ResizeMode.Contain:
                        // Contain: The entire source fits inside; retains aspect ratio
                        image.Resize(new MagickGeometry(width, height));
                        break;

                    case Common.ResizeMode.Cover:
                        // Cover: Scales source up to completely cover target bounds and crops overflow
                        image.Resize(new MagickGeometry(width, height) { FillArea = true });
                        // FillArea scales up until both sides cover the target, then the crop
                        // removes the centred overflow. For example, 400x200 into 100x100 scales
                        // to 200x100, then crops 50 px from each side.
                        image.Crop(width, height, Gravity.Center);
                        break;

                    case Common.ResizeMode.Pad:
                        // Pad: Letterbox the image centered on a black background
                        image.Resize(new MagickGeometry(width, height));
                        
                        canvas = new MagickImage(MagickColors.Black, width, height);
                        // After a Contain-style resize the image is never larger than the box, so
                        // the unsigned subtraction cannot go below zero. For example, a 200x100
                        // image in a 200x200 box gives y = 50.
                        int x = (int)((width - image.Width) / 2);
                        int y = (int)((height - image.Height) / 2);
                        
                        canvas.Composite(image, x, y, CompositeOperator.Over);
                        break;

                    case Common.ResizeMode.Fill:
                        // Fill: Stretch image to fit target bounds exactly, ignoring aspect ratio
                        image.Resize(new MagickGeometry(width, height) { IgnoreAspectRatio = true });
                        break;
                }
            }

            // In Pad mode the canvas, not the resized image, is what gets written.
            var outputImage = canvas ?? image;

            // Set output quality
            if (options.Quality > 0)
            {
                _logger.DLog($"Setting output quality to {options.Quality} for file ({file.Uid})", file.Uid);
                outputImage.Quality = (uint)options.Quality;
            }

            // Ensure the directory exists
            var directory = Path.GetDirectoryName(file.OutputFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                _logger.DLog($"Creating target directory: '{directory}'", file.Uid);
                Directory.CreateDirectory(directory);
            }

            _logger.DLog($"Writing output image to: '{file.OutputFilePath}'", file.Uid);

            if (format == MagickFormat.Ico)
            {
                // This embeds the listed sizes, from 256 down to 16 px, into one .ico.
                outputImage.Settings.SetDefine(MagickFormat.Ico, "auto-resize", "256,128,96,64,48,40,32,24,20,16");
                await outputImage.WriteAsync(file.OutputFilePath, format, cancellationToken);
            }
            else if (string.Equals("icns", options.Format, StringComparison.InvariantCultureIgnoreCase))
            {
                file.OutputFilePath = Path.ChangeExtension(file.OutputFilePath, "icns");
                await IcnsEncoder.EncodeAsync(outputImage, file.OutputFilePath, cancellationToken);
            }
            else
            {
                // Write to file
                await outputImage.WriteAsync(file.OutputFilePath, format, cancellationToken);
            }

            return file.OutputFilePath;
        }
        catch (Exception ex)
        {
            // Failures after the read are returned as a Fail result; errors while reading the
            // source are thrown instead.
            return Result<string>.Fail(ex.Message + Environment.NewLine + ex.StackTrace);
        }
        finally
        {
            canvas?.Dispose();
        }
    }

    /// <summary>
    /// Extracts metadata from the source file and image
    /// </summary>
    private static Dictionary<string, object?> ExtractMetadata(string sourceFilePath, MagickImage image)
    {
        // Lookups ignore case, so {year} and {Year} resolve alike.
        var metadata = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["FileName"] = Path.GetFileNameWithoutExtension(sourceFilePath),
            ["Extension"] = Path.GetExtension(sourceFilePath).TrimStart('.'),
            ["Width"] = (int)image.Width,
            ["Height"] = (int)image.Height
        };

        var exif = image.GetExifProfile();
        if (exif != null)
        {
            var camMake = exif.GetValue(ExifTag.Make)?.Value?.ToString()?.Trim();
            if (!string.IsNullOrWhiteSpace(camMake))
            {
                metadata["CameraMake"] = camMake;
            }

            var camModel = exif.GetValue(ExifTag.Model)?.Value?.ToString()?.Trim();
            if (!string.IsNullOrWhiteSpace(camModel))
            {
                metadata["CameraModel"] = camModel;
            }

            // DateTimeOriginal is preferred, and DateTimeDigitized is used only when the first is
            // absent.
            var dateTaken = exif.GetValue(ExifTag.DateTimeOriginal)?.Value?.ToString() ??
                            exif.GetValue(ExifTag.DateTimeDigitized)?.Value?.ToString();
            if (!string.IsNullOrWhiteSpace(dateTaken))
            {
                // Exif date format usually is "yyyy:MM:dd HH:mm:ss"
                if (DateTime.TryParseExact(dateTaken, "yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
                {
                    metadata["DateTaken"] = dt;
                    metadata["Year"] = dt.Year;
                    metadata["Month"] = dt.Month;
                    metadata["Day"] = dt.Day;
                }
            }
        }

        // Try to use file creation time as fallback for Year
        if (!metadata.ContainsKey("Year"))
        {
            var finfo = new FileInfo(sourceFilePath);
            // This fallback always sets Year, Month and Day, so a date variable never resolves
            // empty.
            var date = finfo.CreationTime != DateTime.MinValue ? finfo.CreationTime : finfo.LastWriteTime;
            metadata["Year"] = date.Year;
            metadata["Month"] = date.Month;
            metadata["Day"] = date.Day;
        }

        return metadata;
    }

    /// <summary>
    /// Resolves the output file path using optional OutputFormat template variables
    /// </summary>
    private static string ResolveOutputFilePath(ImageFluxFile file, Dictionary<string, object?> metadata, string targetExtension)
    {
        string relativeOutputPath;

        if (!string.IsNullOrWhiteSpace(file.OutputFormat))
        {
            // Replace variables in OutputFormat
            var resolved = VariablesHelper.ReplaceVariables(file.OutputFormat, metadata);

            // Ensure extension matches target specified by options.Format
            if (!resolved.EndsWith("." + targetExtension, StringComparison.OrdinalIgnoreCase))
            {
                // ChangeExtension replaces any existing extension, so "a.png" becomes "a.webp"
                // when the target is webp.
                resolved = Path.ChangeExtension(resolved, targetExtension);
            }

            relativeOutputPath = resolved;
        }
        else
        {
            // Default: same filename, change extension
            relativeOutputPath = Path.GetFileNameWithoutExtension(file.SourceFilePath) + "." + targetExtension;
        }

        // Leading slashes are trimmed because Path.Combine would otherwise discard TargetDirectory
        // for a rooted template result.
        return Path.Combine(file.TargetDirectory, relativeOutputPath.TrimStart('/', '\\'));
    }

    /// <summary>
    /// Parses the target image format from the provided format/extension string or path
    /// </summary>
    private static MagickFormat ParseFormat(string? formatExtension, string sourcePath)
    {
        var ext = string.IsNullOrWhiteSpace(formatExtension) 
            ? Path.GetExtension(sourcePath) 
            : formatExtension;

        // Both "png" and ".png" are accepted.
        ext = ext.ToLowerInvariant().Replace(".", "").Trim();

        return ext switch
        {
            "jpg" or "jpeg" => MagickFormat.Jpeg,
            "png" => MagickFormat.Png,
            "webp" => MagickFormat.WebP,
            "avif" => MagickFormat.Avif,
            "gif" => MagickFormat.Gif,
            "bmp" => MagickFormat.Bmp,
            "tif" or "tiff" => MagickFormat.Tif,
            "ico" or "icon" => MagickFormat.Ico,
            _ => MagickFormat.Unknown, // Fallback to image source format
        };
    }

    /// <summary>
    /// gets the file extension for a Magick format
    /// </summary>
    private static string GetExtensionForFormat(MagickFormat format, string sourcePath)
    {
        return format switch
        {
            MagickFormat.Jpeg => "jpg",
            MagickFormat.Png => "png",
            MagickFormat.WebP => "webp",
            MagickFormat.Avif => "avif",
            MagickFormat.Gif => "gif",
            MagickFormat.Bmp => "bmp",
            MagickFormat.Tif => "tiff",
            MagickFormat.Ico => "ico",
            _ => Path.GetExtension(sourcePath).TrimStart('.'),
        };
    }
}
