using System;
using System.Collections;
using System.Collections.Generic;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Drawing;

/// <summary>
/// A sheet's form controls, in the order they were added.
/// </summary>
/// <remarks>
/// A missing index throws rather than returning a default.
/// </remarks>
public sealed class FormControlCollection : IReadOnlyList<FormControl>
{
    private readonly Sheet _sheet;

    internal FormControlCollection(Sheet sheet)
    {
        _sheet = sheet;
    }

    /// <summary>
    /// The handle is fetched on every access and never cached here.
    /// </summary>
    private NativeHandle H => _sheet.Workbook.Handle;

    /// <summary>How many form controls the sheet has.</summary>
    public int Count => CaltetoNative.FormControlCount(H, _sheet.Index);

    /// <summary>The control at zero-based <paramref name="index"/>.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is outside 0..<see cref="Count"/>-1.</exception>
    public FormControl this[int index]
    {
        get
        {
            // Count is read once so the check and the message use the same value. Each Count is a
            // native call.
            var count = Count;
            if (index < 0 || index >= count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, $"form control index {index} of {count}");
            }
            // The control holds only this index. If an earlier control is removed, it then refers
            // to whatever control sits at that position.
            return new FormControl(_sheet, index);
        }
    }

    /// <summary>Adds a control of <paramref name="type"/> over <paramref name="anchor"/> and returns it.</summary>
    /// <param name="type">A dropped control; <see cref="FormControlType.Unknown"/> throws.</param>
    /// <param name="anchor">Where the control sits on the sheet.</param>
    /// <param name="name">The control's name — its identity in the part and blank when omitted.</param>
    /// <exception cref="ArgumentException"><paramref name="type"/> is <see cref="FormControlType.Unknown"/>.</exception>
    public FormControl Add(FormControlType type, DrawingAnchor anchor, string? name = null)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        if (type == FormControlType.Unknown)
        {
            throw new ArgumentException("an unknown control cannot be added", nameof(type));
        }

        var spec = new Dictionary<string, object?>
        {
            ["type"] = FormControl.Code(type),
            ["name"] = name ?? "",
        };
        FormControl.AnchorInto(spec, anchor);

        // The native call returns the new control's position, so that position is used directly.
        var index = CaltetoNative.AddFormControl(H, _sheet.Index, Json.Encode(spec, "form control"));
        return new FormControl(_sheet, index);
    }

    /// <summary>
    /// Removes the control at zero-based <paramref name="index"/>; later
    /// controls shift down by one, and their <see cref="FormControl.Index"/>
    /// with them.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is outside 0..<see cref="Count"/>-1.</exception>
    public void RemoveAt(int index)
    {
        // The range check, negative index included, is left to the native call, which returns
        // false for an index it cannot remove.
        if (!CaltetoNative.RemoveFormControl(H, _sheet.Index, index))
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, $"form control index {index} of {Count}");
        }
    }

    /// <inheritdoc />
    public IEnumerator<FormControl> GetEnumerator()
    {
        // Count is taken once. If controls are removed during the loop, later items point past the
        // end and their reads throw InvalidOperationException.
        var n = Count;
        for (var i = 0; i < n; i++)
        {
            yield return new FormControl(_sheet, i);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
