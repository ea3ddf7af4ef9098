/*
 * Evaluates short text expressions against named dictionaries and returns a number, a bool or
 * null. The constructor tokenizes the text once. A recursive-descent parser then walks the token
 * list through a shared index and computes values as it goes, without building a tree. Precedence
 * runs from ||, through &&, comparisons, + and -, * and /, and unary ! and -, down to primaries.
 * Dotted identifiers under state, script, param or workarea resolve through nested dictionaries.
 * Unknown tokens, functions and paths yield 0 or null rather than an error.
 */
using Galmezo.WinAssistant.Contracts;
using System.Text.Json;

namespace Galmezo.WinAssistant.Core;

public sealed class ExpressionEvaluator
{
    private readonly List<Token> tokens;
    private readonly IReadOnlyDictionary<string, object?> variables;
    private readonly double dt;
    /// <summary>
    /// Cursor into tokens shared by every Parse method; each one advances it past the tokens it
    /// consumes.
    /// </summary>
    private int index;

    /// <summary>
    /// The short form passes empty dictionaries for script, param and workarea, so any path under
    /// them resolves to null.
    /// </summary>
    private ExpressionEvaluator(string expression, IReadOnlyDictionary<string, object?> state, double dt) : this(expression, state, new Dictionary<string, object?>(), new Dictionary<string, object?>(), dt, new Dictionary<string, object?>()) { }

