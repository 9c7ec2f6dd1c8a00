using Calteto.Sheets.Charts;
using Calteto.Sheets.Internal;
using Calteto.Sheets.Style;

namespace Calteto.Sheets.Drawing;

/// <summary>
/// The shapes of one sheet — native-backed, so every change is on the document, not on a
/// copy. Connectors, groups and text boxes are kinds, not extra types:
/// <code>
///   sheet.Shapes.AddTextBox(anchor, "Q3 review");
///   sheet.Shapes.AddConnector(PresetGeometry.StraightConnector1, anchor);
///   sheet.Shapes.Group("callout", a, b);
/// </code>
/// </summary>
public sealed class ShapeCollection : IReadOnlyList<Shape>
{
    private readonly Sheet _sheet;

    internal ShapeCollection(Sheet sheet) => _sheet = sheet;

    private NativeHandle H => _sheet.Workbook.Handle;

    /// <summary>The number of shapes on the sheet.</summary>
    public int Count => CaltetoNative.ShapeCount(H, _sheet.Index);

    /// <summary>The shape at <paramref name="index"/>, from 0.</summary>
    /// <param name="index"><c>index</c>.</param>
    public Shape this[int index]
    {
        get
        {
            // Count is read once so that the bounds check and the message report the same number.
            int n = Count;
            if (index < 0 || index >= n)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, $"shape index {index} of {n}");
            }

