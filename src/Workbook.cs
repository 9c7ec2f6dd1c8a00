using System.Globalization;
using Calteto.Sheets.Calc;
using Calteto.Sheets.Charts;
using Calteto.Sheets.Formula;
using Calteto.Sheets.IO;
using Calteto.Sheets.Pivots;
using Calteto.Sheets.Style;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets;

/// <summary>
/// A spreadsheet workbook: sheets, formulas, charts, pivot tables and I/O.
/// </summary>
public sealed class Workbook : IDisposable
{
    /// <summary>
    /// The native library is loaded before any member of this type can reach a CaltetoNative call.
    /// </summary>
    static Workbook() => CaltetoNative.Load();

    private readonly WorkbookHandle _handle;
    private FunctionCollection? _functions;
    private SheetCollection? _sheets;
    private ChartSheetCollection? _chartSheets;

    // Pivot tables refreshed since the last full save. Keyed by the sheet's runtime id rather than
    // its position, so that moving the tab does not misfile it; the position is looked up afresh
    // when the pivot is refreshed, and a sheet that has gone simply costs nothing.
    private readonly HashSet<(long Runtime, int Pivot)> _changedPivots = [];

    /// <summary>
    /// A HashSet collapses repeated changes to the same pivot into one refresh.
    /// </summary>
    internal void NotePivotChanged(Sheet sheet, int pivot) => _changedPivots.Add((sheet.RuntimeId, pivot));

    /// <summary>
    /// Drops a pivot from the refresh queue; the other pivots on the sheet are not affected.
    /// </summary>
    internal void NotePivotRefreshed(Sheet sheet, int pivot)
        => _changedPivots.Remove((sheet.RuntimeId, pivot));

    /// <summary>
    /// How many times the tab set has been changed.
    /// </summary>
    internal int SheetEpoch { get; private set; }

    /// <summary>
    /// Only ever incremented. Any change to the tab set moves it, and Combine moves it once per
    /// source.
    /// </summary>
    internal void TabsChanged() => SheetEpoch++;

    /// <summary>
    /// Rebuilds every pivot table changed since the last save, before a save.
    /// </summary>
    internal void RefreshChangedPivots()
    {
        // An empty queue returns before the snapshot list is allocated.
        if (_changedPivots.Count == 0) return;
        // The loop walks a snapshot, not the set itself. Anything that changes _changedPivots
        // while a pivot is being rebuilt then cannot break the enumerator.
        foreach (var (runtime, pivot) in new List<(long, int)>(_changedPivots))
        {
            // A negative index means the sheet with that runtime id is gone, so its entry is
            // skipped without error.
            var index = CaltetoNative.SheetIndexOfRuntimeId(Handle, runtime);
            if (index >= 0) CaltetoNative.PivotRefresh(Handle, index, pivot);
        }
        // Entries whose sheet no longer exists are dropped here too. If PivotRefresh throws, Clear
        // is never reached and every entry stays queued for the next save.
        _changedPivots.Clear();
    }

    /// <summary>
    /// The raw handle is owned by WorkbookHandle from here on. Dispose and the handle's release
    /// free it exactly through that object.
    /// </summary>
    private Workbook(long handle) { _handle = new WorkbookHandle(handle); }

    /// <summary>Creates a blank workbook with one empty sheet.</summary>
    public Workbook() : this(CaltetoNative.Create()) { }

    /// <summary>
    /// Creates a blank workbook in a specific in-memory storage layout.
    /// </summary>
    /// <param name="storage">Cell-map layout for all sheets in this workbook.</param>
    /// <remarks>
    /// <see cref="WorkbookStorage.Columnar"/> is optimized for large homogeneous numeric grids, while
    /// <see cref="WorkbookStorage.Sparse"/> remains the best fit for mixed or very small workbooks.
    /// </remarks>
    public Workbook(WorkbookStorage storage) : this(storage == WorkbookStorage.Columnar
        ? CaltetoNative.CreateColumnar()
        : CaltetoNative.Create()) { }

    /// <summary>
    /// Opens a workbook file.
    /// </summary>
    public static Workbook Open(string path, OpenOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(path);
        var full = Path.GetFullPath(path);
        // The absolute path is checked before the native call, so a missing file surfaces as
        // FileNotFoundException naming the resolved path.
        if (!File.Exists(full)) throw new FileNotFoundException($"file not found: {full}", full);
        var password = options?.Password;
        // A null password selects the plain entry point. Any non-null string, even an empty one,
        // goes to the password entry point.
        return new Workbook(password is null ? CaltetoNative.Open(full) : CaltetoNative.OpenPassword(full, password));
    }

    /// <summary>
    /// Opens a workbook from its bytes when the format is decided by the caller rather than by a file
    /// name — bytes received over a network, or bytes already extracted from a container.
    /// </summary>
    public static Workbook Open(byte[] data, WorkbookFormat format, OpenOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The format's extension takes the place of a file name when the native side picks a
        // reader.
        var extension = format.Extension();
        var password = options?.Password;
        return new Workbook(password is null
            ? CaltetoNative.OpenBytes(data, extension)
            : CaltetoNative.OpenBytesPassword(data, extension, password));
    }

    /// <summary>
    /// Opens a workbook from a stream — <see cref="FileStream"/>, a decompressing stream, anything
    /// readable. The whole stream is copied before parsing.
    /// </summary>
    public static Workbook Open(Stream stream, WorkbookFormat format, OpenOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The stream is read from its current position to the end and is neither rewound nor
        // disposed here.
        return Open(ReadAll(stream), format, options);
    }

    /// <summary>Asynchronous <see cref="Open(string, OpenOptions)"/>.</summary>
    public static Task<Workbook> OpenAsync(string path, OpenOptions? options = null,
                                         CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The relative path is resolved here on the calling thread. It is therefore interpreted
        // against the current directory at the time of the call, not whenever the pool thread
        // runs.
        var full = Path.GetFullPath(path);
        return RunOpen(() => Open(full, options), cancellationToken);
    }

    /// <summary>Asynchronous <see cref="Open(Stream, WorkbookFormat, OpenOptions)"/>.</summary>
    public static async Task<Workbook> OpenAsync(Stream stream, WorkbookFormat format,
        OpenOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // Copy first, against the caller's token, so that the worker thread reads memory rather than
        // waiting on a stream. Parsing alone runs on the pool.
        using var buffer = new MemoryStream();
        // The stream is copied against the caller's token, so a slow or blocked source can be
        // cancelled before parsing starts.
        await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        var data = buffer.ToArray();
        return await RunOpen(() => Open(data, format, options), cancellationToken).ConfigureAwait(false);
    }

