/*
 * Maps each image format to a lowercase text token, throwing for any value outside the six listed
 * formats.
 */
namespace Calteto.Sheets.IO;

internal static class ImageFormatExtensions
{
    /// <summary>
    /// An enum value cast from an unlisted integer reaches the discard arm and throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal static string Token(this ImageFormat format) => format switch {
        ImageFormat.Png => "png",
        ImageFormat.Svg => "svg",
        ImageFormat.Jpeg => "jpeg",
        ImageFormat.Gif => "gif",
        ImageFormat.Bmp => "bmp",
        ImageFormat.Tiff => "tiff",
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "unknown image format"),
    };
}
