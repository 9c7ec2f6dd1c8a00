using System;
using System.Collections.Generic;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Drawing;

/// <summary>One form control on a sheet: the per-control state Excel's Developer controls carry.</summary>
/// <remarks>
/// Every read and write goes to the control's current record, so a held
/// control always reflects the sheet as it is now.
/// </remarks>
public sealed class FormControl
{
    private readonly Sheet _sheet;

    internal FormControl(Sheet sheet, int index)
    {
        _sheet = sheet;
        Index = index;
    }

    private NativeHandle H => _sheet.Workbook.Handle;

    /// <summary>Zero-based position within the sheet's form controls.</summary>
    public int Index { get; }

    /// <summary>What the control is; <see cref="FormControlType.Unknown"/> when its type is anything else.</summary>
    public FormControlType Type => TypeOf(Json.Str(Read(), "type"));

    /// <summary>The control's name — its identity in the part. Reads <c>""</c> when unset.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> is <c>null</c>.</exception>
    public string Name
    {
        // A missing name reads as an empty string, never null.
        get => Json.Str(Read(), "name") ?? "";
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            Set("name", value);
        }
    }

    /// <summary>Where the control sits on its sheet; corner offsets are preserved.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> is <c>null</c>.</exception>
    public DrawingAnchor Anchor
    {
        get
        {
            var m = Read();
            // The rebuilt anchor goes through DrawingAnchor's checks, so a stored record outside
            // the grid makes this getter throw ArgumentException. Missing keys read as 0.
            return new DrawingAnchor(
                new AnchorPoint(Int(m, "fromRow"), Int(m, "fromColumn"), Int(m, "fromRowOffset"), Int(m, "fromColumnOffset")),
                new AnchorPoint(Int(m, "toRow"), Int(m, "toColumn"), Int(m, "toRowOffset"), Int(m, "toColumnOffset")));
        }
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // The new anchor rewrites all eight anchor keys, so offsets not present in value are
            // reset to zero.
            Edit(m => AnchorInto(m, value));
        }
    }

    /// <summary>
    /// The cell the control writes into — <c>CheckBox</c>'s checked state,
    /// <c>OptionButton</c>, <c>ComboBox</c>, <c>ListBox</c>, the scroll bars'
    /// <c>Value</c>, and so on. A reference; <c>null</c> when unset.
    /// </summary>
    public string? LinkedCell
    {
        get => Json.Str(Read(), "linkedCell");
        set => Set("linkedCell", value);
    }

    /// <summary>
    /// The range a <c>ComboBox</c> or <c>ListBox</c> draws its items from. A
    /// reference; <c>null</c> when unset.
    /// </summary>
    public string? ListFillRange
    {
        get => Json.Str(Read(), "listFillRange");
        set => Set("listFillRange", value);
    }

    /// <summary>The <c>CheckBox</c>'s checked state; meaningless on other controls.</summary>
    public bool Checked
    {
        get => Json.IsTrue(Read(), "checked");
        set => Set("checked", value);
    }

    /// <summary>The <c>ComboBox</c>'s selected item, zero-based; 0 when unset.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Negative.</exception>
    public int SelectedIndex
    {
        get => Int(Read(), "selectedIndex");
        // Stored as long, like every number this class writes into the record.
        set => Set("selectedIndex", (long)NotNegative(value));
    }

    /// <summary>The <c>ComboBox</c>'s visible item count when its list opens, Excel's <c>dropLines</c>; meaningless on other controls.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Negative.</exception>
    public int DropLines
    {
        get => Int(Read(), "dropLines");
        set => Set("dropLines", (long)NotNegative(value));
    }

    /// <summary>The <c>ScrollBar</c>, <c>SpinButton</c> and <c>OptionButton</c>'s current value — the state the linked cell holds; meaningless on other controls. Any integer.</summary>
    public int Value
    {
        get => Int(Read(), "value");
        set => Set("value", (long)value);
    }

    /// <summary>The <c>ScrollBar</c> and <c>SpinButton</c>'s lowest <see cref="Value"/>, 0 when unset; meaningless on other controls.</summary>
    public int Minimum
    {
        get => Int(Read(), "min");
        set => Set("min", (long)value);
    }

    /// <summary>The <c>ScrollBar</c> and <c>SpinButton</c>'s highest <see cref="Value"/>, 0 when unset; meaningless on other controls.</summary>
    public int Maximum
    {
        get => Int(Read(), "max");
        set => Set("max", (long)value);
    }

    /// <summary>The <c>ScrollBar</c> and <c>SpinButton</c>'s step per arrow click; meaningless on other controls.</summary>
    public int Increment
    {
        get => Int(Read(), "increment");
        set => Set("increment", (long)value);
    }

    /// <summary>The <c>ScrollBar</c>'s step per click between the arrows and the thumb; meaningless on other controls.</summary>
    public int PageChange
    {
        get => Int(Read(), "page");
        set => Set("page", (long)value);
    }

    /// <summary>Static text: the <c>Label</c>'s caption; <c>null</c> when unset.</summary>
    public string? Text
    {
        get => Json.Str(Read(), "text");
        set => Set("text", value);
    }

    /// <summary>The <c>GroupBox</c>'s 3-D frame; meaningless on other controls.</summary>
    public bool ThreeD
    {
        get => Json.IsTrue(Read(), "threeD");
        set => Set("threeD", value);
    }

    private Dictionary<string, object?> Read()
    {
        // Null means no control sits at this index any more, for example after RemoveAt shifted
        // the list.
        var json = CaltetoNative.FormControlAt(H, _sheet.Index, Index)
            ?? throw new InvalidOperationException($"form control {Index} no longer exists");
        return Json.Decode(json, "form control");
    }

    private void Set(string key, object? value) => Edit(m => m[key] = value);

    /// <summary>
    /// Changes go read, modify, write back. The whole decoded record is written back, so keys this
    /// class never touches survive the edit.
    /// </summary>
    private void Edit(Action<Dictionary<string, object?>> change)
    {
        var m = Read();
        change(m);
        // False means the control vanished between the read and the write.
        if (!CaltetoNative.UpdateFormControl(H, _sheet.Index, Index, Json.Encode(m, "form control")))
        {
            throw new InvalidOperationException($"form control {Index} no longer exists");
        }
    }

    /// <summary>
    /// A missing key reads as 0.
    /// </summary>
    private static int Int(IReadOnlyDictionary<string, object?> m, string key)
        => Json.Int(m, key) ?? 0;

    /// <summary>
    /// Only SelectedIndex and DropLines go through this check. Value, Minimum and the rest take any
    /// integer.
    /// </summary>
    private static int NotNegative(int value) =>
        value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value), value, "cannot be negative");

    /// <summary>
    /// All eight keys are always written, offsets included, so a replaced anchor never keeps old
    /// offsets.
    /// </summary>
    internal static void AnchorInto(Dictionary<string, object?> m, DrawingAnchor anchor)
    {
        m["fromRow"] = (long)anchor.From.Row;
        m["fromColumn"] = (long)anchor.From.Column;
        m["toRow"] = (long)anchor.To.Row;
        m["toColumn"] = (long)anchor.To.Column;
        m["fromRowOffset"] = (long)anchor.From.RowOffset;
        m["fromColumnOffset"] = (long)anchor.From.ColumnOffset;
        m["toRowOffset"] = (long)anchor.To.RowOffset;
        m["toColumnOffset"] = (long)anchor.To.ColumnOffset;
    }

    /// <summary>
    /// This mapping and TypeOf must stay inverse. A code present in only one of them reads back as
    /// Unknown.
    /// </summary>
    internal static string Code(FormControlType type) => type switch
    {
        FormControlType.CheckBox => "checkBox",
        FormControlType.OptionButton => "optionButton",
        FormControlType.Button => "button",
        FormControlType.ComboBox => "comboBox",
        FormControlType.ListBox => "listBox",
        FormControlType.ScrollBar => "scrollBar",
        FormControlType.SpinButton => "spinButton",
        FormControlType.EditBox => "editBox",
        FormControlType.Label => "label",
        FormControlType.GroupBox => "groupBox",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "unknown form control type"),
    };

    /// <summary>
    /// Any unrecognised or missing code maps to Unknown instead of throwing.
    /// </summary>
    private static FormControlType TypeOf(string? code) => code switch
    {
        "checkBox" => FormControlType.CheckBox,
        "optionButton" => FormControlType.OptionButton,
        "button" => FormControlType.Button,
        "comboBox" => FormControlType.ComboBox,
        "listBox" => FormControlType.ListBox,
        "scrollBar" => FormControlType.ScrollBar,
        "spinButton" => FormControlType.SpinButton,
        "editBox" => FormControlType.EditBox,
        "label" => FormControlType.Label,
        "groupBox" => FormControlType.GroupBox,
        _ => FormControlType.Unknown,
    };
}