    private static Task<Workbook> RunOpen(Func<Workbook> open, CancellationToken cancellationToken)
    {
        // An already-cancelled token fails the call synchronously, before any thread is used.
        cancellationToken.ThrowIfCancellationRequested();
        // Passing the token to Task.Run means a cancellation that arrives before the delegate
        // starts cancels the task without parsing anything.
        return Task.Run(() =>
        {
            var workbook = open();

            // A `Run` whose token fires after parsing finished must hand nothing back: the caller
            // would otherwise own a workbook it never asked for, holding native memory until its
            // finalizer chanced to run.
            if (cancellationToken.IsCancellationRequested)
            {
                // The workbook is disposed before the throw, so its native memory is released at
                // once. The OperationCanceledException carries the same token Task.Run was given,
                // so the task ends Canceled rather than Faulted.
                workbook.Dispose();
                cancellationToken.ThrowIfCancellationRequested();
            }
            return workbook;
        }, cancellationToken);
    }

    /// <summary>
    /// Saves the workbook to a path. The format is taken from the extension — see <see
    /// cref="WorkbookFormat"/>.
    /// </summary>
    public void Save(string path, SaveOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(path);
        var full = Path.GetFullPath(path);

        // Pivot tables changed since the last save are rebuilt before anything is written.
        RefreshChangedPivots();
        // With no options there is no formula-policy check and no encryption, only a plain save.
        if (options is null)
        {
            CaltetoNative.Save(Handle, full);
            return;
        }

        // Path.GetExtension includes the leading dot, for example ".xlsx".
        options.CheckFormulaPolicy(this, Path.GetExtension(full));
        var password = options.Password;
        if (password is not null)
        {
            // An empty password is rejected rather than treated as null. Null is the only way to
            // ask for an unencrypted file.
            if (password.Length == 0) throw new ArgumentException(
                "password must not be empty: an empty password cannot encrypt a workbook; " +
                "leave SaveOptions.Password null to write an unencrypted file");

            // Encryption wraps the OOXML package and reads it back as one, so the transformations
            // below — which rewrite cells on the way out — cannot be combined with it.
            if (options.HasExportOptions) throw new NotSupportedException(
                "an encrypted save cannot also apply FormulaPolicy, SkipComments or SkipHyperlinks");
            // The encrypted save returns here; no export options can have been set on this path.
            CaltetoNative.SaveEncrypted(Handle, full, password);
            return;
        }

        // GetValueOrDefault means that when only SkipComments or SkipHyperlinks is set, the policy
        // sent is the enum's default value.
        if (options.HasExportOptions)
            CaltetoNative.SaveWithOptions(Handle, full, options.FormulaPolicy.GetValueOrDefault().Code(),
                options.SkipComments, options.SkipHyperlinks);
        else
            CaltetoNative.Save(Handle, full);
    }

    /// <summary>
    /// Saves the workbook into a stream. The format cannot be taken from a stream and is given
    /// instead.
    /// </summary>
    public void Save(Stream stream, WorkbookFormat format, SaveOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The whole file is built in memory before any byte reaches the stream. The stream is
        // neither flushed nor rewound.
        var bytes = ToByteArray(format, options);
        stream.Write(bytes);
    }

    /// <summary>The workbook as it would be written in <paramref name="format"/>.</summary>
    public byte[] ToByteArray(WorkbookFormat format, SaveOptions? options = null)
    {
        RefreshChangedPivots();
        options?.CheckFormulaPolicy(this, format.Extension());
        // All three conditions must hold together before the bytes come straight from SaveBytes:
        // no options; or no password and no export options; or no password and the format is HTML.
        // Any other combination, such as a password, or export options on a non-HTML format, goes
        // through the temp file below.
        if (options is null || (options.Password is null && (!options.HasExportOptions || format == WorkbookFormat.Html)))
            return CaltetoNative.SaveBytes(Handle, format.Extension());

        // There is no in-memory encryption or export-option encoder below `Save`, so an encrypted
        // and/or transformed copy of an otherwise-unencrypted document is produced by routing
        // through the temp file. The file is removed whether or not the save succeeded.
        var path = Path.Combine(Path.GetTempPath(), "calteto-" + Guid.NewGuid().ToString("N") + "." + format.Extension());
        try
        {
            // Save runs RefreshChangedPivots again, but the set was emptied at the top of this
            // method, so that call returns at once. The formula-policy check also runs a second
            // time, with the temp file's extension.
            Save(path, options);
            return File.ReadAllBytes(path);
        }
        finally
        {
            // File.Delete does not throw when the file is absent, so this finally is harmless when
            // Save failed before creating it.
            File.Delete(path);
        }
    }

    /// <summary>
    /// Asynchronous <see cref="Save(string, SaveOptions)"/> that writes to a sibling temp file
    /// and only atomically replaces <paramref name="path"/> on success, so a cancellation or
    /// failure mid-write can never leave a truncated or partially-written workbook behind.
    /// </summary>
    public Task SaveAsync(string path, SaveOptions? options = null,
                                         CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        cancellationToken.ThrowIfCancellationRequested();
        var full = Path.GetFullPath(path);
        var extension = Path.GetExtension(full);

        // HTML is saved straight to its destination, without the temp-file replace.
        if (extension.Equals(".html", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".htm", StringComparison.OrdinalIgnoreCase))
            return Task.Run(() => Save(full, options), cancellationToken);

        return Task.Run(() =>
        {
            // The temp name keeps the destination's extension, so Save picks the same format. For
            // example, "out/report.xlsx" becomes "out/.<32 hex digits>.calteto-tmp.xlsx".
            var temp = SiblingTempPath(full);
            try { Save(temp, options); }
            catch
            {
                // A partially written temp file is removed, and the original exception is rethrown
                // unchanged.
                File.Delete(temp);
                throw;
            }
            // The commit runs only after Save succeeded. Cancellation is checked once more inside,
            // before the rename.
            CommitOrDiscard(temp, full, cancellationToken);
        }, cancellationToken);
    }

    // Kept in the same directory as the destination so the final replace is a same-volume rename:
    // the destination is never observed half-written. A random name keeps concurrent saves from
    // colliding on the same path.
    internal static string SiblingTempPath(string full)
        => Path.Combine(Path.GetDirectoryName(full) ?? ".", $".{Guid.NewGuid():N}.calteto-tmp" + Path.GetExtension(full));

