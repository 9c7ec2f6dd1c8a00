using System;
using System.Collections;
using System.Collections.Generic;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Drawing;

/// <summary>
/// The workbook's OLE objects — <c>xl/embeddings/oleObject{n}.bin</c>,
/// <c>n</c> counting from 1 — in the order they were added.
/// </summary>
/// <remarks>
/// An index is zero-based and refers to the position in the collection, not
/// the n of the file name; removal renumbers.
/// </remarks>
public sealed class OleObjectCollection : IReadOnlyList<OleObject>
{
    private readonly Workbook _workbook;

    internal OleObjectCollection(Workbook workbook)
    {
        _workbook = workbook;
    }

    /// <summary>How many OLE objects the workbook holds.</summary>
    public int Count => CaltetoNative.OleCount(_workbook.Handle);

    /// <summary>The OLE object at zero-based <paramref name="index"/>.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is outside 0..<see cref="Count"/>-1.</exception>
    public OleObject this[int index]
    {
        get
        {
            var count = Count;
            if (index < 0 || index >= count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, $"OLE object index {index} of {count}");
            }
            return new OleObject(_workbook, index);
        }
    }

    /// <summary>
    /// Embeds <paramref name="data"/> as a new OLE object and returns it,
    /// not yet shown on any sheet — see
    /// <see cref="Add(string,string,byte[],Sheet,DrawingAnchor,byte[],PictureFormat)"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="name"/> or <paramref name="data"/> is <c>null</c>.</exception>
    public OleObject Add(string name, string progId, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(data);
        // progId is passed on as given, null included. The native call returns the new object's
        // position.
        return new OleObject(_workbook, CaltetoNative.AddOle(_workbook.Handle, name, progId, data));
    }

    /// <summary>
    /// Embeds <paramref name="data"/> as a new OLE object shown as
    /// <paramref name="icon"/> over <paramref name="anchor"/> on
    /// <paramref name="sheet"/>. If showing it fails, the new object is
    /// removed again.
    /// </summary>
    /// <param name="name">The shown caption.</param>
    /// <param name="progId">The COM ProgID, e.g. <c>"Package"</c>.</param>
    /// <param name="data">The embedded bytes.</param>
    /// <param name="sheet">The sheet the object is shown on.</param>
    /// <param name="anchor">Where the icon sits on the sheet.</param>
    /// <param name="icon">The image shown in place of the object.</param>
    /// <param name="iconFormat">Its format.</param>
    public OleObject Add(string name, string progId, byte[] data, Sheet sheet, DrawingAnchor anchor, byte[] icon, PictureFormat iconFormat)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(anchor);
        ArgumentNullException.ThrowIfNull(icon);
        // The icon is checked before anything is embedded, so an empty icon never leaves an
        // unshown object behind.
        if (icon.Length == 0)
        {
            throw new ArgumentException("the icon is empty", nameof(icon));
        }

        // The object exists in the workbook from this point, so any failure below must remove it
        // again.
        var ole = Add(name, progId, data);
        try
        {
            ole.ShowAsIcon(sheet, anchor, icon, iconFormat);
        }
        catch
        {
            // The new object's index is removed so the workbook is left as it was before the call.
            RemoveAt(ole.Index);
            // A bare throw rethrows the original exception with its stack trace.
            throw;
        }
        return ole;
    }

    /// <summary>Removes the object at zero-based <paramref name="index"/>; later ones renumber down.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is outside 0..<see cref="Count"/>-1.</exception>
    public void RemoveAt(int index)
    {
        // The native call returns false for any index it cannot remove, so the range check,
        // negatives included, is done there.
        if (!CaltetoNative.RemoveOle(_workbook.Handle, index))
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, $"OLE object index {index} of {Count}");
        }
    }

    /// <inheritdoc />
    public IEnumerator<OleObject> GetEnumerator()
    {
        // Count is taken once, so objects removed during the loop leave later items pointing past
        // the end.
        var n = Count;
        for (var i = 0; i < n; i++)
        {
            yield return new OleObject(_workbook, i);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
