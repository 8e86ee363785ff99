/*
 * The parts that make an expression run. RPNExpr tokenizes the text, parses it by precedence into
 * a postfix list of nodes and evaluates that list from its last node. RPNEnvironment holds the
 * function classes by name and creates a new node for each call. RPNFunction is the base of those
 * classes: it reads its arguments from the nodes below it and converts each by its ParamTypes
 * letter before Calc runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RPNExpression
{
    /// <summary>
    /// One expression. Syntax: numbers with a . decimal point, 'strings' ('' for a quote), true,
    /// false, #yyyy-MM-dd# or #yyyy-MM-dd HH:mm:ss#, NAME(arg, arg), [Name] or a bare name for a
    /// variable, operators from low to high precedence: or; and; not; = &lt;&gt; &lt; &gt; &lt;= &gt;=;
    /// + -; * / div mod; unary + -; and parentheses.
    /// </summary>
    public class RPNExpr
    {
        // Fields
        public RPNEnvironment Environment;
        public Dorsatec.AppPanel appPanel;
        /// <summary>
        /// Index of the RPNList node being evaluated; GetValue starts it at the last node, and a
        /// complete evaluation must leave it at -1, below the first node.
        /// </summary>
        public int Position;
        /// <summary>
        /// Nodes in postfix order, with each operator or function after its operands, so the root
        /// is last: 1 + 2 * 3 gives 1, 2, 3, *, +. Each Prepare rebuilds it.
        /// </summary>
        public List<RPNObject> RPNList;
        /// <summary>
        /// VariableByName asks this for a value the first time it meets a name; a null answer, or
        /// no handler at all, makes the name unknown.
        /// </summary>
        public event OnGetVariableHandler OnGetVariable;

        private string expression;
        /// <summary>
        /// Filled by Tokenize and always ending with exactly one Eof token; current is the parser's
        /// index into it.
        /// </summary>
        private List<Token> tokens;
        private int current;
        /// <summary>
        /// Cache of resolved variables by name, compared case-sensitively. Prepare does not clear
        /// it, so each name's value is fetched once per RPNExpr.
        /// </summary>
        private Dictionary<string, RpnUserVariable> variables = new Dictionary<string, RpnUserVariable>();

        private class Token
        {
            public RPNTokenType Type;
            public string Text;
            /// <summary>
            /// Holds the parsed literal for Number (double), String (text without quotes), Boolean
            /// and DateTime, the name for Ident and SquareBracket, and null for operators.
            /// </summary>
            public object Value;
            /// <summary>
            /// Zero-based offset of the token's first character; error messages report it plus one.
            /// </summary>
            public int Pos;
        }

        // Methods
        public RPNExpr(string expression)
        {
            this.expression = expression;
        }

        /// <summary>
        /// Builds RPNList from the expression, or throws an Exception that names the problem.
        /// </summary>
        public void Prepare()
        {
            // A null expression is tokenized as empty, which leaves only Eof, so the descent
            // reaches ParsePrimary and throws 'value expected'.
            this.tokens = this.Tokenize(this.expression == null ? "" : this.expression);
            // Resetting the cursor and the list lets Prepare run again on the same object.
            this.current = 0;
            this.RPNList = new List<RPNObject>();
            this.ParseOr();
            // ParseOr stops at the first token it cannot use, so anything before Eof is extra
            // text, as in 1 2 or a ).
            if (this.Peek().Type != RPNTokenType.Eof)
            {
                throw this.SyntaxError("unexpected '" + this.Peek().Text + "'");
            }
        }

        public object GetValue()
        {
            // RPNList is null until the first Prepare.
            if (this.RPNList == null || this.RPNList.Count == 0)
            {
                throw new Exception("The expression is not prepared.");
            }
            // Evaluation starts at the root, the last node; reading it pulls its operands from the
            // nodes below and moves Position down.
            this.Position = this.RPNList.Count - 1;
            object result = this.RPNList[this.Position].GetValue();
            // A full walk leaves Position at -1; any other value means that nodes before the
            // root's subtree were never read.
            if (this.Position != -1)
            {
                throw new Exception("Error in expression \"" + this.expression + "\": " + (this.Position + 1) + " value(s) left over.");
            }
            return result;
        }

        public RpnUserVariable VariableByName(string name)
        {
            RpnUserVariable variable;
            // Only the first lookup of a name calls OnGetVariable; later lookups return the cached
            // RpnUserVariable with the value fetched that first time.
            if (!this.variables.TryGetValue(name, out variable))
            {
                object value = null;
                if (this.OnGetVariable != null)
                {
                    value = this.OnGetVariable(name);
                }
                if (value == null)
                {
                    throw new Exception("Unknown variable " + name + " in expression \"" + this.expression + "\".");
                }
                variable = new RpnUserVariable(name, value);
                this.variables[name] = variable;
            }
            return variable;
        }

        private Exception SyntaxError(string problem)
        {
            // Uses the current token's position, so it only gives a meaningful position during
            // parsing, after Tokenize has filled tokens.
            return new Exception("Syntax error in expression \"" + this.expression + "\" at position " + (this.Peek().Pos + 1) + ": " + problem + ".");
        }

        /// <summary>
        /// Scans the text once from left to right. Each pass either consumes at least one
        /// character, throws, or returns at the end with a final Eof token.
        /// </summary>
        private List<Token> Tokenize(string s)
        {
            List<Token> list = new List<Token>();
            int i = 0;
            while (true)
            {
                while (i < s.Length && Char.IsWhiteSpace(s[i])) i++;
                Token t = new Token();
                // Pos is taken after the blanks are skipped, so it points at the token itself.
                t.Pos = i;
                list.Add(t);
                if (i >= s.Length)
                {
                    t.Type = RPNTokenType.Eof;
                    t.Text = "end of expression";
                    return list;
                }
                char c = s[i];
                int start = i;
                // Reads digits, then optionally a point and more digits. 12.5 is one number, but
                // in 12. or .5 the point is left over and rejected as an unexpected character. A
                // leading minus is a separate token that becomes unary minus.
                if (Char.IsDigit(c))
                {
                    while (i < s.Length && Char.IsDigit(s[i])) i++;
                    if (i + 1 < s.Length && s[i] == '.' && Char.IsDigit(s[i + 1]))
                    {
                        i++;
                        while (i < s.Length && Char.IsDigit(s[i])) i++;
                    }
                    t.Type = RPNTokenType.Number;
                    t.Text = s.Substring(start, i - start);
                    // The invariant culture makes the point the decimal separator whatever the
                    // machine's settings are.
                    t.Value = Double.Parse(t.Text, CultureInfo.InvariantCulture);
                }
                else if (c == '\'')
                {
                    StringBuilder sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length)
                        {
                            throw new Exception("Syntax error in expression \"" + s + "\" at position " + (start + 1) + ": unterminated string.");
                        }
                        if (s[i] == '\'')
                        {
                            // Two quotes in a row inside a string stand for one quote: 'it''s'
                            // gives it's.
                            if (i + 1 < s.Length && s[i + 1] == '\'')
                            {
                                sb.Append('\'');
                                i += 2;
                                continue;
                            }
                            i++;
                            break;
                        }
                        sb.Append(s[i]);
                        i++;
                    }
                    t.Type = RPNTokenType.String;
                    // Text keeps the outer quotes and doubled quotes as written; only Value holds
                    // the decoded string.
                    t.Text = s.Substring(start, i - start);
                    t.Value = sb.ToString();
                }
                else if (c == '#' || c == '[')
                {
                    char close = c == '#' ? '#' : ']';
                    // The closing character is searched for from the next character on, so #...#
                    // and [...] cannot nest or contain their own closing character.
                    int end = s.IndexOf(close, i + 1);
                    if (end < 0)
                    {
                        throw new Exception("Syntax error in expression \"" + s + "\" at position " + (start + 1) + ": missing '" + close + "'.");
                    }
                    t.Text = s.Substring(start, end + 1 - start);
                    // Blanks just inside the delimiters are dropped, so [ Total ] names the
                    // variable Total.
                    string inner = s.Substring(start + 1, end - start - 1).Trim();
                    i = end + 1;
                    if (c == '#')
                    {
                        DateTime d;
                        // Only the two exact layouts are accepted, with a 24-hour clock and
                        // seconds required; anything else, such as a time without seconds, is a
                        // syntax error.
                        if (!DateTime.TryParseExact(inner, new string[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                        {
                            throw new Exception("Syntax error in expression \"" + s + "\" at position " + (start + 1) + ": bad date " + t.Text + ".");
                        }
                        t.Type = RPNTokenType.DateTime;
                        t.Value = d;
                    }
                    else
                    {
                        if (inner.Length == 0)
                        {
                            throw new Exception("Syntax error in expression \"" + s + "\" at position " + (start + 1) + ": empty variable name.");
                        }
                        t.Type = RPNTokenType.SquareBracket;
                        t.Value = inner;
                    }
                }
                else if (Char.IsLetter(c) || c == '_')
                {
                    while (i < s.Length && (Char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '.')) i++;
                    t.Text = s.Substring(start, i - start);
                    // Keywords are matched without regard to case, so AND, And and and are all the
                    // And operator; any other name keeps its spelling as Value.
                    switch (t.Text.ToLowerInvariant())
                    {
                        case "and": t.Type = RPNTokenType.And; break;
                        case "or": t.Type = RPNTokenType.Or; break;
                        case "not": t.Type = RPNTokenType.Not; break;
                        case "div": t.Type = RPNTokenType.Div; break;
                        case "mod": t.Type = RPNTokenType.Mod; break;
                        case "true": t.Type = RPNTokenType.Boolean; t.Value = true; break;
                        case "false": t.Type = RPNTokenType.Boolean; t.Value = false; break;
                        default: t.Type = RPNTokenType.Ident; t.Value = t.Text; break;
                    }
                }
                else
                {
                    // Two-character operators are tried first, so <= is not read as < followed by
                    // =. At the last character two is empty, and only one-character operators can
                    // match.
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                    if (two == "<=") t.Type = RPNTokenType.LessOrEqual;
                    else if (two == ">=") t.Type = RPNTokenType.GreaterOrEqual;
                    else if (two == "<>") t.Type = RPNTokenType.NotEqual;
                    else
                    {
                        // Null marks a one-character operator for the advance below.
                        two = null;
                        switch (c)
                        {
                            case '(': t.Type = RPNTokenType.StartParentheses; break;
                            case ')': t.Type = RPNTokenType.EndParentheses; break;
                            case ',': t.Type = RPNTokenType.EndParam; break;
                            case '+': t.Type = RPNTokenType.Plus; break;
                            case '-': t.Type = RPNTokenType.Minus; break;
                            case '*': t.Type = RPNTokenType.Multiply; break;
                            case '/': t.Type = RPNTokenType.Divide; break;
                            case '=': t.Type = RPNTokenType.Equal; break;
                            case '<': t.Type = RPNTokenType.Less; break;
                            case '>': t.Type = RPNTokenType.Greater; break;
                            default:
                                throw new Exception("Syntax error in expression \"" + s + "\" at position " + (start + 1) + ": unexpected character '" + c + "'.");
                        }
                    }
                    i += two == null ? 1 : 2;
                    t.Text = s.Substring(start, i - start);
                }
            }
        }

        private Token Peek()
        {
            return this.tokens[this.current];
        }

        private Token Next()
        {
            Token t = this.tokens[this.current];
            // The cursor never moves past Eof, so repeated Peek or Next calls at the end keep
            // returning Eof and every parse loop stops.
            if (t.Type != RPNTokenType.Eof) this.current++;
            return t;
        }

        private void AddOperator(Token t, RPNTokenType type)
        {
            // OperatorStr keeps the source text; the type passed in can differ from the token's
            // own, as it does for unary plus and minus.
            RPNOperator op = new RPNOperator(this, RPNObjectType.Operator);
            op.OperatorType = type;
            op.OperatorStr = t.Text;
            this.RPNList.Add(op);
        }

        private void AddFunction(RPNFunction f)
        {
            // Owner gives the function's GetValue access to RPNList and Position.
            f.Owner = this;
            f.ObjectType = RPNObjectType.Function;
            this.RPNList.Add(f);
        }

        /// <summary>
        /// Lowest precedence and left associative: each right operand is parsed before the operator
        /// node is added, so a or b or c gives a, b, or, c, or.
        /// </summary>
        private void ParseOr()
        {
            this.ParseAnd();
            while (this.Peek().Type == RPNTokenType.Or)
            {
                Token t = this.Next();
                this.ParseAnd();
                this.AddOperator(t, t.Type);
            }
        }

        /// <summary>
        /// And binds tighter than or: a or b and c gives a, b, c, and, or.
        /// </summary>
        private void ParseAnd()
        {
            this.ParseNot();
            while (this.Peek().Type == RPNTokenType.And)
            {
                Token t = this.Next();
                this.ParseNot();
                this.AddOperator(t, t.Type);
            }
        }

        /// <summary>
        /// Not is a prefix operator that recurses into itself, so not not a gives a, not, not. It
        /// binds looser than comparisons, so not a = b negates a = b.
        /// </summary>
        private void ParseNot()
        {
            if (this.Peek().Type == RPNTokenType.Not)
            {
                Token t = this.Next();
                this.ParseNot();
                this.AddOperator(t, t.Type);
                return;
            }
            this.ParseComparison();
        }

        private void ParseComparison()
        {
            this.ParseAdd();
            // Every token type declared from Less through Equal in RPNTokenType counts as a
            // comparison. Comparisons chain from left to right, so a < b < c compares the result
            // of a < b with c.
            while (this.Peek().Type >= RPNTokenType.Less && this.Peek().Type <= RPNTokenType.Equal)
            {
                Token t = this.Next();
                this.ParseAdd();
                this.AddOperator(t, t.Type);
            }
        }

        /// <summary>
        /// Left associative: 1 - 2 - 3 gives 1, 2, -, 3, -, which is (1 - 2) - 3.
        /// </summary>
        private void ParseAdd()
        {
            this.ParseMul();
            while (this.Peek().Type == RPNTokenType.Plus || this.Peek().Type == RPNTokenType.Minus)
            {
                Token t = this.Next();
                this.ParseMul();
                this.AddOperator(t, t.Type);
            }
        }

        private void ParseMul()
        {
            this.ParseUnary();
            // As with comparisons, the range from Multiply to Mod in RPNTokenType decides which
            // tokens are multiplicative.
            while (this.Peek().Type >= RPNTokenType.Multiply && this.Peek().Type <= RPNTokenType.Mod)
            {
                Token t = this.Next();
                this.ParseUnary();
                // RPNOperator has no case for div and mod: they run as the DIV and MOD functions.
                if (t.Type == RPNTokenType.Div) this.AddFunction(new DivFunction());
                else if (t.Type == RPNTokenType.Mod) this.AddFunction(new ModFunction());
                else this.AddOperator(t, t.Type);
            }
        }

        private void ParseUnary()
        {
            // Prefix signs stack and bind tighter than * and /, so -2 * 3 gives 2, unary minus, 3,
            // *. The sign is stored as UnaryPlus or UnaryMinus so the operator node can tell it
            // from the binary form.
            if (this.Peek().Type == RPNTokenType.Plus || this.Peek().Type == RPNTokenType.Minus)
            {
                Token t = this.Next();
                this.ParseUnary();
                this.AddOperator(t, t.Type == RPNTokenType.Plus ? RPNTokenType.UnaryPlus : RPNTokenType.UnaryMinus);
                return;
            }
            this.ParsePrimary();
        }

        private void ParsePrimary()
        {
            Token t = this.Peek();
            switch (t.Type)
            {
                case RPNTokenType.Number:
                case RPNTokenType.String:
                case RPNTokenType.Boolean:
                case RPNTokenType.DateTime:
                    this.Next();
                    // A literal becomes an operand node that holds the value the tokenizer already
                    // parsed.
                    RPNOperand operand = new RPNOperand(this, RPNObjectType.Operand);
                    operand.Value = t.Value;
                    this.RPNList.Add(operand);
                    return;

                // Parentheses only steer the parse and add no node: (1 + 2) * 3 gives 1, 2, +, 3,
                // *.
                case RPNTokenType.StartParentheses:
                    this.Next();
                    this.ParseOr();
                    if (this.Peek().Type != RPNTokenType.EndParentheses)
                    {
                        throw this.SyntaxError("')' expected instead of '" + this.Peek().Text + "'");
                    }
                    this.Next();
                    return;

                case RPNTokenType.SquareBracket:
                case RPNTokenType.Ident:
                case RPNTokenType.Div:
                case RPNTokenType.Mod:
                    // DIV(a, b) and MOD(a, b) are calls too; a bare div or mod is not a value.
                    if (t.Type != RPNTokenType.SquareBracket && this.tokens[this.current + 1].Type == RPNTokenType.StartParentheses)
                    {
                        // A non-Eof token is never last, so current + 1 above stays within the
                        // list. The name is consumed here, and ParseCall consumes the '(' that
                        // follows.
                        this.Next();
                        this.ParseCall(t);
                        return;
                    }
                    if (t.Type == RPNTokenType.Div || t.Type == RPNTokenType.Mod) break;
                    this.Next();
                    // A bare name and a bracketed name become the same kind of node carrying the
                    // name, so [Total] and Total are equivalent.
                    RPNVariable variable = new RPNVariable(this, RPNObjectType.Variable);
                    variable.Name = (string)t.Value;
                    this.RPNList.Add(variable);
                    return;
            }
            throw this.SyntaxError("value expected instead of '" + t.Text + "'");
        }

        private void ParseCall(Token name)
        {
            // Environment must be set before Prepare for any expression that calls a function;
            // expressions without calls never reach this check.
            if (this.Environment == null)
            {
                throw new Exception("No functions are registered for expression \"" + this.expression + "\".");
            }
            // The lookup ignores case, and each call site gets its own instance, so the Params of
            // one call are never shared with another.
            RPNFunction f = this.Environment.CreateFunction(name.Text);
            if (f == null)
            {
                throw new Exception("Unknown function " + name.Text + " in expression \"" + this.expression + "\".");
            }
            this.Next(); // (
            int count = 0;
            // An empty list, as in F(), gives zero arguments; a trailing comma, as in F(a,), makes
            // ParseOr throw 'value expected'.
            if (this.Peek().Type != RPNTokenType.EndParentheses)
            {
                while (true)
                {
                    this.ParseOr();
                    count++;
                    if (this.Peek().Type != RPNTokenType.EndParam) break;
                    this.Next();
                }
            }
            if (this.Peek().Type != RPNTokenType.EndParentheses)
            {
                throw this.SyntaxError("',' or ')' expected instead of '" + this.Peek().Text + "'");
            }
            this.Next();
            // The count is checked only after the whole argument list is parsed, against the
            // number of ParamTypes letters.
            if (count != f.ParamTypes.Length)
            {
                throw new Exception("Function " + name.Text + " takes " + f.ParamTypes.Length + " argument(s), not " + count + ", in expression \"" + this.expression + "\".");
            }
            // The function node follows its arguments, which completes the postfix order: F(a, b)
            // gives a, b, F.
            this.AddFunction(f);
        }
    }

    public class RPNEnvironment
    {
        // Fields
        private Dictionary<string, Type> functions = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        // Methods
        public RPNEnvironment()
        {
        }

        /// <summary>
        /// Registers an RPNFunction class under the name in its Function attribute.
        /// </summary>
        public void RegisterFunction(Type functionType)
        {
            // The type needs the Function attribute, which supplies the registered name, and must
            // derive from RPNFunction.
            FunctionAttribute attr = (FunctionAttribute)Attribute.GetCustomAttribute(functionType, typeof(FunctionAttribute));
            if (attr == null || !typeof(RPNFunction).IsAssignableFrom(functionType))
            {
                throw new Exception(functionType.Name + " is not a function class.");
            }
            // Names ignore case, and registering a second type under the same name replaces the
            // first.
            this.functions[attr.FunctionName] = functionType;
        }

        /// <summary>
        /// Returns a new node of the function registered under the name, or null.
        /// </summary>
        public RPNFunction CreateFunction(string name)
        {
            Type functionType;
            if (!this.functions.TryGetValue(name, out functionType))
            {
                return null;
            }
            // Activator needs a public parameterless constructor; a fresh node for each call keeps
            // separate calls apart.
            return (RPNFunction)Activator.CreateInstance(functionType);
        }

        /// <summary>
        /// No data source is attached, so a data field's value stays as it is.
        /// </summary>
        public virtual void CalcDataField(string fieldName, ref object value)
        {
        }
    }

    /// <summary>
    /// A function node: evaluating it reads and converts its arguments into Params, then Calc
    /// computes the result from them.
    /// </summary>
    public abstract class RPNFunction : RPNObject
    {
        // Fields
        public object[] Params;

        // Methods
        public abstract object Calc();

        public virtual void Aggregate()
        {
        }

        public virtual void Reset()
        {
        }

        /// <summary>
        /// One letter per argument from the Function attribute: B bool, S string, N double,
        /// D DateTime, A any.
        /// </summary>
        public string ParamTypes
        {
            // Read by reflection on every access; a class without the attribute, or without
            // ParamTypes in it, takes no arguments.
            get
            {
                FunctionAttribute attr = (FunctionAttribute)Attribute.GetCustomAttribute(this.GetType(), typeof(FunctionAttribute));
                return attr == null || attr.ParamTypes == null ? "" : attr.ParamTypes;
            }
        }

        public override string ToString()
        {
            // Gives the registered name for error messages, or the class name when the attribute
            // is missing.
            FunctionAttribute attr = (FunctionAttribute)Attribute.GetCustomAttribute(this.GetType(), typeof(FunctionAttribute));
            return attr == null ? this.GetType().Name : attr.FunctionName;
        }

        public override object GetValue()
        {
            // Steps off the function's own node onto its last argument.
            this.Owner.Position--;
            string types = this.ParamTypes;
            this.Params = new object[types.Length];
            // The nearest node is the last argument.
            for (int i = types.Length - 1; i >= 0; i--)
            {
                // Each argument node is evaluated at the current Position and must leave Position
                // just below its own subtree, so the next read finds the previous argument. For
                // nodes a, b, F, this reads b at index 1, then a at index 0.
                object value = this.Owner.RPNList[this.Owner.Position].GetValue();
                try
                {
                    // Letters other than B, S, N and D, such as A, leave the value unconverted.
                    switch (types[i])
                    {
                        case 'B': value = Convert.ToBoolean(value); break;
                        case 'S': value = Convert.ToString(value); break;
                        case 'N': value = Convert.ToDouble(value); break;
                        case 'D':
                            // A string passed as a date argument goes through SmartStrToDate
                            // rather than Convert.ToDateTime.
                            if (value is string) value = RPNFunctionUtils.SmartStrToDate((string)value);
                            else value = Convert.ToDateTime(value);
                            break;
                    }
                }
                catch (Exception e)
                {
                    // The message numbers arguments from one and shows the value as it was before
                    // the failed conversion.
                    throw new Exception("Argument " + (i + 1) + " of " + this.ToString() + " (" + Convert.ToString(value) + ") has the wrong type: " + e.Message);
                }
                this.Params[i] = value;
            }
            // Calc runs only after every argument is stored in Params in its declared order.
            return this.Calc();
        }
    }
}
