// A stand-in for the native calteto engine: parses formula tokens into a small expression tree.
using System.Collections.Concurrent;
using System.Globalization;

namespace Calteto.Engine.Formulas;

public abstract class Node;
public sealed class Literal(Value value) : Node { public Value Value { get; } = value; }
public sealed class RefNode(Reference reference) : Node { public Reference Reference { get; } = reference; }
public sealed class NameNode(string? sheet, string name) : Node { public string? Sheet { get; } = sheet; public string Name { get; } = name; }
public sealed class Call(string name, Node[] args) : Node { public string Name { get; } = name; public Node[] Args { get; } = args; }
public sealed class Unary(char op, Node operand) : Node { public char Op { get; } = op; public Node Operand { get; } = operand; }
public sealed class Binary(string op, Node left, Node right) : Node { public string Op { get; } = op; public Node Left { get; } = left; public Node Right { get; } = right; }
public sealed class Missing : Node { public static readonly Missing Instance = new(); }

public sealed class Parser
{
    readonly List<Token> _t;
    readonly Syntax _syntax;
    int _p;

    Parser(List<Token> tokens, Syntax syntax)
    {
        _t = tokens.Where(t => t.Kind != TokenKind.Space).ToList();
        _syntax = syntax;
    }

    static readonly ConcurrentDictionary<string, Node> Cache = new();

    /// <summary>Parses canonical (en-US, A1) formula text; a leading '=' is optional. Throws FormulaSyntaxException.</summary>
    public static Node Parse(string formula)
    {
        if (Cache.TryGetValue(formula, out var cached)) return cached;
        var node = Parse(Lexer.Tokenize(formula, Syntax.Canonical), Syntax.Canonical);
        if (Cache.Count > 10000) Cache.Clear();
        Cache[formula] = node;
        return node;
    }

    public static Node Parse(List<Token> tokens, Syntax syntax)
    {
        var p = new Parser(tokens, syntax);
        if (p._t.Count == 0) throw new FormulaSyntaxException("empty formula");
        var e = p.Comparison();
        if (p._p < p._t.Count) throw new FormulaSyntaxException($"unexpected '{p._t[p._p].Text}'");
        return e;
    }

    Token? Peek => _p < _t.Count ? _t[_p] : null;
    bool IsOp(params string[] ops) => Peek is { Kind: TokenKind.Operator } t && ops.Contains(t.Text);

    Node Comparison()
    {
        var left = Concat();
        while (IsOp("=", "<>", "<", ">", "<=", ">=")) { string op = _t[_p++].Text; left = new Binary(op, left, Concat()); }
        return left;
    }

    Node Concat()
    {
        var left = Additive();
        while (IsOp("&")) { _p++; left = new Binary("&", left, Additive()); }
        return left;
    }

    Node Additive()
    {
        var left = Term();
        while (IsOp("+", "-")) { string op = _t[_p++].Text; left = new Binary(op, left, Term()); }
        return left;
    }

    Node Term()
    {
        var left = Power();
        while (IsOp("*", "/")) { string op = _t[_p++].Text; left = new Binary(op, left, Power()); }
        return left;
    }

    Node Power()
    {
        var left = Prefix();
        while (IsOp("^")) { _p++; left = new Binary("^", left, Prefix()); }
        return left;
    }

    Node Prefix()
    {
        if (IsOp("-", "+")) { char op = _t[_p++].Text[0]; return new Unary(op, Prefix()); }
        var e = Primary();
        while (IsOp("%")) { _p++; e = new Unary('%', e); }
        return e;
    }

    Node Primary()
    {
        var t = Peek ?? throw new FormulaSyntaxException("formula ends too early");
        _p++;
        switch (t.Kind)
        {
            case TokenKind.Number: return new Literal(Value.Of(Number(t.Text)));
            case TokenKind.String: return new Literal(Value.Of(t.Content));
            case TokenKind.Bool: return new Literal(Value.Of(t.Text.Equals("TRUE", StringComparison.OrdinalIgnoreCase)));
            case TokenKind.Error: return new Literal(Value.Error(Errors.Code(t.Text)));
            case TokenKind.Reference: return t.Ref!.Deleted ? new Literal(Value.Error(Errors.Ref)) : new RefNode(t.Ref);
            case TokenKind.Name: return new NameNode(t.Sheet, t.Content);
            case TokenKind.Open:
            {
                var e = Comparison();
                Expect(TokenKind.Close, ")");
                return e;
            }
            case TokenKind.Function: return Function(t.Text);
            case TokenKind.OpenBrace: return ArrayLiteral();
        }
        throw new FormulaSyntaxException($"unexpected '{t.Text}'");
    }

    Node Function(string name)
    {
        Expect(TokenKind.Open, "(");
        var args = new List<Node>();
        if (Peek?.Kind == TokenKind.Close) { _p++; return new Call(name, []); }
        while (true)
        {
            args.Add(Peek?.Kind is TokenKind.Separator or TokenKind.Close ? Missing.Instance : Comparison());
            var t = Peek ?? throw new FormulaSyntaxException($"missing ')' after {name}");
            _p++;
            if (t.Kind == TokenKind.Close) break;
            if (t.Kind != TokenKind.Separator) throw new FormulaSyntaxException($"unexpected '{t.Text}' in {name}");
        }
        return new Call(name, args.ToArray());
    }

    Node ArrayLiteral()
    {
        var rows = new List<List<Value>> { new() };
        while (true)
        {
            var t = Peek ?? throw new FormulaSyntaxException("missing '}'");
            _p++;
            bool negative = false;
            if (t.Kind == TokenKind.Operator && t.Text == "-" && Peek?.Kind == TokenKind.Number) { negative = true; t = _t[_p++]; }
            rows[^1].Add(t.Kind switch
            {
                TokenKind.Number => Value.Of(negative ? -Number(t.Text) : Number(t.Text)),
                TokenKind.String => Value.Of(t.Content),
                TokenKind.Bool => Value.Of(t.Text.Equals("TRUE", StringComparison.OrdinalIgnoreCase)),
                TokenKind.Error => Value.Error(Errors.Code(t.Text)),
                _ => throw new FormulaSyntaxException($"unexpected '{t.Text}' in an array"),
            });
            var sep = Peek ?? throw new FormulaSyntaxException("missing '}'");
            _p++;
            if (sep.Kind == TokenKind.CloseBrace) break;
            if (sep.Kind == TokenKind.RowSeparator) rows.Add([]);
            else if (sep.Kind != TokenKind.Separator) throw new FormulaSyntaxException($"unexpected '{sep.Text}' in an array");
        }
        if (rows.Any(r => r.Count != rows[0].Count)) throw new FormulaSyntaxException("array rows differ in length");
        var a = new Value[rows.Count, rows[0].Count];
        for (int r = 0; r < rows.Count; r++)
            for (int c = 0; c < rows[r].Count; c++) a[r, c] = rows[r][c];
        return new Literal(Value.OfArray(a));
    }

    void Expect(TokenKind kind, string text)
    {
        if (Peek?.Kind != kind) throw new FormulaSyntaxException($"expected '{text}'");
        _p++;
    }

    double Number(string text) =>
        double.Parse(_syntax.Decimal == '.' ? text : text.Replace(_syntax.Decimal, '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
}
