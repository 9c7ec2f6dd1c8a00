/*
 * Converts PictureFormat values to and from the lowercase tokens the native layer takes and
 * reports, and guesses a format from an image's leading bytes. Token builds the format argument
 * when pictures and OLE icons are added. Of parses the token read back for an existing picture.
 * Sniff tests byte signatures in a fixed order and returns null when none match.
 */
using System;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Drawing;

/// <summary>The byte formats a picture's image can be declared to be.</summary>
internal static class PictureFormats
{
    /// <summary>
    /// Any value outside the nine named formats throws here instead of yielding a token, so it
    /// never reaches a native call.
    /// </summary>
    internal static string Token(this PictureFormat format) => format switch
    {
        PictureFormat.Png => "png",
        PictureFormat.Jpeg => "jpeg",
        PictureFormat.Gif => "gif",
        PictureFormat.Bmp => "bmp",
        PictureFormat.Tiff => "tiff",
        PictureFormat.Emf => "emf",
        PictureFormat.Wmf => "wmf",
        PictureFormat.Svg => "svg",
        PictureFormat.Webp => "webp",
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "unknown picture format"),
    };

    /// <summary>
    /// Unlike Token, this accepts "jpg" and "tif" as aliases and never throws: "png", an empty
    /// token or any unknown one such as "heic" all fall through to Png.
    /// </summary>
    internal static PictureFormat Of(string token) => token switch
    {
        "jpeg" or "jpg" => PictureFormat.Jpeg,
        "gif" => PictureFormat.Gif,
        "bmp" => PictureFormat.Bmp,
        "tiff" or "tif" => PictureFormat.Tiff,
        "emf" => PictureFormat.Emf,
        "wmf" => PictureFormat.Wmf,
        "svg" => PictureFormat.Svg,
        "webp" => PictureFormat.Webp,
        _ => PictureFormat.Png,
    };

    /// <summary>The format named by the image's magic number, or <c>null</c> when there is none.</summary>
    internal static PictureFormat? Sniff(ReadOnlySpan<byte> b)
    {
        // Each test checks the length before indexing, so a short span never reads past its end;
        // this one needs 8 bytes but compares only the first 4.
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
        {
            return PictureFormat.Png;
        }
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
        {
            return PictureFormat.Jpeg;
        }
        if (b.Length >= 4 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38)
        {
            return PictureFormat.Gif;
        }
        if (b.Length >= 2 && b[0] == 0x42 && b[1] == 0x4D)
        {
            return PictureFormat.Bmp;
        }
        // Either of two four-byte orderings counts as TIFF.
        if (b.Length >= 4
            && ((b[0] == 0x49 && b[1] == 0x49 && b[2] == 0x2A && b[3] == 0x00)
                || (b[0] == 0x4D && b[1] == 0x4D && b[2] == 0x00 && b[3] == 0x2A)))
        {
            return PictureFormat.Tiff;
        }
        // Needs 12 bytes: bytes 4 to 7 are skipped, and only the two tags are compared.
        if (b.Length >= 12
            && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 // RIFF
            && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) // WEBP
        {
            return PictureFormat.Webp;
        }
        // Emf, Wmf and Svg have no test above, so they are never returned.
        return null;
    }
}