            // A Shape holds only its sheet and a position, and every member looks the shape up by
            // that position again on each call.
            return new Shape(_sheet, index);
        }
    }

    /// <summary>Add an autoshape by preset geometry name.
    /// <code>
    /// sheet.Shapes.Add(PresetGeometry.Star5, DrawingAnchor.Cover(1, 1, 5, 8), "Launch");
    /// </code></summary>
    /// <param name="geometry"><c>geometry</c>.</param>
    /// <param name="anchor">A <see cref="DrawingAnchor"/> value.</param>
    /// <param name="text"><c>text</c>.</param>
    public Shape Add(string geometry, DrawingAnchor anchor, string? text = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(geometry);
        ArgumentNullException.ThrowIfNull(anchor);
        CaltetoNative.AddShape(H, _sheet.Index, geometry, text, anchor.From.Row, anchor.From.Column,
            anchor.To.Row, anchor.To.Column);
        // The new shape is taken to be the last one on the sheet, at Count - 1.
        return new Shape(_sheet, Count - 1);
    }

    /// <summary>Add a text box.</summary>
    /// <param name="anchor">A <see cref="DrawingAnchor"/> value.</param>
    /// <param name="text"><c>text</c>.</param>
    public Shape AddTextBox(DrawingAnchor anchor, string? text)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        CaltetoNative.AddTextBox(H, _sheet.Index, text, anchor.From.Row, anchor.From.Column,
            anchor.To.Row, anchor.To.Column);
        return new Shape(_sheet, Count - 1);
    }

    /// <summary>Add a connector by preset geometry name.</summary>
    /// <param name="geometry"><c>geometry</c>.</param>
    /// <param name="anchor">A <see cref="DrawingAnchor"/> value.</param>
    public Shape AddConnector(string geometry, DrawingAnchor anchor)
    {
        ArgumentException.ThrowIfNullOrEmpty(geometry);
        ArgumentNullException.ThrowIfNull(anchor);
        CaltetoNative.AddConnector(H, _sheet.Index, geometry, anchor.From.Row, anchor.From.Column,
            anchor.To.Row, anchor.To.Column);
        return new Shape(_sheet, Count - 1);
    }

    /// <summary>Group two or more shapes of this sheet, none of them a group or already
    /// grouped, into one.</summary>
    /// <param name="name">A name.</param>
    /// <param name="shapes"><c>shapes</c>.</param>
    public Shape Group(string name, params Shape[] shapes)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(shapes);
        var idx = new int[shapes.Length];
        for (int i = 0; i < shapes.Length; i++)
        {
            // Null entries are refused one by one so that the message names the position.
            var s = shapes[i] ?? throw new ArgumentException($"shape {i} is null", nameof(shapes));
            // The workbook is compared by reference, so a shape from another workbook is refused
            // even when its sheet index matches.
            if (!s.IsOn(_sheet))
            {
                throw new ArgumentException(
                    $"shape {i} is not on sheet '{_sheet.Name}' of this workbook", nameof(shapes));
            }

            idx[i] = s.Index;
        }

        int made = CaltetoNative.GroupShapes(H, _sheet.Index, name, idx);
        // A negative result means the native side refused the group. Any other value is the new
        // group's index.
        if (made < 0)
        {
            throw new InvalidOperationException(
                "a group needs at least two shapes of this sheet that are neither groups nor already grouped");
        }

        return new Shape(_sheet, made);
    }

    /// <summary>Remove the shape at <paramref name="index"/>.</summary>
    /// <param name="index"><c>index</c>.</param>
    public void RemoveAt(int index)
    {
        // A false result means no shape stood at that index. Count is read after the failed call,
        // for the message only.
        if (!CaltetoNative.RemoveShape(H, _sheet.Index, index))
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, $"shape index {index} of {Count}");
        }
    }

    public IEnumerator<Shape> GetEnumerator()
    {
        // Count is read once, so shapes added during enumeration are not visited.
        int n = Count;
        for (int i = 0; i < n; i++)
        {
            yield return new Shape(_sheet, i);
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// One shape, resolved against its document.
/// <code>
///   var s = sheet.Shapes[0];
///   s.FillColor = Color.Parse("#1F6FEB");
///   s.Text = "Launch";
///   s.FlipHorizontal = true;
/// </code>
/// </summary>
public sealed class Shape
{
    private readonly Sheet _sheet;

    internal Shape(Sheet sheet, int index)
    {
        _sheet = sheet;
        Index = index;
    }

    private NativeHandle H => _sheet.Workbook.Handle;

    private int S => _sheet.Index;

    internal bool IsOn(Sheet sheet) => ReferenceEquals(_sheet.Workbook, sheet.Workbook) && _sheet.Index == sheet.Index;

    /// <summary>The shape's index on its sheet, from 0.</summary>
    public int Index { get; }

    /// <summary>The kind of shape.</summary>
    public ShapeKind Kind => Token() switch
    {
        "group" => ShapeKind.Group,
        string t when t.StartsWith("connector:", StringComparison.Ordinal) => ShapeKind.Connector,
        _ => ShapeKind.Shape,
    };

    /// <summary>Its preset geometry name. A group has none.</summary>
    public string? Geometry => Token() switch
    {
        "group" => null,
        string t when t.StartsWith("connector:", StringComparison.Ordinal) => t["connector:".Length..],
        string t => t,
    };

    private string Token()
    {
        // A null type means the position no longer names a shape, so Kind and Geometry throw
        // rather than return a default.
        return CaltetoNative.ShapeType(H, S, Index)
            ?? throw new InvalidOperationException($"shape {Index} no longer exists");
    }

    /// <summary>Its name; an empty name is refused.</summary>
    public string Name
    {
        // A missing name reads as an empty string, never as null.
        get => CaltetoNative.ShapeName(H, S, Index) ?? "";
        set
        {
            // An empty name is refused here, before the native call.
            ArgumentException.ThrowIfNullOrEmpty(value);
            if (!CaltetoNative.SetShapeName(H, S, Index, value))
            {
                throw new InvalidOperationException($"shape {Index} no longer exists");
            }
        }
    }

    /// <summary>Whether it carries a text-box flag.</summary>
    public bool IsTextBox => CaltetoNative.ShapeIsTextBox(H, S, Index);

    /// <summary>Its text.</summary>
    public string? Text
    {
        get => CaltetoNative.ShapeText(H, S, Index);
        set => CaltetoNative.SetShapeText(H, S, Index, value);
    }

    /// <summary>Its fill colour, or null.</summary>
    public Color? FillColor
    {
        get => ColorOf(CaltetoNative.ShapeFillColor(H, S, Index));
        set => CaltetoNative.SetShapeFillColor(H, S, Index, Hex(value));
    }

    /// <summary>Its outline colour, or null.</summary>
    public Color? LineColor
    {
        get => ColorOf(CaltetoNative.ShapeLineColor(H, S, Index));
        set => CaltetoNative.SetShapeLineColor(H, S, Index, Hex(value));
    }

    /// <summary>Its raw style XML, preserved verbatim.</summary>
    public string? StyleXml
    {
        get => CaltetoNative.ShapeStyleXml(H, S, Index);
        set => CaltetoNative.SetShapeStyleXml(H, S, Index, value);
    }

    /// <summary>Rotation in degrees.</summary>
    public double Rotation
    {
        get => CaltetoNative.ShapeRotation(H, S, Index);
        set => CaltetoNative.SetShapeRotation(H, S, Index, value);
    }

    /// <summary>Whether the picture is mirrored left-right.</summary>
    public bool FlipHorizontal
    {
        get => Flip()[0];
        // The native call sets both flips at once, so the vertical flip is read first and written
        // back unchanged.
        set => CaltetoNative.SetShapeFlip(H, S, Index, value, Flip()[1]);
    }

    /// <summary>Whether the picture is mirrored top-bottom.</summary>
    public bool FlipVertical
    {
        get => Flip()[1];
        // Reads the horizontal flip first so that writing the vertical one keeps it as it was.
        set => CaltetoNative.SetShapeFlip(H, S, Index, Flip()[0], value);
    }

    private bool[] Flip()
    {
        var p = CaltetoNative.ShapeFlip(H, S, Index) ?? new[] { 0, 0 };
        // A missing or malformed flip pair reads as not flipped. Any non-zero value counts as
        // flipped.
        return p.Length == 2 ? new[] { p[0] != 0, p[1] != 0 } : new[] { false, false };
    }

    /// <summary>Its geometry on the sheet, as a from/to cell rectangle.</summary>
    public DrawingAnchor Anchor
    {
        get
        {
            var a = CaltetoNative.ShapeAnchor(H, S, Index) ?? Array.Empty<int>();
            // Any result but four numbers (from row, from column, to row, to column) is taken to
            // mean the shape is gone.
            return a.Length != 4 ? throw new InvalidOperationException($"shape {Index} no longer exists")
                : new DrawingAnchor(a[0], a[1], a[2], a[3]);
        }
    }

    /// <summary>Its click target.</summary>
    public string? Hyperlink
    {
        get => CaltetoNative.ShapeHyperlink(H, S, Index);
        set => CaltetoNative.SetShapeHyperlink(H, S, Index, value);
    }

    /// <summary>Its alternative text for accessibility, distinct from <see cref="Name"/>.</summary>
    public string? AltText
    {
        get => CaltetoNative.ShapeAltText(H, S, Index);
        set => CaltetoNative.SetShapeAltText(H, S, Index, value);
    }

    /// <summary>Break this group apart.</summary>
    public void Ungroup()
    {
        // This throws for any shape that is not a group as well as for a missing one.
        if (!CaltetoNative.UngroupShapes(H, S, Index))
        {
            throw new InvalidOperationException($"shape {Index} is not a group made on this sheet");
        }
    }

    /// <summary>
    /// The native colour may come with or without a leading '#'. "1F6FEB" and "#1F6FEB" parse to
    /// the same colour.
    /// </summary>
    private static Color? ColorOf(string? hex) => hex is { } h ? Color.Parse(h.StartsWith('#') ? h : "#" + h) : null;

    /// <summary>
    /// The colour is written in the same hex form that charts use, and null passes through as null.
    /// </summary>
    private static string? Hex(Color? color) => color is { } c ? Charts.Chart.Hex(c) : null;
}
