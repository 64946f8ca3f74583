// ErpDb: a stand-in for the ERP's SQL Server database, for development and tests, not part of the product.
// The T-SQL → SQLite rewriter. Every command text goes through Rewrite() at execution time;
// the result is cached per distinct text.
//
// How it works: the text is cut into tokens (string literals, [quoted] and "quoted" names, words, @parameters,
// #temp names, numbers, symbols, spaces and comments, so that nothing inside a literal is ever touched), split into
// statements at ';' and at lines 'GO', and each statement's tokens are nested by parentheses into a tree. Each
// rewrite then works on one level of that tree (the tokens between one pair of parentheses), innermost first, so a
// rewrite only has to look left and right on its own level:
//   level rewrites (every level):   WITH (NOLOCK) removed · dbo. removed · functions inlined (Functions.cs) ·
//                                   ISNULL(a,b) → CAST(IFNULL(a,b) AS NUMERIC|TEXT) · TOP n → LIMIT n ·
//                                   OFFSET n ROWS FETCH NEXT m ROWS ONLY → LIMIT m OFFSET n · string + → ||
//   statement rewrites (outer level): IF (EXISTS(… tempdb.dbo.sysobjects …)) DROP TABLE x → DROP TABLE IF EXISTS ·
//                                   EXEC name args → a call of a stand-in procedure (Procedures.cs) ·
//                                   SELECT … INTO #t → CREATE TEMP TABLE · UPDATE t SET … FROM …, t AS y → UPDATE t AS y ·
//                                   ambiguous ORDER BY col → the select list's X.col · CREATE TABLE / INDEX (SQL Server DDL) ·
//                                   SET / USE statements (session options) dropped
// #name and ##name tables become temp."#name" (SQLite's per-connection temp schema).

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ErpDb
{
    /// <summary>
    /// One statement after the rewrite: SQLite text, or the call of a stand-in procedure
    /// </summary>
    internal sealed class Statement
    {
        /// <summary>
        /// The SQLite text (null for a procedure call)
        /// </summary>
        public string Sql;

        /// <summary>
        /// The procedure that EXEC names (null for SQL)
        /// </summary>
        public string Procedure;

        /// <summary>
        /// EXEC's positional arguments
        /// </summary>
        public List<ExecArgument> Arguments;
    }

    /// <summary>
    /// An EXEC argument: a command parameter (@0) or a literal value
    /// </summary>
    internal sealed class ExecArgument
    {
        public string Parameter;
        public object Value;
    }

    internal static class SqlRewriter
    {
        private static readonly ConcurrentDictionary<string, Statement[]> cache = new ConcurrentDictionary<string, Statement[]>();
        private const int CacheLimit = 20000;

        /// <summary>
        /// The statements of a T-SQL text, rewritten for SQLite
        /// </summary>
        public static Statement[] Rewrite(string sql)
        {
            Statement[] statements;
            if (cache.TryGetValue(sql, out statements))
                return statements;
            statements = SplitStatements(Tokenize(sql))
                .Select(tokens => RewriteStatement(Nest(tokens)))
                .Where(s => s != null)
                .ToArray();
            if (cache.Count >= CacheLimit)
                cache.Clear();
            cache[sql] = statements;
            return statements;
        }

        #region Tokens and the tree

        private enum Kind
        {
            Space, Comment, String, Number, Word, Param, Temp, Quoted, Symbol, Group, Raw
        }

        /// <summary>
        /// A token, or a parenthesised group of nodes, or raw text made by a rewrite
        /// </summary>
        private sealed class Node
        {
            public Kind Kind;
            public string Text;
            public List<Node> Items;

            /// <summary>
            /// The value is known to be text (a string literal, or CAST(… AS TEXT)): a '+' next to it is a concatenation
            /// </summary>
            public bool IsText;

            public Node(Kind kind, string text)
            {
                Kind = kind;
                Text = text;
            }

            public static Node Group(List<Node> items)
            {
                return new Node(Kind.Group, null) { Items = items };
            }

            public bool Is(string word)
            {
                return Kind == Kind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
            }

            public bool IsSymbol(string symbol)
            {
                return Kind == Kind.Symbol && Text == symbol;
            }

            public bool IsSignificant
            {
                get { return Kind != Kind.Space && Kind != Kind.Comment; }
            }

            public override string ToString()
            {
                if (Kind != Kind.Group)
                    return Text;
                var sb = new StringBuilder("(");
                foreach (var item in Items)
                    sb.Append(item);
                return sb.Append(')').ToString();
            }
        }

        private static Node Space()
        {
            return new Node(Kind.Space, " ");
        }

        private static Node Word(string text)
        {
            return new Node(Kind.Word, text);
        }

        private static List<Node> Tokenize(string sql)
        {
            var tokens = new List<Node>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < n && char.IsWhiteSpace(sql[i]))
                        i++;
                    tokens.Add(new Node(Kind.Space, sql.Substring(start, i - start)));
                }
                else if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    while (i < n && sql[i] != '\n' && sql[i] != '\r')
                        i++;
                    tokens.Add(new Node(Kind.Comment, sql.Substring(start, i - start)));
                }
                else if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? n : end + 2;
                    tokens.Add(new Node(Kind.Comment, sql.Substring(start, i - start)));
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
                {
                    // 'text' with '' inside; N'text' (SQL Server's Unicode literal) loses its N
                    if (c != '\'')
                        start = ++i;
                    i++;
                    while (i < n && !(sql[i] == '\'' && (i + 1 >= n || sql[i + 1] != '\'')))
                        i += sql[i] == '\'' ? 2 : 1;
                    i = Math.Min(i + 1, n);
                    tokens.Add(new Node(Kind.String, sql.Substring(start, i - start)) { IsText = true });
                }
                else if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    // A quoted name ends at its first ] or ", so the doubled ]] and "" that SQL
                    // Server reads as one character inside a name are not handled.
                    int end = sql.IndexOf(close, i + 1);
                    i = end < 0 ? n : end + 1;
                    tokens.Add(new Node(Kind.Quoted, sql.Substring(start, i - start)));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.'))
                        i++;
                    if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n
                        && (char.IsDigit(sql[i + 1]) || ((sql[i + 1] == '-' || sql[i + 1] == '+') && i + 2 < n && char.IsDigit(sql[i + 2]))))
                    {
                        i += 2;
                        while (i < n && char.IsDigit(sql[i]))
                            i++;
                    }
                    tokens.Add(new Node(Kind.Number, sql.Substring(start, i - start)));
                }
                else if (c == '@' || c == '#')
                {
                    i++;
                    while (i < n && (sql[i] == c || IsWordChar(sql[i])))
                        i++;
                    string text = sql.Substring(start, i - start);
                    // A ##name table also goes to the per-connection temp schema, so other
                    // connections cannot see it, unlike SQL Server's global temp tables.
                    tokens.Add(c == '@'
                        ? new Node(Kind.Param, text)
                        : new Node(Kind.Temp, "temp.\"" + text + "\""));
                }
                else if (IsWordChar(c))
                {
                    while (i < n && IsWordChar(sql[i]))
                        i++;
                    tokens.Add(new Node(Kind.Word, sql.Substring(start, i - start)));
                }
                else
                {
                    string two = i + 1 < n ? sql.Substring(i, 2) : null;
                    int length = two == "<>" || two == "!=" || two == "<=" || two == ">=" || two == "||" ? 2 : 1;
                    i += length;
                    tokens.Add(new Node(Kind.Symbol, sql.Substring(start, length)));
                }
            }
            return tokens;
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '$';
        }

        /// <summary>
        /// Splits at ';' and at a word GO that stands alone on its line (the batch separator of SQL Server scripts)
        /// </summary>
        private static List<List<Node>> SplitStatements(List<Node> tokens)
        {
            var statements = new List<List<Node>>();
            var current = new List<Node>();
            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                bool go = token.Is("GO")
                    && (i == 0 || (tokens[i - 1].Kind == Kind.Space && tokens[i - 1].Text.Contains("\n")))
                    && (i == tokens.Count - 1 || (tokens[i + 1].Kind == Kind.Space && tokens[i + 1].Text.Contains("\n"))
                        || tokens[i + 1].Kind == Kind.Comment);
                if (token.IsSymbol(";") || go)
                {
                    statements.Add(current);
                    current = new List<Node>();
                }
                else
                    current.Add(token);
            }
            statements.Add(current);
            return statements.Where(s => s.Any(t => t.IsSignificant)).ToList();
        }

        /// <summary>
        /// Nests the tokens by parentheses (an unmatched ')' stays a symbol, an unclosed '(' closes at the end)
        /// </summary>
        private static List<Node> Nest(List<Node> tokens)
        {
            var stack = new Stack<List<Node>>();
            var level = new List<Node>();
            foreach (var token in tokens)
            {
                if (token.IsSymbol("("))
                {
                    stack.Push(level);
                    level = new List<Node>();
                }
                else if (token.IsSymbol(")") && stack.Count > 0)
                {
                    var group = Node.Group(level);
                    level = stack.Pop();
                    level.Add(group);
                }
                else
                    level.Add(token);
            }
            while (stack.Count > 0)
            {
                var group = Node.Group(level);
                level = stack.Pop();
                level.Add(group);
            }
            return level;
        }

        private static string Emit(IEnumerable<Node> nodes)
        {
            var sb = new StringBuilder();
            foreach (var node in nodes)
                sb.Append(node);
            return sb.ToString().Trim();
        }

        private static int NextSig(List<Node> level, int index)
        {
            for (int i = index + 1; i < level.Count; i++)
                if (level[i].IsSignificant)
                    return i;
            return -1;
        }

        private static int PrevSig(List<Node> level, int index)
        {
            for (int i = index - 1; i >= 0; i--)
                if (level[i].IsSignificant)
                    return i;
            return -1;
        }

        private static List<Node> Significant(IEnumerable<Node> nodes)
        {
            return nodes.Where(n => n.IsSignificant).ToList();
        }

        /// <summary>
        /// The index of the first word at this level, from index on (-1 when there is none)
        /// </summary>
        private static int FindWord(List<Node> level, string word, int from = 0)
        {
            for (int i = Math.Max(from, 0); i < level.Count; i++)
                if (level[i].Is(word))
                    return i;
            return -1;
        }

        /// <summary>
        /// Splits the nodes of one level at its commas into ranges [start, end)
        /// </summary>
        private static List<KeyValuePair<int, int>> SplitCommas(List<Node> level, int from, int to)
        {
            var ranges = new List<KeyValuePair<int, int>>();
            int start = from;
            for (int i = from; i < to; i++)
                if (level[i].IsSymbol(","))
                {
                    ranges.Add(new KeyValuePair<int, int>(start, i));
                    start = i + 1;
                }
            ranges.Add(new KeyValuePair<int, int>(start, to));
            return ranges;
        }

        private static List<Node> Range(List<Node> level, KeyValuePair<int, int> range)
        {
            return level.GetRange(range.Key, range.Value - range.Key);
        }

        /// <summary>
        /// Replaces level[from..to] (inclusive) by the given nodes
        /// </summary>
        private static void Replace(List<Node> level, int from, int to, params Node[] nodes)
        {
            level.RemoveRange(from, to - from + 1);
            level.InsertRange(from, nodes);
        }

        private static string Unquote(string literal)
        {
            return literal.Substring(1, literal.Length - 2).Replace("''", "'");
        }

        /// <summary>
        /// A table name as written, without brackets, quotes or the temp schema, in upper case
        /// </summary>
        private static string NameOf(Node node)
        {
            string text = node.Kind == Kind.Temp ? node.Text.Substring(6, node.Text.Length - 7) : node.Text;
            return text.Trim('[', ']', '"').ToUpperInvariant();
        }

        #endregion

        #region Statements

        private static Statement RewriteStatement(List<Node> level)
        {
            var sig = Significant(level);
            var first = sig[0];
            // Every SET statement is dropped unrun, including a variable assignment such as SET @x
            // = 1, where SQL Server would run it.
            if (first.Is("SET") || first.Is("USE"))
                return null;                                        // session options of SQL Server scripts
            if (first.Is("IF"))
                return new Statement { Sql = DropTempTable(level) };

            RewriteLevel(level);

            if (first.Is("EXEC") || first.Is("EXECUTE"))
                return Exec(level);
            if (first.Is("SELECT"))
            {
                SelectInto(level);
                QualifyOrderBy(level);
            }
            else if (first.Is("UPDATE"))
                UpdateFrom(level);
            else if (first.Is("CREATE") && sig.Count > 1 && sig[1].Is("TABLE"))
                CreateTable(level);
            else if (first.Is("CREATE") && sig.Any(n => n.Is("INDEX")))
                CreateIndex(level);
            return new Statement { Sql = Emit(level) };
        }

        /// <summary>
        /// IF (EXISTS(SELECT TOP 1 1 FROM tempdb.dbo.sysobjects WHERE name='X')) DROP TABLE X → DROP TABLE IF EXISTS temp."X"
        /// (the only IF the app sends)
        /// </summary>
        private static string DropTempTable(List<Node> level)
        {
            int drop = FindWord(level, "DROP");
            int table = drop < 0 ? -1 : NextSig(level, drop);
            int name = table < 0 ? -1 : NextSig(level, table);
            if (name < 0 || !level[table].Is("TABLE") || !Emit(level).ToLowerInvariant().Contains("sysobjects"))
                throw new NotSupportedException("ErpDb: this IF statement is not supported: " + Emit(level));
            var target = level[name];
            return "DROP TABLE IF EXISTS " + (target.Kind == Kind.Temp ? target.Text : NameOf(target));
        }

        /// <summary>
        /// EXEC name arg, arg … with parameters or literals as arguments
        /// </summary>
        private static Statement Exec(List<Node> level)
        {
            var sig = Significant(level);
            if (sig.Count < 2 || (sig[1].Kind != Kind.Word && sig[1].Kind != Kind.Quoted))
                throw new NotSupportedException("ErpDb: EXEC without a procedure name: " + Emit(level));
            var statement = new Statement { Procedure = sig[1].Text.Trim('[', ']', '"'), Arguments = new List<ExecArgument>() };
            int start = level.IndexOf(sig[1]) + 1;
            if (sig.Count == 2)
                return statement;
            foreach (var range in SplitCommas(level, start, level.Count))
            {
                var arg = Significant(Range(level, range));
                string text = Emit(arg);
                if (arg.Count == 1 && arg[0].Kind == Kind.Param)
                    statement.Arguments.Add(new ExecArgument { Parameter = arg[0].Text });
                else if (arg.Count == 1 && arg[0].Kind == Kind.String)
                    statement.Arguments.Add(new ExecArgument { Value = Unquote(arg[0].Text) });
                else if (arg.Count == 1 && arg[0].Is("NULL"))
                    statement.Arguments.Add(new ExecArgument());
                else if (arg.All(a => a.Kind == Kind.Number || a.IsSymbol("-") || a.IsSymbol("+")) && arg.Count > 0)
                    statement.Arguments.Add(new ExecArgument { Value = ParseNumber(text.Replace(" ", "")) });
                else
                    throw new NotSupportedException("ErpDb: EXEC argument not supported: " + text);
            }
            return statement;
        }

        private static object ParseNumber(string text)
        {
            long integer;
            if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out integer))
                return integer;
            return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// SELECT … INTO #t FROM … → CREATE TEMP TABLE "#t" AS SELECT … FROM …
        /// </summary>
        private static void SelectInto(List<Node> level)
        {
            int into = FindWord(level, "INTO");
            int name = into < 0 ? -1 : NextSig(level, into);
            if (name < 0)
                return;
            var table = level[name];
            Replace(level, into, name, Space());
            level.InsertRange(0, table.Kind == Kind.Temp
                ? new[] { Word("CREATE TEMP TABLE"), Space(), new Node(Kind.Raw, table.Text.Substring(5)), Space(), Word("AS"), Space() }
                : new[] { Word("CREATE TABLE"), Space(), table, Space(), Word("AS"), Space() });
        }

        /// <summary>
        /// UPDATE t SET … FROM a AS x, t AS y, … WHERE … (the target repeated in FROM under an alias: in SQLite that is a
        /// second copy of t, and every row of t would be updated) → UPDATE t AS y SET … FROM a AS x, … WHERE …;
        /// also SET y.col = … → SET col = … (SQLite takes no qualified names there)
        /// </summary>
        private static void UpdateFrom(List<Node> level)
        {
            int update = FindWord(level, "UPDATE");
            int target = NextSig(level, update);
            int set = FindWord(level, "SET", target + 1);
            if (target < 0 || set < 0)
                return;
            int from = FindWord(level, "FROM", set + 1);
            int where = from < 0 ? -1 : FindWord(level, "WHERE", from + 1);
            if (where < 0)
                where = level.Count;

            // the FROM list without the target
            if (from >= 0)
            {
                var items = SplitCommas(level, from + 1, where);
                string targetName = NameOf(level[target]);
                for (int k = 0; k < items.Count; k++)
                {
                    var sig = Significant(Range(level, items[k]));
                    if (sig.Count == 0 || NameOf(sig[0]) != targetName)
                        continue;
                    Node alias;
                    if (sig.Count == 1)
                        alias = null;
                    else if (sig.Count == 2 && sig[1].Kind == Kind.Word)
                        alias = sig[1];
                    else if (sig.Count == 3 && sig[1].Is("AS"))
                        alias = sig[2];
                    else
                        break;                                      // a JOIN on the target: left as written
                    var others = items.Where((r, x) => x != k).Select(r => Emit(Range(level, r))).ToList();
                    var tail = level.GetRange(where, level.Count - where);
                    level.RemoveRange(from, level.Count - from);
                    if (others.Count > 0)
                        level.AddRange(new[] { Word("FROM"), Space(), new Node(Kind.Raw, string.Join(", ", others)), Space() });
                    level.AddRange(tail);
                    if (alias != null)
                        level.InsertRange(target + 1, new[] { Space(), Word("AS"), Space(), alias });
                    break;
                }
            }

            // SET x.col = … → SET col = …
            set = FindWord(level, "SET", target + 1);
            int end = FindWord(level, "FROM", set + 1);
            if (end < 0)
                end = FindWord(level, "WHERE", set + 1);
            if (end < 0)
                end = level.Count;
            foreach (var range in SplitCommas(level, set + 1, end).AsEnumerable().Reverse())
            {
                var sig = Significant(Range(level, range));
                if (sig.Count > 3 && sig[1].IsSymbol(".") && sig[3].IsSymbol("="))
                {
                    int a = level.IndexOf(sig[0], range.Key), b = level.IndexOf(sig[1], range.Key);
                    level.RemoveRange(a, b - a + 1);
                }
            }
        }

        /// <summary>
        /// ORDER BY col, where col is in two joined tables and the select list has it once as X.col: SQL Server binds it
        /// to the select list, SQLite calls it ambiguous; it becomes ORDER BY X.col
        /// </summary>
        private static void QualifyOrderBy(List<Node> level)
        {
            int select = FindWord(level, "SELECT");
            int from = FindWord(level, "FROM", select + 1);
            int order = -1;
            for (int i = level.Count - 1; i > from && from >= 0; i--)
                if (level[i].Is("ORDER") && NextSig(level, i) > 0 && level[NextSig(level, i)].Is("BY"))
                {
                    order = i;
                    break;
                }
            if (order < 0)
                return;

            var bare = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var qualified = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var range in SplitCommas(level, select + 1, from))
            {
                var sig = Significant(Range(level, range));
                if (sig.Count == 0)
                    continue;
                var last = sig[sig.Count - 1];
                if (sig.Count == 3 && sig[1].IsSymbol(".") && last.Kind == Kind.Word)
                    qualified[last.Text] = Emit(sig);
                else if (last.Kind == Kind.Word || last.Kind == Kind.Quoted)
                    bare.Add(last.Text.Trim('[', ']', '"'));
            }
            int by = NextSig(level, order);
            int end = level.Count;
            for (int i = by + 1; i < level.Count; i++)
                if (level[i].Is("LIMIT") || level[i].Is("OFFSET"))
                {
                    end = i;
                    break;
                }
            foreach (var range in SplitCommas(level, by + 1, end))
            {
                var sig = Significant(Range(level, range));
                string full;
                if (sig.Count >= 1 && sig[0].Kind == Kind.Word && (sig.Count == 1 || sig[1].Is("ASC") || sig[1].Is("DESC"))
                    && !bare.Contains(sig[0].Text) && qualified.TryGetValue(sig[0].Text, out full))
                    sig[0].Text = full;
            }
        }

        #endregion

        #region Level rewrites

        private static readonly Regex codeColumn = new Regex(@"^(\w*DM\d*(_\d+)?|DJBH|YDJH|LXDJ)$", RegexOptions.IgnoreCase);

        private static void RewriteLevel(List<Node> level)
        {
            foreach (var node in level)
                if (node.Kind == Kind.Group)
                    RewriteLevel(node.Items);
            RemoveNoLock(level);
            RemoveDbo(level);
            InlineFunctions(level);
            IsNull(level);
            Top(level);
            OffsetFetch(level);
            Concatenation(level);
        }

        /// <summary>
        /// WITH (NOLOCK), WITH(NOLOCK), (NOLOCK) in any case: removed
        /// </summary>
        private static void RemoveNoLock(List<Node> level)
        {
            for (int i = 0; i < level.Count; i++)
            {
                var node = level[i];
                if (node.Kind != Kind.Group || !Significant(node.Items).Any(x => x.Is("NOLOCK")))
                    continue;
                int with = PrevSig(level, i);
                if (with >= 0 && level[with].Is("WITH"))
                {
                    Replace(level, with, i, Space());
                    i = with;
                }
                else
                    Replace(level, i, i, Space());
            }
        }

        /// <summary>
        /// dbo.X → X (also DBO.X.Y, [dbo].[X])
        /// </summary>
        private static void RemoveDbo(List<Node> level)
        {
            for (int i = 0; i < level.Count; i++)
            {
                int dot = NextSig(level, i);
                bool dbo = level[i].Is("dbo") || (level[i].Kind == Kind.Quoted && NameOf(level[i]) == "DBO");
                if (!dbo || dot < 0 || !level[dot].IsSymbol("."))
                    continue;
                level.RemoveRange(i, dot - i + 1);
                i--;
            }
        }

        /// <summary>
        /// name(args) → the SQLite text that Functions.cs gives for it
        /// </summary>
        private static void InlineFunctions(List<Node> level)
        {
            for (int i = 0; i < level.Count; i++)
            {
                if (level[i].Kind != Kind.Word)
                    continue;
                int args = NextSig(level, i);
                if (args < 0 || level[args].Kind != Kind.Group || (i > 0 && level[i - 1].IsSymbol(".")))
                    continue;
                var items = level[args].Items;
                var texts = SplitCommas(items, 0, items.Count).Select(r => Emit(Range(items, r))).ToArray();
                if (texts.Length == 1 && texts[0].Length == 0)
                    texts = new string[0];
                string sql;
                if (Functions.TryExpand(level[i].Text, texts, out sql))
                    Replace(level, i, args, new Node(Kind.Raw, sql));
            }
        }

        /// <summary>
        /// ISNULL(a, b) → CAST(IFNULL(a, b) AS NUMERIC) when b is a number, CAST(IFNULL(a, b) AS TEXT) when b is a string
        /// literal, else IFNULL(a, b). IFNULL's result has no affinity, so with flags stored as '0' / '1' text
        /// IFNULL(JZ,0)=0 would match nothing; a CAST carries its type's affinity, so isnull(JZ,0)=0 and
        /// isnull(JZ,'0')='1' both compare as SQL Server does. A REAL stays REAL under CAST(… AS NUMERIC).
        /// </summary>
        private static void IsNull(List<Node> level)
        {
            for (int i = 0; i < level.Count; i++)
            {
                int args = NextSig(level, i);
                if (!level[i].Is("ISNULL") || args < 0 || level[args].Kind != Kind.Group)
                    continue;
                var group = level[args];
                var parts = SplitCommas(group.Items, 0, group.Items.Count);
                var second = parts.Count == 2 ? Significant(Range(group.Items, parts[1])) : new List<Node>();
                // The result takes the type of the second argument, or no type when that is not a
                // literal, whereas SQL Server's ISNULL takes the type of the first argument.
                string type = null;
                if (second.Count == 1 && second[0].Kind == Kind.String)
                    type = "TEXT";
                else if ((second.Count == 1 && second[0].Kind == Kind.Number)
                    || (second.Count == 2 && (second[0].IsSymbol("-") || second[0].IsSymbol("+")) && second[1].Kind == Kind.Number))
                    type = "NUMERIC";
                if (type == null)
                {
                    level[i].Text = "IFNULL";
                    continue;
                }
                var cast = Node.Group(new List<Node> { Word("IFNULL"), group, Space(), Word("AS"), Space(), Word(type) });
                cast.IsText = type == "TEXT";
                Replace(level, i, args, new Node(Kind.Word, "CAST") { IsText = cast.IsText }, cast);
            }
        }

        /// <summary>
        /// SELECT [DISTINCT] TOP n / TOP (n) … → SELECT [DISTINCT] … LIMIT n at the end of the same select; a select
        /// that is one part of a UNION / EXCEPT / INTERSECT becomes SELECT * FROM (SELECT … LIMIT n)
        /// </summary>
        private static void Top(List<Node> level)
        {
            for (int i = 0; i < level.Count; i++)
            {
                if (!level[i].Is("SELECT"))
                    continue;
                int top = NextSig(level, i);
                if (top >= 0 && (level[top].Is("DISTINCT") || level[top].Is("ALL")))
                    top = NextSig(level, top);
                if (top < 0 || !level[top].Is("TOP"))
                    continue;
                int count = NextSig(level, top);
                if (count < 0)
                    continue;
                string limit = level[count].Kind == Kind.Group ? Emit(level[count].Items) : level[count].Text;
                int percent = NextSig(level, count);
                if (percent >= 0 && level[percent].Is("PERCENT"))
                {
                    // Any TOP n PERCENT returns all rows here, not only the first n percent as in
                    // SQL Server.
                    Replace(level, top, percent, Space());          // TOP 100 PERCENT: all rows
                    continue;
                }
                Replace(level, top, count, Space());

                var limitNodes = new[] { Space(), Word("LIMIT"), Space(), new Node(Kind.Raw, limit) };
                bool compound = level.Any(IsCompound);
                if (!compound)
                {
                    level.AddRange(limitNodes);
                    continue;
                }
                int end = level.FindIndex(i + 1, IsCompound);
                if (end < 0)
                {
                    // the last part of a compound select: its ORDER BY belongs to the whole
                    end = FindWord(level, "ORDER", i + 1);
                    if (end < 0)
                        end = level.Count;
                }
                var part = level.GetRange(i, end - i);
                part.AddRange(limitNodes);
                level.RemoveRange(i, end - i);
                level.InsertRange(i, new[] { Word("SELECT * FROM"), Space(), Node.Group(part), Space() });
            }
        }

        private static bool IsCompound(Node node)
        {
            return node.Is("UNION") || node.Is("EXCEPT") || node.Is("INTERSECT");
        }

        /// <summary>
        /// OFFSET n ROWS FETCH NEXT m ROWS ONLY → LIMIT m OFFSET n (the framework's paging)
        /// </summary>
        private static void OffsetFetch(List<Node> level)
        {
            for (int i = 0; i < level.Count; i++)
            {
                if (!level[i].Is("OFFSET"))
                    continue;
                int n = NextSig(level, i);
                int rows = n < 0 ? -1 : NextSig(level, n);
                if (rows < 0 || !(level[rows].Is("ROWS") || level[rows].Is("ROW")))
                    continue;
                string offset = level[n].ToString();
                int fetch = NextSig(level, rows);
                if (fetch < 0 || !level[fetch].Is("FETCH"))
                {
                    Replace(level, i, rows, Word("LIMIT -1 OFFSET"), Space(), new Node(Kind.Raw, offset));
                    continue;
                }
                int next = NextSig(level, fetch);
                int m = next < 0 ? -1 : NextSig(level, next);
                int rows2 = m < 0 ? -1 : NextSig(level, m);
                int only = rows2 < 0 ? -1 : NextSig(level, rows2);
                if (only < 0 || !level[only].Is("ONLY"))
                    continue;
                Replace(level, i, only, Word("LIMIT"), Space(), new Node(Kind.Raw, level[m].ToString()),
                    Space(), Word("OFFSET"), Space(), new Node(Kind.Raw, offset));
            }
        }

        /// <summary>
        /// a + b → a || b where a or b is text (a string literal, CAST(… AS TEXT)), or both are code columns (SPDM, GG1DM,
        /// B.SPDM …): SQLite's + is numeric only, 'abc' + '.jpg' would give 0
        /// </summary>
        private static void Concatenation(List<Node> level)
        {
            for (int i = 0; i < level.Count; i++)
            {
                if (!level[i].IsSymbol("+"))
                    continue;
                int left = PrevSig(level, i), right = NextSig(level, i);
                if (left < 0 || right < 0)
                    continue;
                // Two other text operands, such as character columns outside the code-column
                // pattern or parameters, keep a numeric + here, where SQL Server concatenates two
                // character values.
                bool text = level[left].IsText || level[right].IsText;
                if (!text && level[left].Kind == Kind.Word && level[right].Kind == Kind.Word)
                {
                    // right may be X.COL
                    var rightColumn = level[right];
                    int dot = NextSig(level, right);
                    if (dot >= 0 && level[dot].IsSymbol("."))
                    {
                        int column = NextSig(level, dot);
                        rightColumn = column < 0 ? null : level[column];
                    }
                    text = rightColumn != null && codeColumn.IsMatch(level[left].Text) && codeColumn.IsMatch(rightColumn.Text);
                }
                if (text)
                    level[i] = new Node(Kind.Symbol, "||");
            }
        }

        #endregion

        #region DDL (the app's PrineNex.sql)

        private static readonly Regex textType = new Regex(@"^(n?varchar|n?char|n?text|sysname|uniqueidentifier|xml)$", RegexOptions.IgnoreCase);
        private static readonly Regex realType = new Regex(@"^(decimal|numeric|money|smallmoney|float|real)$", RegexOptions.IgnoreCase);
        private static readonly Regex integerType = new Regex(@"^(int|bigint|smallint|tinyint|bit|timestamp|rowversion)$", RegexOptions.IgnoreCase);
        private static readonly Regex dateType = new Regex(@"^(datetime|datetime2|smalldatetime|date|time|datetimeoffset)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// CREATE TABLE in SQL Server's dialect → SQLite with the stand-in's type rules (schema.sql): character types →
        /// TEXT COLLATE NOCASE, decimal / money / float → REAL, int / bit → INTEGER, dates → TEXT;
        /// col int IDENTITY(1,1) → col INTEGER PRIMARY KEY AUTOINCREMENT (the table's PRIMARY KEY on that column dropped);
        /// CLUSTERED, NONCLUSTERED, ON [PRIMARY], TEXTIMAGE_ON …, WITH (…) options dropped; getdate() → datetime('now', 'localtime')
        /// </summary>
        private static void CreateTable(List<Node> level)
        {
            int columns = level.FindIndex(n => n.Kind == Kind.Group);
            if (columns < 0)
                return;
            level.RemoveRange(columns + 1, level.Count - columns - 1);         // ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]
            var items = level[columns].Items;
            var parts = SplitCommas(items, 0, items.Count).Select(r => Range(items, r)).ToList();
            string identity = null;
            var result = new List<List<Node>>();
            foreach (var part in parts)
            {
                var sig = Significant(part);
                if (sig.Count == 0)
                    continue;
                if (sig[0].Is("CONSTRAINT") || sig[0].Is("PRIMARY") || sig[0].Is("UNIQUE") || sig[0].Is("FOREIGN")
                    || sig[0].Is("CHECK") || sig[0].Is("INDEX"))
                {
                    result.Add(CleanDdl(sig));
                    continue;
                }
                var column = new List<Node> { sig[0], Space() };
                int k = 1;
                string type = k < sig.Count ? sig[k].Text.Trim('[', ']', '"') : "";
                k++;
                if (k < sig.Count && sig[k].Kind == Kind.Group)
                    k++;                                                        // (50), (18,4), (max)
                if (k < sig.Count && sig[k].Is("IDENTITY"))
                {
                    identity = NameOf(sig[0]);
                    // The seed and step of IDENTITY(s, i) are ignored: SQLite numbers from 1 up by
                    // 1.
                    column.Add(Word("INTEGER PRIMARY KEY AUTOINCREMENT"));     // the rest (NOT NULL, PRIMARY KEY) dropped
                    result.Add(column);
                    continue;
                }
                // decimal, numeric and money become REAL, a binary floating type, so sums and
                // comparisons can differ in the last digits from SQL Server's exact decimals.
                column.Add(Word(textType.IsMatch(type) ? "TEXT COLLATE NOCASE" : realType.IsMatch(type) ? "REAL"
                    : integerType.IsMatch(type) ? "INTEGER" : dateType.IsMatch(type) ? "TEXT" : type));
                column.Add(Space());
                column.AddRange(CleanDdl(sig.Skip(k).ToList()));
                result.Add(column);
            }
            if (identity != null)
                result.RemoveAll(part => part.Any(n => n.Is("PRIMARY")) && !part.Any(n => n.Is("AUTOINCREMENT"))
                    && part.Any(n => n.Kind == Kind.Group && Significant(n.Items).Count == 1 && NameOf(Significant(n.Items)[0]) == identity));
            var joined = new List<Node>();
            foreach (var part in result)
            {
                if (joined.Count > 0)
                    joined.AddRange(new[] { new Node(Kind.Symbol, ","), Space() });
                joined.AddRange(part);
            }
            level[columns] = Node.Group(joined);
        }

        /// <summary>
        /// CREATE [UNIQUE] [NON]CLUSTERED INDEX name ON table (columns) WITH (…) ON [PRIMARY] → CREATE [UNIQUE] INDEX name ON table (columns)
        /// </summary>
        private static void CreateIndex(List<Node> level)
        {
            level.RemoveAll(n => n.Is("CLUSTERED") || n.Is("NONCLUSTERED"));
            int columns = level.FindIndex(n => n.Kind == Kind.Group);
            if (columns >= 0)
                level.RemoveRange(columns + 1, level.Count - columns - 1);
        }

        /// <summary>
        /// The significant nodes of a column or constraint definition without SQL Server's storage options, spaced
        /// </summary>
        private static List<Node> CleanDdl(List<Node> nodes)
        {
            var result = new List<Node>();
            for (int i = 0; i < nodes.Count; i++)
            {
                var node = nodes[i];
                if (node.Is("CLUSTERED") || node.Is("NONCLUSTERED"))
                    continue;
                if ((node.Is("WITH") || node.Is("ON")) && i + 1 < nodes.Count)
                {
                    i++;                                                        // WITH (PAD_INDEX = OFF …), ON [PRIMARY]
                    continue;
                }
                if (node.Is("getdate") && i + 1 < nodes.Count && nodes[i + 1].Kind == Kind.Group)
                {
                    result.Add(new Node(Kind.Raw, "datetime('now', 'localtime')"));
                    i++;
                    continue;
                }
                if (node.Kind == Kind.Group)
                    node = Node.Group(CleanDdl(Significant(node.Items)));
                result.Add(node);
            }
            return result.SelectMany((n, x) => x == 0 ? new[] { n } : new[] { Space(), n }).ToList();
        }

        #endregion
    }
}
