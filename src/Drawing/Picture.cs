using System;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Drawing;

/// <summary>
/// One image placed on a sheet: <see cref="GetData"/>, <see cref="Anchor"/>,
/// <see cref="Format"/>, and the external target of a linked picture.
/// </summary>
/// <remarks>
/// Every accessor reads the picture at this index on the sheet at the time of
/// the call.
/// </remarks>
public sealed class Picture
{
    private readonly Sheet _sheet;

    internal Picture(Sheet sheet, int index)
    {
        _sheet = sheet;
        Index = index;
    }

    private NativeHandle H => _sheet.Workbook.Handle;

    /// <summary>Zero-based position in the sheet's pictures.</summary>
    public int Index { get; }

    /// <summary>The embedded image bytes; an empty array for a linked picture.</summary>
    public byte[] GetData() => CaltetoNative.PictureData(H, _sheet.Index, Index) ?? Array.Empty<byte>();

    /// <summary>The image's byte format.</summary>
    public PictureFormat Format => PictureFormats.Of(
        CaltetoNative.PictureFormat(H, _sheet.Index, Index)
            ?? throw Gone());

    /// <summary>
    /// Where the picture sits on its sheet.
    /// </summary>
    public DrawingAnchor Anchor
    {
        get
        {
            // Null and too short an array both mean no picture at this index.
            var a = CaltetoNative.PictureAnchorFull(H, _sheet.Index, Index) ?? Array.Empty<int>();
            if (a.Length < 8)
            {
                throw Gone();
            }
            // The layout is from row, column, row offset, column offset, then the same four for
            // the bottom-right corner. DrawingAnchor's constructor checks them again.
            return new DrawingAnchor(
                new AnchorPoint(a[0], a[1], a[2], a[3]),
                new AnchorPoint(a[4], a[5], a[6], a[7]));
        }
    }

    /// <summary>
    /// The URI a linked picture displays; <c>null</c> for an embedded picture.
    /// </summary>
    /// <remarks>
    /// Setting it requires a non-empty target and a linked picture.
    /// </remarks>
    public string? LinkTarget
    {
        get => CaltetoNative.PictureLinkTarget(H, _sheet.Index, Index);
        set
        {
            // Null or empty throws ArgumentException before any native call.
            ArgumentException.ThrowIfNullOrEmpty(value);
            // False is read as the picture being embedded, so the message names only that case.
            if (!CaltetoNative.SetPictureLinkTarget(H, _sheet.Index, Index, value))
            {
                throw new InvalidOperationException($"picture {Index} is embedded, not linked");
            }
        }
    }

    /// <summary>
    /// This builds the exception but does not throw it, so callers write "throw Gone()".
    /// </summary>
    private InvalidOperationException Gone() => new($"picture {Index} no longer exists");
}
