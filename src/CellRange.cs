using Calteto.Sheets.Charts;
using Calteto.Sheets.Internal;
using Calteto.Sheets.IO;
using Calteto.Sheets.Style;

namespace Calteto.Sheets
{
    /// <summary>A rectangular block of cells on one sheet. Resolved at the boundary: no per-cell crossing inside.</summary>
    public sealed class CellRange
    {
        /// <summary>
        /// These tags form the wire codec shared with the native side and must stay in step with
        /// Encode and Decode. Any tag not listed here decodes as Empty.
        /// </summary>
        private const byte TagBlank = 0;
        private const byte TagNumber = 1;
        private const byte TagText = 2;
        private const byte TagBool = 3;
        private const byte TagError = 4;

        private readonly Sheet _sheet;
        private readonly int _r1;
        private readonly int _c1;
        private readonly int _r2;
        private readonly int _c2;

        internal CellRange(Sheet sheet, int r1, int c1, int r2, int c2)
        {
            Grid.CheckRow(r1, "first row");
            Grid.CheckColumn(c1, "first column");
            Grid.CheckRow(r2, "last row");
            Grid.CheckColumn(c2, "last column");
            // Bounds are inclusive, so r1 == r2 and c1 == c2 is a valid one-cell range. Only
            // inverted bounds are rejected.
            if (r2 < r1 || c2 < c1) throw new ArgumentException("inverted/empty range");
            _sheet = sheet; _r1 = r1; _c1 = c1; _r2 = r2; _c2 = c2;
        }

        /// <summary>Removes the hyperlinks on the range, returning how many were removed.</summary>
        public int ClearHyperlinks() =>
            CaltetoNative.ClearHyperlinks(H, S, _r1, _c1, _r2, _c2);

        /// <summary>
        /// The handle is read from the sheet's workbook on every access rather than cached.
        /// </summary>
        private NativeHandle H => _sheet.Workbook.Handle;
        internal Workbook Workbook => _sheet.Workbook;
        private int S => _sheet.Index;

        public int FirstRow => _r1;
        public int FirstColumn => _c1;
        public int LastRow => _r2;
        public int LastColumn => _c2;
        public int SheetIndex => _sheet.Index;
        /// <summary>
        /// Counts are inclusive. Rows 2 through 4 give RowCount 3.
        /// </summary>
        public int RowCount => _r2 - _r1 + 1;
        public int ColumnCount => _c2 - _c1 + 1;

        /// <summary>The top-left cell's value; setting it writes the value to every cell of the range (sugar over <see cref="SetValues(CellValue[,])"/>).</summary>
        public CellValue Value
        {
            get => _sheet[_r1, _c1].Value;
            [param: System.Diagnostics.CodeAnalysis.AllowNull]
            set
            {
                // Every slot holds the same CellValue instance. A null value is allowed and Encode
                // writes it as blank, so setting null clears the range.
                var block = new CellValue[RowCount, ColumnCount];
                for (int r = 0; r < RowCount; r++)
                    for (int c = 0; c < ColumnCount; c++)
                        block[r, c] = value;
                SetValues(block);
            }
        }

        /// <summary>The top-left cell's value converted to <typeparamref name="T"/>.</summary>
        public T GetValue<T>() => _sheet[_r1, _c1].GetValue<T>();
        /// <summary>Non-throwing <see cref="GetValue{T}"/>.</summary>
        public bool TryGetValue<T>(out T value) => _sheet[_r1, _c1].TryGetValue<T>(out value);

        // ---------------------------------------------------- values round-trip

        public CellValue[,] GetValues()
        {
            // The native call returns three parallel flat arrays in row-major order, so cell (i,
            // j) sits at k = i * cols + j. In a 2x3 range, cell (1, 2) is at k = 5.
            var b = CaltetoNative.RangeValues(H, S, _r1, _c1, _r2, _c2);
            int rows = RowCount, cols = ColumnCount;
            var grid = new CellValue[rows, cols];
            int k = 0;
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++, k++)
                    grid[i, j] = Decode(b.Tags[k], b.Nums[k], b.Strs[k]);
            return grid;
        }

