/*
 * Fills a sheet from a data object by replacing ${...} markers in cell text. Process snapshots the
 * used range, then walks its rows bottom-up: a row whose marker names a top-level list is expanded
 * into one row per record by ExpandTemplateRow. When a group marker is present, records are
 * bucketed, and an optional subtotal row is emitted after each bucket. A second pass renders the
 * remaining markers against the whole data set and skips the rows written from records. Ctx
 * decides what a marker means on each kind of row: global, per record or per group subtotal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Calteto.Sheets;
using Calteto.Sheets.Drawing;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Template
{
    /// <summary>
    /// Tiny templating over a model: <c>${path}</c> markers, list markers that
    /// turn template rows into repeated detail rows, and live
    /// <c>SUM/AVERAGE/MIN/MAX/COUNT</c> inside list/subtotal markers.
    /// </summary>
    public static class TemplateMarkers
    {
        /// <summary>
        /// Captures the text between "${" and the first following "}"; the content may be empty and
        /// cannot itself contain "}".
        /// </summary>
        private static readonly Regex MarkerPattern = new(@"\$\{([^}]*)\}", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches text that is exactly one marker, with optional ASCII whitespace around it and at
        /// most one trailing line break. Such cells keep the marker's typed value instead of being
        /// turned into a string.
        /// </summary>
        private static readonly Regex SinglePattern =
            new(@"^[ \t\n\x0B\f\r]*\$\{[^}]*\}[ \t\n\x0B\f\r]*(?:\r\n|[\n\r\x85\u2028\u2029])?\z", RegexOptions.CultureInvariant);

        /// <summary>
        /// Used as the offsets of the picture's bottom-right anchor point, measured within the same
        /// cell as its top-left point.
        /// </summary>
        const int ImageWidthEmu = 914400;
        const int ImageHeightEmu = 685800;

        /// <summary>
        /// A template row tied to one top-level list; GroupMarker is the marker that buckets its
        /// records, or null when records are written in their given order.
        /// </summary>
        private sealed record Binding(string ListName, IList Records, Marker? GroupMarker);
        /// <summary>
        /// One output row: a record row when Record is set, otherwise a subtotal row for Group.
        /// </summary>
        private sealed record OutRow(object? Record, List<object>? Group);

        /// <summary>
        /// Public instance properties without index parameters become dictionary entries keyed by
        /// their exact names. A value that is already a string-keyed dictionary is passed through
        /// as it is.
        /// </summary>
        public static void Process(Sheet sheet, object data)
        {
            ArgumentNullException.ThrowIfNull(data);
            if (data is IDictionary<string, object> d) { Process(sheet, d); return; }
            var dict = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var p in data.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                if (p.GetIndexParameters().Length == 0) dict[p.Name] = p.GetValue(data);
            Process(sheet, dict);
        }

        /// <summary>
        /// Needs both arguments; an empty sheet (no used range) leaves the call a no-op.
        /// </summary>
        public static void Process(Sheet sheet, IDictionary<string, object> data)
        {
            ArgumentNullException.ThrowIfNull(sheet);
            ArgumentNullException.ThrowIfNull(data);
            var used = UsedRange(sheet);
            if (used is null) return;
            int r0 = used.FirstRow, c0 = used.FirstColumn, r1 = used.LastRow, c1 = used.LastColumn;
            // Values, formulas and array-formula references are read once before any row is
            // inserted. Later writes and insertions do not disturb the template content that
            // expansion copies from.
            var vals = used.GetValueRows();
            var fmls = used.GetFormulaRows();
            var arrs = used.GetArrayFormulaRefRows();
            // Per-cell marker source: the text of non-formula text cells, null everywhere else,
            // indexed relative to the used range.
            var texts = new string?[r1 - r0 + 1][];
            for (int r = 0; r < texts.Length; r++)
            {
                texts[r] = new string[c1 - c0 + 1];
                for (int c = 0; c < texts[r].Length; c++)
                    texts[r][c] = fmls[r][c] is null && vals[r][c] is CellValue.Text t ? t.Value : null;
            }

            // Rows are walked bottom-up because expansion inserts rows below the current one; rows
            // above keep their indices, so the snapshots taken above stay aligned with the rows
            // still to be visited. Rows written from records are noted where they end up, so the
            // second pass leaves a record's own text alone, even when it holds "${".
            var filled = new List<int>();
            for (int r = r1; r >= r0; r--)
            {
                var b = BindRow(texts[r - r0], data);
                if (b is null) continue;
                // The next row down counts as this list's subtotal template only when the row is
                // grouped, is not the last used row, and that next row carries a subtotal or
                // group-name marker for the same list.
                bool subtotal = b.GroupMarker is not null && r < r1 && IsSubtotalRowFor(texts[r - r0 + 1], b.ListName, data);
                int tr = r - r0;
                int written = ExpandTemplateRow(sheet, r, c0,
                    vals[tr], fmls[tr], arrs[tr], texts[tr],
                    subtotal ? vals[tr + 1] : null, subtotal ? fmls[tr + 1] : null,
                    subtotal ? arrs[tr + 1] : null, subtotal ? texts[tr + 1] : null,
                    b, data);
                // Rows already recorded lie below this one and move down by the rows gained. For
                // example, 5 rows written over a 2-row template shift them by 3. An empty list
                // writes 0 rows and clamps to no shift.
                for (int k = 0; k < filled.Count; k++) filled[k] += Math.Max(0, written - (subtotal ? 2 : 1));
                // Records the absolute rows now holding record and subtotal output, which still
                // includes the template rows reused in place.
                filled.AddRange(Enumerable.Range(r, written));
            }

            // Re-read after expansion, because inserted rows have moved and enlarged the used
            // range.
            var used2 = UsedRange(sheet);
            if (used2 is null) return;
            var vals2 = used2.GetValueRows();
            var fmls2 = used2.GetFormulaRows();
            // Markers outside list rows are resolved against the whole data set, so list-scoped
            // paths yield nothing here.
            var root = Ctx.Global(data);
            for (int r = 0; r < vals2.Length; r++)
                for (int c = 0; c < vals2[r].Length; c++)
                    if (fmls2[r][c] is null && !filled.Contains(used2.FirstRow + r) && vals2[r][c] is CellValue.Text t && t.Value.Contains("${", StringComparison.Ordinal))
                        WriteMarkerCell(sheet, used2.FirstRow + r, used2.FirstColumn + c, t.Value, root);
        }

        // The used range of the sheet, or null when the sheet is empty.
        private static CellRange? UsedRange(Sheet sheet)
        {
            // Any result other than four numbers is treated as an empty sheet; the four values are
            // passed to GetRange in the order returned.
            var r = CaltetoNative.UsedRange(sheet.Workbook.Handle, sheet.Index);
            return r.Length == 4 ? sheet.GetRange(r[0], r[1], r[2], r[3]) : null;
        }

        // The array-formula block of a cell, when that block lies entirely on
        // the template row. Expansion re-spills such a block over the new row
        // instead of shifting each cell as an ordinary formula.
        private static CellRange? ArrayBlockInRow(Sheet sheet, string?[] arrs, int ci, int srcRow)
        {
            string? aref = arrs[ci];
            if (aref is null) return null;
            var blk = sheet[aref];
            // Blocks spanning more than one row return null, so each of their cells is copied as
            // an ordinary formula.
            return blk.FirstRow == srcRow && blk.LastRow == srcRow ? blk : null;
        }

        /// <summary>A runtime list only. Arrays are deliberately kept out.</summary>
        private static IList? AsList(object? v)
            => v is IList l && v is not Array ? l : null;

        /// <summary>
        /// Missing keys and keys stored with a null value both yield null.
        /// </summary>
        private static object? Get(IDictionary<string, object> data, string key)
            => data.TryGetValue(key, out var v) ? v : null;

        /// <summary>
        /// A marker can bind a row only if it is a plain, group or image marker with at least two
        /// path parts (list name plus field) and no unrecognised directive.
        /// </summary>
        private static bool IsRowBinding(Marker m) =>
            (m.Kind == Marker.MarkerKind.Plain || m.Kind == Marker.MarkerKind.Group || m.Kind == Marker.MarkerKind.Image)
            && m.Path.Length >= 2 && !m.UnknownDirective;

        /// <summary>
        /// The list is taken from the first cell, scanning left to right, whose row-binding marker
        /// names a runtime list in the data. The group marker may sit in any cell of the row, but
        /// it must name that same list.
        /// </summary>
        private static Binding? BindRow(string?[] rowTexts, IDictionary<string, object> data)
        {
            string? listName = null;
            IList? records = null;
            for (int c = 0; c < rowTexts.Length && listName is null; c++)
            {
                if (rowTexts[c] is null || !rowTexts[c]!.Contains("${", StringComparison.Ordinal)) continue;
                foreach (Match m in MarkerPattern.Matches(rowTexts[c]!))
                {
                    var mk = Marker.Parse(m.Groups[1].Value);
                    if (!IsRowBinding(mk)) continue;
                    var list = AsList(Get(data, mk.Path[0]));
                    if (list is null) continue;
                    listName = mk.Path[0];
                    records = list;
                    break;
                }
            }
            if (listName is null) return null;

            Marker? groupMarker = null;
            for (int c = 0; c < rowTexts.Length && groupMarker is null; c++)
            {
                if (rowTexts[c] is null || !rowTexts[c]!.Contains("${", StringComparison.Ordinal)) continue;
                foreach (Match m in MarkerPattern.Matches(rowTexts[c]!))
                {
                    var mk = Marker.Parse(m.Groups[1].Value);
                    if (mk.Kind == Marker.MarkerKind.Group && mk.Path.Length >= 2 && mk.Path[0] == listName) { groupMarker = mk; break; }
                }
            }
            return new Binding(listName, records!, groupMarker);
        }

        private static bool IsSubtotalRowFor(string?[] rowTexts, string listName, IDictionary<string, object> data)
        {
            bool ok = false;
            foreach (var t in rowTexts)
            {
                if (t is null || !t.Contains("${", StringComparison.Ordinal)) continue;
                foreach (Match m in MarkerPattern.Matches(t))
                {
                    var mk = Marker.Parse(m.Groups[1].Value);
                    // A row that itself binds a list is a template row, never a subtotal row, even
                    // if it also has subtotal markers.
                    if (IsRowBinding(mk) && AsList(Get(data, mk.Path[0])) is not null) return false;
                    if ((mk.Kind == Marker.MarkerKind.Subtotal || mk.Kind == Marker.MarkerKind.GroupName)
                        && mk.Path.Length >= 2 && mk.Path[0] == listName) ok = true;
                }
            }
            return ok;
        }

        /// <summary>Fills the rows of one list from its template row and returns how many rows it wrote.</summary>
        private static int ExpandTemplateRow(Sheet sheet, int row, int c1,
            CellValue[] tplVals, string?[] tplFmls, string?[] tplArrs, string?[] tplTexts,
            CellValue[]? subVals, string?[]? subFmls, string?[]? subArrs, string?[]? subTexts,
            Binding b, IDictionary<string, object> data)
        {
            // Template rows are at row (records) and, when hasSub, at row + 1 (subtotals),
            // matching the snapshots passed in.
            var records = b.Records;
            int n = records.Count;
            bool hasSub = subVals is not null;
            int tplHeight = hasSub ? 2 : 1;

            if (n == 0)
            {
                // An empty list writes no rows. Only the marker cells of the template rows are
                // cleared; their other cells stay as they were.
                BlankMarkerCells(sheet, row, c1, tplTexts);
                if (hasSub) BlankMarkerCells(sheet, row + 1, c1, subTexts!);
                return 0;
            }

            var outs = new List<OutRow>(n + 4);
            if (b.GroupMarker is null)
            {
                foreach (var rec in records) outs.Add(new OutRow(rec, null));
            }
            else
            {
                // Example: records grouped as A,A,B with a subtotal template give outs =
                // A,A,sum(A),B,sum(B), that is 5 rows over a 2-row template.
                foreach (var group in GroupBy(records, b.GroupMarker))
                {
                    foreach (var rec in group) outs.Add(new OutRow(rec, null));
                    if (hasSub) outs.Add(new OutRow(null, group));
                }
            }

            // Rows are inserted below the template block, so the template rows themselves become
            // the first output rows and rows above keep their indices.
            if (outs.Count > tplHeight) CaltetoNative.InsertRows(sheet.Workbook.Handle, sheet.Index, row + tplHeight, outs.Count - tplHeight);
            CopyRowFormats(sheet, row, c1, tplVals.Length, outs, hasSub);
            for (int k = 0; k < outs.Count; k++)
            {
                var o = outs[k];
                bool isSub = o.Record is null;
                int srcRow = isSub ? row + 1 : row;
                int destRow = row + k;
                var srcVals = isSub ? subVals! : tplVals;
                var srcFmls = isSub ? subFmls! : tplFmls;
                var srcArrs = isSub ? subArrs! : tplArrs;
                var srcTexts = isSub ? subTexts! : tplTexts;
                var rc = isSub ? Ctx.Subtotal(data, b.ListName, o.Group!) : Ctx.ForRecord(data, b.ListName, o.Record!);
                int fRowDelta = destRow - srcRow;
                // True for output rows that reuse existing template rows; an inserted row has no
                // old content to clear.
                bool keep = k < tplHeight;

                // Last column an array block already wrote on this row; the
                // cells it covers are skipped.
                int arrCovered = -1;

                for (int ci = 0; ci < srcVals.Length; ci++)
                {
                    int dc = c1 + ci;
                    if (dc <= arrCovered) continue;
                    string? srcFml = srcFmls[ci];
                    if (srcFml is not null)
                    {
                        // Shift row references by (destRow - srcRow) so the
                        // copied cell points at the right rows.
                        if (destRow != srcRow)
                        {
                            var shifted = FormulaRowShift.ShiftRows(srcFml, fRowDelta) ?? srcFml;
                            var blk = ArrayBlockInRow(sheet, srcArrs, ci, srcRow);
                            if (blk is not null)
                            {
                                // Re-spill the array block over its columns
                                // on the destination row.
                                sheet.GetRange(destRow, blk.FirstColumn, destRow, blk.LastColumn)
                                     .SetArrayFormula(shifted);
                                arrCovered = blk.LastColumn;
                            }
                            else
                            {
                                // Row-shifted formulas are written only to rows other than their
                                // source; a cell at its own source row keeps its formula
                                // unchanged.
                                sheet[destRow, dc].Formula = shifted;
                            }
                        }
                    }
                    else if (srcTexts[ci] is not null)
                    {
                        string txt = srcTexts[ci]!;
                        // Markers are rendered on every output row, including the template row
                        // itself, with the record or group context of that row.
                        if (txt.Contains("${", StringComparison.Ordinal)) WriteMarkerCell(sheet, destRow, dc, txt, rc);
                        else if (destRow != srcRow) sheet[destRow, dc].Value = srcVals[ci];
                    }
                    else if (srcVals[ci] is CellValue.Blank)
                    {
                        // Only matters when a record lands on the old subtotal template row. The
                        // blank template cell must wipe whatever the subtotal template left there,
                        // whereas inserted rows are already empty.
                        if (keep && destRow != srcRow) sheet[destRow, dc].Value = CellValue.Empty;
                    }
                    else if (destRow != srcRow)
                    {
                        sheet[destRow, dc].Value = srcVals[ci];
                    }
                }
            }
            return outs.Count;
        }

        /// <summary>
        /// Groups keep the order in which their keys first appear. All records with a null key
        /// share one group, placed where the first such record appeared. Keys compare by the
        /// dictionary's default equality.
        /// </summary>
        private static List<List<object>> GroupBy(IList records, Marker groupMarker)
        {
            var groups = new List<List<object>>();
            var index = new Dictionary<object, int>();
            int blankGroup = -1;
            foreach (var rec in records)
            {
                object? key = RecordValue(rec, groupMarker);
                int gi;
                if (key is null)
                {
                    if (blankGroup < 0) { blankGroup = groups.Count; groups.Add(new List<object>()); }
                    gi = blankGroup;
                }
                else if (!index.TryGetValue(key, out gi))
                {
                    gi = groups.Count;
                    index[key] = gi;
                    groups.Add(new List<object>());
                }
                groups[gi].Add(rec);
            }
            return groups;
        }

        /// <summary>
        /// Record rows take the formats of the record template row, and subtotal rows those of the
        /// subtotal template row. Output row 0, and a subtotal at output row 1, already sit on
        /// their own template rows and are not copied.
        /// </summary>
        private static void CopyRowFormats(Sheet sheet, int row, int c1, int width, List<OutRow> outs, bool hasSub)
        {
            if (width == 0) return;
            // Snapshot width gives the copied band, starting at the used range's first column.
            var band = sheet.GetRange(row, c1, row, c1 + width - 1);
            if (hasSub)
            {
                var subBand = sheet.GetRange(row + 1, c1, row + 1, c1 + width - 1);
                for (int k = 0; k < outs.Count; k++)
                    if (outs[k].Record is null && k != 1) subBand.CopyTo(sheet, row + k, c1, PasteType.Formats);
            }
            for (int k = 1; k < outs.Count; k++)
                if (outs[k].Record is not null) band.CopyTo(sheet, row + k, c1, PasteType.Formats);
        }

        private static void BlankMarkerCells(Sheet sheet, int row, int c1, string?[] texts)
        {
            for (int i = 0; i < texts.Length; i++)
                if (texts[i] is not null && texts[i]!.Contains("${", StringComparison.Ordinal)) sheet[row, c1 + i].Value = CellValue.Empty;
        }

        private static object? RecordValue(object rec, Marker m)
        {
            string rem = m.Remainder();
            // A record that maps to a key/value view and holds the marker's remainder as a key is
            // read by that key. Otherwise the path is resolved from its second part, skipping the
            // list name.
            return PropertyPath.TryMap(rec, out var view) && view!.ContainsKey(rem) ? view.Get(rem) : PropertyPath.Resolve(rec, m.Path, 1);
        }

        /// <summary>
        /// Count counts every non-null value, numeric or not; Sum, Avg, Min and Max use only
        /// numeric values and return null when there are none. Example: values 2, "x", null, 4 give
        /// Count 3, Sum 6, Avg 3, Min 2, Max 4.
        /// </summary>
        private static object? Aggregate(IList? records, Marker m)
        {
            if (records is null || m.Path.Length < 2) return null;
            int count = 0, numCount = 0;
            double sum = 0, min = double.PositiveInfinity, max = double.NegativeInfinity;
            foreach (var rec in records)
            {
                object? v = RecordValue(rec, m);
                if (v is null) continue;
                count++;
                if (TryNumber(v, out double d))
                {
                    numCount++; sum += d; min = Math.Min(min, d); max = Math.Max(max, d);
                }
            }
            return m.Agg switch
            {
                Marker.AggKind.Count => (double)count,
                Marker.AggKind.Sum => numCount == 0 ? (object?)null : sum,
                Marker.AggKind.Avg => numCount == 0 ? null : sum / numCount,
                Marker.AggKind.Min => numCount == 0 ? null : min,
                Marker.AggKind.Max => numCount == 0 ? null : max,
                _ => null,
            };
        }

        /// <summary>
        /// A cell holding only an image marker gets a picture instead of text. Other cells are
        /// rendered, and dates are stored through the typed date setters rather than as text.
        /// </summary>
        private static void WriteMarkerCell(Sheet sheet, int row, int col, string text, Ctx ctx)
        {
            var sole = SoleMarker(text);
            if (sole is not null && sole.Kind == Marker.MarkerKind.Image) { PlaceImage(sheet, row, col, ctx.PathValue(sole)); return; }
            object? v = Render(text, ctx.Resolve);
            var cell = sheet[row, col];
            switch (v)
            {
                case DateOnly d: cell.DateValue = d; break;
                case DateTime dt: cell.DateTimeValue = dt; break;
                // The offset is dropped by converting to local clock time.
                case DateTimeOffset dto: cell.DateTimeValue = dto.LocalDateTime; break;
                default: cell.Value = ToCellValue(v); break;
            }
        }

        private static Marker? SoleMarker(string text)
        {
            if (!SinglePattern.IsMatch(text)) return null;
            // SinglePattern has already confirmed there is exactly one marker, so Match finds it.
            return Marker.Parse(MarkerPattern.Match(text).Groups[1].Value);
        }

        private static void PlaceImage(Sheet sheet, int row, int col, object? value)
        {
            // Null, empty or non-byte values add no picture, but the marker cell is still cleared.
            if (value is byte[] bytes && bytes.Length > 0)
            {
                sheet.Pictures.Add(bytes, SniffImageFormat(bytes),
                    new DrawingAnchor(new AnchorPoint(row, col, 0, 0),
                                      new AnchorPoint(row, col, ImageHeightEmu, ImageWidthEmu)));
            }
            sheet[row, col].Value = CellValue.Empty;
        }

        /// <summary>
        /// Checks the leading bytes against a few known signatures; anything unrecognised,
        /// including very short input, is treated as Png.
        /// </summary>
        internal static PictureFormat SniffImageFormat(byte[] b)
        {
            if (b.Length >= 4 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return PictureFormat.Png;
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xD8) return PictureFormat.Jpeg;
            if (b.Length >= 3 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) return PictureFormat.Gif;
            if (b.Length >= 2 && b[0] == 0x42 && b[1] == 0x4D) return PictureFormat.Bmp;
            return PictureFormat.Png;
        }

        internal static object? Render(string text, Func<string, object?> resolver)
        {
            // A sole marker returns the resolver's raw value, so numbers, booleans and dates keep
            // their type. Mixed text is built as a string, with a null value rendering as nothing;
            // "Total: ${x}" with x = 3.0 gives "Total: 3".
            if (SinglePattern.IsMatch(text)) return resolver(Marker.JavaTrim(MarkerPattern.Match(text).Groups[1].Value));
            return MarkerPattern.Replace(text, m =>
            {
                object? v = resolver(Marker.JavaTrim(m.Groups[1].Value));
                return v is not null ? Stringify(v) : string.Empty;
            });
        }

        /// <summary>
        /// Finite whole doubles print without a fraction, so 3.0 gives "3" and 1e20 saturates to
        /// the long maximum. Other values use the Java-style text, so 2.5 gives "2.5".
        /// </summary>
        private static string Stringify(object v) =>
            v is double d && d == Math.Floor(d) && !double.IsInfinity(d)
                ? SaturatingLong(d).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : JavaText(v);

        // (long)d with Java narrowing semantics: saturate at the Long bounds,
        // NaN to 0. 2^63 is exactly representable as a double, so >= is the boundary.
        private static long SaturatingLong(double d)
        {
            if (double.IsNaN(d)) return 0L;
            if (d >= 9.2233720368547758E18) return long.MaxValue;
            if (d <= -9.2233720368547758E18) return long.MinValue;
            return (long)d;
        }

        private static CellValue ToCellValue(object? v)
        {
            if (v is null) return CellValue.Empty;       // null -> BLANK, not an empty string
            // Every numeric CLR type becomes a double cell value; decimal and large 64-bit
            // integers may lose precision in the conversion.
            if (TryNumber(v, out double d)) return CellValue.Of(d);
            if (v is bool b) return CellValue.Of(b);
            return CellValue.Of(JavaText(v));
        }

        private static bool TryNumber(object v, out double d)
        {
            switch (v)
            {
                case double dd: d = dd; return true;
                case float f: d = f; return true;
                case int i: d = i; return true;
                case long l: d = l; return true;
                case short s: d = s; return true;
                case byte by: d = by; return true;
                case sbyte sb: d = sb; return true;
                case ushort us: d = us; return true;
                case uint ui: d = ui; return true;
                case ulong ul: d = ul; return true;
                case decimal de: d = (double)de; return true;
                default: d = 0; return false;
            }
        }

        /// <summary>Java.toString for the value shapes a data value takes.</summary>
        internal static string JavaText(object v) => v switch
        {
            string s => s,
            bool b => b ? "true" : "false",
            double d => JavaDouble(d),
            float f => JavaDouble(f, single: true),     // shortest digits of THIS float
            DateOnly d => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            DateTime dt => JavaDateTime(dt),            // LocalDateTime.toString(), not ISO 8601
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => v.ToString() ?? string.Empty,
        };

        // Java Double.toString / Float.toString: shortest round-trip significand
        // (serialised with "R"), fixed notation when 10^-3 <= |d| < 10^7,
        // scientific otherwise, always at least one digit after the point.
        private static string JavaDouble(double d, bool single = false)
        {
            if (double.IsNaN(d)) return "NaN";
            if (double.IsInfinity(d)) return d > 0 ? "Infinity" : "-Infinity";
            if (d == 0.0) return double.IsNegative(d) ? "-0.0" : "0.0";

            // For a float the shortest digits of the float itself are used, so 0.1f prints as
            // "0.1" rather than the longer digits of its widened double.
            string s = (single ? ((float)d).ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                               : d.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            bool neg = s[0] == '-';
            if (neg) s = s[1..];
            string core = s; int exp = 0;
            int eAt = s.IndexOfAny(['E', 'e']);
            if (eAt >= 0) { core = s[..eAt]; exp = int.Parse(s.AsSpan(eAt + 1), System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture); }
            int dot = core.IndexOf('.');
            // Example: 0.00123 is serialised as "0.00123", so ip is "0" and fp is "00123". The
            // three leading zeros are stripped, giving digits "123" and pointPos = 1 + 0 - 3 = -2,
            // which prints as "0.00123".
            string ip = dot < 0 ? core : core[..dot], fp = dot < 0 ? "" : core[(dot + 1)..];
            string digits = (ip + fp).TrimStart('0');
            int lead = (ip + fp).Length - digits.Length;          // zeros stripped off the front
            int pointPos = ip.Length + exp - lead;                // position of the decimal point in digits
            digits = digits.TrimEnd('0');
            if (digits.Length == 0) digits = "0";

            double abs = Math.Abs(d);
            var sb = new System.Text.StringBuilder();
            if (neg) sb.Append('-');
            // Example of the other branch: 1.5E-05 has core "1.5" and exp -5, so pointPos = 1 - 5
            // = -4 and the output is "1.5E-5". Likewise 1e7 gives digits "1" with pointPos 8 and
            // prints "1.0E7".
            if (abs >= 1e-3 && abs < 1e7)
            {
                if (pointPos <= 0) sb.Append("0.").Append('0', -pointPos).Append(digits);
                else if (pointPos >= digits.Length) sb.Append(digits).Append('0', pointPos - digits.Length).Append(".0");
                else sb.Append(digits, 0, pointPos).Append('.').Append(digits, pointPos, digits.Length - pointPos);
            }
            else
            {
                sb.Append(digits[0]).Append('.').Append(digits.Length > 1 ? digits[1..] : "0");
                sb.Append('E').Append((pointPos - 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // java.time.LocalDateTime.toString(): ISO-8601 with the seconds and
        // fraction omitted when they are zero, the fraction in groups of three,
        // six or nine digits.
        private static string JavaDateTime(DateTime dt)
        {
            var sb = new System.Text.StringBuilder(dt.ToString("yyyy-MM-dd'T'HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            // Ticks below one second; for example, half a second is 5,000,000 ticks, which is
            // 500,000,000 ns and prints as ".500".
            long fracTicks = dt.Ticks % TimeSpan.TicksPerSecond;
            if (dt.Second != 0 || fracTicks != 0)
            {
                sb.Append(':').Append(dt.Second.ToString("00", System.Globalization.CultureInfo.InvariantCulture));
                if (fracTicks != 0)
                {
                    long nanos = fracTicks * 100;   // 100 ns per .NET tick
                    if (nanos % 1_000_000 == 0) sb.Append('.').Append((nanos / 1_000_000).ToString("000", System.Globalization.CultureInfo.InvariantCulture));
                    else if (nanos % 1_000 == 0) sb.Append('.').Append((nanos / 1_000).ToString("000000", System.Globalization.CultureInfo.InvariantCulture));
                    else sb.Append('.').Append(nanos.ToString("000000000", System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Resolution context for one output cell. A global context has no list, a record context
        /// carries one record, and a subtotal context carries one group's records; only markers
        /// whose first path part equals the list name are scoped to it.
        /// </summary>
        private sealed class Ctx
        {
            private readonly IDictionary<string, object> _data;
            private readonly string? _listName;
            private readonly object? _record;
            private readonly List<object>? _group;

            private Ctx(IDictionary<string, object> data, string? listName, object? record, List<object>? group)
            { _data = data; _listName = listName; _record = record; _group = group; }

            internal static Ctx Global(IDictionary<string, object> data) => new(data, null, null, null);
            internal static Ctx ForRecord(IDictionary<string, object> data, string listName, object record) => new(data, listName, record, null);
            internal static Ctx Subtotal(IDictionary<string, object> data, string listName, List<object> group) => new(data, listName, null, group);

            /// <summary>
            /// Plain and group markers never render a list, so a path that resolves to a list
            /// yields null. Aggregate markers always use the whole top-level list, whatever the
            /// context. Subtotal and group-name markers need a subtotal context for the same list;
            /// a group name is the marker's value in the group's first record.
            /// </summary>
            internal object? Resolve(string content)
            {
                var m = Marker.Parse(content);
                switch (m.Kind)
                {
                    case Marker.MarkerKind.Plain:
                    case Marker.MarkerKind.Group:
                    {
                        object? v = PathValue(m);
                        return AsList(v) is not null ? null : v;
                    }
                    case Marker.MarkerKind.Aggregate:
                        return Aggregate(AsList(Get(_data, m.Path[0])), m);
                    case Marker.MarkerKind.Subtotal:
                        return _group is not null && InScope(m) ? Aggregate(_group, m) : null;
                    case Marker.MarkerKind.GroupName:
                        return _group is not null && InScope(m) && _group.Count > 0 ? RecordValue(_group[0], m) : null;
                    default:
                        return null;
                }
            }

            internal object? PathValue(Marker m)
            {
                // On a subtotal row a scoped plain path reads from the group's first record.
                if (InScope(m))
                {
                    object? scoped = _record ?? (_group is { Count: > 0 } ? _group[0] : null);
                    return scoped is not null ? RecordValue(scoped, m) : null;
                }
                if (m.PathText.Length == 0) return null;
                // The full path text is tried as a single key before it is split, so a key that
                // literally equals the whole path wins over nested resolution.
                if (_data.ContainsKey(m.PathText)) return _data[m.PathText];
                object? root = Get(_data, m.Path[0]);
                return m.Path.Length != 1 ? PropertyPath.Resolve(root, m.Path, 1) : root;
            }

            private bool InScope(Marker m) => _listName is not null && m.Path.Length >= 2 && m.Path[0] == _listName;
        }
    }
}
