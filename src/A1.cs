namespace Calteto.Sheets;

/// <summary>
/// Parsing of A1 references: <c>"B4"</c>, <c>"A1:C5"</c>, and a leading <c>Sheet1!</c> /
/// <c>'Sheet Name'!</c>. Results are zero-based coordinates.
/// </summary>
internal static class A1
{
    /// <summary>
    /// Both limits are inclusive counts. Whole-row and whole-column ranges end at the limit minus
    /// one, the last zero-based index.
    /// </summary>
    private const int MaxRow = 1048576; // inclusive
    private const int MaxColumn = 16384; // inclusive

    /// <summary>Parses "A1" or "A1:B2" into [startRow, startCol, endRow, endCol], zero-based.</summary>
    internal static int[] ParseRange(string a1)
    {
        if (a1 is null) throw new ArgumentException("null A1 reference");
        var s = a1.Trim();
        var colon = s.IndexOf(':');
        if (colon < 0)
        {
            var rc = ParseCell(s);
            return [rc[0], rc[1], rc[0], rc[1]];
        }

        var p = ParseEndpoint(s[..colon]);
        var q = ParseEndpoint(s[(colon + 1)..]);
        // A whole-column side anchors with a bare row, a whole-row side with a
        // bare column: mixing the two on one axis is not a range Excel writes.
        if (p[0] < 0 != (q[0] < 0) || p[1] < 0 != (q[1] < 0))
            throw new ArgumentException($"bad range reference: '{a1}'");

        // A whole-column side (row -1) spans every row. Otherwise Min and Max put reversed corners
        // in order: "A:C" gives [0, 0, 1048575, 2], and "C5:A1" gives [0, 0, 4, 2].
        var r0 = p[0] < 0 ? 0 : Math.Min(p[0], q[0]);
        var r1 = p[0] < 0 ? MaxRow - 1 : Math.Max(p[0], q[0]);
        var c0 = p[1] < 0 ? 0 : Math.Min(p[1], q[1]);
        var c1 = p[1] < 0 ? MaxColumn - 1 : Math.Max(p[1], q[1]);
        return [r0, c0, r1, c1];
    }

    /// <summary>
    /// Splits an optional sheet qualifier off a reference -
    /// <c>"Sheet2!A1"</c> and <c>"'Monthly Report'!A1"</c> (with <c>''</c> escaping a
    /// quote in the name). Returns the name (null when the reference is
    /// unqualified) and what is left.
    /// </summary>
    internal static string?[] SplitSheet(string reference)
    {
        if (reference is null) throw new ArgumentException("null reference");
        var s = reference.Trim();
        // An unquoted name is everything before the first '!'. Text with no '!' comes back with a
        // null name and the whole reference.
        if (!s.StartsWith('\''))
        {
            var bang = s.IndexOf('!');
            return bang < 0 ? [null, s] : [s[..bang], s[(bang + 1)..]];
        }

        var name = new System.Text.StringBuilder();
        var i = 1;
        var n = s.Length;
        var closed = false;
        while (i < n)
        {
            var c = s[i];
            if (c == '\'')
            {
                // A doubled quote inside the name is one literal quote, so "'O''Brien'!A1" gives
                // the name O'Brien.
                if (i + 1 < n && s[i + 1] == '\'')
                {
                    name.Append('\'');
                    i += 2;
                    continue;
                }

                closed = true;
                i++;
                break;
            }

            name.Append(c);
            i++;
        }

        if (!closed) throw new ArgumentException($"unterminated sheet name in '{reference}'");
        // The closing quote must be followed directly by '!'. A quoted name with nothing after it
        // is rejected.
        if (i >= n || s[i] != '!') throw new ArgumentException($"expected '!' after the sheet name in '{reference}'");
        return [name.ToString(), s[(i + 1)..]];
    }