        public void SetValues(CellValue[,] values)
        {
            ArgumentNullException.ThrowIfNull(values);
            CheckShape(values.GetLength(0), values.GetLength(1));
            int nCells = RowCount * ColumnCount;
            var tags = new byte[nCells];
            var nums = new double[nCells];
            var strs = new string[nCells];
            int k = 0;
            for (int i = 0; i < RowCount; i++)
                for (int j = 0; j < ColumnCount; j++, k++)
                    Encode(values[i, j], k, tags, nums, strs);
            // Slots not used by a cell's tag keep their defaults: 0 in nums, null in strs.
            CaltetoNative.SetValues(H, S, _r1, _c1, _r2, _c2, tags, nums, strs);
        }

        /// <summary>Untyped grid: CellValue cells, or native .NET values (DateTime/DateOnly become date serials, the rest go through <c>CellValue.From</c>).</summary>
        public void SetValues(object?[,] values)
        {
            ArgumentNullException.ThrowIfNull(values);
            CheckShape(values.GetLength(0), values.GetLength(1));
            var grid = new CellValue[values.GetLength(0), values.GetLength(1)];
            for (int i = 0; i < grid.GetLength(0); i++)
                for (int j = 0; j < grid.GetLength(1); j++)
                    grid[i, j] = values[i, j] switch
                    {
                        null => null!,
                        DateTime dt => DateSerial.Of(dt, _sheet.Workbook.Date1904),
                        DateOnly d => DateSerial.Of(d, _sheet.Workbook.Date1904),
                        var o => CellValue.From(o),
                    };
            SetValues(grid);
        }

        /// <summary>Bulk f64 read of the range.</summary>
        public double[,] GetNumbers()
        {
            var flat = CaltetoNative.RangeNumbers(H, S, _r1, _c1, _r2, _c2);
            var grid = new double[RowCount, ColumnCount];
            // BlockCopy counts bytes, hence the sizeof(double) factor. It fills the rectangular
            // grid in row-major order, which matches the native layout only if the native side
            // returns exactly RowCount * ColumnCount values.
            Buffer.BlockCopy(flat, 0, grid, 0, flat.Length * sizeof(double));
            return grid;
        }

        /// <summary>Bulk f64 write; every targeted cell becomes a number (NaN entries become Empty).</summary>
        public void SetNumbers(double[,] data)
        {
            ArgumentNullException.ThrowIfNull(data);
            CheckShape(data.GetLength(0), data.GetLength(1));
            var flat = new double[data.Length];
            // A rectangular array is copied in row-major order, so the flat buffer lines up with
            // the order the span overload and the native call expect. CheckShape has already made
            // data.Length equal RowCount * ColumnCount.
            Buffer.BlockCopy(data, 0, flat, 0, data.Length * sizeof(double));
            SetNumbers(flat);
        }

        public void SetNumbers(ReadOnlySpan<double> data)
        {
            int expected = RowCount * ColumnCount;
            if (data.Length != expected)
                throw new ArgumentException($"expected {expected} values for {RowCount}x{ColumnCount} range, got {data.Length}");
            // NaN conventionally means "no value", so keep the bulk numeric
            // fast path only when there is none.
            if (!ContainsNaN(data))
            {
                // The native call takes an array, so the span is copied.
                CaltetoNative.SetNumbers(H, S, _r1, _c1, _r2, _c2, data.ToArray());
                return;
            }
            // Re-encode per cell — NaN → Empty.
            int cols = ColumnCount;
            var grid = new CellValue[RowCount, cols];
            for (int i = 0, k = 0; i < RowCount; i++)
                for (int j = 0; j < cols; j++, k++)
                    grid[i, j] = double.IsNaN(data[k]) ? CellValue.Empty : CellValue.Of(data[k]);
            // Shape is already guaranteed by the length check, and SetValues repeats it
            // harmlessly.
            SetValues(grid);
        }

