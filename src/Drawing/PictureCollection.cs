using System;
using System.Collections;
using System.Collections.Generic;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Drawing;

/// <summary>
/// The images a worksheet displays, in anchor order.
/// </summary>
/// <remarks>
/// Indexes are zero-based. Removal renumbers.
/// </remarks>
public sealed class PictureCollection : IReadOnlyList<Picture>
{
    private readonly Sheet _sheet;

    internal PictureCollection(Sheet sheet)
    {
        _sheet = sheet;
    }

    /// <summary>
    /// The handle is fetched on every access and never cached here.
    /// </summary>
    private NativeHandle H => _sheet.Workbook.Handle;

    /// <summary>How many pictures the sheet has.</summary>
    public int Count => CaltetoNative.PictureCount(H, _sheet.Index);

    /// <summary>The picture at zero-based <paramref name="index"/>.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is outside 0..<see cref="Count"/>-1.</exception>
    public Picture this[int index]
    {
        get
        {
            // Count is read once so the check and the message use the same value.
            var count = Count;
            if (index < 0 || index >= count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, $"picture index {index} of {count}");
            }
            return new Picture(_sheet, index);
        }
    }

    /// <summary>Embeds <paramref name="image"/> over <paramref name="anchor"/>'s rectangle.</summary>
    /// <param name="image">The image's bytes; nonempty.</param>
    /// <param name="format">Its format.</param>
    /// <param name="anchor">The rectangle displayed; offsets within its endpoint cells are preserved.</param>
    /// <exception cref="ArgumentException">The image is empty.</exception>
    public Picture Add(byte[] image, PictureFormat format, DrawingAnchor anchor)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(anchor);
        if (image.Length == 0)
        {
            throw new ArgumentException("the image is empty", nameof(image));
        }

        // The native call's return value is not used here. The new picture's position is taken
        // from Count below.
        CaltetoNative.AddPictureFull(
            H,
            _sheet.Index,
            image,
            format.Token(),
            anchor.From.Row, anchor.From.Column, anchor.From.RowOffset, anchor.From.ColumnOffset,
            anchor.To.Row, anchor.To.Column, anchor.To.RowOffset, anchor.To.ColumnOffset);
        // This assumes the new picture is the sheet's last one.
        return new Picture(_sheet, Count - 1);
    }

    /// <summary>Links the external picture <paramref name="target"/> over <paramref name="anchor"/>'s rectangle.</summary>
    /// <param name="target">The image's URI. Nonempty.</param>
    /// <param name="format">The declared image format.</param>
    /// <param name="anchor">The rectangle displayed.</param>
    /// <exception cref="ArgumentException"><paramref name="target"/> is empty.</exception>
    /// <remarks>
    /// The picture keeps no bytes; it names the target instead.
    /// </remarks>
    public Picture AddLinked(string target, PictureFormat format, DrawingAnchor anchor)
    {
        ArgumentException.ThrowIfNullOrEmpty(target);
        ArgumentNullException.ThrowIfNull(anchor);
        // Only the cell corners are passed on, so in-cell offsets are dropped for a linked
        // picture.
        var index = CaltetoNative.AddLinkedPicture(
            H,
            _sheet.Index,
            target,
            format.Token(),
            anchor.From.Row,
            anchor.From.Column,
            anchor.To.Row,
            anchor.To.Column);
        // A negative result from the native call falls back to the last position.
        return new Picture(_sheet, index < 0 ? Count - 1 : index);
    }

    /// <summary>Removes the picture at zero-based <paramref name="index"/>.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is outside 0..<see cref="Count"/>-1.</exception>
    public void RemoveAt(int index)
    {
        // The native call returns false for any index it cannot remove, negatives included.
        if (!CaltetoNative.RemovePicture(H, _sheet.Index, index))
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, $"picture index {index} of {Count}");
        }
    }

    /// <summary>Removes every picture on the sheet.</summary>
    public void Clear() => CaltetoNative.ClearPictures(H, _sheet.Index);

    /// <inheritdoc />
    public IEnumerator<Picture> GetEnumerator()
    {
        // Count is taken once, so pictures removed during the loop leave later items pointing past
        // the end.
        var n = Count;
        for (var i = 0; i < n; i++)
        {
            yield return new Picture(_sheet, i);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
