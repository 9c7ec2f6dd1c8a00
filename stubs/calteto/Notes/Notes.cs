// A stand-in for the native calteto engine: notes (legacy comments), threaded comments and hyperlinks.
// They live on the cell, so they move with it when rows or columns are inserted or deleted.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Calteto.Engine;

/// <summary>A note: author, plain text, the runs of a rich note (as given) and its box.</summary>
public sealed class CellNote
{
    public string Author { get; set; } = "";
    public string Text { get; set; } = "";
    public JsonNode? Runs { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public bool Visible { get; set; }
}

public sealed class CellHyperlink
{
    public string Address { get; set; } = "";
    public string? Display { get; set; }
    public string? Tooltip { get; set; }
}

/// <summary>A threaded comment; a root holds its replies and the thread's resolved flag.</summary>
public sealed class ThreadedCommentEntry
{
    public string Id { get; set; } = "";
    public string Author { get; set; } = "";
    public string Text { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public bool Resolved { get; set; }
    public List<ThreadedCommentEntry> Replies { get; set; } = [];
}

public sealed partial class Cell
{
    public CellNote? Comment { get; set; }
    public CellHyperlink? Hyperlink { get; set; }
    /// <summary>The cell's threads, oldest first; null when it has none.</summary>
    public List<ThreadedCommentEntry>? ThreadedComments { get; set; }

    private bool NotesEmpty => Comment is null && Hyperlink is null && ThreadedComments is null;
}

public static unsafe class NoteExports
{
    private static void Drop(Sheet sheet, int row, int col, Action<Cell> clear)
    {
        if (sheet.Find(row, col) is not { } cell) return;
        clear(cell);
        sheet.DropIfEmpty(row, col);
    }

    /// <summary>The root thread holding <paramref name="id"/> (itself or a reply) and the cell it sits on.</summary>
    private static (int Row, int Col, ThreadedCommentEntry Root)? FindThread(Sheet sheet, string id)
    {
        foreach (var (key, cell) in sheet.Cells)
            foreach (var root in cell.ThreadedComments ?? [])
                if (root.Id == id || root.Replies.Any(r => r.Id == id))
                {
                    var (row, col) = Sheet.Unkey(key);
                    return (row, col, root);
                }
        return null;
    }

    private static ThreadedCommentEntry NewEntry(string? author, string? text) => new()
    {
        Id = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}",
        Author = author ?? "",
        Text = text ?? "",
        Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
    };

