using System;

namespace PelreZo.Flux.Helpers;

/// <summary>
/// Formats large numbers, e.g. file sizes (in bytes), into a readable format
/// using metric or computing suffixes. Makes numbers a lot easier to read for
/// humans!
/// </summary>
public class FileSizeFormatter
{
    // load up every 3 orders of magnitude into a lookup array
    private static string[] sizes = { "B", "KB", "MB", "GB", "TB" };
    
    /// <summary>
    /// Provides formatting to truncate long decimal places e.g. file sizes, 
    /// into a readable format using metric, or optionally computing, suffixes. 
    /// Makes large numbers a lot easier to read for humans!
    /// </summary>
    /// <param name="size">The number to format.</param>
    /// <param name="decimalPoints">The number of decimal places you wish to use when formatting the size. Default is 2.</param>
    /// <param name="useBinary">
    /// if set to <c>true</c> the factor 1024 is used rather than 1000; the suffixes stay the same.
    /// </param>
    /// <returns>
    /// A string representing the formatted number.
    /// </returns>
    public static string Format(double size, int decimalPoints = 2, bool useBinary = false)
    {
        // remember our sign, so we only have to deal with positive numbers and can restore the sign at the end.
        bool negative = size < 0;

        // work with a positive-only value
        double mag = Math.Abs(size);

        // We'll continue to divide by our factor (either 1024 for binary rounds 
        // or 1000 for decimal) until the value is below that factor. 
        // The count of divisions will be our suffix index.
        int order = 0;
        // Division stops at TB, so larger values stay in TB. For example, 5e15 in decimal mode
        // gives "5000.00 TB", and 1536 in binary mode gives "1.50 KB".
        if (useBinary)
            while (mag >= 1024 && order < sizes.Length - 1)
            {
                order++;
                mag = mag / 1024;
            }
        else
            while (mag >= 1000 && order < sizes.Length - 1)
            {
                // Rounding happens only after the loop, so 999999 becomes 999.999 KB and prints as
                // "1000.00 KB" rather than moving up to MB.
                order++;
                mag = mag / 1000;
            }

        // compute formatted string
        if (decimalPoints == 0)
        {
            // return integral string
            return $"{(negative ? "-" : "")}{mag:0} {sizes[order]}";
        }
        else
        {
            // return formatted string
            return (negative ? "-" : "")
                   + mag.ToString($"F{decimalPoints}")
                   + " "
                   + sizes[order];
        }
    }
}
