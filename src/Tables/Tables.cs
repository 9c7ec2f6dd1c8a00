/*
 * Exposes a sheet's tables and their columns as thin wrappers over the native core. Each Table and
 * TableColumn holds only its owner and a name, so every property other than Name fetches the
 * table's JSON description again through the workbook handle and sheet index. Setters call native
 * functions and turn a false result into an exception. Tables and columns are looked up
 * case-insensitively, and the name stored in the core is kept for later calls.
 */
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Tables;

public sealed record TableStyle
{
	public static TableStyle Default { get; } = new("TableStyleMedium2");

	private readonly string _name = "";

	/// <summary>
	/// Goes through the Name init accessor, so construction also rejects a null or empty name.
	/// </summary>
	public TableStyle(string name) => this.Name = name;

	public string Name
	{
		get => this._name;
		init
		{
			ArgumentException.ThrowIfNullOrEmpty(value);

			this._name = value;
		}
	}

	public bool ShowFirstColumn { get; init; }

	public bool ShowLastColumn { get; init; }

	// the row banding is on unless it is switched off explicitly
	public bool ShowRowStripes { get; init; } = true;

	public bool ShowColumnStripes { get; init; }
}

public sealed class TableCollection : IReadOnlyList<Table>
{
	readonly Sheet _sheet;

	internal TableCollection(Sheet sheet) => this._sheet = sheet;

	/// <summary>
	/// Members query the core on each call and cache nothing, so counts and names reflect edits
	/// made through other objects.
	/// </summary>
	NativeHandle H => this._sheet.Workbook.Handle;

	public int Count => CaltetoNative.TableCount(H, this._sheet.Index);

	public Table this[int index]
	{
		get
		{
			// The core returns null for an index it has no table for, and that null becomes the
			// range exception.
			var name = CaltetoNative.TableName(H, this._sheet.Index, index)
				?? throw new ArgumentOutOfRangeException(nameof(index), index, $"table index {index} of {Count}");

			return new Table(this._sheet, name);
		}
	}

	public Table this[string name]
	{
		get => TryGet(name, out var table) ? table : throw new KeyNotFoundException("no table named " + name);
	}

	/// <summary>
	/// Linear case-insensitive scan. The Table returned carries the name as stored in the core
	/// rather than the caller's spelling.
	/// </summary>
	public bool TryGet(string name, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Table? table)
	{
		ArgumentNullException.ThrowIfNull(name);

		for (int count = Count, i = 0; i < count; i++)
		{
			var actual = CaltetoNative.TableName(H, this._sheet.Index, i);

			if (string.Equals(actual, name, StringComparison.OrdinalIgnoreCase))
			{
				table = new Table(this._sheet, actual!);
				return true;
			}
		}

		table = null;
		return false;
	}

	public Table Add(string name, string range, params string[] columnNames)
		=> Add(name, this._sheet[range], columnNames);

	public Table Add(string name, CellRange range, params string[] columnNames)
	{
		ArgumentException.ThrowIfNullOrEmpty(name);
		ArgumentNullException.ThrowIfNull(range);
		ArgumentNullException.ThrowIfNull(columnNames);

		if (columnNames.Length == 0)
		{
			// without names the first row of the range is read as the header
			CaltetoNative.AddTableFromRange(H, this._sheet.Index, range.FirstRow, range.FirstColumn, range.LastRow, range.LastColumn, name);
		}
		else
		{
			// Explicit names must cover the range column for column; for example, B2:D10 needs
			// exactly three names.
			if (columnNames.Length != range.ColumnCount)
				throw new ArgumentException($"{columnNames.Length} column names for a table {range.ColumnCount} columns wide", nameof(columnNames));

			CaltetoNative.AddTable(H, this._sheet.Index, range.FirstRow, range.FirstColumn, range.LastRow, range.LastColumn, name, columnNames);
		}

		// The returned Table uses the name as given rather than re-reading it from the core.
		return new Table(this._sheet, name);
	}

	/// <summary>
	/// A null typedText is sent as an empty string, and the result is whatever the core reports.
	/// </summary>
	public bool AutoExpand(int row, int column, string typedText) =>
		CaltetoNative.AutoExpandTables(H, this._sheet.Index, row, column, typedText ?? "");

	public bool Remove(string name)
	{
		ArgumentNullException.ThrowIfNull(name);

		// Resolves the name case-insensitively first, then removes by the stored name. Returns
		// false when no table matches or the core reports failure.
		return TryGet(name, out var table) && CaltetoNative.RemoveTable(H, this._sheet.Index, table!.Name);
	}

