using System;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Drawing;

/// <summary>
/// One OLE object in a workbook: an embedded binary
/// <c>xl/embeddings/oleObject{n}.bin</c>, its caption, and how it is shown on
/// a sheet as an icon at a drawing anchor.
/// </summary>
public sealed class OleObject
{
    private readonly Workbook _workbook;

    internal OleObject(Workbook workbook, int index)
    {
        _workbook = workbook;
        Index = index;
    }

    /// <summary>Zero-based position in the workbook's OLE objects.</summary>
    public int Index { get; }

    /// <summary>The object's caption.</summary>
    /// <exception cref="InvalidOperationException">The object no longer exists.</exception>
    public string Name
    {
        get
        {
            // Null means no object sits at this index any more.
            return CaltetoNative.OleName(_workbook.Handle, Index)
                ?? throw new InvalidOperationException($"OLE object {Index} no longer exists");
        }
    }

    /// <summary>The object's COM ProgID, e.g. <c>"Package"</c>; <c>null</c> when it has none.</summary>
    public string? ProgId => CaltetoNative.OleProgId(_workbook.Handle, Index);

    /// <summary>The embedded bytes; an empty array when there are none.</summary>
    public byte[] GetData() => CaltetoNative.OleData(_workbook.Handle, Index) ?? Array.Empty<byte>();

    /// <summary>Replaces the embedded bytes.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="data"/> is <c>null</c>.</exception>
    /// <exception cref="InvalidOperationException">The object no longer exists.</exception>
    public void SetData(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // False is read as the object being gone. Null data never reaches this call.
        if (!CaltetoNative.SetOleData(_workbook.Handle, Index, data))
        {
            throw new InvalidOperationException($"OLE object {Index} no longer exists");
        }
    }

    /// <summary>
    /// Shows the object as <paramref name="icon"/> on <paramref name="sheet"/>,
    /// spreading over <paramref name="anchor"/>'s rectangle.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="sheet"/>, <paramref name="anchor"/> or <paramref name="icon"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException">The icon is empty, or <paramref name="sheet"/> belongs to another workbook.</exception>
    /// <exception cref="InvalidOperationException">The object no longer exists, or the sheet keeps OLE objects read from a file.</exception>
    public void ShowAsIcon(Sheet sheet, DrawingAnchor anchor, byte[] icon, PictureFormat iconFormat)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        // sheet.Index only has meaning against the handle of the workbook that owns the sheet, so
        // a foreign sheet is rejected before any native call.
        if (!ReferenceEquals(sheet.Workbook, _workbook))
        {
            throw new ArgumentException($"sheet '{sheet.Name}' belongs to another workbook", nameof(sheet));
        }

        ArgumentNullException.ThrowIfNull(anchor);
        ArgumentNullException.ThrowIfNull(icon);
        if (icon.Length == 0)
        {
            throw new ArgumentException("the icon is empty", nameof(icon));
        }

        // Only the cell corners are passed on, so the anchor's in-cell offsets are dropped and the
        // icon spans whole cells.
        if (!CaltetoNative.AnchorOle(
            _workbook.Handle, sheet.Index, Index, icon, iconFormat.Token(),
            anchor.From.Row, anchor.From.Column, anchor.To.Row, anchor.To.Column))
        {
            // The native call reports both failures as one false, so the message names both.
            throw new InvalidOperationException(
                $"OLE object {Index} cannot be shown on sheet '{sheet.Name}': it no longer exists, or the sheet keeps OLE objects read from a file");
        }
    }
}