    internal static void CommitOrDiscard(string temp, string full, CancellationToken token)
    {
        // Re-checked between the write and the rename: a caller who cancelled while the bytes
        // were being written must not be left with a finished file at the destination.
        if (token.IsCancellationRequested)
        {
            File.Delete(temp);
            token.ThrowIfCancellationRequested();
        }
        // Overwrite is required because the destination usually already exists from an earlier
        // save. Temp and destination share a directory, so this is a rename rather than a copy.
        try { File.Move(temp, full, overwrite: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The temp file is removed on I/O or permission failures, so a failed replace leaves
            // no stray sibling behind. The cause is wrapped in CaltetoIoException.
            File.Delete(temp);
            throw new CaltetoIoException($"failed to write {full}", e);
        }
    }

    /// <summary>Asynchronous <see cref="Save(Stream, WorkbookFormat, SaveOptions)"/>.</summary>
    public async Task SaveAsync(Stream stream, WorkbookFormat format,
        SaveOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        cancellationToken.ThrowIfCancellationRequested();

        // Serialised on the pool, written here: the write belongs to the caller's context.
        var bytes = await Task.Run(() => ToByteArray(format, options), cancellationToken).ConfigureAwait(false);
        // The write is awaited against the caller's token.
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>What can be done with this workbook: its functions, add-in functions among them.</summary>
    public FunctionCollection Functions => _functions ??= new FunctionCollection(this);

    /// <summary>Recalculates every formula.</summary>
    public void Recalculate() => CaltetoNative.RecalculateAll(Handle);

    /// <summary>Recalculates only cells whose precedents have changed since the last calculation.</summary>
    public void RecalculateDirty() => CaltetoNative.Recalculate(Handle);

    /// <summary>
    /// Evaluates a formula against the model — including user-defined and add-in functions — without
    /// placing it in a cell.
    /// </summary>
    /// <remarks>
    /// The expression is evaluated in the context of the first sheet.
    /// </remarks>
    public CellValue Evaluate(string formula) => EvaluateIn(formula, 0);

    /// <summary>
    /// The block holds parallel arrays, and only the first entry is decoded. A sheetIndex of 0 is
    /// the first sheet.
    /// </summary>
    internal CellValue EvaluateIn(string formula, int sheetIndex)
    {
        var block = CaltetoNative.Evaluate(Handle, formula, sheetIndex);
        return CellRange.Decode(block.Tags[0], block.Nums[0], block.Strs[0]);
    }

    /// <summary>The calculation mode.</summary>
    public CalcMode CalcMode { get => CalcModeExtensions.FromCode(CaltetoNative.CalcMode(Handle));
        set => CaltetoNative.SetCalcMode(Handle, value.Code()); }

    /// <summary>
    /// Enables iterative calculation. A circular reference is otherwise an error; with it enabled the
    /// model is solved by repeating, stopping after <paramref name="maxIterations"/> passes or once no
    /// value moves by more than <paramref name="maxChange"/>.
    /// </summary>
    public void SetIterativeCalculation(bool enabled, int maxIterations = 100, double maxChange = 0.001)
    {
        // Zero or negative iteration counts are rejected here, before they reach the engine.
        if (maxIterations < 1)
            throw new ArgumentOutOfRangeException(nameof(maxIterations), maxIterations, "at least one iteration");
        // The test is written as !(x >= 0) so that NaN is rejected as well, because every
        // comparison with NaN is false. Positive infinity passes.
        if (!(maxChange >= 0)) throw new ArgumentOutOfRangeException(nameof(maxChange), maxChange, "the change cannot be negative");
        CaltetoNative.SetIterativeCalc(Handle, enabled, maxIterations, maxChange);
    }

    /// <summary>
    /// Whether dates count from 1 January 1900 (<c>false</c>) or 1 January 1904 (<c>true</c>).
    /// </summary>
    public bool Date1904 { get => CaltetoNative.Date1904(Handle); set => CaltetoNative.SetDate1904(Handle, value); }

    /// <summary>
    /// Locale name such as <c>"en-US"</c> or <c>"de-DE"</c>, governing parsing and formatting of
    /// locale-sensitive formula values.
    /// </summary>
    public string Locale { get => CaltetoNative.Locale(Handle); set => CaltetoNative.SetLocale(Handle, value); }

    /// <summary>The sheets of this workbook.</summary>
    public SheetCollection Sheets => _sheets ??= new SheetCollection(this);

    /// <summary>
    /// Slicers on every sheet of this workbook, told apart by their <see cref="Slicer.SheetName"/>.
    /// </summary>
    public SlicerCollection Slicers => new(this);

    /// <summary>
    /// Timelines on every sheet of this workbook, read afresh whenever this is asked for.
    /// </summary>
    public TimelineCollection Timelines => new(this);

    /// <summary>All chart sheets — workbook tabs that display a single full-page chart.</summary>
    public ChartSheetCollection ChartSheets => _chartSheets ??= new ChartSheetCollection(this);

    /// <summary>The sheet that is active when the workbook is shown.</summary>
    public Sheet ActiveSheet
    {
        // Each read builds a new Sheet object for the current active index.
        get => new(this, CaltetoNative.ActiveSheet(Handle));
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // The sheet is passed to the native side by index alone. A sheet from another workbook
            // would select whatever sheet has that index here.
            if (!ReferenceEquals(value.Workbook, this))
                throw new ArgumentException("sheet does not belong to this workbook");
            CaltetoNative.SetActiveSheet(Handle, value.Index);
        }
    }

    /// <summary>Releases the native workbook. Dispose is idempotent.</summary>
    public void Dispose()
    {
        // Function registrations are released before the native workbook they belong to.
        _functions?.Release();
        _handle.Dispose();
    }

    /// <summary>Whether <see cref="Dispose"/> has been called.</summary>
    internal bool IsClosed => _handle.IsClosed;

    /// <summary>
    /// Every native call goes through this getter. Any use after Dispose therefore fails as
    /// ObjectDisposedException, not inside native code.
    /// </summary>
    internal NativeHandle Handle
    {
        get
        {
            if (_handle.IsClosed) throw new ObjectDisposedException(nameof(Workbook), "workbook is closed");
            return _handle;
        }
    }

    /// <summary>
    /// Reads from the current position to the end, and the whole stream is held in memory.
    /// </summary>
    private static byte[] ReadAll(Stream input)
    {
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// Searches for the value of <paramref name="changing"/> that makes <paramref name="target"/> equal
    /// to <paramref name="targetValue"/>, and writes that value into <paramref name="changing"/>.
    /// </summary>
    /// <returns>The value found, which the workbook now holds.</returns>
    /// <exception cref="ArgumentException">
    /// One of the cells does not belong to this workbook.
    /// </exception>
    public double GoalSeek(Cell target, double targetValue, Cell changing)
    {
        // The cells are passed by sheet index, row and column. A cell from another workbook would
        // address a different cell here, so it is rejected.
        if (!ReferenceEquals(target.Workbook, this) || !ReferenceEquals(changing.Workbook, this))
            throw new ArgumentException("target and changing cells must belong to this workbook");
        return CaltetoNative.GoalSeek(
            Handle, target.SheetIndex, target.Row, target.Column, targetValue,
            changing.SheetIndex, changing.Row, changing.Column);
    }

    // Document properties

    /// <summary>The document title shown by spreadsheet applications' save dialogs.</summary>
    public string? Title { get => CaltetoNative.GetDocProperty(Handle, "title");
        set => CaltetoNative.SetDocProperty(Handle, "title", value); }

    /// <summary>The document subject line.</summary>
    public string? Subject { get => CaltetoNative.GetDocProperty(Handle, "subject");
        set => CaltetoNative.SetDocProperty(Handle, "subject", value); }

    /// <summary>Who created the workbook.</summary>
    public string? Author { get => CaltetoNative.GetDocProperty(Handle, "creator");
        // The property is stored under the key "creator", not "author".
        set => CaltetoNative.SetDocProperty(Handle, "creator", value); }

    /// <summary>Search keywords.</summary>
    public string? Keywords { get => CaltetoNative.GetDocProperty(Handle, "keywords");
        set => CaltetoNative.SetDocProperty(Handle, "keywords", value); }

    /// <summary>Free-text description of the contents.</summary>
    public string? Comments { get => CaltetoNative.GetDocProperty(Handle, "description");
        // The property is stored under the key "description", not "comments".
        set => CaltetoNative.SetDocProperty(Handle, "description", value); }

    /// <summary>Who last edited the workbook.</summary>
    public string? LastModifiedBy { get => CaltetoNative.GetDocProperty(Handle, "lastModifiedBy");
        set => CaltetoNative.SetDocProperty(Handle, "lastModifiedBy", value); }

    /// <summary>When the workbook was last printed.</summary>
    public DateTimeOffset? LastPrinted { get => W3cdtf.Parse(CaltetoNative.GetDocProperty(Handle, "lastPrinted"));
        // Dates are stored as W3CDTF text, and null is passed through as null.
        set => CaltetoNative.SetDocProperty(Handle, "lastPrinted", W3cdtf.Format(value)); }

    /// <summary>When the workbook was created.</summary>
    public DateTimeOffset? Created { get => W3cdtf.Parse(CaltetoNative.GetDocProperty(Handle, "created"));
        set => CaltetoNative.SetDocProperty(Handle, "created", W3cdtf.Format(value)); }

    /// <summary>When the workbook was last saved.</summary>
    public DateTimeOffset? Modified { get => W3cdtf.Parse(CaltetoNative.GetDocProperty(Handle, "modified"));
        set => CaltetoNative.SetDocProperty(Handle, "modified", W3cdtf.Format(value)); }

    /// <summary>The revision number recorded when the workbook was last saved.</summary>
    public string? Revision { get => CaltetoNative.GetDocProperty(Handle, "revision");
        set => CaltetoNative.SetDocProperty(Handle, "revision", value); }

    /// <summary>Whether the contents are a draft, being finalized and so on. No fixed values.</summary>
    public string? ContentStatus { get => CaltetoNative.GetDocProperty(Handle, "contentStatus");
        set => CaltetoNative.SetDocProperty(Handle, "contentStatus", value); }

    /// <summary>A category used to group documents in application UIs.</summary>
    public string? Category { get => CaltetoNative.GetDocProperty(Handle, "category");
        set => CaltetoNative.SetDocProperty(Handle, "category", value); }

    /// <summary>The primary language of the document content.</summary>
    public string? Language { get => CaltetoNative.GetDocProperty(Handle, "language");
        set => CaltetoNative.SetDocProperty(Handle, "language", value); }

    /// <summary>A document version shown by applications' save dialogs.</summary>
    public string? DocumentVersion { get => CaltetoNative.GetDocProperty(Handle, "version");
        set => CaltetoNative.SetDocProperty(Handle, "version", value); }

    /// <summary>The application name written to extended properties.</summary>
    public string? Application { get => CaltetoNative.GetDocProperty(Handle, "application");
        set => CaltetoNative.SetDocProperty(Handle, "application", value); }

    /// <summary>The application version written to extended properties.</summary>
    public string? AppVersion { get => CaltetoNative.GetDocProperty(Handle, "appVersion");
        set => CaltetoNative.SetDocProperty(Handle, "appVersion", value); }

    /// <summary>The company shown in application UIs.</summary>
    public string? Company { get => CaltetoNative.GetDocProperty(Handle, "company");
        set => CaltetoNative.SetDocProperty(Handle, "company", value); }

    /// <summary>The manager shown in application UIs.</summary>
    public string? Manager { get => CaltetoNative.GetDocProperty(Handle, "manager");
        set => CaltetoNative.SetDocProperty(Handle, "manager", value); }

    /// <summary>Prefix applied to relative links when the workbook is opened in an application.</summary>
    public string? HyperlinkBase { get => CaltetoNative.GetDocProperty(Handle, "hyperlinkBase");
        set => CaltetoNative.SetDocProperty(Handle, "hyperlinkBase", value); }

    /// <summary>The document security level: <c>0</c> none, <c>1</c> read-only recommended,
    /// <c>2</c> read-only enforced.</summary>
    public int? DocSecurity
    {
        get { var v = CaltetoNative.GetDocProperty(Handle, "docSecurity");
            // Only an optional leading sign and digits are accepted, under the invariant culture.
            // A stored value with spaces or any other character makes the getter throw
            // FormatException.
            return v is null ? null : int.Parse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture); }
        set => CaltetoNative.SetDocProperty(Handle, "docSecurity", value?.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Whether applications may crop the Document Summary thumbnail on display.</summary>
    public bool? ScaleCrop { get => BooleanDocProperty("scaleCrop");
        set => SetBooleanDocProperty("scaleCrop", value); }

    /// <summary>Whether the document's links are up to date.</summary>
    public bool? LinksUpToDate { get => BooleanDocProperty("linksUpToDate");
        set => SetBooleanDocProperty("linksUpToDate", value); }

    /// <summary>Whether the document is shared between multiple producers.</summary>
    public bool? SharedDoc { get => BooleanDocProperty("sharedDoc");
        set => SetBooleanDocProperty("sharedDoc", value); }

    /// <summary>Whether the set of hyperlinks differs from the last save.</summary>
    public bool? HyperlinksChanged { get => BooleanDocProperty("hyperlinksChanged");
        set => SetBooleanDocProperty("hyperlinksChanged", value); }

    /// <summary>
    /// Only the exact string "true" reads as true. "True" or "1" read as false, and an absent
    /// property reads as null.
    /// </summary>
    private bool? BooleanDocProperty(string key)
        => CaltetoNative.GetDocProperty(Handle, key) is { } v ? v == "true" : null;

    /// <summary>
    /// Written in lowercase, so the getter's exact comparison reads it back. Null is passed through
    /// unchanged.
    /// </summary>
    private void SetBooleanDocProperty(string key, bool? value)
        => CaltetoNative.SetDocProperty(Handle, key, value is null ? null : value.Value ? "true" : "false");


    /// <summary>All custom properties, in declaration order.</summary>
    public IReadOnlyList<CustomProperty> CustomProperties
    {
        get
        {
            // A new list is decoded on every read, preserving the order the native side returns.
            var fields = Json.DecodeList(CaltetoNative.CustomPropertiesJson(Handle), "custom properties");
            var result = new List<CustomProperty>(fields.Count);
            foreach (var property in fields)
            {
                var name = Json.Str(property, "name");
                var type = Json.Str(property, "type");
                // Unrecognised types are kept as Raw with their tag, so reading the list never
                // fails on a type this switch does not know. For "bool", only a JSON true counts;
                // a missing or non-boolean value reads as false.
                CustomProperty.PropertyValue value = type switch
                {
                    "text" => new CustomProperty.Text(Json.Str(property, "value")),
                    "number" => new CustomProperty.Number(Json.Num(property, "value")!.Value),
                    "bool" => new CustomProperty.Bool(property["value"] is bool b && b),
                    "date" => new CustomProperty.Date(DateOnly.ParseExact(
                        Json.Str(property, "value").Length >= 10 ? Json.Str(property, "value")[..10] : Json.Str(property, "value"),
                        "yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    _ => new CustomProperty.Raw(Json.Str(property, "tag"), Json.Str(property, "value")),
                };
                result.Add(new CustomProperty(name, value));
            }
            // The caller gets a read-only view of a list nobody else holds.
            return result.AsReadOnly();
        }
    }

    /// <summary>Sets a text custom property, replacing any property of the same name.</summary>
    public void SetCustomProperty(string name, string value)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(value);
        CaltetoNative.SetCustomPropertyText(Handle, name, value);
    }

    /// <summary>Sets a numeric custom property, replacing any property of the same name.</summary>
    public void SetCustomProperty(string name, double value)
    {
        ArgumentNullException.ThrowIfNull(name);
        CaltetoNative.SetCustomPropertyNumber(Handle, name, value);
    }

    /// <summary>Sets a boolean custom property, replacing any property of the same name.</summary>
    public void SetCustomProperty(string name, bool value)
    {
        ArgumentNullException.ThrowIfNull(name);
        CaltetoNative.SetCustomPropertyBool(Handle, name, value);
    }

    /// <summary>Sets a date custom property, replacing any property of the same name.</summary>
    public void SetCustomProperty(string name, DateOnly? value)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(value);
        // The date is written in the same invariant yyyy-MM-dd form that the getter parses back.
        CaltetoNative.SetCustomPropertyDate(Handle, name, value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>Removes a custom property. Returns whether one existed.</summary>
    public bool RemoveCustomProperty(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return CaltetoNative.RemoveCustomProperty(Handle, name);
    }

    // Reference styles

    /// <summary>
    /// Rewrites an A1 formula into R1C1 relative to <paramref name="anchorRow"/> /
    /// <paramref name="anchorColumn"/>, the zero-based position of the cell that holds it.
    /// </summary>
    public string FormulaToR1C1(string formula, int anchorRow, int anchorColumn)
        => ConvertFormula(formula, anchorRow, anchorColumn, true);

    /// <summary>
    /// Rewrites an R1C1 formula into A1 relative to <paramref name="anchorRow"/> /
    /// <paramref name="anchorColumn"/>, the zero-based position of the cell that holds it.
    /// </summary>
    public string FormulaToA1(string formula, int anchorRow, int anchorColumn)
        => ConvertFormula(formula, anchorRow, anchorColumn, false);

    private static string ConvertFormula(string formula, int anchorRow, int anchorColumn, bool toR1C1)
    {
        ArgumentNullException.ThrowIfNull(formula);
        ArgumentOutOfRangeException.ThrowIfNegative(anchorRow);
        ArgumentOutOfRangeException.ThrowIfNegative(anchorColumn);
        // The accepted anchors are rows 0 to 1,048,575 and columns 0 to 16,383, checked before the
        // native call.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(anchorRow, Grid.MaxRows);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(anchorColumn, Grid.MaxColumns);
        // The native converter takes one-based positions. Anchor (0, 0) is sent as (1, 1), the
        // cell A1.
        return CaltetoNative.ConvertFormula(formula, anchorRow + 1, anchorColumn + 1, toR1C1);
    }

    // External links

    /// <summary>Number of external-workbook links.</summary>
    public int ExternalLinkCount => CaltetoNative.ExternalLinkCount(Handle);

    /// <summary>The external-workbook links on this workbook.</summary>
    public IReadOnlyList<Calteto.Sheets.Content.ExternalLink> ExternalLinks
    {
        get
        {
            var json = CaltetoNative.ExternalLinksJson(Handle);
            var result = new List<Calteto.Sheets.Content.ExternalLink>();
            // Null JSON means there are none, and the result is an empty list. Each read returns a
            // new list.
            if (json is not null)
                foreach (var e in Json.DecodeList(json, "externalLink"))
                    result.Add(Calteto.Sheets.Content.ExternalLink.FromMap(e));
            return result;
        }
    }

    /// <summary>Removes an external link. Returns whether one existed.</summary>
    public bool RemoveExternalLink(int index) => CaltetoNative.RemoveExternalLink(Handle, index);

    /// <summary>Repoints an external link at a new source. Returns whether one existed.</summary>
    public bool SetExternalLinkSource(int index, string newPath) => CaltetoNative.SetExternalLinkSource(Handle, index, newPath);

    /// <summary>The source of an external link.</summary>
    public string? ExternalLinkSource(int index) => CaltetoNative.ExternalLinkSource(Handle, index);

    // XML maps

    /// <summary>The XML maps on this workbook.</summary>
    public IReadOnlyList<Calteto.Sheets.Content.XmlMap> XmlMaps
    {
        get
        {
            var json = CaltetoNative.XmlMapsJson(Handle);
            var result = new List<Calteto.Sheets.Content.XmlMap>();
            if (json is not null)
                foreach (var m in Json.DecodeList(json, "xmlMap"))
                    result.Add(Calteto.Sheets.Content.XmlMap.FromMap(m));
            return result;
        }
    }

    // Data connections

    /// <summary>The data connections on this workbook.</summary>
    public IReadOnlyList<Calteto.Sheets.Content.DataConnection> Connections
    {
        get
        {
            var json = CaltetoNative.ConnectionsJson(Handle);
            var result = new List<Calteto.Sheets.Content.DataConnection>();
            if (json is not null)
                foreach (var c in Json.DecodeList(json, "connection"))
                    result.Add(Calteto.Sheets.Content.DataConnection.FromMap(c));
            return result;
        }
    }

    /// <summary>Sets a connection's command. Returns whether one existed.</summary>
    public bool SetConnectionCommand(string name, string command) => CaltetoNative.SetConnectionCommand(Handle, name, command);

    /// <summary>Sets a connection's connection string. Returns whether one existed.</summary>
    public bool SetConnectionString(string name, string connectionString) => CaltetoNative.SetConnectionString(Handle, name, connectionString);

    // VBA project

    /// <summary>The VBA code modules.</summary>
    public IReadOnlyList<Calteto.Sheets.Content.VbaModule> VbaModules
    {
        get
        {
            var json = CaltetoNative.VbaModulesJson(Handle);
            var result = new List<Calteto.Sheets.Content.VbaModule>();
            if (json is not null)
                foreach (var m in Json.DecodeList(json, "vbaModule"))
                    result.Add(Calteto.Sheets.Content.VbaModule.FromMap(m));
            return result;
        }
    }

    // OLE objects

    /// <summary>The embedded OLE objects on this workbook.</summary>
    public Calteto.Sheets.Drawing.OleObjectCollection OleObjects => new(this);

    // Digital signatures

    /// <summary>
    /// Serialises the workbook and signs those exact bytes with the given key and certificate.
    /// </summary>
    /// <param name="privateKey">The private key bytes.</param>
    /// <param name="certificate">The certificate bytes.</param>
    /// <returns>The signed package.</returns>
    public byte[] Sign(byte[] privateKey, byte[] certificate)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        ArgumentNullException.ThrowIfNull(certificate);
        // The signed bytes are produced by the native side from the current model in one call.
        return CaltetoNative.SignSaveBytes(Handle, privateKey, certificate);
    }

    /// <summary>Serialises the workbook, signs it, and writes the signed package to a file.</summary>
    public void Sign(string file, byte[] privateKey, byte[] certificate)
        => File.WriteAllBytes(Path.GetFullPath(file), Sign(privateKey, certificate));

    /// <summary>
    /// Signatures verified when this workbook was opened. Empty when the file was not signed. Each
    /// status reports what the checker established.
    /// </summary>
    public IReadOnlyList<SignatureInfo> Signatures
    {
        get
        {
            var entries = Json.DecodeList(CaltetoNative.Signatures(Handle), "signatures");
            var output = new List<SignatureInfo>(entries.Count);
            foreach (var entry in entries)
            {
                output.Add(new SignatureInfo(
                    Json.Str(entry, "signer"),
                    Json.Str(entry, "algorithm"),
                    Json.Str(entry, "signedAt"),
                    SignatureStatusExtensions.FromName(Json.Str(entry, "status")),
                    Json.Str(entry, "detail")));
            }
            return output.AsReadOnly();
        }
    }

    /// <summary>The defined names of the workbook and its sheets.</summary>
    public NameCollection Names => new(this);

    /// <summary>
    /// Resolves a reference <b>relative to the workbook</b> into a range, such as
    /// <c>"Sheet2!$A$5:$C$9"</c>. The reference must name its sheet.
    /// </summary>
    /// <exception cref="ArgumentException">If the reference is not of that form.</exception>
    public CellRange GetRange(string reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // -1 as the default sheet forces the reference to name its sheet.
        return ResolveRange(reference, -1, nameof(reference));
    }

    internal CellRange ResolveRange(string reference, int defaultSheet, string what)
    {
        // Internal callers pass their own label in what, so null becomes an ArgumentException
        // naming that label rather than an ArgumentNullException.
        if (reference is null) throw new ArgumentException($"{what} is null");
        var text = reference.Trim();
        // A leading '=' is tolerated, so "=Sheet2!A1" and "Sheet2!A1" resolve alike.
        if (text.StartsWith('=')) text = text[1..].Trim();
        // A bracket anywhere in the text is taken as an external-workbook reference and rejected.
        if (text.Contains('['))
            throw new ArgumentException($"{what} points at another workbook: '{reference}'");

        var parts = A1.SplitSheet(text);
        // A comma or semicolon in the address part separates areas of a union, as in "A1:B2,D4".
        if (parts[1].Contains(',') || parts[1].Contains(';'))
            throw new ArgumentException($"{what} covers more than one area: '{reference}'");

        Sheet sheet;
        if (parts[0] is null)
        {
            // A negative defaultSheet means "no default", so an address without a sheet name is an
            // error. GetRange relies on this by passing -1.
            if (defaultSheet < 0) throw new ArgumentException($"{what} names no sheet: '{reference}'");
            sheet = Sheets[defaultSheet];
        }
        else
        {
            // A colon in the sheet part means a 3-D reference such as "Sheet1:Sheet3!A1", which
            // cannot be one range.
            if (parts[0].Contains(':'))
                throw new ArgumentException($"{what} spans several sheets: '{reference}'");
            if (!Sheets.TryGet(parts[0], out var found))
                throw new ArgumentException($"no sheet named '{parts[0]}'");
            sheet = found;
        }

        // The filter lets ArgumentOutOfRangeException (an out-of-bounds address) propagate with
        // its own type. Every other ArgumentException from parsing is rewrapped with the reference
        // in the message.
        try { return sheet[parts[1]]; }
        catch (ArgumentException e) when (e is not ArgumentOutOfRangeException)
        {
            throw new ArgumentException($"{what} is not a cell range: '{reference}'", e);
        }
    }

    // ── Protection ─────────────────────────────────────────────────

    /// <summary>
    /// Protects the workbook structure — the sheet list — so sheets cannot be added, removed,
    /// renamed, moved or re-hidden. Without a password the flags are set alone.
    /// </summary>
    public void Protect(string? password = null, bool lockStructure = true, bool lockWindows = false)
    {
        // An empty password is treated like none, so only the lock flags are set.
        if (!string.IsNullOrEmpty(password))
        {
            // A password always locks the structure, so a request with a password but no structure
            // lock is refused rather than silently changed.
            if (!lockStructure)
                throw new ArgumentException(
                    "a workbook password protects the structure; lockStructure must be true");
            CaltetoNative.ProtectWorkbook(Handle, password, true, lockWindows);
            return;
        }
        CaltetoNative.SetWorkbookProtection(Handle, lockStructure, lockWindows);
    }

    /// <summary>
    /// Removes protection. When a password was recorded it must be given; <see langword="false"/>
    /// means it was wrong and nothing changed.
    /// </summary>
    public bool Unprotect(string? password = null) => CaltetoNative.UnprotectWorkbook(Handle, password);

    /// <summary>Clears both protection bits at once. Never verifies a password.</summary>
    public void RemoveProtection() => CaltetoNative.SetWorkbookProtection(Handle, false, false);

    /// <summary>Whether the sheet list is protected.</summary>
    public bool IsStructureLocked => CaltetoNative.IsWorkbookStructureLocked(Handle);

    /// <summary>Whether the window position and size are protected.</summary>
    public bool IsWindowsLocked => CaltetoNative.IsWorkbookWindowsLocked(Handle);

    /// <summary>
    /// Password-protects writing to the file.
    /// </summary>
    /// <param name="password">The write password.</param>
    /// <param name="userName">The name reported.</param>
    /// <param name="readOnlyRecommended"><c>fileSharing/@readOnlyRecommended</c>.</param>
    public void SetWriteProtection(string password, string? userName = null, bool readOnlyRecommended = false)
        => CaltetoNative.SetWriteProtection(Handle, password, userName, readOnlyRecommended);

    /// <summary>Removes write protection and the recommended flag together.</summary>
    public void RemoveWriteProtection() => CaltetoNative.SetWriteProtection(Handle, null, null, false);

    /// <summary>Whether a password is recorded. Does not say whether it opens the file.</summary>
    public bool IsWriteProtected
    {
        // No recorded protection counts as not protected.
        get { var p = WriteProtection; return p is not null && p.HasPassword; }
    }

    /// <summary>What the loaded file recorded, or <see langword="null"/>.</summary>
    public Calteto.Sheets.Content.WriteProtection? WriteProtection
    {
        get
        {
            var json = CaltetoNative.WriteProtection(Handle);
            // Null means the file recorded no write protection.
            if (json is null) return null;
            var fields = Json.Decode(json, "write protection");
            return new Calteto.Sheets.Content.WriteProtection(
                Json.IsTrue(fields, "readOnlyRecommended"),
                Json.Str(fields, "userName"),
                Json.IsTrue(fields, "hasPassword"));
        }
    }

    /// <summary>Checks a candidate against the recorded write-protection hash.</summary>
    public bool VerifyWritePassword(string password) => CaltetoNative.VerifyWritePassword(Handle, password);

    /// <summary>
    /// Saves the workbook as HTML, optionally as a single self-contained file.
    /// </summary>
    public void SaveHtml(string path, HtmlOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(path);
        RefreshChangedPivots();
        CaltetoNative.SaveHtml(Handle, Path.GetFullPath(path), options?.SingleFile ?? false);
    }

    /// <summary>
    /// Saves the workbook as CSV — one sheet, the active sheet by default.
    /// </summary>
    /// <exception cref="ArgumentException">If both a sheet name and an index are given, or the named sheet is unknown.</exception>
    public void SaveCsv(string path, CsvOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(path);
        var o = options ?? new CsvOptions();
        // -1 is sent when no sheet is chosen, meaning the active sheet.
        var index = o.SheetIndex ?? -1;
        if (o.SheetName is { } name)
        {
            // A name and an index together are ambiguous, so they are refused before any lookup.
            if (o.SheetIndex is not null)
                throw new ArgumentException("give the sheet by SheetName or by SheetIndex, not both");
            if (!Sheets.TryGet(name, out var sheet))
                throw new ArgumentException($"no sheet named '{name}'");
            // A name is resolved to its current index here; the native call takes only an index.
            index = sheet.Index;
        }
        RefreshChangedPivots();
        // Only CsvValues.Raw sets the flag; every other value writes formatted values.
        CaltetoNative.SaveCsv(Handle, Path.GetFullPath(path), index, o.Delimiter, o.Values == CsvValues.Raw, o.Utf8Bom);
    }

    /// <summary>Saves the workbook as a print PDF — every sheet, in order.</summary>
    public void SavePdf(string path, PdfOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(path);
        var full = Path.GetFullPath(path);
        // Without options the native side writes the file itself. With options the PDF is rendered
        // to memory first, and only I/O and permission errors are wrapped.
        if (options is null)
        {
            RefreshChangedPivots();
            CaltetoNative.RenderPdf(Handle, full);
            return;
        }
        var pdf = ToPdf(options);
        try { File.WriteAllBytes(full, pdf); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new CaltetoIoException($"failed to write {full}", e);
        }
    }

    /// <summary>The print PDF as bytes — every sheet, in order.</summary>
    public byte[] ToPdf(PdfOptions? options = null)
    {
        RefreshChangedPivots();
        return CaltetoNative.RenderPdfOptions(Handle, options?.ToJson());
    }

    /// <summary>
    /// Asynchronous <see cref="SavePdf(string, PdfOptions)"/> that writes to a sibling temp file
    /// and only atomically replaces <paramref name="path"/> on success, so a cancellation or
    /// failure mid-write can never leave a truncated or partially-written PDF behind.
    /// </summary>
    public Task SavePdfAsync(string path, PdfOptions? options = null,
                                         CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        cancellationToken.ThrowIfCancellationRequested();
        var full = Path.GetFullPath(path);

        return Task.Run(() =>
        {
            var temp = SiblingTempPath(full);
            // The temp name carries the destination's extension, but SavePdf renders PDF
            // regardless of it.
            try { SavePdf(temp, options); }
            catch
            {
                File.Delete(temp);
                throw;
            }
            CommitOrDiscard(temp, full, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>Writes <see cref="ToPdf(PdfOptions)"/> to a stream asynchronously.</summary>
    public async Task SavePdfAsync(Stream stream, PdfOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        cancellationToken.ThrowIfCancellationRequested();
        var bytes = await Task.Run(() => ToPdf(options), cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Appends every sheet of <paramref name="sources"/>, in order.
    /// </summary>
    public void Combine(params Workbook[] sources)
    {
        ArgumentNullException.ThrowIfNull(sources);

        // Validated up front rather than part way through: nothing is borrowed from a source that
        // turns out to be closed, so a failed call leaves this workbook exactly as it was.
        foreach (var source in sources)
        {
            ArgumentNullException.ThrowIfNull(source, "sources element");
            // Combining a workbook into itself is rejected here, before any native call.
            if (ReferenceEquals(source, this))
                throw new ArgumentException("cannot combine a workbook into itself");
            // Reading Handle throws ObjectDisposedException for a closed source. This loop
            // therefore rejects closed sources before anything is appended.
            _ = source.Handle;
        }

        foreach (var source in sources)
        {
            CaltetoNative.CombineFrom(Handle, source.Handle);
            // The epoch is bumped once per source, since each CombineFrom changes the tab set.
            TabsChanged();
        }
    }

    /// <summary>Splits every sheet into its own workbook file.</summary>
    /// <param name="dir">The output directory (created if missing).</param>
    /// <param name="pattern">The file pattern, e.g. <c>"{name}.xlsx"</c> or <c>"sheet_{index}.xlsx"</c>.</param>
    public IReadOnlyList<string> SplitToFiles(string dir, string pattern)
    {
        ArgumentNullException.ThrowIfNull(dir);
        ArgumentNullException.ThrowIfNull(pattern);
        // At least one placeholder is required, matched ordinally and case-sensitively. Without
        // one, every sheet would get the same file name.
        if (!pattern.Contains("{name}", StringComparison.Ordinal) && !pattern.Contains("{index}", StringComparison.Ordinal))
            throw new ArgumentException($"pattern must contain a {{name}} or {{index}} placeholder: {pattern}");

        var full = Path.GetFullPath(dir);
        try { Directory.CreateDirectory(full); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new CaltetoIoException($"failed to create {full}", e);
        }

        // The count is read once. The loop writes exactly the sheets present when the call began.
        var count = Sheets.Count;
        var written = new List<string>(count);
        for (var i = 0; i < count; i++)
        {
            // The index is zero-based and invariant. The first sheet under "sheet_{index}.xlsx"
            // gives "sheet_0.xlsx", and a sheet named "Q1/Q2" under "{name}.xlsx" gives
            // "Q1_Q2.xlsx".
            var fileName = pattern
                .Replace("{name}", SanitizeFileName(Sheets[i].Name), StringComparison.Ordinal)
                .Replace("{index}", i.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
            var target = Path.Combine(full, fileName);
            // Each part is disposed at the end of its iteration, so only one extra native workbook
            // is alive at a time.
            using var part = new Workbook();
            // A copied sheet may have been hidden in this workbook. It is made visible so that the
            // split file opens onto it.
            var copy = part.Sheets.AddCopy(Sheets[i]);
            copy.Visibility = Visibility.Visible;
            // The new workbook's blank sheet is dropped (a chart sheet cannot stand alone), so the
            // file holds only the copy, under its own name.
            if (copy.SheetType == SheetType.Worksheet)
            {
                part.Sheets.RemoveAt(0);
                copy.Name = Sheets[i].Name;
            }
            // The format of each file comes from the extension that the pattern produces.
            part.Save(target);
            written.Add(target);
        }
        return written;
    }

    /// <summary>
    /// Only the characters in the class are replaced, each by '_'. All other characters, including
    /// spaces, are kept.
    /// </summary>
    private static string SanitizeFileName(string name)
        => System.Text.RegularExpressions.Regex.Replace(name, @"[<>:""/\\|?*]", "_");

    /// <summary>The colours and fonts ranges are displayed in. Set it to recolour everything at once.</summary>
    public Calteto.Sheets.Style.Theme? Theme
    {
        get
        {
            var colors = CaltetoNative.ThemeColors(Handle);
            // Missing or empty theme colours are reported as no theme at all.
            if (colors is null || colors.Length == 0) return null;
            var fonts = CaltetoNative.ThemeFonts(Handle);
            // Missing font entries become empty strings rather than failing the read.
            var major = fonts.Length > 0 ? fonts[0] : string.Empty;
            var minor = fonts.Length > 1 ? fonts[1] : string.Empty;
            return Calteto.Sheets.Style.Theme.FromEngine(colors, major, minor);
        }
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            CaltetoNative.SetTheme(Handle, value.ColorArray(), value.MajorFont, value.MinorFont);
        }
    }

    /// <summary>The workbook's built-in "Normal" style — the baseline every cell starts from.</summary>
    public Calteto.Sheets.Style.CellStyle DefaultStyle => Calteto.Sheets.Style.CellStyle.FromJson(CaltetoNative.ResolveStyle(Handle, 0));

    /// <summary>The workbook's default font — what a cell shows when no style overrides it.</summary>
    public Calteto.Sheets.Style.Font DefaultFont
    {
        get => DefaultStyle.Font;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // The font is sent as a style containing only that font.
            CaltetoNative.SetDefaultFont(Handle, new Calteto.Sheets.Style.CellStyle { Font = value }.ToJson());
        }
    }

    /// <summary>
    /// Registers a named cell style.
    /// </summary>
    public void RegisterNamedStyle(string name, Calteto.Sheets.Style.CellStyle style)
    {
        ArgumentNullException.ThrowIfNull(style);
        // The style is interned first, and the name is then pointed at the resulting id.
        var id = CaltetoNative.InternStyle(Handle, style.ToJson());
        CaltetoNative.SetNamedStyle(Handle, name, id);
    }

    /// <summary>Number of named styles defined in this workbook.</summary>
    public int NamedStyleCount => CaltetoNative.NamedStyleCount(Handle);

    /// <summary>Whether a named style with this name is defined.</summary>
    public bool HasNamedStyle(string name) => CaltetoNative.NamedStyleId(Handle, name) >= 0;

    /// <summary>Removes a named style by name. Returns whether one was defined.</summary>
    public bool RemoveNamedStyle(string name) => CaltetoNative.RemoveNamedStyle(Handle, name);

    /// <summary>
    /// Replaces a named style in place, by name. Returns whether one was defined.
    /// </summary>
    public bool UpdateNamedStyle(string name, Calteto.Sheets.Style.CellStyle style)
    {
        ArgumentNullException.ThrowIfNull(style);
        var id = CaltetoNative.InternStyle(Handle, style.ToJson());
        return CaltetoNative.UpdateNamedStyle(Handle, name, id);
    }

    /// <summary>
    /// Custom table styles as a JSON string.
    /// </summary>
    public string CustomTableStyles
    {
        get => CaltetoNative.CustomTableStylesJson(Handle);
        set => CaltetoNative.SetCustomTableStylesJson(Handle, value);
    }

    private sealed class WorkbookHandle : NativeHandle
    {
        internal WorkbookHandle(long value) : base(value) { }
        protected override bool ReleaseHandle()
        {
            // A native failure while freeing is reported as false rather than thrown out of the
            // release.
            try { CaltetoNative.Free(Value); return true; }
            catch (CaltetoException) { return false; }
        }
    }
}
