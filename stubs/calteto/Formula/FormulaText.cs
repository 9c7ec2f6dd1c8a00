// A stand-in for the native calteto engine: rewrites formula text (reference shifts, fill offsets, A1/R1C1, locales).
using System.Text;

namespace Calteto.Engine.Formulas;

/// <summary>Raised for a locale tag the stand-in does not know (status 3).</summary>
public sealed class UnknownLocaleException(string tag) : Exception($"unknown locale '{tag}'");

/// <summary>
/// Rewrites formula source kept as text. Every method takes canonical (en-US, A1) text with or without a
/// leading '=', keeps everything but the rewritten parts as written, and throws FormulaSyntaxException for
/// text that does not tokenize.
/// </summary>
public static class FormulaText
{
    /// <summary>
    /// Shifts references after rows (rows = true) or columns were inserted or deleted on <paramref name="changedSheet"/>.
    /// count &gt; 0 inserts count rows/columns before index <paramref name="at"/> (0-based); count &lt; 0 deletes -count
    /// starting at <paramref name="at"/>. References into deleted cells become #REF! (a range only when all of it is
    /// deleted; otherwise it shrinks). Unqualified references belong to <paramref name="formulaSheet"/>. With a band,
    /// only references lying wholly inside columns (for row shifts) or rows (for column shifts) bandFirst..bandLast move,
    /// as for inserting or deleting cells.
    /// </summary>
    public static string ShiftReferences(string formula, string formulaSheet, string changedSheet, bool rows, int at, int count,
        int bandFirst = 0, int bandLast = int.MaxValue)
    {
        return Rewrite(formula, r =>
        {
            if (!string.Equals(r.Sheet ?? formulaSheet, changedSheet, StringComparison.OrdinalIgnoreCase)) return false;
            if (r.Shape == (rows ? RefShape.Columns : RefShape.Rows)) return false;
            var (r1, c1, r2, c2) = r.Bounds;
            var (lo, hi) = rows ? (c1, c2) : (r1, r2);
            if (lo < bandFirst || hi > bandLast) return false;
            int max = rows ? Reference.MaxRow : Reference.MaxCol;
            int a = rows ? r.Row1 : r.Col1, b = rows ? r.Row2 : r.Col2;
            bool swap = a > b;
            if (swap) (a, b) = (b, a);
            if (count > 0)
            {
                if (a >= at) a += count;
                if (b >= at) b += count;
                if (a > max) r.Deleted = true;
                b = Math.Min(b, max);
            }
            else
            {
                int n = -count, end = at + n - 1;
                if (a >= at && b <= end) r.Deleted = true;
                else
                {
                    a = a < at ? a : a > end ? a - n : at;
                    b = b < at ? b : b > end ? b - n : at - 1;
                }
            }
            if (swap) (a, b) = (b, a);
            if (rows) { r.Row1 = a; r.Row2 = b; } else { r.Col1 = a; r.Col2 = b; }
            return true;
        });
    }

    /// <summary>
    /// Moves the relative parts of every reference by an offset, as filling or copying a formula from one cell to
    /// another does; absolute ('$') parts stay. A reference pushed off the grid becomes #REF!.
    /// </summary>
    public static string TranslateReferences(string formula, int rowOffset, int colOffset)
    {
        if (rowOffset == 0 && colOffset == 0) return formula;
        return Rewrite(formula, r =>
        {
            if (r.Shape != RefShape.Columns)
            {
                if (!r.AbsRow1) r.Row1 += rowOffset;
                if (!r.AbsRow2) r.Row2 += rowOffset;
            }
            if (r.Shape != RefShape.Rows)
            {
                if (!r.AbsCol1) r.Col1 += colOffset;
                if (!r.AbsCol2) r.Col2 += colOffset;
            }
            bool rowsOk = r.Shape == RefShape.Columns || (Math.Min(r.Row1, r.Row2) >= 0 && Math.Max(r.Row1, r.Row2) <= Reference.MaxRow);
            bool colsOk = r.Shape == RefShape.Rows || (Math.Min(r.Col1, r.Col2) >= 0 && Math.Max(r.Col1, r.Col2) <= Reference.MaxCol);
            if (!rowsOk || !colsOk) r.Deleted = true;
            return true;
        });
    }

