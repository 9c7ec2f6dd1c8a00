// A stand-in for the native calteto engine: picture, form control and OLE object exports
// (native/part1.md §O, part2.md §M).
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Calteto.Engine;

public static unsafe class DrawingExports
{
    // ---------- pictures ----------

    private static Picture? FindPicture(Sheet s, int index) => index >= 0 && index < s.Pictures.Count ? s.Pictures[index] : null;

    /// <summary>Embeds non-empty bytes.</summary>
    private static void Embed(Sheet s, byte* data, nuint dataLen, byte* format, nuint formatLen, DrawingAnchor anchor)
    {
        var bytes = Abi.InBytes(data, dataLen);
        if (bytes is not { Length: > 0 }) throw Fail.Api("the image is empty");
        var token = Abi.InStr(format, formatLen);
        s.Pictures.Add(new Picture { Data = bytes, Format = string.IsNullOrEmpty(token) ? "png" : token, Anchor = anchor });
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_picture")]
    public static int AddPicture(long handle, int sheet, byte* data, nuint dataLen, byte* format, nuint formatLen,
        int fromRow, int fromCol, int toRow, int toCol)
        => Abi.Run(handle, sheet, (_, s) => Embed(s, data, dataLen, format, formatLen, DrawingAnchor.Of(fromRow, fromCol, toRow, toCol)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_picture_full")]
    public static int AddPictureFull(long handle, int sheet, byte* data, nuint dataLen, byte* format, nuint formatLen,
        int fromRow, int fromCol, int fromRowOffset, int fromColOffset, int toRow, int toCol, int toRowOffset, int toColOffset)
        => Abi.Run(handle, sheet, (_, s) => Embed(s, data, dataLen, format, formatLen,
            DrawingAnchor.Of(fromRow, fromCol, toRow, toCol, fromRowOffset, fromColOffset, toRowOffset, toColOffset)));

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_linked_picture")]
    public static int AddLinkedPicture(long handle, int sheet, byte* target, nuint targetLen, byte* format, nuint formatLen,
        int r1, int c1, int r2, int c2, int* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        var link = Abi.InStr(target, targetLen);
        if (string.IsNullOrEmpty(link)) throw Fail.Api("the link target is empty");
        var token = Abi.InStr(format, formatLen);
        s.Pictures.Add(new Picture { Link = link, Format = string.IsNullOrEmpty(token) ? "png" : token, Anchor = DrawingAnchor.Of(r1, c1, r2, c2) });
        *result = s.Pictures.Count - 1;
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_picture_count")]
    public static int PictureCount(long handle, int sheet, int* result) => Abi.Run(handle, sheet, (_, s) => *result = s.Pictures.Count);

    [UnmanagedCallersOnly(EntryPoint = "calteto_picture_data")]
    public static int PictureData(long handle, int sheet, int index, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (FindPicture(s, index)?.Data is { } data) Abi.OutBytes(result, data);
        else Abi.OutNull(result);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_picture_format")]
    public static int PictureFormat(long handle, int sheet, int index, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, FindPicture(s, index)?.Format));

    [UnmanagedCallersOnly(EntryPoint = "calteto_picture_anchor")]
    public static int PictureAnchor(long handle, int sheet, int index, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (FindPicture(s, index) is { } p) Abi.OutInts(result, p.Anchor.Corners());
        else Abi.OutNull(result);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_picture_anchor_full")]
    public static int PictureAnchorFull(long handle, int sheet, int index, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (FindPicture(s, index) is { } p) Abi.OutInts(result, p.Anchor.Full());
        else Abi.OutNull(result);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_picture_link_target")]
    public static int PictureLinkTarget(long handle, int sheet, int index, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutStr(result, FindPicture(s, index)?.Link));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_picture_link_target")]
    public static int SetPictureLinkTarget(long handle, int sheet, int index, byte* target, nuint targetLen, byte* result)
        => Abi.Run(handle, sheet, (_, s) =>
        {
            var link = Abi.InStr(target, targetLen);
            if (string.IsNullOrEmpty(link)) throw Fail.Api("the link target is empty");
            var picture = FindPicture(s, index);
            if (picture?.Link is not null) picture.Link = link;
            Abi.OutFlag(result, picture?.Link is not null);
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_picture")]
    public static int RemovePicture(long handle, int sheet, int index, byte* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        var ok = FindPicture(s, index) is not null;
        if (ok) s.Pictures.RemoveAt(index);
        Abi.OutFlag(result, ok);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_clear_pictures")]
    public static int ClearPictures(long handle, int sheet) => Abi.Run(handle, sheet, (_, s) => s.Pictures.Clear());

    // ---------- form controls ----------

    private static JsonObject? FindControl(Sheet s, int index) => index >= 0 && index < s.FormControls.Count ? s.FormControls[index] : null;

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_form_control")]
    public static int AddFormControl(long handle, int sheet, byte* json, nuint jsonLen, int* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        s.FormControls.Add(ChartDocs.Object(Abi.InJson(json, jsonLen)));
        *result = s.FormControls.Count - 1;
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_checkbox")]
    public static int AddCheckbox(long handle, int sheet, byte* name, nuint nameLen, int fromRow, int fromCol, int toRow, int toCol,
        byte* linkedCell, nuint linkedCellLen) => Abi.Run(handle, sheet, (_, s) =>
    {
        DrawingAnchor.Of(fromRow, fromCol, toRow, toCol);
        s.FormControls.Add(new JsonObject
        {
            ["type"] = "checkBox", ["name"] = Abi.InStr(name, nameLen) ?? "",
            ["fromRow"] = fromRow, ["fromColumn"] = fromCol, ["toRow"] = toRow, ["toColumn"] = toCol,
            ["fromRowOffset"] = 0, ["fromColumnOffset"] = 0, ["toRowOffset"] = 0, ["toColumnOffset"] = 0,
            ["linkedCell"] = Abi.InStr(linkedCell, linkedCellLen),
        });
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_form_control_count")]
    public static int FormControlCount(long handle, int sheet, int* result) => Abi.Run(handle, sheet, (_, s) => *result = s.FormControls.Count);

    [UnmanagedCallersOnly(EntryPoint = "calteto_form_control_at")]
    public static int FormControlAt(long handle, int sheet, int index, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutJson(result, FindControl(s, index)));

    /// <summary>Merges the record handed back into the stored one (ChartDocs.Merge: keys given replace, JSON null removes).</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_update_form_control")]
    public static int UpdateFormControl(long handle, int sheet, int index, byte* json, nuint jsonLen, byte* result)
        => Abi.Run(handle, sheet, (_, s) =>
        {
            var patch = ChartDocs.Object(Abi.InJson(json, jsonLen));
            var control = FindControl(s, index);
            if (control is not null) ChartDocs.Merge(control, patch);
            Abi.OutFlag(result, control is not null);
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_form_control")]
    public static int RemoveFormControl(long handle, int sheet, int index, byte* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        var ok = FindControl(s, index) is not null;
        if (ok) s.FormControls.RemoveAt(index);
        Abi.OutFlag(result, ok);
    });

    // ---------- OLE objects ----------

    private static OleObject? FindOle(Book book, int index) => index >= 0 && index < book.OleObjects.Count ? book.OleObjects[index] : null;

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_ole")]
    public static int AddOle(long handle, byte* name, nuint nameLen, byte* progId, nuint progIdLen, byte* data, nuint dataLen, int* result)
        => Abi.Run(handle, book =>
        {
            book.OleObjects.Add(new OleObject
            {
                Name = Abi.InStr(name, nameLen) ?? "", ProgId = Abi.InStr(progId, progIdLen), Data = Abi.InBytes(data, dataLen) ?? [],
            });
            *result = book.OleObjects.Count - 1;
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_ole_count")]
    public static int OleCount(long handle, int* result) => Abi.Run(handle, book => *result = book.OleObjects.Count);

    [UnmanagedCallersOnly(EntryPoint = "calteto_ole_name")]
    public static int OleName(long handle, int index, CaltetoBuf* result) => Abi.Run(handle, book => Abi.OutStr(result, FindOle(book, index)?.Name));

    [UnmanagedCallersOnly(EntryPoint = "calteto_ole_prog_id")]
    public static int OleProgId(long handle, int index, CaltetoBuf* result) => Abi.Run(handle, book => Abi.OutStr(result, FindOle(book, index)?.ProgId));

    [UnmanagedCallersOnly(EntryPoint = "calteto_ole_data")]
    public static int OleData(long handle, int index, CaltetoBuf* result) => Abi.Run(handle, book =>
    {
        if (FindOle(book, index) is { } ole) Abi.OutBytes(result, ole.Data);
        else Abi.OutNull(result);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_ole_data")]
    public static int SetOleData(long handle, int index, byte* data, nuint dataLen, byte* result) => Abi.Run(handle, book =>
    {
        var ole = FindOle(book, index);
        if (ole is not null) ole.Data = Abi.InBytes(data, dataLen) ?? [];
        Abi.OutFlag(result, ole is not null);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_anchor_ole")]
    public static int AnchorOle(long handle, int sheet, int objectIndex, byte* icon, nuint iconLen, byte* format, nuint formatLen,
        int fromRow, int fromCol, int toRow, int toCol, byte* result) => Abi.Run(handle, sheet, (book, s) =>
    {
        var bytes = Abi.InBytes(icon, iconLen);
        if (bytes is not { Length: > 0 }) throw Fail.Api("the icon is empty");
        var anchor = DrawingAnchor.Of(fromRow, fromCol, toRow, toCol);
        var token = Abi.InStr(format, formatLen);
        var ole = FindOle(book, objectIndex);
        ole?.Icons.Add(new OleIcon { Sheet = s.RuntimeId, Data = bytes, Format = string.IsNullOrEmpty(token) ? "png" : token, Anchor = anchor });
        Abi.OutFlag(result, ole is not null);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_ole")]
    public static int RemoveOle(long handle, int index, byte* result) => Abi.Run(handle, book =>
    {
        var ok = FindOle(book, index) is not null;
        if (ok) book.OleObjects.RemoveAt(index);
        Abi.OutFlag(result, ok);
    });
}