	public IEnumerator<Table> GetEnumerator()
	{
		// The count is taken once, and any index for which the core returns no name is skipped
		// rather than ending the enumeration with an error.
		var count = Count;

		for (var i = 0; i < count; i++)
		{
			var name = CaltetoNative.TableName(H, this._sheet.Index, i);

			if (name is not null)
				yield return new Table(this._sheet, name);
		}
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Table
{
	readonly Sheet _sheet;

	internal Table(Sheet sheet, string name)
	{
		this._sheet = sheet;
		this.Name = name;
		this.Columns = new TableColumnCollection(this);
	}

	internal NativeHandle H => this._sheet.Workbook.Handle;

	internal int S => this._sheet.Index;

	public string Name { get; }

	/// <summary>
	/// Finds this table's position by a case-insensitive name scan on every call and decodes the
	/// core's JSON description. It throws once the name is gone, for example after ConvertToRange
	/// or Remove.
	/// </summary>
	internal Dictionary<string, object?> Read()
	{
		var count = CaltetoNative.TableCount(H, S);

		for (var i = 0; i < count; i++)
		{
			if (string.Equals(CaltetoNative.TableName(H, S, i), Name, StringComparison.OrdinalIgnoreCase))
			{
				var json = CaltetoNative.TableInfo(H, S, i);

				if (json is not null)
					return Json.Decode(json, "table");
			}
		}

		throw new InvalidOperationException("table " + Name + " no longer exists");
	}

	public CellRange Range
	{
		get
		{
			var entry = Read();

			// Any bound missing from the description defaults to 0.
			return this._sheet.GetRange(
				Json.Int(entry, "firstRow") ?? 0,
				Json.Int(entry, "firstColumn") ?? 0,
				Json.Int(entry, "lastRow") ?? 0,
				Json.Int(entry, "lastColumn") ?? 0);
		}

		set
		{
			ArgumentNullException.ThrowIfNull(value);

			// the header row and at least one data row always stay: the core
			// reports a table that cannot honour that as a failure
			if (!CaltetoNative.ResizeTable(H, S, Name, value.FirstRow, value.FirstColumn, value.LastRow, value.LastColumn))
				throw new ArgumentException("table " + Name + " cannot be resized to " + value.ToA1() + ": the header row must stay in place and at least one data row remain", nameof(value));
		}
	}

	public TableColumnCollection Columns { get; }

	public bool ShowHeaderRow
	{
		// A missing headerRowCount is read as 1, so the header counts as shown; only a stored
		// count of 0 or less hides it.
		get => (Json.Int(Read(), "headerRowCount") ?? 1) > 0;
		set => Require(CaltetoNative.SetTableHeaderRow(H, S, Name, value));
	}

	public bool ShowTotalsRow
	{
		get => Json.IsTrue(Read(), "totalsRowShown");
		set => Require(CaltetoNative.SetTableTotalsRow(H, S, Name, value));
	}

	public TableStyle Style
	{
		get
		{
			// A missing style map or blank styleName falls back to the default style name. The
			// four flags come only from the description, so the record's default of true for row
			// stripes does not apply here.
			var style = Json.Map(Read(), "style") ?? [];
			var name = Json.Str(style, "styleName");

			return new TableStyle(name is { Length: > 0 } ? name : TableStyle.Default.Name)
			{
				ShowFirstColumn = Json.IsTrue(style, "showFirstColumn"),
				ShowLastColumn = Json.IsTrue(style, "showLastColumn"),
				ShowRowStripes = Json.IsTrue(style, "showRowStripes"),
				ShowColumnStripes = Json.IsTrue(style, "showColumnStripes"),
			};
		}
		set
		{
			ArgumentNullException.ThrowIfNull(value);

			var json = new Dictionary<string, object?>
			{
				["styleName"] = value.Name,
				["showFirstColumn"] = value.ShowFirstColumn,
				["showLastColumn"] = value.ShowLastColumn,
				["showRowStripes"] = value.ShowRowStripes,
				["showColumnStripes"] = value.ShowColumnStripes,
			};

			// All five fields are sent together, so assigning a style replaces every flag with the
			// values on the given record.
			Require(CaltetoNative.SetTableStyle(H, S, Name, Json.Encode(json, "table style")));
		}
	}

	// keeps the data, drops the table object
	public void ConvertToRange() => Require(CaltetoNative.RemoveTable(H, S, Name));

	/// <summary>
	/// Turns a failed native call into an exception whose message treats the failure as the table
	/// having gone.
	/// </summary>
	internal void Require(bool ok)
	{
		if (!ok)
			throw new InvalidOperationException("table " + Name + " no longer exists");
	}
}

// The columns are read from the core again for each access.
public sealed class TableColumnCollection : IReadOnlyList<TableColumn>
{
	readonly Table _table;

	internal TableColumnCollection(Table table) => this._table = table;

	/// <summary>
	/// Fetches the table description anew on every call. A missing columns list yields an empty
	/// list, and entries that are not maps are dropped, so indices count only map entries.
	/// </summary>
	internal List<Dictionary<string, object?>> Items()
	{
		var list = new List<Dictionary<string, object?>>();
		var columns = Json.List(this._table.Read(), "columns");

		if (columns is not null)
		{
			foreach (var entry in columns)
			{
				if (entry is Dictionary<string, object?> map)
					list.Add(map);
			}
		}

		return list;
	}

	public int Count => Items().Count;

	public TableColumn this[int index]
	{
		get
		{
			var items = Items();

			if (index < 0 || index >= items.Count)
				throw new ArgumentOutOfRangeException(nameof(index), index, $"column index {index} of {items.Count}");

			// A column with no name in the description gets an empty name.
			return new TableColumn(this._table, Json.Str(items[index], "name") ?? "");
		}
	}

	public TableColumn this[string name]
	{
		get => TryGet(name, out var column) ? column : throw new KeyNotFoundException("table " + this._table.Name + " has no column named " + name);
	}

	public bool TryGet(string name, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out TableColumn? column)
	{
		ArgumentNullException.ThrowIfNull(name);

		foreach (var entry in Items())
		{
			var actual = Json.Str(entry, "name");

			if (string.Equals(actual, name, StringComparison.OrdinalIgnoreCase))
			{
				column = new TableColumn(this._table, actual!);
				return true;
			}
		}

		column = null;
		return false;
	}

	public IEnumerator<TableColumn> GetEnumerator()
	{
		foreach (var entry in Items())
			yield return new TableColumn(this._table, Json.Str(entry, "name") ?? "");
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

// A column of a table, keyed by its name.
public sealed class TableColumn
{
	readonly Table _table;

	internal TableColumn(Table table, string name)
	{
		this._table = table;
		this.Name = name;
	}

	public string Name { get; }

	/// <summary>
	/// Unlike the lookups in TableColumnCollection, this match is ordinal and case-sensitive, so
	/// Name must hold the stored spelling.
	/// </summary>
	Dictionary<string, object?> Own()
	{
		foreach (var entry in this._table.Columns.Items())
		{
			if (Json.Str(entry, "name") == this.Name)
				return entry;
		}

		throw new InvalidOperationException("table " + this._table.Name + " has no column named " + this.Name);
	}

	public TotalsRowFunction? TotalsFunction
	{
		// A missing code gives null, and an unrecognized code, like none, maps to
		// TotalsRowFunction.None.
		get => Json.Str(Own(), "totalsRowFunction") is { } code ? TotalsRowFunctionExtensions.FromCode(code) : null;
		set
		{
			if (value == TotalsRowFunction.Custom)
				throw new ArgumentException("a custom total needs its formula: use SetCustomTotal", nameof(value));

			// Keeps the current label and sends a null formula; assigning null removes the
			// function.
			Set(value is { } function ? function.Code() : null, this.TotalsLabel, null);
		}
	}

	public string? TotalsLabel
	{
		get => Json.Str(Own(), "totalsRowLabel");
		set
		{
			// Rewriting the label sends a null formula, so it is refused while a custom total is
			// set.
			var current = this.TotalsFunction;

			if (current == TotalsRowFunction.Custom)
				throw new InvalidOperationException("the column has a custom total; set it again with SetCustomTotal");

			Set(current is { } function ? function.Code() : null, value, null);
		}
	}

	public void SetCustomTotal(string formula, string? label = null)
	{
		ArgumentException.ThrowIfNullOrEmpty(formula);

		// Custom is always sent together with its formula, and the label is replaced by the one
		// passed here, null included.
		Set(TotalsRowFunction.Custom.Code(), label, formula);
	}

	void Set(string? function, string? label, string? formula)
	{
		// The core's false result is reported as a missing column.
		if (!CaltetoNative.SetTableColumnTotals(this._table.H, this._table.S, this._table.Name, this.Name, function, label, formula))
			throw new InvalidOperationException("table " + this._table.Name + " has no column named " + this.Name);
	}
}

internal static class TotalsRowFunctionExtensions
{
	public static string Code(this TotalsRowFunction value) => value switch
	{
		TotalsRowFunction.None => "none",
		TotalsRowFunction.Sum => "sum",
		TotalsRowFunction.Min => "min",
		TotalsRowFunction.Max => "max",
		TotalsRowFunction.Average => "average",
		TotalsRowFunction.Count => "count",
		TotalsRowFunction.CountNums => "countNums",
		TotalsRowFunction.StdDev => "stdDev",
		TotalsRowFunction.Var => "var",
		TotalsRowFunction.Custom => "custom",
		_ => throw new ArgumentOutOfRangeException(nameof(value)),
	};

	/// <summary>
	/// Both none and any unknown code become None. For every defined value, Code followed by
	/// FromCode gives the value back.
	/// </summary>
	public static TotalsRowFunction FromCode(string code) => code switch
	{
		"sum" => TotalsRowFunction.Sum,
		"min" => TotalsRowFunction.Min,
		"max" => TotalsRowFunction.Max,
		"average" => TotalsRowFunction.Average,
		"count" => TotalsRowFunction.Count,
		"countNums" => TotalsRowFunction.CountNums,
		"stdDev" => TotalsRowFunction.StdDev,
		"var" => TotalsRowFunction.Var,
		"custom" => TotalsRowFunction.Custom,
		_ => TotalsRowFunction.None,
	};
}