    /// <summary>The references a formula names (deleted ones left out).</summary>
    public static List<Reference> References(string formula) =>
        Lexer.Tokenize(formula, Syntax.Canonical).Where(t => t.Kind == TokenKind.Reference && !t.Ref!.Deleted).Select(t => t.Ref!).ToList();

    /// <summary>The defined names a formula uses, with their sheet prefix if any.</summary>
    public static List<(string? Sheet, string Name)> Names(string formula) =>
        Lexer.Tokenize(formula, Syntax.Canonical).Where(t => t.Kind == TokenKind.Name).Select(t => (t.Sheet, t.Content)).ToList();

    /// <summary>A1 text to R1C1, relative to the 0-based cell holding it.</summary>
    public static string ToR1C1(string formula, int anchorRow, int anchorCol)
    {
        var tokens = Lexer.Tokenize(formula, Syntax.Canonical);
        Parser.Parse(tokens, Syntax.Canonical);
        return Join(formula, tokens, t => t.Kind == TokenKind.Reference ? t.Ref!.ToR1C1(anchorRow, anchorCol) : t.Text);
    }

    /// <summary>R1C1 text to A1, relative to the 0-based cell holding it.</summary>
    public static string ToA1(string formula, int anchorRow, int anchorCol)
    {
        var syntax = Syntax.Canonical with { R1C1 = true, AnchorRow = anchorRow, AnchorCol = anchorCol };
        var tokens = Lexer.Tokenize(formula, syntax);
        Parser.Parse(tokens, syntax);
        return Join(formula, tokens, t => t.Kind == TokenKind.Reference ? t.Ref!.ToA1() : t.Text);
    }

    /// <summary>
    /// Translates between canonical text and a locale's (function names, argument separator, decimal mark):
    /// toCanonical reads locale text and writes canonical. Throws UnknownLocaleException for a locale it does not know.
    /// </summary>
    public static string Localize(string formula, string localeTag, bool toCanonical)
    {
        if (FormatLocale.Find(localeTag) is null) throw new UnknownLocaleException(localeTag);
        string language = FormatLocale.Language(localeTag);
        var local = language == "en" ? Syntax.Canonical : Syntax.Semicolon;
        var (from, to) = toCanonical ? (local, Syntax.Canonical) : (Syntax.Canonical, local);
        var names = Translations.GetValueOrDefault(language) ?? [];
        var tokens = Lexer.Tokenize(formula, from);
        Parser.Parse(tokens, from);
        int braces = 0;
        return Join(formula, tokens, t =>
        {
            switch (t.Kind)
            {
                case TokenKind.OpenBrace: braces++; break;
                case TokenKind.CloseBrace: braces--; break;
                case TokenKind.Separator: return (braces > 0 ? to.ArrayColumn : to.List).ToString();
                case TokenKind.RowSeparator: return to.ArrayRow.ToString();
                case TokenKind.Number: return t.Text.Replace(from.Decimal, to.Decimal);
                case TokenKind.Name when toCanonical && t.Sheet is null:
                    foreach (string b in (string[])["TRUE", "FALSE"])
                        if (string.Equals(names.GetValueOrDefault(b), t.Text, StringComparison.OrdinalIgnoreCase)) return b;
                    return t.Text;
                case TokenKind.Function or TokenKind.Bool:
                {
                    string key = t.Text.ToUpperInvariant();
                    var match = toCanonical ? names.FirstOrDefault(p => p.Value.Equals(key, StringComparison.OrdinalIgnoreCase)).Key : names.GetValueOrDefault(key);
                    return match ?? t.Text;
                }
            }
            return t.Text;
        });
    }