    /// <summary>
    /// One side of a range: a cell (<c>A1</c>, <c>$B$4</c>) - whose row of -1 in the
    /// result means a bare column (<c>A</c>, a whole-column anchor) - or, the other
    /// way round, a bare row (<c>3</c>).
    /// </summary>
    private static int[] ParseEndpoint(string reference)
    {
        var t = reference.Trim();
        // A bare column is tried first, then a bare row. Mixed text such as "B4" falls through to
        // ParseCell, which throws on anything that is not a cell.
        var col = BareColumn(t);
        if (col >= 0) return [-1, col];
        var row = BareRow(t);
        return row >= 0 ? [row, -1] : ParseCell(t);
    }

    /// <summary>A bare column name (<c>B</c>, <c>$AP</c>), zero-based, or -1 when the text is not one.</summary>
    internal static int BareColumn(string reference)
    {
        int i = 0, n = reference.Length;
        if (i < n && reference[i] == '$') i++;
        int col = 0;
        for (; i < n; i++)
        {
            char u = char.ToUpperInvariant(reference[i]);
            if (u is < 'A' or > 'Z') return -1;
            // Letters count in base 26 with no zero digit: "AB" is 1*26+2 = 28, index 27. Checking
            // after each letter stops growth past 16384 and returns -1.
            col = col * 26 + (u - 'A' + 1);
            if (col > MaxColumn) return -1;
        }

        // Empty text or a lone "$" leaves col at 0, which is not a column.
        return col == 0 ? -1 : col - 1;
    }

    /// <summary>A bare row number (<c>3</c>, <c>$12</c>), zero-based, or -1 when the text is not one.</summary>
    private static int BareRow(string reference)
    {
        int i = 0, n = reference.Length;
        if (i < n && reference[i] == '$') i++;
        long row = 0;
        bool any = false;
        for (; i < n; i++)
        {
            char c = reference[i];
            if (c is < '0' or > '9') return -1;
            row = row * 10 + (c - '0');
            // The row is held in a long and checked after each digit, so long digit runs return -1
            // instead of overflowing. Row 0 does not exist in A1.
            if (row > MaxRow) return -1;
            any = true;
        }

        return any && row != 0 ? (int)(row - 1) : -1;
    }

    /// <summary>Column index zero-based to A1 letters. 0 is A; 25 is Z; 26 is AA.</summary>
    internal static string ColumnName(int col)
    {
        if (col < 0) throw new ArgumentException($"negative column: {col}");
        var sb = new System.Text.StringBuilder();
        int c = col;
        // Subtracting one after each division accounts for the missing zero digit. For 27: 27 % 26
        // gives 'B', 27 / 26 - 1 = 0 gives 'A', and the result is "AB".
        do { sb.Insert(0, (char)('A' + c % 26)); c = c / 26 - 1; } while (c >= 0);
        return sb.ToString();
    }

    /// <summary>"B4" -> [3, 1], zero-based. Throws on anything that is not a cell reference.</summary>
    internal static int[] ParseCell(string reference)
    {
        int i = 0, n = reference.Length, col = 0;
        if (i < n && reference[i] == '$') i++; // absolute marker: discarded, positions are always concrete here
        while (i < n)
        {
            char c = char.ToUpperInvariant(reference[i]);
            if (c is < 'A' or > 'Z') break;
            // Held one past the last column, so long runs cannot overflow; the grid refuses it.
            col = Math.Min(col * 26 + (c - 'A' + 1), MaxColumn + 1);
            i++;
        }

        if (col == 0) throw new ArgumentException($"bad cell reference: '{reference}'");
        // A second '$' marks an absolute row, as in "$B$4".
        if (i < n && reference[i] == '$') i++;

        long row = 0;
        bool digits = false;
        for (; i < n; i++)
        {
            char c = reference[i];
            if (c is < '0' or > '9') throw new ArgumentException($"bad cell reference: '{reference}'");
            row = Math.Min(row * 10 + (c - '0'), MaxRow + 1);
            digits = true;
        }

        if (!digits || row == 0) throw new ArgumentException($"bad cell reference: '{reference}'");
        return [(int)(row - 1), col - 1];
    }
}