    [UnmanagedCallersOnly(EntryPoint = "calteto_get_comment")]
    public static int GetComment(long handle, int sheet, int row, int col, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (s.Find(row, col)?.Comment is { } note) Abi.OutStrings(result, [note.Author, note.Text]);
        else Abi.OutNull(result);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_comment_runs")]
    public static int CommentRuns(long handle, int sheet, int row, int col, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutJson(result, s.Find(row, col)?.Comment?.Runs));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_comment")]
    public static int SetComment(long handle, int sheet, int row, int col, byte* author, nuint authorLen, byte* text, nuint textLen)
        => Abi.Run(handle, sheet, (_, s) => s.Touch(row, col).Comment = new CellNote { Author = Abi.InStr(author, authorLen) ?? "", Text = Abi.InStr(text, textLen) ?? "" });

    /// <summary>Answers 0 when the runs are not a non-empty array of runs that each have text.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_set_comment_rich")]
    public static int SetCommentRich(long handle, int sheet, int row, int col, byte* author, nuint authorLen, byte* runs, nuint runsLen, byte* result)
        => Abi.Run(handle, sheet, (_, s) =>
        {
            var given = Abi.InJson(runs, runsLen);
            var texts = given is JsonArray array
                ? array.Select(run => run?["text"] is JsonValue t && t.TryGetValue(out string? text) && text.Length > 0 ? text : null).ToList()
                : [];
            var ok = texts.Count > 0 && texts.All(t => t is not null);
            if (ok) s.Touch(row, col).Comment = new CellNote { Author = Abi.InStr(author, authorLen) ?? "", Text = string.Concat(texts), Runs = given };
            Abi.OutFlag(result, ok);
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_comment")]
    public static int RemoveComment(long handle, int sheet, int row, int col)
        => Abi.Run(handle, sheet, (_, s) => Drop(s, row, col, cell => cell.Comment = null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_comment_layout")]
    public static int SetCommentLayout(long handle, int sheet, int row, int col, double width, double height, byte visible, byte* result)
        => Abi.Run(handle, sheet, (_, s) =>
        {
            var note = s.Find(row, col)?.Comment;
            if (note is not null) (note.Width, note.Height, note.Visible) = (width, height, visible != 0);
            Abi.OutFlag(result, note is not null);
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_threaded_comments")]
    public static int ThreadedComments(long handle, int sheet, int row, int col, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (s.Find(row, col)?.ThreadedComments is { } threads) Abi.OutBytes(result, Model.ToJson(threads));
        else Abi.OutNull(result);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_threaded_comment")]
    public static int AddThreadedComment(long handle, int sheet, int row, int col, byte* author, nuint authorLen, byte* text, nuint textLen, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) =>
        {
            var entry = NewEntry(Abi.InStr(author, authorLen), Abi.InStr(text, textLen));
            (s.Touch(row, col).ThreadedComments ??= []).Add(entry);
            Abi.OutStr(result, entry.Id);
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_threaded_reply")]
    public static int AddThreadedReply(long handle, int sheet, byte* parent, nuint parentLen, byte* author, nuint authorLen, byte* text, nuint textLen, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) =>
        {
            if (FindThread(s, Abi.InStr(parent, parentLen) ?? "") is not { } found)
            {
                Abi.OutNull(result);
                return;
            }
            var entry = NewEntry(Abi.InStr(author, authorLen), Abi.InStr(text, textLen));
            found.Root.Replies.Add(entry);
            Abi.OutStr(result, entry.Id);
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_threaded_comment_resolved")]
    public static int SetThreadedCommentResolved(long handle, int sheet, byte* id, nuint idLen, byte resolved, byte* result)
        => Abi.Run(handle, sheet, (_, s) =>
        {
            var found = FindThread(s, Abi.InStr(id, idLen) ?? "");
            if (found is { } f) f.Root.Resolved = resolved != 0;
            Abi.OutFlag(result, found is not null);
        });

    /// <summary>A root takes its whole thread with it; a cell left without threads drops the list.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_threaded_comment")]
    public static int RemoveThreadedComment(long handle, int sheet, byte* idPtr, nuint idLen, byte* result)
        => Abi.Run(handle, sheet, (_, s) =>
        {
            var id = Abi.InStr(idPtr, idLen) ?? "";
            var found = FindThread(s, id);
            if (found is { } f)
            {
                if (f.Root.Id != id) f.Root.Replies.RemoveAll(r => r.Id == id);
                else Drop(s, f.Row, f.Col, cell =>
                {
                    cell.ThreadedComments!.Remove(f.Root);
                    if (cell.ThreadedComments.Count == 0) cell.ThreadedComments = null;
                });
            }
            Abi.OutFlag(result, found is not null);
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_get_hyperlink")]
    public static int GetHyperlink(long handle, int sheet, int row, int col, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        if (s.Find(row, col)?.Hyperlink is { } link) Abi.OutStrings(result, [link.Address, link.Display, link.Tooltip]);
        else Abi.OutNull(result);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_hyperlink")]
    public static int SetHyperlink(long handle, int sheet, int row, int col, byte* address, nuint addressLen, byte* display, nuint displayLen, byte* tooltip, nuint tooltipLen)
        => Abi.Run(handle, sheet, (_, s) => s.Touch(row, col).Hyperlink = new CellHyperlink
        {
            Address = Abi.InStr(address, addressLen) ?? throw Fail.Api("a hyperlink needs an address"),
            Display = Abi.InStr(display, displayLen),
            Tooltip = Abi.InStr(tooltip, tooltipLen),
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_hyperlink")]
    public static int RemoveHyperlink(long handle, int sheet, int row, int col)
        => Abi.Run(handle, sheet, (_, s) => Drop(s, row, col, cell => cell.Hyperlink = null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_clear_hyperlinks")]
    public static int ClearHyperlinks(long handle, int sheet, int r1, int c1, int r2, int c2, int* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        ValueExports.Area(r1, c1, r2, c2);
        var linked = s.CellsIn(r1, c1, r2, c2).Where(x => x.Cell.Hyperlink is not null).ToList();
        foreach (var (r, c, _) in linked) Drop(s, r, c, cell => cell.Hyperlink = null);
        *result = linked.Count;
    });
}
