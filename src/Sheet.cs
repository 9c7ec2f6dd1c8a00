namespace Calteto.Sheets;

using System.Diagnostics.CodeAnalysis;
using Calteto.Sheets.Internal;
using Calteto.Sheets.IO;

/// <summary>
/// One worksheet of a <see cref="Workbook"/>. Live view.
/// </summary>
public sealed class Sheet
{
    private readonly Workbook _workbook;
    private readonly long _id;
    /// <summary>
    /// The cached position is trusted only while _epoch equals the workbook's SheetEpoch. Any other
    /// value makes Index look the sheet up again by its runtime id.
    /// </summary>
    private int _index; // cached position, revalidated against the workbook's epoch
    private int _epoch;

    public Charts.ChartCollection Charts => new(this);
    public Content.ValidationCollection Validations => new(this);
    public Content.ConditionalFormatCollection ConditionalFormats => new(this);
    public Tables.TableCollection Tables => new(this);
    public Pivots.PivotTableCollection PivotTables => new(this);

    internal Sheet(Workbook workbook, int index)
    {
        _workbook = workbook;
        _index = index;
        _epoch = workbook.SheetEpoch;
        // The runtime id is resolved once, here, and a negative id means the index named no sheet.
        // From this point on, position changes are tracked through _id.
        _id = CaltetoNative.SheetRuntimeId(workbook.Handle, index);
        if (_id < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, $"sheet index {index} is out of range");
        }
    }

    internal long RuntimeId => _id;
    internal Workbook Workbook => _workbook;

    private NativeHandle H => _workbook.Handle;

    /// <summary>Sheet name.</summary>
    public string Name
    {
        get => CaltetoNative.SheetName(H, Index);
        set
        {
            // Null is rejected here. Any other name rule is left to RenameSheet.
            ArgumentNullException.ThrowIfNull(value);
            CaltetoNative.RenameSheet(H, Index, value);
        }
    }

    /// <summary>Position of this sheet in its workbook.</summary>
    public int Index
    {
        get
        {
            int epoch = _workbook.SheetEpoch;
            if (epoch != _epoch)
            {
                // A sheet is found by _id, not by name or old position, so this handle keeps
                // pointing at the same sheet after inserts, moves or renames. A negative result
                // means the sheet is gone, and every member that reads Index then throws.
                int actual = CaltetoNative.SheetIndexOfRuntimeId(H, _id);
                if (actual < 0)
                {
                    throw new InvalidOperationException("this sheet has been deleted from its workbook");
                }
                _index = actual;
                _epoch = epoch;
            }
            return _index;
        }
    }

    /// <summary>
    /// Sheet visibility. <see cref="Visibility.VeryHidden"/> hides the sheet so that
    /// only VBA can unhide it.
    /// </summary>
    public Visibility Visibility
    {
        get => VisibilityCodes.FromCode(CaltetoNative.SheetVisibility(H, Index));
        set
        {
            // Integers cast to Visibility that are not defined members are rejected before
            // anything reaches native code.
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "unknown visibility");
            }
            // Native code takes two flags. Hidden is set for every state except Visible, and the
            // very-hidden flag only for VeryHidden.
            CaltetoNative.SetSheetVisibility(H, Index,
                value != Visibility.Visible,
                value == Visibility.VeryHidden);
        }
    }

    /// <summary>The OOXML part kind of the OPC part this sheet is loaded from.</summary>
    public SheetType SheetType => SheetTypes.FromToken(CaltetoNative.SheetType(H, Index));

    /// <summary>
    /// The workbook-unique discriminator of this sheet, independent of the
    /// sheet's name and position.
    /// </summary>
    public string UniqueId => CaltetoNative.SheetUniqueId(H, Index);

    /// <summary>
    /// The sheet display direction. <see langword="true"/> mirrors the sheet
    /// right to left.
    /// </summary>
    public bool RightToLeft
    {
        get => CaltetoNative.SheetRightToLeft(H, Index);
        set => CaltetoNative.SetSheetRightToLeft(H, Index, value);
    }

    // ----------------------------------------------------------------- cells

    /// <summary>Parse an A1 reference (<c>A1</c>, <c>B2:D9</c>, <c>Sheet1!A1:B2</c>) into a <see cref="CellRange"/>.</summary>
    public CellRange this[string reference]
    {
        get
        {
            ArgumentNullException.ThrowIfNull(reference);
            // The parsed range is four ints: first row, first column, last row, last column. Any
            // sheet prefix in the reference does not change which Sheet the range is bound to.
            int[] r = A1.ParseRange(A1.SplitSheet(reference)[1]!);
            return new CellRange(this, r[0], r[1], r[2], r[3]);
        }
    }

    /// <summary>The cell at a 0-based position.</summary>
    public Cell this[int row, int column] => new(this, row, column);

    /// <summary>An arbitrary range by 0-based inclusive bounds, not required to be normalized.</summary>
    public CellRange GetRange(int firstRow, int firstColumn, int lastRow, int lastColumn)
        => new(this, firstRow, firstColumn, lastRow, lastColumn);

    /// <summary>
    /// Evaluates <paramref name="formula"/> as an Excel formula expression in the
    /// sheet's context without writing it to any cell.
    /// </summary>
    public CellValue Evaluate(string formula)
    {
        ArgumentNullException.ThrowIfNull(formula);
        // The current Index is passed, so the formula is evaluated against this sheet's present
        // position.
        return _workbook.EvaluateIn(formula, Index);
    }

    /// <summary>
    /// Writes rows of a strongly typed sequence to the sheet with the value
    /// conversions the options select, returning how many rows were written.
    /// </summary>
    public int ImportData<T>(int startRow, int startColumn, IEnumerable<T> items,
        ImportOptions? options = null)
        => DataImport.ImportInto(this, startRow, startColumn, items, options);

    /// <summary>Every cell matching the options.</summary>
    public IReadOnlyList<Cell> FindAll(string text, FindOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        FindOptions o = options ?? FindOptions.Default;
        o.Validate();
        // With a Format set, the formatted search runs and UseRegex is not passed to it.
        int[] coords = o.Format is { } format
            ? CaltetoNative.FindFormatted(H, Index, text,
                o.MatchCase, o.MatchEntireCell, o.UseWildcards, format.ToJson())
            : CaltetoNative.Find(H, Index, text,
                o.MatchCase, o.MatchEntireCell, o.UseWildcards, o.UseRegex);
        // The native result is a flat list of row and column pairs. Six ints give three cells.
        var cells = new Cell[coords.Length / 2];
        for (int i = 0; i < cells.Length; i++)
        {
            cells[i] = new Cell(this, coords[2 * i], coords[2 * i + 1]);
        }
        return cells;
    }

    /// <summary>The first cell matching <paramref name="text"/>, or <see langword="null"/> (Find First).</summary>
    public Cell? Find(string text, FindOptions? options = null)
        => FindAll(text, options).FirstOrDefault();

    /// <summary>Replaces every match and reports how many there were (Replace All).</summary>
    public int ReplaceAll(string text, string replacement, FindOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(replacement);
        FindOptions o = options ?? FindOptions.Default;
        o.Validate();
        if (o.Format is not { } format)
        {
            return CaltetoNative.ReplaceAll(H, Index, text, replacement,
                o.MatchCase, o.MatchEntireCell, o.UseWildcards, o.UseRegex);
        }
        return CaltetoNative.ReplaceAllFormatted(H, Index, text, replacement,
            o.MatchCase, o.MatchEntireCell, o.UseWildcards, format.ToJson());
    }

    /// <summary>
    /// Consolidates values by position from <paramref name="sources"/> into this
    /// sheet with <paramref name="function"/>, like Excel's Consolidate command.
    /// </summary>
    public int[] Consolidate(int destRow, int destColumn, ConsolidateFunction function, params CellRange[] sources)
    {
        // Each source takes five ints: sheet index, first row, first column, last row, last
        // column. Two sources make a 10-int array.
        int[] flat = new int[sources.Length * 5];
        for (int i = 0; i < sources.Length; i++)
        {
            CellRange range = sources[i];
            flat[i * 5] = range.SheetIndex;
            flat[i * 5 + 1] = range.FirstRow;
            flat[i * 5 + 2] = range.FirstColumn;
            flat[i * 5 + 3] = range.LastRow;
            flat[i * 5 + 4] = range.LastColumn;
        }
        return CaltetoNative.ConsolidateRanges(H, Index, destRow, destColumn, flat, (int)function);
    }

    /// <summary>
    /// Consolidates from <paramref name="sources"/>, optionally keying the
    /// destination by the sources' top row and/or left column labels.
    /// </summary>
    public int[] Consolidate(int destRow, int destColumn, ConsolidateFunction function,
        ConsolidateOptions options, params CellRange[] sources)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The layout matches the other overload: five ints per source, in the same order.
        int[] flat = new int[sources.Length * 5];
        for (int i = 0; i < sources.Length; i++)
        {
            CellRange range = sources[i];
            flat[i * 5] = range.SheetIndex;
            flat[i * 5 + 1] = range.FirstRow;
            flat[i * 5 + 2] = range.FirstColumn;
            flat[i * 5 + 3] = range.LastRow;
            flat[i * 5 + 4] = range.LastColumn;
        }
        return CaltetoNative.ConsolidateRangesByLabels(
            H, Index, destRow, destColumn, flat, (int)function,
            options.TopRow, options.LeftColumn);
    }

    /// <summary>Possible values alongside each other for what-if comparison.</summary>
    public ScenarioCollection Scenarios => new(this);
    /// <summary>Raster pictures anchored on this sheet.</summary>
    public Drawing.PictureCollection Pictures => new(this);
    /// <summary>Shapes on this sheet.</summary>
    public Drawing.ShapeCollection Shapes => new(this);
    /// <summary>Form controls on this sheet.</summary>
    public Drawing.FormControlCollection FormControls => new(this);

    /// <summary>Sparkline groups, the in-cell charts on this sheet.</summary>
    public Charts.SparklineGroupCollection Sparklines => new(this);

    /// <summary>SmartArt diagrams anchored on this sheet.</summary>
    public IReadOnlyList<Drawing.SmartArt> SmartArts
    {
        get
        {
            var result = new List<Drawing.SmartArt>();
            string? json = CaltetoNative.SmartArtsJson(H, Index);
            if (json is not null)
            {
                foreach (var entry in Internal.Json.DecodeList(json, "smartArt"))
                {
                    result.Add(Drawing.SmartArt.FromMap(entry));
                }
            }
            return result;
        }
    }

    /// <summary>AutoFilter on this sheet.</summary>
    public AutoFilter AutoFilter => new(this);

    /// <summary>
    /// The background image behind the whole sheet, or <see langword="null"/> when
    /// there is none. Setting it replaces any existing background; setting
    /// <see langword="null"/> clears it.
    /// </summary>
    public Drawing.SheetImage? BackgroundImage
    {
        get
        {
            byte[]? bytes = CaltetoNative.SheetBackground(H, Index);
            if (bytes is null)
            {
                return null;
            }
            return new Drawing.SheetImage(bytes, Drawing.PictureFormats.Of(CaltetoNative.SheetBackgroundFormat(H, Index)));
        }
        set
        {
            // Null clears the background. An empty byte array is rejected, not treated as a clear.
            if (value is null)
            {
                CaltetoNative.ClearSheetBackground(H, Index);
                return;
            }
            if (value.Data.Length == 0)
            {
                throw new ArgumentException("the background image is empty", nameof(value));
            }
            CaltetoNative.SetSheetBackground(H, Index, value.Data, Drawing.PictureFormats.Token(value.Format));
        }
    }

    /// <summary>Page and printing setup for this sheet.</summary>
    public PageSetup PageSetup => new(this);

    /// <summary>
    /// Draws this sheet's cells as an image, after refreshing the workbook's
    /// changed pivots.
    /// </summary>
    public byte[] RenderImage(IO.ImageFormat format = IO.ImageFormat.Png, IO.ImageOptions? options = null)
    {
        // Changed pivots are refreshed first so the image shows their current data, not stale
        // pivot output.
        Workbook.RefreshChangedPivots();
        return CaltetoNative.RenderSheetImage(
            H, Index, format.Token(), IO.ImageOptions.ToJson(options, null));
    }

    /// <summary>
    /// Runs <see cref="RenderImage"/> on a background thread. Throws
    /// <see cref="OperationCanceledException"/> when
    /// <paramref name="cancellationToken"/> is already cancelled. The sheet must
    /// not be used from another thread while the render is running.
    /// </summary>
    public Task<byte[]> RenderImageAsync(
        IO.ImageFormat format = IO.ImageFormat.Png,
        IO.ImageOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // This check makes an already cancelled token throw at the call, not inside the returned
        // task. Task.Run uses the token only before the delegate starts, so a render that is
        // already running is not stopped.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() => RenderImage(format, options), cancellationToken);
    }

    /// <summary>The number of pages the sheet prints as.</summary>
    public int GetPageCount() => CaltetoNative.SheetPageCount(H, Index);

    /// <summary>Protect with an optional password; <paramref name="options"/> controls what users may still do.</summary>
    public void Protect(string? password = null, SheetProtection? options = null)
        => CaltetoNative.ProtectSheetOptions(H, Index, password, (options ?? SheetProtection.Default).ToJson());

    /// <summary>
    /// Disable protection on this sheet after confirming the password. Returns
    /// <see langword="true"/> if the protection is now off.
    /// </summary>
    public bool Unprotect(string? password = null)
        => CaltetoNative.UnprotectSheetVerify(H, Index, password);

    /// <summary>Disable this sheet's protection without confirming the password.</summary>
    public void RemoveProtection() => CaltetoNative.UnprotectSheet(H, Index);

    /// <summary>Whether the sheet is protected.</summary>
    public bool IsProtected => CaltetoNative.IsSheetProtected(H, Index);
    /// <summary>Whether the sheet is protected with a password.</summary>
    public bool IsProtectedWithPassword => CaltetoNative.SheetProtectionHasPassword(H, Index);
    /// <summary>Whether <paramref name="password"/> matches the one this sheet is protected with.</summary>
    public bool VerifyProtectionPassword(string password)
        => CaltetoNative.VerifySheetProtectionPassword(H, Index, password);

    /// <summary>
    /// The sheet's current protection options, or <see langword="null"/> when the
    /// sheet is not protected.
    /// </summary>
    public SheetProtection? Protection
    {
        get
        {
            string? json = CaltetoNative.SheetProtection(H, Index);
            return json is null ? null : SheetProtection.FromJson(json);
        }
    }

    /// <summary>
    /// The worksheet's protected ranges, each with its own password independent
    /// of the sheet's own.
    /// </summary>
    public ProtectedRangeCollection ProtectedRanges => new(this);

    public RowCollection Rows => new(this);

    public ColumnCollection Columns => new(this);

    /// <summary>Every merged range on this sheet.</summary>
    public IReadOnlyList<CellRange> MergedRegions
    {
        get
        {
            int[] flat = CaltetoNative.MergedRegions(H, Index);
            var regions = new List<CellRange>(flat.Length / 4);
            // Each region is four ints: first row, first column, last row, last column. The i + 3
            // bound drops a trailing group that is not complete.
            for (int i = 0; i + 3 < flat.Length; i += 4)
            {
                regions.Add(new CellRange(this, flat[i], flat[i + 1], flat[i + 2], flat[i + 3]));
            }
            return regions;
        }
    }

    /// <summary>
    /// The bounding box of the used cells. <see langword="null"/> for an empty sheet.
    /// </summary>
    public CellRange? UsedRange
    {
        get
        {
            int[] bound = CaltetoNative.UsedRange(H, Index);
            // Any result that is not exactly four bounds is read as an empty sheet, which gives
            // null.
            return bound.Length == 4
                ? new CellRange(this, bound[0], bound[1], bound[2], bound[3])
                : null;
        }
    }

    /// <summary>The source-sheet id stored on this sheet.</summary>
    public int SourceSheetId => CaltetoNative.SourceSheetId(H, Index);

    /// <summary>Assign this sheet a source-sheet id. Returns <c>false</c> when it cannot be set.</summary>
    public bool TrySetSourceSheetId(int id) => CaltetoNative.SetSourceSheetId(H, Index, id);

    public Calteto.Sheets.Style.Color? TabColor
    {
        get
        {
            string? token = CaltetoNative.SheetTabColorToken(H, Index);
            return token is null ? null : Calteto.Sheets.Style.Color.Parse(token);
        }
        set
        {
            // A null value sends a null token. The getter maps a null token back to null.
            string? token = null;
            if (value is not null)
            {
                if (value.IsRgb)
                {
                    token = value.ToHex();
                }
                else if (value.IsIndexed)
                {
                    // The invariant culture keeps the digits of the token the same on every
                    // machine locale.
                    token = "indexed:" + value.IndexedValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (value.IsTheme)
                {
                    // The tint is scaled by 10000 and rounded half up. For example, 0.4 becomes
                    // 4000, and theme index 1 gives "theme:1:4000". -0.25 becomes -2500. -0.00005
                    // becomes floor(-0.5 + 0.5) = 0.
                    long tintTenThousandths = (long)Math.Floor(value.Tint * 10000.0 + 0.5);
                    token = "theme:"
                        + value.ThemeIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + ":"
                        + tintTenThousandths.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            CaltetoNative.SetSheetTabColorToken(H, Index, token);
        }
    }

    /// <summary>Whether the sheet shows gridlines, Excel's "Show gridlines".</summary>
    public bool ShowGridlines
    {
        get => CaltetoNative.ShowGridlines(H, Index);
        set => CaltetoNative.SetShowGridlines(H, Index, value);
    }

    /// <summary>Whether the sheet shows its row and column headers, Excel's "Show headings".</summary>
    public bool ShowHeadings
    {
        get => CaltetoNative.ShowRowColHeaders(H, Index);
        set => CaltetoNative.SetShowRowColHeaders(H, Index, value);
    }

    /// <summary>Whether zero values show in their own cells.</summary>
    public bool ShowZeros
    {
        get => CaltetoNative.ShowZeros(H, Index);
        set => CaltetoNative.SetShowZeros(H, Index, value);
    }

    /// <summary>Whether formulas show instead of their results.</summary>
    public bool ShowFormulas
    {
        get => CaltetoNative.ShowFormulas(H, Index);
        set => CaltetoNative.SetShowFormulas(H, Index, value);
    }

    /// <summary>
    /// Which view Excel opens the sheet in — Normal, PageBreakPreview, or
    /// PageLayout — ECMA-376 <c>view</c>.
    /// </summary>
    public SheetViewType ViewType
    {
        get => SheetViewTypeExtensions.From(CaltetoNative.SheetViewType(H, Index));
        set => CaltetoNative.SetSheetViewType(H, Index, value.Token());
    }

    /// <summary>
    /// Where Excel puts the cell cursor when it opens the sheet
    /// (<c>activeCell</c>), one cell like <c>B5</c> — distinct from
    /// <see cref="SelectionSqref"/>, the selected range around it.
    /// </summary>
    public string ActiveCell => CaltetoNative.ActiveCell(H, Index);

    /// <summary>
    /// The selected range sitting around <see cref="ActiveCell"/> (<c>sqref</c>),
    /// like <c>B5:C8</c>.
    /// </summary>
    public string SelectionSqref => CaltetoNative.SelectionSqref(H, Index);

    /// <summary>Sets the cell cursor and, optionally, the selected range.</summary>
    public void SetActiveCell(string cell, string? sqref = null) => CaltetoNative.SetActiveCell(H, Index, cell, sqref);

    /// <summary>The row half of the position the sheet is scrolled to when it opens (<c>topLeftCell</c>).</summary>
    public int ScrollRow => CaltetoNative.ScrollPosition(H, Index)[0];

    /// <summary>The column half of the scroll position.</summary>
    public int ScrollColumn => CaltetoNative.ScrollPosition(H, Index)[1];

    /// <summary>Sets the scroll position; returns <c>false</c> when it is rejected.</summary>
    public bool TrySetScrollPosition(int row, int column) => CaltetoNative.SetScrollPosition(H, Index, row, column);

    /// <summary>
    /// Freeze the top <paramref name="rows"/> rows and left <paramref name="columns"/>
    /// columns in place while scrolling (Freeze Panes).
    /// </summary>
    public void FreezePanes(int rows, int columns) => CaltetoNative.SetFreezePanes(H, Index, rows, columns);

    /// <summary>Remove any freeze.</summary>
    public void Unfreeze() => CaltetoNative.SetFreezePanes(H, Index, 0, 0);
    /// <summary>Frozen rows, 0 when none.</summary>
    public int FrozenRows => CaltetoNative.FreezePanesGet(H, Index)[0];
    /// <summary>Frozen columns, 0 when none.</summary>
    public int FrozenColumns => CaltetoNative.FreezePanesGet(H, Index)[1];

    /// <summary>
    /// Splits the sheet at <paramref name="splitRow"/> rows and/or
    /// <paramref name="splitColumn"/> columns without freezing the panes
    /// (Excel's Split command).
    /// </summary>
    public void SplitPanes(int splitRow, int splitColumn)
        => CaltetoNative.SetSplitPanes(H, Index, splitRow, splitColumn);

    /// <summary>Rows above the split, 0 when unset.</summary>
    public int SplitRow => CaltetoNative.SplitPanes(H, Index)[0];

    /// <summary>Columns left of the split, 0 when unset.</summary>
    public int SplitColumn => CaltetoNative.SplitPanes(H, Index)[1];

    /// <summary>The view zoom as a whole percentage (100 for normal, 50 for half scale).</summary>
    public int Zoom
    {
        get => CaltetoNative.SheetZoom(H, Index);
        set => CaltetoNative.SetSheetZoom(H, Index, value);
    }
}

/// <summary>
/// Worksheets of a <see cref="Workbook"/>, in tab order. Live view.
/// </summary>
public sealed class SheetCollection : IReadOnlyList<Sheet>
{
    private readonly Workbook _workbook;

    internal SheetCollection(Workbook workbook)
    {
        _workbook = workbook;
    }

    private NativeHandle H => _workbook.Handle;

    public int Count => CaltetoNative.SheetCount(H);

    public Sheet this[int index]
    {
        get
        {
            // Count is read once, so the bounds check and the message use the same value.
            int count = Count;
            if (index < 0 || index >= count)
            {
                throw new ArgumentOutOfRangeException(null, $"sheet index {index} of {count}");
            }
            return new Sheet(_workbook, index);
        }
    }

    /// <summary>The sheet with this name. Throws <see cref="KeyNotFoundException"/> when there is none.</summary>
    public Sheet this[string name]
    {
        get
        {
            if (!TryGet(name, out Sheet? sheet))
            {
                throw new KeyNotFoundException($"no sheet named '{name}'");
            }
            return sheet;
        }
    }

    public bool TryGet(string name, [NotNullWhen(true)] out Sheet? sheet)
    {
        ArgumentNullException.ThrowIfNull(name);
        // A negative index means no sheet has this name.
        int index = CaltetoNative.SheetIndex(H, name);
        sheet = index < 0 ? null : new Sheet(_workbook, index);
        return sheet is not null;
    }

    /// <summary>Whether a sheet with this name exists.</summary>
    public bool Contains(string name) => IndexOf(name) >= 0;

    /// <summary>Position of the named sheet, or -1.</summary>
    public int IndexOf(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return CaltetoNative.SheetIndex(H, name);
    }

    /// <summary>Appends an empty sheet.</summary>
    public Sheet Add(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        int index = CaltetoNative.CreateSheet(H, name);
        // This is called after every change to sheet count or order. Cached Sheet positions are
        // re-resolved only when the workbook's SheetEpoch changes.
        _workbook.TabsChanged();
        // The position comes from native code, and the constructor throws if it names no sheet.
        return new Sheet(_workbook, index);
    }

    /// <summary>Inserts an empty sheet at the given position.</summary>
    public Sheet Insert(int index, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The position is returned by native code, not taken from the index argument.
        int position = CaltetoNative.InsertSheet(H, index, name);
        _workbook.TabsChanged();
        return new Sheet(_workbook, position);
    }

    public void RemoveAt(int index)
    {
        CaltetoNative.DeleteSheet(H, index);
        _workbook.TabsChanged();
    }

    /// <summary>
    /// Own rejects sheets from other workbooks. Index throws if this sheet was already deleted.
    /// </summary>
    public void Remove(Sheet sheet) => RemoveAt(Own(sheet).Index);

    public void Move(int fromIndex, int toIndex)
    {
        CaltetoNative.MoveSheet(H, fromIndex, toIndex);
        _workbook.TabsChanged();
    }

    /// <summary>
    /// Copies a sheet within this workbook or, when <paramref name="source"/>
    /// belongs to another open workbook, into this one.
    /// </summary>
    public Sheet AddCopy(Sheet source, string? name = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A copy within the same workbook without a name gets " (n)" from CopyName. A
        // cross-workbook copy passes name unchanged, so null reaches native code.
        if (ReferenceEquals(source.Workbook, _workbook))
        {
            int index = CaltetoNative.CopySheet(H, source.Index, name ?? CopyName(source.Name));
            // A negative index means the copy failed. Same-workbook failures throw
            // ArgumentException, and cross-workbook failures throw CaltetoException.
            if (index < 0)
            {
                throw new ArgumentException("cannot copy sheet " + source.Index);
            }
            _workbook.TabsChanged();
            return new Sheet(_workbook, index);
        }

        int crossIndex = CaltetoNative.CopySheetFrom(H, source.Workbook.Handle, source.Index, name);
        if (crossIndex < 0)
        {
            throw new CaltetoException("cannot copy sheet " + source.Index + " across workbooks");
        }
        _workbook.TabsChanged();
        return new Sheet(_workbook, crossIndex);
    }

    public IEnumerator<Sheet> GetEnumerator()
    {
        // Count is taken once when enumeration starts. Sheets added later are not yielded. If
        // sheets are removed during enumeration, the Sheet constructor throws for indexes that no
        // longer exist.
        int count = Count;
        for (int i = 0; i < count; i++)
        {
            yield return new Sheet(_workbook, i);
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    private Sheet Own(Sheet sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        if (!ReferenceEquals(sheet.Workbook, _workbook))
        {
            throw new ArgumentException("sheet does not belong to this workbook");
        }
        return sheet;
    }

    private string CopyName(string name)
    {
        // Strip an earlier " (n)" suffix so repeated copies do not nest.
        string baseName = name;
        int paren = name.LastIndexOf(" (", StringComparison.Ordinal);
        if (paren >= 0 && name.EndsWith(')')
            && name[(paren + 2)..^1].Length > 0
            && name[(paren + 2)..^1].All(char.IsAsciiDigit))
        {
            baseName = name[..paren];
        }

        // The loop has no upper bound. It returns the first "base (n)" that Contains reports as
        // unused, starting at n = 2.
        for (int n = 2; ; n++)
        {
            // The name is kept within 31 UTF-16 units by shortening the base, not the suffix. For
            // n = 2 the suffix " (2)" is 4 units long, so the base is cut to 27. For n = 10 the
            // suffix is 5 units, so the base is cut to 26.
            string candidate = TakeUtf16Units(baseName, 31 - (" (" + n + ")").Length) + " (" + n + ")";
            if (!Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// The loop walks whole runes, so a surrogate pair is never split. If max is 27 and a two-unit
    /// character would take units 26 and 27, it is dropped and 26 units come back.
    /// </summary>
    private static string TakeUtf16Units(string s, int max)
    {
        var sb = new System.Text.StringBuilder();
        foreach (System.Text.Rune rune in s.EnumerateRunes())
        {
            if (sb.Length + rune.Utf16SequenceLength > max)
            {
                break;
            }
            sb.Append(rune.ToString());
        }
        return sb.ToString();
    }
}