    private ExpressionEvaluator(string expression, IReadOnlyDictionary<string, object?> state, IReadOnlyDictionary<string, object?> scriptState, IReadOnlyDictionary<string, object?> parameters, double dt, IReadOnlyDictionary<string, object?> workArea)
    {
        tokens = Tokenize(expression);
        this.dt = dt;
        // Root lookup is case-insensitive, but ParsePrimary only routes identifiers with the exact
        // lowercase prefixes here, so "State.x" evaluates to 0.
        variables = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["state"] = state,
            ["script"] = scriptState,
            ["param"] = parameters,
            ["workarea"] = workArea,
            ["dt"] = dt
        };
    }

    public static object? Evaluate(string expression, IReadOnlyDictionary<string, object?> state, double dt)
    {
        var evaluator = new ExpressionEvaluator(expression, state, dt);
        // Parsing stops after one complete expression and ignores any leftover tokens, so "1 2"
        // evaluates to 1.
        return evaluator.ParseOr();
    }

    public static object? Evaluate(string expression, IReadOnlyDictionary<string, object?> state, IReadOnlyDictionary<string, object?> scriptState, IReadOnlyDictionary<string, object?> parameters, double dt, IReadOnlyDictionary<string, object?> workArea)
    {
        var evaluator = new ExpressionEvaluator(expression, state, scriptState, parameters, dt, workArea);
        return evaluator.ParseOr();
    }

    public static double EvaluateNumber(string expression, IReadOnlyDictionary<string, object?> state, double dt)
    {
        return ToNumber(Evaluate(expression, state, dt));
    }

    public static double EvaluateNumber(string expression, IReadOnlyDictionary<string, object?> state, IReadOnlyDictionary<string, object?> scriptState, IReadOnlyDictionary<string, object?> parameters, double dt, IReadOnlyDictionary<string, object?> workArea)
    {
        return ToNumber(Evaluate(expression, state, scriptState, parameters, dt, workArea));
    }

    public static bool EvaluateBool(string expression, IReadOnlyDictionary<string, object?> state, double dt)
    {
        return ToBool(Evaluate(expression, state, dt));
    }

    public static bool EvaluateBool(string expression, IReadOnlyDictionary<string, object?> state, IReadOnlyDictionary<string, object?> scriptState, IReadOnlyDictionary<string, object?> parameters, double dt, IReadOnlyDictionary<string, object?> workArea)
    {
        return ToBool(Evaluate(expression, state, scriptState, parameters, dt, workArea));
    }

    /// <summary>
    /// Null and unlisted types give 0, and strings parse with the invariant culture: "2.5" gives
    /// 2.5 and "abc" gives 0.
    /// </summary>
    public static double ToNumber(object? value)
    {
        return value switch
        {
            double number => number,
            float number => number,
            int number => number,
            long number => number,
            bool boolean => boolean ? 1 : 0,
            string text when double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) => number,
            _ => 0
        };
    }

    /// <summary>
    /// Only bool, double and string are truthy candidates; an int or long from a dictionary counts
    /// as false even when nonzero.
    /// </summary>
    private static bool ToBool(object? value)
    {
        return value switch
        {
            bool boolean => boolean,
            double number => Math.Abs(number) > 0.000001,
            string text => !string.IsNullOrWhiteSpace(text),
            _ => false
        };
    }

    private object? ParseOr()
    {
        var left = ParseAnd();
        while (Match("||"))
        {
            var right = ParseAnd();
            // Both operands are always evaluated because the right side's tokens must be consumed
            // anyway, so a random() call on the right still runs.
            left = ToBool(left) || ToBool(right);
        }
        return left;
    }

    private object? ParseAnd()
    {
        var left = ParseCompare();
        while (Match("&&"))
        {
            var right = ParseCompare();
            left = ToBool(left) && ToBool(right);
        }
        return left;
    }

    private object? ParseCompare()
    {
        var left = ParseAdd();
        // Comparisons chain left to right: "1 < 2 < 3" becomes true < 3, and true reads as 1, so
        // the result is true.
        while (Peek(">", "<", ">=", "<=", "==", "!="))
        {
            var op = Next().Value;
            var right = ParseAdd();
            left = op switch
            {
                ">" => ToNumber(left) > ToNumber(right),
                "<" => ToNumber(left) < ToNumber(right),
                ">=" => ToNumber(left) >= ToNumber(right),
                "<=" => ToNumber(left) <= ToNumber(right),
                "==" => EqualsComparable(left, right),
                "!=" => !EqualsComparable(left, right),
                _ => false
            };
        }
        return left;
    }

    private object? ParseAdd()
    {
        var left = ParseMul();
        while (Peek("+", "-"))
        {
            var op = Next().Value;
            var right = ParseMul();
            // The result is always a double; strings go through ToNumber, so "+" never
            // concatenates.
            left = op == "+" ? ToNumber(left) + ToNumber(right) : ToNumber(left) - ToNumber(right);
        }
        return left;
    }

    private object? ParseMul()
    {
        var left = ParseUnary();
        while (Peek("*", "/"))
        {
            var op = Next().Value;
            var right = ParseUnary();
            var divisor = ToNumber(right);
            // A divisor smaller than 1e-6 in magnitude becomes +1e-6, so 1/0 gives 1000000 and
            // 1/-0.0000001 also gives a positive 1000000.
            left = op == "*" ? ToNumber(left) * divisor : ToNumber(left) / (Math.Abs(divisor) < 0.000001 ? 0.000001 : divisor);
        }
        return left;
    }

    private object? ParseUnary()
    {
        // Both unary forms recurse, so "!!x" and "--2" nest, and they bind tighter than *: "-2*3"
        // is (-2)*3.
        if (Match("!")) return !ToBool(ParseUnary());
        if (Match("-")) return -ToNumber(ParseUnary());
        return ParsePrimary();
    }

    private object? ParsePrimary()
    {
        if (Match("("))
        {
            var value = ParseOr();
            // A missing closing parenthesis is tolerated because Match does not advance when it
            // fails.
            Match(")");
            return value;
        }

        // Past the last token, Next returns an End token, so an empty expression falls through and
        // yields 0.
        var token = Next();
        if (token.Kind == TokenKind.Number)
        {
            // A malformed number such as "1.2.3" or "." reads as 0, as ToNumber reads any text.
            return ToNumber(token.Value);
        }
        if (token.Kind == TokenKind.Identifier)
        {
            if (Match("("))
            {
                return EvaluateFunction(token.Value);
            }
            // "dt" must match exactly, while true, false and null ignore case.
            if (string.Equals(token.Value, "dt", StringComparison.Ordinal)) return dt;
            if (string.Equals(token.Value, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(token.Value, "false", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(token.Value, "null", StringComparison.OrdinalIgnoreCase)) return null;
            // The tokenizer keeps dots inside identifiers, so "state.speed.x" arrives here as one
            // token.
            if (token.Value.StartsWith("state.", StringComparison.Ordinal) || token.Value.StartsWith("script.", StringComparison.Ordinal) || token.Value.StartsWith("param.", StringComparison.Ordinal) || token.Value.StartsWith("workarea.", StringComparison.Ordinal))
            {
                return ResolvePath(token.Value);
            }
        }
        // Any other consumed token yields 0. This covers unknown identifiers, End, and operators
        // in operand position such as "*".
        return 0d;
    }

    private object? EvaluateFunction(string name)
    {
        // random(min, max) returns min plus a [0,1) fraction of the span, so random(2, 5) lies in
        // [2, 5); missing commas or parentheses are tolerated.
        if (string.Equals(name, "random", StringComparison.OrdinalIgnoreCase))
        {
            var min = ToNumber(ParseOr());
            Match(",");
            var max = ToNumber(ParseOr());
            Match(")");
            return min + Random.Shared.NextDouble() * (max - min);
        }
        // Any other function skips its argument tokens unevaluated and stops at the first ")" or
        // at the End token, whose value is the empty string.
        while (!Peek(")") && !Peek(""))
        {
            Next();
        }
        Match(")");
        return 0d;
    }

    private object? ResolvePath(string path)
    {
        // Empty segments are dropped, so "state..x" resolves like "state.x"; the first segment
        // selects the root dictionary.
        var parts = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !variables.TryGetValue(parts[0], out var current))
        {
            return null;
        }

        foreach (var part in parts.Skip(1))
        {
            if (current is IReadOnlyDictionary<string, object?> read && read.TryGetValue(part, out var next))
            {
                current = next;
                continue;
            }
            if (current is Dictionary<string, object?> dict && dict.TryGetValue(part, out next))
            {
                current = next;
                continue;
            }
            // A missing key, or a non-dictionary value in the middle of the path, gives null;
            // "state.speed.x" is null when speed holds a double.
            return null;
        }
        return current;
    }

    private static bool EqualsComparable(object? left, object? right)
    {
        // Null equals only null, so "state.missing == null" is true but "state.missing == 0" is
        // false.
        if (left is null || right is null) return left is null && right is null;
        // When either side is a bool, both sides are compared by truthiness, so "true == 1" is
        // true.
        if (left is bool || right is bool) return ToBool(left) == ToBool(right);
        // When either side is a string, both are compared as text, ignoring case.
        if (left is string || right is string) return string.Equals(left?.ToString(), right?.ToString(), StringComparison.OrdinalIgnoreCase);
        // Numbers closer than 1e-6 count as equal.
        return Math.Abs(ToNumber(left) - ToNumber(right)) < 0.000001;
    }

    private bool Match(string value)
    {
        if (!Peek(value)) return false;
        index++;
        return true;
    }

    private bool Peek(params string[] values)
    {
        // Only token text is compared, not its kind, so Peek("") matches the End token.
        return index < tokens.Count && values.Contains(tokens[index].Value, StringComparer.Ordinal);
    }

    private Token Next()
    {
        if (index >= tokens.Count)
        {
            return new Token(TokenKind.End, "");
        }
        return tokens[index++];
    }

    private static List<Token> Tokenize(string expression)
    {
        var result = new List<Token>();
        var i = 0;
        while (i < expression.Length)
        {
            var ch = expression[i];
            if (char.IsWhiteSpace(ch))
            {
                i++;
                continue;
            }
            // Any run of digits and dots becomes one number token; "2x" splits into the number 2
            // and the identifier x.
            if (char.IsDigit(ch) || ch == '.')
            {
                var start = i++;
                while (i < expression.Length && (char.IsDigit(expression[i]) || expression[i] == '.')) i++;
                result.Add(new Token(TokenKind.Number, expression[start..i]));
                continue;
            }
            if (char.IsLetter(ch) || ch == '_')
            {
                var start = i++;
                while (i < expression.Length && (char.IsLetterOrDigit(expression[i]) || expression[i] == '_' || expression[i] == '.')) i++;
                result.Add(new Token(TokenKind.Identifier, expression[start..i]));
                continue;
            }
            // Two-character operators are checked before single characters. An unknown character
            // such as "%" becomes an operator token, and the parser reads it as an operand worth
            // 0.
            if (i + 1 < expression.Length)
            {
                var two = expression.Substring(i, 2);
                if (two is ">=" or "<=" or "==" or "!=" or "&&" or "||")
                {
                    result.Add(new Token(TokenKind.Operator, two));
                    i += 2;
                    continue;
                }
            }
            result.Add(new Token(TokenKind.Operator, ch.ToString()));
            i++;
        }
        // The End sentinel gives loops such as the one in EvaluateFunction a stop marker they can
        // test for with Peek("").
        result.Add(new Token(TokenKind.End, ""));
        return result;
    }

    private enum TokenKind { Number, Identifier, Operator, End }
    private sealed record Token(TokenKind Kind, string Value);
}