    static readonly Dictionary<string, Dictionary<string, string>> Translations = new()
    {
        ["de"] = Table("SUM=SUMME,AVERAGE=MITTELWERT,PRODUCT=PRODUKT,COUNT=ANZAHL,COUNTA=ANZAHL2,COUNTBLANK=ANZAHLLEEREZELLEN,SUMPRODUCT=SUMMENPRODUKT," +
            "ROUND=RUNDEN,ROUNDUP=AUFRUNDEN,ROUNDDOWN=ABRUNDEN,INT=GANZZAHL,MOD=REST,SQRT=WURZEL,POWER=POTENZ,SIGN=VORZEICHEN,IF=WENN,IFERROR=WENNFEHLER," +
            "IFNA=WENNNV,CHOOSE=WAHL,AND=UND,OR=ODER,NOT=NICHT,TRUE=WAHR,FALSE=FALSCH,ISBLANK=ISTLEER,ISNUMBER=ISTZAHL,ISTEXT=ISTTEXT,ISERROR=ISTFEHLER," +
            "NA=NV,CONCATENATE=VERKETTEN,CONCAT=TEXTKETTE,LEN=LÄNGE,LEFT=LINKS,RIGHT=RECHTS,MID=TEIL,UPPER=GROSS,LOWER=KLEIN,TRIM=GLÄTTEN,VALUE=WERT," +
            "REPT=WIEDERHOLEN,SUBSTITUTE=WECHSELN,FIND=FINDEN,EXACT=IDENTISCH,DATE=DATUM,YEAR=JAHR,MONTH=MONAT,DAY=TAG,HOUR=STUNDE,SECOND=SEKUNDE," +
            "WEEKDAY=WOCHENTAG,TIME=ZEIT,TODAY=HEUTE,NOW=JETZT,SUBTOTAL=TEILERGEBNIS,VLOOKUP=SVERWEIS,HLOOKUP=WVERWEIS,MATCH=VERGLEICH,ROW=ZEILE," +
            "COLUMN=SPALTE,ROWS=ZEILEN,COLUMNS=SPALTEN,SUMIF=SUMMEWENN,AVERAGEIF=MITTELWERTWENN,COUNTIF=ZÄHLENWENN,SEQUENCE=SEQUENZ,TRANSPOSE=MTRANS"),
        ["fr"] = Table("SUM=SOMME,AVERAGE=MOYENNE,PRODUCT=PRODUIT,COUNT=NB,COUNTA=NBVAL,COUNTBLANK=NB.VIDE,SUMPRODUCT=SOMMEPROD,ROUND=ARRONDI," +
            "ROUNDUP=ARRONDI.SUP,ROUNDDOWN=ARRONDI.INF,INT=ENT,SQRT=RACINE,POWER=PUISSANCE,SIGN=SIGNE,IF=SI,IFERROR=SIERREUR,IFNA=SI.NON.DISP," +
            "CHOOSE=CHOISIR,AND=ET,OR=OU,NOT=NON,TRUE=VRAI,FALSE=FAUX,ISBLANK=ESTVIDE,ISNUMBER=ESTNUM,ISTEXT=ESTTEXTE,ISERROR=ESTERREUR," +
            "CONCATENATE=CONCATENER,LEN=NBCAR,LEFT=GAUCHE,RIGHT=DROITE,MID=STXT,UPPER=MAJUSCULE,LOWER=MINUSCULE,TRIM=SUPPRESPACE,TEXT=TEXTE," +
            "VALUE=CNUM,SUBSTITUTE=SUBSTITUE,FIND=TROUVE,YEAR=ANNEE,MONTH=MOIS,DAY=JOUR,HOUR=HEURE,SECOND=SECONDE,WEEKDAY=JOURSEM,TIME=TEMPS," +
            "TODAY=AUJOURDHUI,NOW=MAINTENANT,SUBTOTAL=SOUS.TOTAL,VLOOKUP=RECHERCHEV,HLOOKUP=RECHERCHEH,MATCH=EQUIV,ROW=LIGNE,COLUMN=COLONNE," +
            "ROWS=LIGNES,COLUMNS=COLONNES,SUMIF=SOMME.SI,AVERAGEIF=MOYENNE.SI,COUNTIF=NB.SI"),
    };

    static Dictionary<string, string> Table(string pairs) =>
        pairs.Split(',').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);

    /// <summary>Re-renders only the references the change function touched.</summary>
    static string Rewrite(string formula, Func<Reference, bool> change)
    {
        var tokens = Lexer.Tokenize(formula, Syntax.Canonical);
        bool any = false;
        foreach (var t in tokens)
        {
            if (t.Kind != TokenKind.Reference || t.Ref!.Deleted || !change(t.Ref)) continue;
            t.Text = t.Ref.ToA1();
            any = true;
        }
        return any ? Join(formula, tokens, t => t.Text) : formula;
    }

    static string Join(string original, List<Token> tokens, Func<Token, string> render)
    {
        var sb = new StringBuilder(original.StartsWith('=') ? "=" : "");
        foreach (var t in tokens) sb.Append(render(t));
        return sb.ToString();
    }
}
