/*
 * Reads details of the running Windows version from the registry and WMI, and compiles text
 * predicates over them into delegates. WindowsOSVersion.Get fills the struct.
 * WindowsOSVersionPredicate tokenizes a string such as [BuildNumber] >= 19041 && [CanRunWSL2] =
 * true, parses the tokens into an expression tree over a WindowsOSVersion parameter and compiles
 * it once in the constructor, so Match is a plain delegate call. Property names and literal values
 * are checked during parsing, so a malformed predicate throws from the constructor rather than
 * from Match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace CommunityInstaller
{
    public enum WindowsInstallationType
    {
        Unknown,
        Client,
        Server
    }

    public struct WindowsOSVersion
    {
        public int BuildNumber { get; set; }
        public int UBR { get; set; }
        public WindowsInstallationType InstallationType { get; set; }
        public string EditionID { get; set; }
        public string Features { get; set; }
        
        /// <summary>
        /// Example: build 19041 passes whatever its UBR.
        /// </summary>
        private bool CanRunWSL2Normal => BuildNumber >= 19018;

        /// <summary>
        /// Example: build 18363 with UBR 1040 passes; build 18362 with UBR 1039 does not, and
        /// neither does any build below 18362.
        /// </summary>
        private bool CanRunWSL2BackPort => BuildNumber >= 18362 && UBR >= 1040;
        public bool CanRunWSL2 => CanRunWSL2Normal || CanRunWSL2BackPort;

        public static WindowsOSVersion Get()
        {
            const string path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            using (var key = Registry.LocalMachine.OpenSubKey(path))
            {
                // A missing or non-numeric build string leaves build at 0.
                int.TryParse(key.GetValue("CurrentBuildNumber", "0") as string, out var build);
                var installationType = WindowsInstallationType.Unknown;
                // On a failed parse TryParse resets the result to the enum's default value, which
                // is Unknown.
                Enum.TryParse(key.GetValue("InstallationType", "Unknown") as string, out installationType);
                // The cast expects UBR to be stored as an integer, as a registry DWORD reads back;
                // a value of any other type throws.
                var ubr = (int)key.GetValue("UBR", 0);
                return new WindowsOSVersion
                {
                    BuildNumber = build,
                    EditionID = (string)key.GetValue("EditionID", string.Empty),
                    InstallationType = installationType,
                    Features = GetWindowsFeatures(),
                    UBR = ubr,
                };
            }
        }

        /// <summary>
        /// Builds one block per optional feature: a name line, a state line and a blank line.
        /// FeaturesContains depends on this layout. Any exception yields an empty string.
        /// </summary>
        private static string GetWindowsFeatures()
        {
            try
            {
                var sb = new StringBuilder();
                using var mc = new System.Management.ManagementClass("Win32_OptionalFeature");
                using var instances = mc.GetInstances();
                foreach (var mo in instances)
                {
                    using (mo)
                    {
                        sb.AppendLine("Feature Name : " + mo.Properties["Name"].Value.ToString());
                        // Only an InstallState of exactly 1 is written as Enabled; every other
                        // value is written as Disabled.
                        sb.AppendLine("State : " + (mo.Properties["InstallState"].Value.ToString() == "1" ? "Enabled" : "Disabled"));
                        sb.AppendLine();
                    }
                }

                return sb.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The delegate is bound to a new predicate instance, so parse errors surface here, not
        /// when the delegate runs.
        /// </summary>
        public static Func<WindowsOSVersion, bool> ParsePredicate(string predicate)
        {
            return new WindowsOSVersionPredicate(predicate).Match;
        }
    }

    public class WindowsOSVersionPredicate
    {
        struct Token
        {
            public string Text { get; set; }
            public bool IsOperator { get; set; }
        }

        enum CharCategory
        {
            Literal, WhiteSpace, Operator
        }

        /// <summary>
        /// Splits the text into runs of literal and operator characters, with whitespace only
        /// separating them. A change of category ends the current token, so [BuildNumber]&gt;=19041
        /// yields the same three tokens as the spaced form, and adjacent operator characters merge,
        /// so &gt; followed by = becomes &gt;=.
        /// </summary>
        static IEnumerable<Token> Tokenize(string predicate)
        {
            var category = CharCategory.WhiteSpace;
            var sb = new StringBuilder();
            foreach (var c in predicate)
            {
                if (char.IsWhiteSpace(c))
                {
                    // Skips leading and repeated whitespace. The category is not reset after
                    // whitespace, so the next character starts a fresh buffer of whichever kind it
                    // is.
                    if (category == CharCategory.WhiteSpace || sb.Length == 0)
                        continue;

                    yield return new Token { Text = sb.ToString(), IsOperator = category == CharCategory.Operator};
                    sb.Clear();
                }
                else if ("~=<>!|&()".Contains(c))
                {
                    if (category != CharCategory.Operator)
                    {
                        if (sb.Length > 0)
                            yield return new Token { Text = sb.ToString(), IsOperator = category == CharCategory.Operator};
                        sb.Clear();
                        category = CharCategory.Operator;
                    }
                    sb.Append(c);
                }
                else
                {
                    if (category == CharCategory.Literal)
                    {
                        sb.Append(c);
                        continue;
                    }

                    if (sb.Length > 0)
                        yield return new Token { Text = sb.ToString(), IsOperator = category == CharCategory.Operator};
                    sb.Clear();
                    category = CharCategory.Literal;
                    sb.Append(c);
                }
            }

            // Flushes the last token, since the input need not end in whitespace.
            if (sb.Length > 0)
            {
                yield return new Token { Text = sb.ToString(), IsOperator = category == CharCategory.Operator};
            }
        }

        /// <summary>
        /// Only these six bracketed names are accepted and the match is case-sensitive; anything
        /// else throws an exception that lists the valid names.
        /// </summary>
        static PropertyInfo GetPropertyReference(string text)
        {
            switch (text)
            {
                case "[BuildNumber]":
                    return typeof(WindowsOSVersion).GetProperty("BuildNumber");
                case "[InstallationType]":
                    return typeof(WindowsOSVersion).GetProperty("InstallationType");
                case "[EditionID]":
                    return typeof(WindowsOSVersion).GetProperty("EditionID");
                case "[Features]":
                    return typeof(WindowsOSVersion).GetProperty("Features");
                case "[UBR]":
                    return typeof(WindowsOSVersion).GetProperty("UBR");
                case "[CanRunWSL2]":
                    return typeof(WindowsOSVersion).GetProperty("CanRunWSL2");
                default:
                    throw new ArgumentException("Expected: [BuildNumber], [InstallationType], [EditionID], [UBR], [CanRunWSL2] or [Features]. got: " + text, nameof(text));
            }
        }

        /// <summary>
        /// ~= maps to Call only as a marker; ParseLeafExpression then builds a method call instead
        /// of a binary comparison.
        /// </summary>
        static ExpressionType ParseOperator(string text)
        {
            switch (text)
            {
                case "=":
                case "==":
                    return ExpressionType.Equal;
                case "!=":
                    return ExpressionType.NotEqual;
                case "!":
                    return ExpressionType.Not;
                case "<":
                    return ExpressionType.LessThan;
                case "<=":
                    return ExpressionType.LessThanOrEqual;
                case ">":
                    return ExpressionType.GreaterThan;
                case ">=":
                    return ExpressionType.GreaterThanOrEqual;
                case "||":
                    return ExpressionType.OrElse;
                case "|":
                    return ExpressionType.Or;
                case "&&":
                    return ExpressionType.AndAlso;
                case "~=":
                    return ExpressionType.Call;
                default:
                    throw new ArgumentException("Unrecognized operator: " + text, nameof(text));
            }
        }

        /// <summary>
        /// The suffix is appended to the property name to find a static method on this class, so
        /// [Features] ~= X calls FeaturesContains.
        /// </summary>
        static string ParseCallSuffix(string text)
        {
            return text == "~=" ? "Contains" : "";
        }

        /// <summary>
        /// Handles grouping and the logical connectives and leaves simple comparisons to
        /// ParseLeafExpression. There is no precedence: the list is split at the first &amp;&amp;
        /// or || from the left, so a || b &amp;&amp; c parses as a || (b &amp;&amp; c), and a
        /// &amp;&amp; b || c parses as a &amp;&amp; (b || c).
        /// </summary>
        static Expression ParsePredicate(IList<Token> tokens, ParameterExpression paramExpression)
        {
            // Parentheses are recognised only when they open the token list. The group ends at the
            // first ) found, and it may be followed only by && or || and a further predicate.
            if (tokens[0].Text == "(")
            {
                var parenthesisCloser = tokens.Select((t, ix) => new { t, ix }).First(t => t.t.Text == ")").ix;
                var predicate = tokens.Skip(1).Take(parenthesisCloser - 1).ToList();
                var predicateExpr = ParsePredicate(predicate, paramExpression);
                if (parenthesisCloser == tokens.Count - 1)
                {
                    return predicateExpr;
                }
                else
                if (tokens[parenthesisCloser + 1].Text == "&&")
                {
                    var remainingPredicate = tokens.Skip(parenthesisCloser + 2).ToList();
                    var remainingPredicateExpr = ParsePredicate(remainingPredicate, paramExpression);
                    return Expression.AndAlso(predicateExpr, remainingPredicateExpr);
                }
                else
                if (tokens[parenthesisCloser + 1].Text == "||")
                {
                    var remainingPredicate = tokens.Skip(parenthesisCloser + 2).ToList();
                    var remainingPredicateExpr = ParsePredicate(remainingPredicate, paramExpression);
                    return Expression.OrElse(predicateExpr, remainingPredicateExpr);
                }
                else
                {
                    throw new ArgumentOutOfRangeException();
                }
            }

            for (var ix = 0; ix < tokens.Count; ix++)
            {
                if (tokens[ix].Text == "&&")
                {
                    var leftPredicate = tokens.Take(ix).ToList();
                    var leftPredicateExpr = ParsePredicate(leftPredicate, paramExpression);
                    var rightPredicate = tokens.Skip(ix + 1).ToList();
                    var rightPredicateExpr = ParsePredicate(rightPredicate, paramExpression);

                    return Expression.AndAlso(
                        leftPredicateExpr,
                        rightPredicateExpr);
                }

                if (tokens[ix].Text == "||")
                {
                    var leftPredicate = tokens.Take(ix).ToList();
                    var leftPredicateExpr = ParsePredicate(leftPredicate, paramExpression);
                    var rightPredicate = tokens.Skip(ix + 1).ToList();
                    var rightPredicateExpr = ParsePredicate(rightPredicate, paramExpression);

                    return Expression.OrElse(
                        leftPredicateExpr,
                        rightPredicateExpr);
                }
            }
            return ParseLeafExpression(tokens, paramExpression);
        }
        
        /// <summary>
        /// Looks for " : " plus the name followed by CRLF, which matches the name line written by
        /// GetWindowsFeatures. It therefore tests whether the feature is listed, not its state, and
        /// an empty Features string never matches.
        /// </summary>
        static bool FeaturesContains(string features, string required)
        {
            return features.Contains(" : " + required + "\r\n");
        }

        /// <summary>
        /// One extra right-hand value in a leaf, with the connective (OrElse for |, AndAlso for
        /// &amp;) that joins its comparison to the ones before it.
        /// </summary>
        struct Variant
        {
            public object Value;
            public Func<Expression, Expression, BinaryExpression> Func;
        }

        /// <summary>
        /// Expects a property, an operator and a value, then optional pairs of | or &amp; and
        /// another value, so the count is odd and at least 3. Example: [InstallationType] = Client
        /// | Server becomes (v.InstallationType == Client) || (v.InstallationType == Server). Joins
        /// are applied left to right, each wrapping the expression built so far.
        /// </summary>
        static Expression ParseLeafExpression(IList<Token> tokens, ParameterExpression paramExpression)
        {
            if (tokens.Count < 3 || tokens.Count % 2 != 1)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (tokens[0].IsOperator || !tokens[1].IsOperator)
            {
                throw new ArgumentOutOfRangeException();
            }

            for (var ix = 2; ix < tokens.Count; ix++)
            {
                if ((ix % 2) == 0)
                {
                    if (tokens[ix].IsOperator)
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                }

                if ((ix % 2) == 1)
                {
                    if (tokens[ix].Text != "|" && tokens[ix].Text != "&")
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                }
            }

            var property = GetPropertyReference(tokens[0].Text);
            var operatorType = ParseOperator(tokens[1].Text);
            var callSuffix = ParseCallSuffix(tokens[1].Text);
            // Values are converted to the property's type here, so a bad number or enum name
            // throws at construction.
            var constant = GetValue(tokens[2].Text, property);
            var variants = new List<Variant>();
            for (var ix = 4; ix < tokens.Count; ix += 2)
            {
                variants.Add(new Variant
                {
                    Value = GetValue(tokens[ix].Text, property),
                    Func = tokens[ix-1].Text == "|" ? (Func<Expression, Expression, BinaryExpression>)Expression.OrElse : Expression.AndAlso
                });
            }

            var propertyExpr = Expression.Property(paramExpression, property);
            
            Expression expr;

            if (operatorType != ExpressionType.Call)
            {
                expr = Expression.MakeBinary(
                    operatorType,
                    propertyExpr,
                    Expression.Constant(constant));
                foreach (var variant in variants)
                {
                    expr = variant.Func(
                        expr,
                        Expression.MakeBinary(
                            operatorType,
                            propertyExpr,
                            Expression.Constant(variant.Value)));
                }
            }
            else
            {
                // The static method is looked up by name on this class and called with the
                // property value and the constant. FeaturesContains is the only such method here,
                // so ~= resolves only for [Features].
                expr = Expression.Call(typeof(WindowsOSVersionPredicate), property.Name + callSuffix, null, propertyExpr, Expression.Constant(constant));
                foreach (var variant in variants)
                {
                    expr = variant.Func(
                        expr,
                        Expression.Call(typeof(WindowsOSVersionPredicate), property.Name + callSuffix, null, propertyExpr, Expression.Constant(variant.Value)));
                }
            }

            return expr;
        }

        /// <summary>
        /// Wraps the parsed body in a lambda over a single parameter named v, ready to compile.
        /// </summary>
        static Expression<Func<WindowsOSVersion, bool>> ParsePredicate(IList<Token> tokens)
        {
            var paramExpression = Expression.Parameter(typeof(WindowsOSVersion), "v");
            var expr = ParsePredicate(tokens, paramExpression);
            return Expression.Lambda<Func<WindowsOSVersion, bool>>(
                expr,
                paramExpression);

        }

        /// <summary>
        /// Strings pass through unchanged and ints are parsed with the invariant culture. Bools
        /// accept True or False in any case, while enum names must match their case exactly.
        /// </summary>
        static object GetValue(string text, PropertyInfo property)
        {
            if (property.PropertyType == typeof(string))
            {
                return text;
            }
            if (property.PropertyType == typeof(int))
            {
                return int.Parse(text, CultureInfo.InvariantCulture);
            }
            if (property.PropertyType == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (property.PropertyType.IsEnum)
            {
                return Enum.Parse(property.PropertyType, text);
            }
            throw new ArgumentException("Unexpected property type: " + property.PropertyType);
        }

        public WindowsOSVersionPredicate(string predicate)
        {
            var expr = ParsePredicate(Tokenize(predicate).ToList());
            // Compiling once here means each Match call runs the compiled delegate without parsing
            // again.
            _predicate = expr.Compile();
        }

        /// <summary>
        /// Null or empty text means no condition and is returned as null rather than as a
        /// predicate.
        /// </summary>
        public static WindowsOSVersionPredicate ParseOrNull(string predicate)
        {
            if (string.IsNullOrEmpty(predicate))
            {
                return null;
            }
            return new WindowsOSVersionPredicate(predicate);
        }

        private readonly Func<WindowsOSVersion, bool> _predicate;

        public bool Match(WindowsOSVersion version)
        {
            return _predicate(version);
        }
    }
}