        private static bool ContainsNaN(ReadOnlySpan<double> data)
        {
            foreach (var d in data)
                if (double.IsNaN(d)) return true;
            return false;
        }

        public string[,] GetFormulas() => ToGrid(CaltetoNative.RangeFormulas(H, S, _r1, _c1, _r2, _c2));

        /// <summary>The A1 ref of the dynamic-array group each cell belongs to — the read-side counterpart of <see cref="SetArrayFormula"/>.</summary>
        public string[,] GetArrayFormulaRefs() =>
            ToGrid(CaltetoNative.RangeArrayFormulaRefs(H, S, _r1, _c1, _r2, _c2));

        public void SetFormula(string formula) { ArgumentNullException.ThrowIfNull(formula); CaltetoNative.FillFormula(H, S, _r1, _c1, _r2, _c2, formula); }

        public void SetFormulas(string[,] formulas)
        {
            ArgumentNullException.ThrowIfNull(formulas);
            CheckShape(formulas.GetLength(0), formulas.GetLength(1));
            var flat = new string[formulas.Length];
            // After CheckShape, formulas.Length equals RowCount * ColumnCount, so flat is filled
            // in the same row-major order as the other bulk writers.
            for (int i = 0, k = 0; i < RowCount; i++)
                for (int j = 0; j < ColumnCount; j++, k++) flat[k] = formulas[i, j];
            CaltetoNative.SetFormulas(H, S, _r1, _c1, _r2, _c2, flat);
        }

        internal CellValue[][] GetValueRows() => ToRows(GetValues());
        internal string[][] GetFormulaRows() => ToRows(GetFormulas());
        internal string[][] GetArrayFormulaRefRows() => ToRows(GetArrayFormulaRefs());

