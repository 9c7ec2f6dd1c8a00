// A stand-in for the native calteto engine: the objects drawn on a sheet (pictures, shapes, form
// controls) and the workbook's OLE objects with their icons (native/part1.md §O, part2.md §M).
// Anchors keep their corners and offsets as the library passes them; form controls are their JSON
// records as given.
using System.Text.Json.Nodes;

namespace Calteto.Engine;

/// <summary>A two-cell anchor: from and to cells (to exclusive) with EMU offsets.</summary>
public sealed class DrawingAnchor
{
    public int FromRow { get; set; }
    public int FromCol { get; set; }
    public int FromRowOffset { get; set; }
    public int FromColOffset { get; set; }
    public int ToRow { get; set; }
    public int ToCol { get; set; }
    public int ToRowOffset { get; set; }
    public int ToColOffset { get; set; }

    /// <summary>An anchor from the ints of the exports; negative or backwards corners fail with status 3.</summary>
    public static DrawingAnchor Of(int fromRow, int fromCol, int toRow, int toCol,
        int fromRowOffset = 0, int fromColOffset = 0, int toRowOffset = 0, int toColOffset = 0)
    {
        if (Math.Min(Math.Min(fromRow, fromCol), Math.Min(fromRowOffset, fromColOffset)) < 0
            || Math.Min(toRowOffset, toColOffset) < 0 || toRow < fromRow || toCol < fromCol)
            throw Fail.Api($"bad anchor ({fromRow},{fromCol}) to ({toRow},{toCol}): corners must not be negative or backwards");
        return new()
        {
            FromRow = fromRow, FromCol = fromCol, FromRowOffset = fromRowOffset, FromColOffset = fromColOffset,
            ToRow = toRow, ToCol = toCol, ToRowOffset = toRowOffset, ToColOffset = toColOffset,
        };
    }

    /// <summary>[fromRow, fromCol, fromRowOff, fromColOff, toRow, toCol, toRowOff, toColOff].</summary>
    public int[] Full() => [FromRow, FromCol, FromRowOffset, FromColOffset, ToRow, ToCol, ToRowOffset, ToColOffset];

    /// <summary>[fromRow, fromCol, toRow, toCol].</summary>
    public int[] Corners() => [FromRow, FromCol, ToRow, ToCol];
}

/// <summary>A picture: embedded bytes, or a link target and no bytes.</summary>
public sealed class Picture
{
    public byte[]? Data { get; set; }
    public string Format { get; set; } = "png";
    public string? Link { get; set; }
    public DrawingAnchor Anchor { get; set; } = new();
}

/// <summary>A shape: an autoshape, a text box, a connector, or a group holding its members.</summary>
public sealed class Shape
{
    /// <summary>The preset geometry ("rect", "star5", "straightConnector1"…); empty for a group.</summary>
    public string Preset { get; set; } = "";
    public bool TextBox { get; set; }
    public bool Connector { get; set; }
    /// <summary>The members of a group (null for any other shape).</summary>
    public List<Shape>? Members { get; set; }
    public string? Name { get; set; }
    public string? Text { get; set; }
    /// <summary>Colour tokens as given ("RRGGBB", "theme:N[:tint]", "indexed:N"); null for none.</summary>
    public string? FillColor { get; set; }
    public string? LineColor { get; set; }
    public string? StyleXml { get; set; }
    public double Rotation { get; set; }
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }
    public string? Hyperlink { get; set; }
    public string? AltText { get; set; }
    public DrawingAnchor Anchor { get; set; } = new();

    /// <summary>The shape_type token: "group", "connector:&lt;preset&gt;" or the preset.</summary>
    public string TypeToken() => Members is not null ? "group" : Connector ? "connector:" + Preset : Preset;
}

/// <summary>An embedded OLE object and the icons that show it on sheets.</summary>
public sealed class OleObject
{
    public string Name { get; set; } = "";
    public string? ProgId { get; set; }
    public byte[] Data { get; set; } = [];
    public List<OleIcon> Icons { get; set; } = [];
}

/// <summary>An OLE object shown as an icon on the sheet with runtime id <see cref="Sheet"/>.</summary>
public sealed class OleIcon
{
    public long Sheet { get; set; }
    public byte[] Data { get; set; } = [];
    public string Format { get; set; } = "png";
    public DrawingAnchor Anchor { get; set; } = new();
}

public sealed partial class Sheet
{
    public List<Picture> Pictures { get; set; } = [];
    /// <summary>The top-level shapes; a group counts once and holds its members.</summary>
    public List<Shape> Shapes { get; set; } = [];
    /// <summary>Form control records as given (type, name, fromRow/fromColumn/… anchor keys, state keys).</summary>
    public List<JsonObject> FormControls { get; set; } = [];
}

public sealed partial class Book
{
    public List<OleObject> OleObjects { get; set; } = [];
}
