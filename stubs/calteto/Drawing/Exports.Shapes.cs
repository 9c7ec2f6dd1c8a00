// A stand-in for the native calteto engine: shape, group and SmartArt exports (native/part1.md §O,
// part2.md §M). Getters answer NULL / 0 for an index that names no shape; plain setters fail with status 3.
using System.Runtime.InteropServices;

namespace Calteto.Engine;

public static unsafe class ShapeExports
{
    private static Shape? Find(Sheet s, int index) => index >= 0 && index < s.Shapes.Count ? s.Shapes[index] : null;

    private static Shape Get(Sheet s, int index) => Find(s, index) ?? throw Fail.Api($"shape {index} does not exist");

    private static int Edit(long handle, int sheet, int index, Action<Shape> change)
        => Abi.Run(handle, sheet, (_, s) => change(Get(s, index)));

    private static int Read(long handle, int sheet, int index, CaltetoBuf* result, Func<Shape, string?> read)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, Find(s, index) is { } shape ? read(shape) : null));

    /// <summary>A colour token as hex for the reader: "RRGGBB" tokens pass, theme/indexed tokens read as none.</summary>
    private static string? Hex(string? token) => token is { Length: 6 } && token.All(char.IsAsciiHexDigit) ? token : null;

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_shape")]
    public static int AddShape(long handle, int sheet, byte* type, nuint typeLen, byte* text, nuint textLen, int r1, int c1, int r2, int c2)
        => Abi.Run(handle, sheet, (_, s) =>
        {
            var preset = Abi.InStr(type, typeLen);
            if (string.IsNullOrEmpty(preset)) throw Fail.Api("a shape needs a preset geometry");
            s.Shapes.Add(new Shape { Preset = preset, Text = Abi.InStr(text, textLen), Anchor = DrawingAnchor.Of(r1, c1, r2, c2) });
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_text_box")]
    public static int AddTextBox(long handle, int sheet, byte* text, nuint textLen, int r1, int c1, int r2, int c2)
        => Abi.Run(handle, sheet, (_, s) =>
            s.Shapes.Add(new Shape { Preset = "rect", TextBox = true, Text = Abi.InStr(text, textLen), Anchor = DrawingAnchor.Of(r1, c1, r2, c2) }));

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_connector")]
    public static int AddConnector(long handle, int sheet, byte* preset, nuint presetLen, int r1, int c1, int r2, int c2)
        => Abi.Run(handle, sheet, (_, s) =>
        {
            var geometry = Abi.InStr(preset, presetLen);
            if (string.IsNullOrEmpty(geometry)) throw Fail.Api("a connector needs a preset geometry");
            s.Shapes.Add(new Shape { Preset = geometry, Connector = true, Anchor = DrawingAnchor.Of(r1, c1, r2, c2) });
        });

    /// <summary>
    /// Puts two or more distinct top-level shapes, none a group, into a new group at the first member's
    /// place; the group's anchor covers its members. -1 when refused.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_group_shapes")]
    public static int GroupShapes(long handle, int sheet, byte* name, nuint nameLen, int* members, nuint membersLen, int* result)
        => Abi.Run(handle, sheet, (_, s) =>
        {
            var indices = Abi.InInts(members, membersLen).Distinct().Order().ToList();
            if (indices.Count < 2 || indices.Count != (int)membersLen || indices.Any(i => Find(s, i) is not { Members: null }))
            {
                *result = -1;
                return;
            }
            var shapes = indices.Select(i => s.Shapes[i]).ToList();
            var anchors = shapes.Select(m => m.Anchor).ToList();
            var group = new Shape
            {
                Name = Abi.InStr(name, nameLen), Members = shapes,
                Anchor = DrawingAnchor.Of(anchors.Min(a => a.FromRow), anchors.Min(a => a.FromCol), anchors.Max(a => a.ToRow), anchors.Max(a => a.ToCol)),
            };
            for (var i = indices.Count - 1; i >= 0; i--) s.Shapes.RemoveAt(indices[i]);
            s.Shapes.Insert(indices[0], group);
            *result = indices[0];
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_ungroup_shapes")]
    public static int UngroupShapes(long handle, int sheet, int index, byte* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        var group = Find(s, index);
        if (group?.Members is { } members)
        {
            s.Shapes.RemoveAt(index);
            s.Shapes.InsertRange(index, members);
        }
        Abi.OutFlag(result, group?.Members is not null);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_shape")]
    public static int RemoveShape(long handle, int sheet, int index, byte* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        var ok = Find(s, index) is not null;
        if (ok) s.Shapes.RemoveAt(index);
        Abi.OutFlag(result, ok);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_shape_count")]
    public static int ShapeCount(long handle, int sheet, int* result) => Abi.Run(handle, sheet, (_, s) => *result = s.Shapes.Count);

    [UnmanagedCallersOnly(EntryPoint = "calteto_shape_type")]
    public static int ShapeType(long handle, int sheet, int index, CaltetoBuf* result) => Read(handle, sheet, index, result, x => x.TypeToken());

    [UnmanagedCallersOnly(EntryPoint = "calteto_shape_name")]
    public static int ShapeName(long handle, int sheet, int index, CaltetoBuf* result) => Read(handle, sheet, index, result, x => x.Name);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_shape_name")]
    public static int SetShapeName(long handle, int sheet, int index, byte* name, nuint nameLen, byte* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        var value = Abi.InStr(name, nameLen);
        if (string.IsNullOrEmpty(value)) throw Fail.Api("a shape name cannot be empty");
        var shape = Find(s, index);
        if (shape is not null) shape.Name = value;
        Abi.OutFlag(result, shape is not null);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_shape_is_text_box")]
    public static int ShapeIsTextBox(long handle, int sheet, int index, byte* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, Find(s, index)?.TextBox == true));

    [UnmanagedCallersOnly(EntryPoint = "calteto_shape_text")]
    public static int ShapeText(long handle, int sheet, int index, CaltetoBuf* result) => Read(handle, sheet, index, result, x => x.Text);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_shape_text")]
    public static int SetShapeText(long handle, int sheet, int index, byte* text, nuint textLen)
        => Edit(handle, sheet, index, x => x.Text = Abi.InStr(text, textLen));

    [UnmanagedCallersOnly(EntryPoint = "calteto_shape_fill_color")]
    public static int ShapeFillColor(long handle, int sheet, int index, CaltetoBuf* result) => Read(handle, sheet, index, result, x => Hex(x.FillColor));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_shape_fill_color")]
    public static int SetShapeFillColor(long handle, int sheet, int index, byte* hex, nuint hexLen)
        => Edit(handle, sheet, index, x => x.FillColor = Abi.InStr(hex, hexLen));

    [UnmanagedCallersOnly(EntryPoint = "calteto_shape_line_color")]
    public static int ShapeLineColor(long handle, int sheet, int index, CaltetoBuf* result) => Read(handle, sheet, index, result, x => Hex(x.LineColor));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_shape_line_color")]
    public static int SetShapeLineColor(long handle, int sheet, int index, byte* hex, nuint hexLen)
        => Edit(handle, sheet, index, x => x.LineColor = Abi.InStr(hex, hexLen));

    [UnmanagedCallersOnly(EntryPoint = "calteto_shape_style_xml")]
    public static int ShapeStyleXml(long handle, int sheet, int index, CaltetoBuf* result) => Read(handle, sheet, index, result, x => x.StyleXml);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_shape_style_xml")]
    public static int SetShapeStyleXml(long handle, int sheet, int index, byte* xml, nuint xmlLen)
        => Edit(handle, sheet, index, x => x.StyleXml = Abi.InStr(xml, xmlLen));

    [UnmanagedCallersOnly(EntryPoint = "calteto_shape_rotation")]
    public static int ShapeRotation(long handle, int sheet, int index, double* result)
        => Abi.Run(handle, sheet, (_, s) => *result = Get(s, index).Rotation);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_shape_rotation")]
    public static int SetShapeRotation(long handle, int sheet, int index, double degrees) => Edit(handle, sheet, index, x => x.Rotation = degrees);

    [UnmanagedCallersOnly(EntryPoint = "calteto_shape_flip")]
    public static int ShapeFlip(long handle, int sheet, int index, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (Find(s, index) is { } x) Abi.OutInts(result, [x.FlipH ? 1 : 0, x.FlipV ? 1 : 0]);
        else Abi.OutNull(result);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_shape_flip")]
    public static int SetShapeFlip(long handle, int sheet, int index, byte flipH, byte flipV)
        => Edit(handle, sheet, index, x => (x.FlipH, x.FlipV) = (flipH != 0, flipV != 0));

    [UnmanagedCallersOnly(EntryPoint = "calteto_shape_anchor")]
    public static int ShapeAnchor(long handle, int sheet, int index, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (Find(s, index) is { } x) Abi.OutInts(result, x.Anchor.Corners());
        else Abi.OutNull(result);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_shape_hyperlink")]
    public static int ShapeHyperlink(long handle, int sheet, int index, CaltetoBuf* result) => Read(handle, sheet, index, result, x => x.Hyperlink);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_shape_hyperlink")]
    public static int SetShapeHyperlink(long handle, int sheet, int index, byte* url, nuint urlLen)
        => Edit(handle, sheet, index, x => x.Hyperlink = Abi.InStr(url, urlLen));

    [UnmanagedCallersOnly(EntryPoint = "calteto_shape_alt_text")]
    public static int ShapeAltText(long handle, int sheet, int index, CaltetoBuf* result) => Read(handle, sheet, index, result, x => x.AltText);

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_shape_alt_text")]
    public static int SetShapeAltText(long handle, int sheet, int index, byte* text, nuint textLen)
        => Edit(handle, sheet, index, x => x.AltText = Abi.InStr(text, textLen));

    // ---------- SmartArt: only read from opened packages ----------

    [UnmanagedCallersOnly(EntryPoint = "calteto_smart_art_count")]
    public static int SmartArtCount(long handle, int sheet, int* result) => Abi.Run(handle, sheet, (_, s) => *result = s.SmartArts.Count);

    [UnmanagedCallersOnly(EntryPoint = "calteto_smart_arts_json")]
    public static int SmartArtsJson(long handle, int sheet, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) => Abi.OutBytes(result, Model.ToJson(s.SmartArts)));
}
