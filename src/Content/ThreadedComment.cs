/*
 * Reads and edits the comment threads on one cell through a native workbook handle, without
 * caching anything. Each read asks the native layer for the cell's threads as JSON and decodes a
 * fresh list of root maps. A ThreadedComment keeps only its cell and id, and each property looks
 * the comment up again among the roots and their replies. Once a comment is removed, any later
 * access throws InvalidOperationException. Writes are sent to the native layer by sheet index and
 * id.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Calteto.Sheets.Internal;
namespace Calteto.Sheets.Content;
public sealed class ThreadedCommentCollection : IReadOnlyList<ThreadedComment>
{
    readonly Cell _cell;
    internal ThreadedCommentCollection(Cell cell) { _cell = cell; }
    internal List<Dictionary<string, object?>> Roots() => Json.DecodeList(
        CaltetoNative.ThreadedComments(H, _cell.Sheet.Index, _cell.Row, _cell.Column) ?? "[]",
        "threaded comments");
    NativeHandle H => _cell.Sheet.Workbook.Handle;
    /// <summary>
    /// Count and the indexer each decode the threads separately, so the threads can change between
    /// the two calls.
    /// </summary>
    public int Count => Roots().Count;
    public ThreadedComment this[int index]
    {
        get
        {
            var roots = Roots();
            if (index < 0 || index >= roots.Count)
                throw new ArgumentOutOfRangeException(nameof(index), index, $"thread index {index} of {roots.Count}");
            return new ThreadedComment(_cell, Json.Str(roots[index], "id") ?? "");
        }
    }
    public ThreadedComment Add(string author, string text)
    {
        ArgumentException.ThrowIfNullOrEmpty(author);
        ArgumentNullException.ThrowIfNull(text);
        // A null id from the native layer means the add failed, so this throws instead of
        // returning a comment with no id.
        var id = CaltetoNative.AddThreadedComment(H, _cell.Sheet.Index, _cell.Row, _cell.Column, author, text)
            ?? throw new InvalidOperationException("the thread could not be added");
        return new ThreadedComment(_cell, id);
    }
    public IEnumerator<ThreadedComment> GetEnumerator()
    {
        // The roots are decoded once when enumeration starts, so later changes are not seen during
        // the loop.
        foreach (var r in Roots())
            yield return new ThreadedComment(_cell, Json.Str(r, "id") ?? "");
    }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
public sealed class ThreadedComment
{
    readonly Cell _cell;
    internal ThreadedComment(Cell cell, string id) { _cell = cell; Id = id; }
    public string Id { get; }
    NativeHandle H => _cell.Sheet.Workbook.Handle;
    (Dictionary<string, object?> Map, Dictionary<string, object?> Root) Find()
    {
        foreach (var root in new ThreadedCommentCollection(_cell).Roots())
        {
            if (Json.Str(root, "id") == Id)
                return (root, root);
            if (Json.List(root, "replies") is { } replies)
                foreach (var o in replies)
                    if (o is Dictionary<string, object?> r && Json.Str(r, "id") == Id)
                        return (r, root);
        }
        throw new InvalidOperationException("comment " + Id + " no longer exists");
    }
    public string Author => Json.Str(Find().Map, "author") ?? "";
    public string Text => Json.Str(Find().Map, "text") ?? "";
    public DateTime? Timestamp =>
        Json.Str(Find().Map, "timestamp") is { } t
        && DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    public bool IsRoot
    {
        get
        {
            var (map, root) = Find();
            return ReferenceEquals(map, root);
        }
    }
    public IReadOnlyList<ThreadedComment> Replies
    {
        get
        {
            var (map, root) = Find();
            var replies = new List<ThreadedComment>();
            // Only a root lists replies, so a reply returns an empty list.
            if (ReferenceEquals(map, root) && Json.List(root, "replies") is { } raw)
                foreach (var o in raw)
                    if (o is Dictionary<string, object?> r) replies.Add(new ThreadedComment(_cell, Json.Str(r, "id") ?? ""));
            return replies;
        }
    }
    /// <summary>
    /// Resolved is read from the root, so a reply reports the state of its whole thread.
    /// </summary>
    public bool Resolved { get => Json.IsTrue(Find().Root, "resolved");
        set { if (!CaltetoNative.SetThreadedCommentResolved(H, _cell.Sheet.Index, Id, value)) throw new InvalidOperationException("comment " + Id + " no longer exists"); } }
    public ThreadedComment Reply(string author, string text)
    {
        ArgumentException.ThrowIfNullOrEmpty(author);
        ArgumentNullException.ThrowIfNull(text);
        var id = CaltetoNative.AddThreadedReply(H, _cell.Sheet.Index, Id, author, text)
            ?? throw new InvalidOperationException("comment " + Id + " no longer exists");
        return new ThreadedComment(_cell, id);
    }
    public void Delete()
    {
        if (!CaltetoNative.RemoveThreadedComment(H, _cell.Sheet.Index, Id))
            throw new InvalidOperationException("comment " + Id + " no longer exists");
    }
}