        /// <summary>
        /// Jagged copies give internal callers independent row arrays; the elements themselves are
        /// not cloned.
        /// </summary>
        private static T[][] ToRows<T>(T[,] grid)
        {
            var rows = new T[grid.GetLength(0)][];
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i] = new T[grid.GetLength(1)];
                for (int j = 0; j < rows[i].Length; j++) rows[i][j] = grid[i, j];
            }
            return rows;
        }

        private void CheckShape(int rows, int cols)
        {
            // Shapes must match exactly; a smaller or larger block is never broadcast or
            // truncated.
            if (rows != RowCount || cols != ColumnCount)
                throw new ArgumentException($"expected a {RowCount}x{ColumnCount} block for the range, got {rows}x{cols}");
        }

        /// <summary>Writes a dynamic array formula over the range. Read the group back via <see cref="GetArrayFormulaRefs"/>.</summary>
        public void SetArrayFormula(string formula) =>
            CaltetoNative.SetArrayFormula(H, S, _r1, _c1, _r2, _c2, formula);

        // -------------------------------------------------- copy / spill / flags

        /// <summary>Copies the range to the given top-left cell of a sheet in the same workbook.</summary>
        public void CopyTo(Sheet destinationSheet, int destinationRow, int destinationColumn, PasteType paste = PasteType.All)
        {
            ArgumentNullException.ThrowIfNull(destinationSheet);
            // Workbooks are compared by reference, so two separately opened instances count as
            // different workbooks.
            if (!ReferenceEquals(destinationSheet.Workbook, _sheet.Workbook))
                throw new ArgumentException("CopyTo copies within one workbook; the destination sheet belongs to another workbook", nameof(destinationSheet));
            CaltetoNative.CopyRangeTo(H, S, _r1, _c1, _r2, _c2, destinationSheet.Index, destinationRow, destinationColumn, paste.Token());
        }

        /// <summary>A1 ref of the dynamic-array "spill" group containing the top-left cell (e.g. "B2:B5"); null if that cell isn't a spilled-array member.</summary>
        public string? SpillRange()
        {
            int[] b = CaltetoNative.SpillRange(H, S, _r1, _c1);
            // The native result is {firstRow, firstColumn, lastRow, lastColumn}, all zero-based,
            // and any other length means there is no spill group. Rows get +1 for A1, so b[0] = 1
            // gives row "2".
            if (b.Length != 4) return null;
            var tl = A1.ColumnName(b[1]) + (b[0] + 1);
            var br = A1.ColumnName(b[3]) + (b[2] + 1);
            // A one-cell group comes back as a single ref with no colon.
            return tl == br ? tl : tl + ":" + br;
        }

        /// <summary>Per-cell flag bits (<see cref="CellContents"/>) for the whole range.</summary>
        public CellContents[,] GetContentFlags()
        {
            var flat = CaltetoNative.RangeContentFlags(H, S, _r1, _c1, _r2, _c2);
            var grid = new CellContents[RowCount, ColumnCount];
            for (int i = 0, k = 0; i < RowCount; i++)
                for (int j = 0; j < ColumnCount; j++, k++)
                    grid[i, j] = (CellContents)flat[k];
            return grid;
        }

        private T[,] ToGrid<T>(T[] flat)
        {
            var grid = new T[RowCount, ColumnCount];
            for (int i = 0, k = 0; i < RowCount; i++)
                for (int j = 0; j < ColumnCount; j++, k++) grid[i, j] = flat[k];
            return grid;
        }

        /// <summary>
        /// A fresh CellValue array is all null, and Encode writes null as Blank. Only values are
        /// sent; no style call is made.
        /// </summary>
        public void Clear() => SetValues(new CellValue[RowCount, ColumnCount]);

        // ----------------------------------------------------------- wire codec

        private static void Encode(CellValue v, int i, byte[] tags, double[] nums, string[] strs)
        {
            switch (v)
            {
                case null:
                case CellValue.Blank:
                    tags[i] = TagBlank; break;
                case CellValue.Number n:
                    tags[i] = TagNumber; nums[i] = n.Value; break;
                case CellValue.Text t:
                    tags[i] = TagText; strs[i] = t.Value; break;
                case CellValue.Bool b:
                    // Booleans travel in the numeric slot as 1 or 0. Decode treats any nonzero
                    // number as true.
                    tags[i] = TagBool; nums[i] = b.Value ? 1 : 0; break;
                case CellValue.Error e:
                    // Error codes travel as their integer value stored in a double. Decode casts
                    // the value back to CellError.
                    tags[i] = TagError; nums[i] = (int)e.Code; break;
                default:
                    // Cells can't hold arrays; callers expand first.
                    throw new ArgumentException("CellValue.Array cannot be written to a cell; pass its elements per cell");
            }
        }

        internal static CellValue Decode(byte tag, double num, string? str) => tag switch
        {
            TagNumber => CellValue.Of(num),
            TagText => CellValue.Of(str ?? string.Empty),
            TagBool => num != 0 ? CellValue.True : CellValue.False,
            TagError => CellValue.OfError((CellError)(int)num),
            _ => CellValue.Empty,
        };

        /// <summary>Renders this range as a picture and returns the raw bytes (a PNG by default). Nothing is written to disk.</summary>
        public byte[] RenderImage(ImageFormat format = ImageFormat.Png, ImageOptions? options = null)
        {
            // Pivots changed since the last refresh are brought up to date before rendering.
            _sheet.Workbook.RefreshChangedPivots();
            // The pivot refresh must come first so the image shows current pivot data. ToA1 limits
            // the render to this range.
            return CaltetoNative.RenderSheetImage(H, S, format.Token(), ImageOptions.ToJson(options, ToA1()));
        }

        /// <summary>Asynchronous <see cref="RenderImage"/>: runs it on a thread-pool task so a UI/server thread isn't blocked. Honors a canceled token by throwing.</summary>
        public System.Threading.Tasks.Task<byte[]> RenderImageAsync(ImageFormat format = ImageFormat.Png,
            ImageOptions? options = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // The token is checked here before scheduling. Task.Run's token only stops a task that
            // has not started, and RenderImage itself never observes it.
            cancellationToken.ThrowIfCancellationRequested();
            return System.Threading.Tasks.Task.Run(() => RenderImage(format, options), cancellationToken);
        }

        internal string ToA1() =>
            A1.ColumnName(_c1) + (_r1 + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
            A1.ColumnName(_c2) + (_r2 + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

        // ------------------------------------------------------- structure ops

        /// <summary>Sorts the range's <b>rows</b> by one or more <see cref="SortKey"/> columns, optionally with a custom order and/or text keys sorted as numbers.</summary>
        public void Sort(params SortKey[] keys) => SortImpl(false, keys);

        /// <summary>Single-key shorthand for <see cref="Sort(SortKey[])"/>.</summary>
        public void Sort(int column, bool ascending = true) => Sort(new SortKey(column, ascending));

        /// <summary>Sorts the range's <b>columns</b> left to right; the key indices are relative to the range's first row.</summary>
        public void SortLeftToRight(params SortKey[] keys) => SortImpl(true, keys);

        private void SortImpl(bool byColumns, SortKey[] keys)
        {
            ArgumentNullException.ThrowIfNull(keys);
            // An empty key list is a no-op rather than an error.
            if (keys.Length == 0) return;
            var sortKeys = new List<Dictionary<string, object?>>(keys.Length);
            foreach (var k in keys)
            {
                // Column keys are range-relative; the JSON carries sheet coordinates.
                var sheetCoordinate = (byColumns ? _r1 : _c1) + k.Column;
                var dict = new Dictionary<string, object?> { ["index"] = sheetCoordinate, ["ascending"] = k.Ascending };
                if (k.CustomOrder is { } custom) dict["customList"] = new List<string>(custom);
                if (k.TextAsNumber) dict["sortTextAsNumber"] = true;
                sortKeys.Add(dict);
            }
            CaltetoNative.SortEx(H, S, _r1, _c1, _r2, _c2, Json.EncodeList(sortKeys, "sort keys"), false,
                byColumns);
        }

        /// <summary>Fills the destination by extending this source block.</summary>
        public void AutoFill(CellRange destination)
        {
            // Same sheet means the same workbook instance and the same sheet index.
            if (!ReferenceEquals(destination._sheet.Workbook, _sheet.Workbook) || destination._sheet.Index != _sheet.Index)
                throw new ArgumentException("autoFill destination must be on the same sheet");
            // A false native result means the destination shares neither rows nor columns with the
            // source, and it is reported as an argument error.
            if (!CaltetoNative.AutoFill(H, S, _r1, _c1, _r2, _c2, destination._r1, destination._c1, destination._r2, destination._c2))
                throw new ArgumentException("autoFill destination must share the source's rows or columns");
        }

        public void SortByFillColor(int column, bool hasHeader, params Color[] order) =>
            SortByColor(column, cellColor: true, hasHeader, order);

        public void SortByFontColor(int column, bool hasHeader, params Color[] order) =>
            SortByColor(column, cellColor: false, hasHeader, order);

        private void SortByColor(int column, bool cellColor, bool hasHeader, Color[] order)
        {
            ArgumentNullException.ThrowIfNull(order);
            var hex = new string?[order.Length];
            for (int i = 0; i < order.Length; i++)
                hex[i] = order[i] is null ? null : global::Calteto.Sheets.Charts.Chart.Hex(order[i]);
            CaltetoNative.SortRangeByColor(H, S, _r1, _c1, _r2, _c2, column, hex, cellColor, hasHeader);
        }

        // ------------------------------------------------ data-tools (core-backed)

        /// <summary>Removes duplicate rows keyed on the given columns (range-relative column indices); returns how many were removed.</summary>
        public int RemoveDuplicates(int[] keyColumns, bool hasHeader)
        {
            ArgumentNullException.ThrowIfNull(keyColumns);
            // An empty key list is rejected rather than treated as "all columns".
            if (keyColumns.Length == 0) throw new ArgumentException("RemoveDuplicates needs at least one key column");
            // Key columns are range-relative indices (0..ColumnCount-1), translated
            // to sheet (absolute) indices for the native call.
            var abs = new int[keyColumns.Length];
            for (int i = 0; i < keyColumns.Length; i++)
            {
                int k = keyColumns[i];
                // Keys must be range-relative and in range. With _c1 = 3, key 1 becomes sheet
                // column 4.
                if (k < 0 || k >= ColumnCount)
                    throw new ArgumentException($"key column {k} is outside the range's {ColumnCount} column(s); key columns are range-relative");
                abs[i] = _c1 + k;
            }
            return CaltetoNative.RemoveDuplicates(H, S, _r1, _c1, _r2, _c2, abs, hasHeader);
        }

        /// <summary>Splits this one-column range's text into columns at the delimiters, writing from the destination's top-left (or in place).</summary>
        public int TextToColumns(string delimiters, bool treatConsecutiveAsOne = false, CellRange? destination = null)
        {
            ArgumentNullException.ThrowIfNull(delimiters);
            if (_c1 != _c2) throw new ArgumentException("TextToColumns needs a one-column range, got " + ColumnCount + " columns");
            // Only the destination's top-left cell is used; its size is ignored. Without a
            // destination, the split writes over the source column starting at its first cell.
            int dr = destination?.FirstRow ?? _r1;
            int dc = destination?.FirstColumn ?? _c1;
            return CaltetoNative.TextToColumns(H, S, _r1, _c1, _r2, dr, dc, delimiters, treatConsecutiveAsOne);
        }

        // --------------------------------------------- Advanced Filter (core-backed)

        /// <summary>Spreadsheet Subtotals: totals the <paramref name="totalColumns"/> (range-relative indices) of each run of equal <paramref name="groupBy"/> values with the given function.</summary>
        public int Subtotal(int groupBy, SubtotalFunction function, int[] totalColumns, bool hasHeaders = false)
        {
            ArgumentNullException.ThrowIfNull(totalColumns);
            // Indices are range-relative, the core's groupBy / totalColumns are
            // sheet columns — translate for the native call.
            var abs = Array.ConvertAll(totalColumns, c => _c1 + c);
            return CaltetoNative.ApplySubtotals(H, S, _r1, _r2, _c1 + groupBy, (int)function, abs, hasHeaders);
        }

        /// <summary>In-place Advanced Filter against the criteria range on the same sheet; returns the native result count.</summary>
        public int AdvancedFilter(CellRange criteria, bool uniqueOnly = false)
        {
            SameSheet(criteria, nameof(criteria));
            return CaltetoNative.ApplyAdvancedFilter(H, S, _r1, _c1, _r2, _c2, criteria._r1, criteria._c1, criteria._r2, criteria._c2, uniqueOnly);
        }

        /// <summary>Advanced Filter "copy matching records to another range": writes the matching records starting at <paramref name="destination"/>'s <see cref="FirstRow"/>/<see cref="FirstColumn"/>.</summary>
        public int AdvancedFilterCopyTo(CellRange criteria, CellRange destination, bool uniqueOnly = false)
        {
            SameSheet(criteria, nameof(criteria));
            // Criteria must be on this sheet. For the destination only the top-left coordinates
            // are passed, and they are applied on this range's sheet.
            ArgumentNullException.ThrowIfNull(destination);
            return CaltetoNative.AdvancedFilterCopyTo(H, S, _r1, _c1, _r2, _c2,
                criteria._r1, criteria._c1, criteria._r2, criteria._c2,
                destination._r1, destination._c1, uniqueOnly);
        }

        private void SameSheet(CellRange other, string name)
        {
            ArgumentNullException.ThrowIfNull(other, name);
            if (!ReferenceEquals(other.Workbook, Workbook) || other.SheetIndex != SheetIndex)
                throw new ArgumentException(name + " must be on the same sheet as the list");
        }

        /// <summary>Merges the range into one cell.</summary>
        public void Merge() => CaltetoNative.MergeRegion(H, S, _r1, _c1, _r2, _c2);

        /// <summary>Unmerges the range.</summary>
        public void Unmerge() => CaltetoNative.UnmergeRegion(H, S, _r1, _c1, _r2, _c2);

        /// <summary>Merges the range's cells horizontally or vertically; returns the native result.</summary>
        public int AutoMerge(bool horizontal) => CaltetoNative.AutoMergeRange(H, S, _r1, _c1, _r2, _c2, horizontal);

        /// <summary>Insert blank cells by shifting existing cells (Shift.Down or Shift.Right). Other shift values throw an ArgumentException.</summary>
        public void InsertCells(Shift shift)
        {
            switch (shift)
            {
                // The native arguments differ per direction. Down takes (row, firstColumn,
                // lastColumn, rowCount), and Right takes (column, firstRow, lastRow, columnCount).
                case Shift.Down: CaltetoNative.InsertCellsDown(H, S, _r1, _c1, _c2, RowCount); break;
                case Shift.Right: CaltetoNative.InsertCellsRight(H, S, _c1, _r1, _r2, ColumnCount); break;
                default: throw new ArgumentException("insertCells needs DOWN or RIGHT");
            }
        }

        /// <summary>Deletes cells and shifts remaining cells up or left. Other Shift values throw an ArgumentException.</summary>
        public void DeleteCells(Shift shift)
        {
            switch (shift)
            {
                // Delete arguments are grouped by axis. Up takes rows first, then columns, and
                // Left takes columns first, then rows.
                case Shift.Up: CaltetoNative.DeleteCellsUp(H, S, _r1, _r2, _c1, _c2); break;
                case Shift.Left: CaltetoNative.DeleteCellsLeft(H, S, _c1, _c2, _r1, _r2); break;
                default: throw new ArgumentException("deleteCells needs UP or LEFT");
            }
        }

        /// <summary>Reading returns the top-left cell's resolved style; setting applies the style to the whole range.</summary>
        public CellStyle Style
        {
            get
            {
                // Only the top-left cell is queried. An empty result falls back to style id 0.
                var r = CaltetoNative.RangeStyles(H, S, _r1, _c1, _r1, _c1);
                int id = r.Length != 0 ? r[0] : 0;
                return CellStyle.FromJson(CaltetoNative.ResolveStyle(H, id))!;
            }
            set
            {
                ArgumentNullException.ThrowIfNull(value);
                // The style is interned into the workbook first, and the returned id is then
                // applied to every cell of the range.
                int id = CaltetoNative.InternStyle(H, value.ToJson());
                CaltetoNative.SetRangeStyle(H, S, _r1, _c1, _r2, _c2, id);
            }
        }

        /// <summary>Applies a builtin cell style by name across the range; unknown names are ignored.</summary>
        public void ApplyNamedStyle(string name)
        {
            int id = CaltetoNative.NamedStyleId(H, name);
            // A negative id marks an unknown name, which is skipped silently instead of throwing.
            if (id >= 0) CaltetoNative.SetRangeStyle(H, S, _r1, _c1, _r2, _c2, id);
        }

        /// <summary>Per-cell interned style-index grid.</summary>
        public int[,] GetStyleIds() => ToGrid(CaltetoNative.RangeStyles(H, S, _r1, _c1, _r2, _c2));
    }
}
