// Stand-in for SQL Server (see Program.cs): a tokenizer-based reading of the T-SQL this project
// sends, split into statements, and its rewrite into PostgreSQL.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    internal enum TokKind { Word, Quoted, Str, Num, Var, Global, Op }

    internal class Tok
    {
        public TokKind Kind;
        public string Text;
        public int Start;
        public string Up { get { return Text.ToUpperInvariant(); } }
        public bool Is(string word) { return (Kind == TokKind.Word) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase); }
        public bool IsOp(string op) { return Kind == TokKind.Op && Text == op; }
        public bool IsName { get { return Kind == TokKind.Word || Kind == TokKind.Quoted; } }
        public override string ToString() { return Text; }
    }

    internal static class TSql
    {
        public static List<Tok> Tokenize(string sql)
        {
            List<Tok> toks = new List<Tok>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && At(sql, i + 1) == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
                if (c == '/' && At(sql, i + 1) == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                    continue;
                }
                if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1) == '\''))
                {
                    if (c != '\'') i++;
                    StringBuilder sb = new StringBuilder();
                    i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] == '\'')
                        {
                            if (At(sql, i + 1) == '\'') { sb.Append('\''); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(sql[i++]);
                    }
                    toks.Add(new Tok { Kind = TokKind.Str, Text = sb.ToString(), Start = start });
                    continue;
                }
                if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    StringBuilder sb = new StringBuilder();
                    i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] == close)
                        {
                            if (At(sql, i + 1) == close) { sb.Append(close); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(sql[i++]);
                    }
                    toks.Add(new Tok { Kind = TokKind.Quoted, Text = sb.ToString(), Start = start });
                    continue;
                }
                if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(sql, i + 1))))
                {
                    if (c == '0' && (At(sql, i + 1) == 'x' || At(sql, i + 1) == 'X'))
                    {
                        i += 2;
                        while (i < sql.Length && Uri.IsHexDigit(sql[i])) i++;
                    }
                    else
                    {
                        while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                        if (i < sql.Length && (sql[i] == 'e' || sql[i] == 'E')) { i++; if (At(sql, i) == '-' || At(sql, i) == '+') i++; while (i < sql.Length && char.IsDigit(sql[i])) i++; }
                    }
                    toks.Add(new Tok { Kind = TokKind.Num, Text = sql.Substring(start, i - start), Start = start });
                    continue;
                }
                if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    i++;
                    if (c == '@' && At(sql, i) == '@') i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '$' || sql[i] == '#' || sql[i] == '@')) i++;
                    string word = sql.Substring(start, i - start);
                    TokKind kind = word.StartsWith("@@") ? TokKind.Global : c == '@' ? TokKind.Var : TokKind.Word;
                    toks.Add(new Tok { Kind = kind, Text = word, Start = start });
                    continue;
                }
                string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                if (two == "<>" || two == "!=" || two == ">=" || two == "<=" || two == "::" || two == "||")
                {
                    toks.Add(new Tok { Kind = TokKind.Op, Text = two, Start = start });
                    i += 2;
                    continue;
                }
                toks.Add(new Tok { Kind = TokKind.Op, Text = c.ToString(), Start = start });
                i++;
            }
            return toks;
        }

        private static char At(string s, int i)
        {
            return i < s.Length ? s[i] : '\0';
        }

        private static readonly HashSet<string> StatementWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "DECLARE", "SET", "IF", "ELSE", "EXEC",
            "EXECUTE", "RETURN", "BEGIN", "END", "PRINT", "TRUNCATE", "USE", "COMMIT", "ROLLBACK", "WHILE"
        };

        /// <summary>
        /// Index of the token that ends the statement starting at <paramref name="from"/>: the start
        /// of the next statement at the same level, a semicolon, or the end.
        /// </summary>
        public static int StatementEnd(List<Tok> t, int from, int end)
        {
            string first = t[from].Up;
            int depth = 0, caseDepth = 0;
            bool sawSet = false, sawSelectOrValues = false;
            for (int i = from + 1; i < end; i++)
            {
                Tok k = t[i];
                if (k.IsOp("(")) depth++;
                else if (k.IsOp(")")) depth--;
                else if (k.IsOp(";") && depth == 0) return i;
                if (depth > 0 || k.Kind != TokKind.Word) continue;
                string up = k.Up;
                if (up == "CASE") { caseDepth++; continue; }
                if (up == "END" && caseDepth > 0) { caseDepth--; continue; }
                if (caseDepth > 0 || !StatementWords.Contains(up)) continue;
                string prev = t[i - 1].Kind == TokKind.Word ? t[i - 1].Up : t[i - 1].Text;
                if (up == "SELECT")
                {
                    if (prev == "UNION" || prev == "ALL" || prev == "EXCEPT" || prev == "INTERSECT" || prev == "AS") continue;
                    if (first == "INSERT" && !sawSelectOrValues) { sawSelectOrValues = true; continue; }
                }
                if (up == "SET" && first == "UPDATE" && !sawSet) { sawSet = true; continue; }
                if ((up == "INSERT" || up == "UPDATE" || up == "DELETE") && (prev == "ON" || prev == "FOR" || prev == "AFTER" || prev == "," || prev == "OF")) continue;
                if ((up == "DROP" || up == "CREATE" || up == "ALTER" || up == "SET") && first == "ALTER") continue;
                if (up == "SET" && (prev == "ON" || prev == "DELETE" || prev == "UPDATE")) continue;
                return i;
            }
            return end;
        }

        /// <summary>Splits a comma-separated list at depth 0.</summary>
        public static List<List<Tok>> SplitCommas(List<Tok> t)
        {
            List<List<Tok>> parts = new List<List<Tok>> { new List<Tok>() };
            int depth = 0;
            foreach (Tok k in t)
            {
                if (k.IsOp("(")) depth++;
                if (k.IsOp(")")) depth--;
                if (k.IsOp(",") && depth == 0) { parts.Add(new List<Tok>()); continue; }
                parts[parts.Count - 1].Add(k);
            }
            return parts;
        }

        /// <summary>The PostgreSQL type of a T-SQL type name.</summary>
        public static string MapType(string tsqlType, string size)
        {
            switch (tsqlType.ToLowerInvariant())
            {
                case "int": return "integer";
                case "tinyint": return "smallint";
                case "bit": return "boolean";
                case "nvarchar": case "varchar": case "sysname":
                    // A varchar or nvarchar with no size always becomes varchar(1), including
                    // inside CONVERT via ReadType, whereas SQL Server uses length 1 only in
                    // declarations and length 30 in CAST and CONVERT.
                    return size == null ? (tsqlType.Equals("sysname", StringComparison.OrdinalIgnoreCase) ? "varchar(128)" : "varchar(1)") :
                        size.Equals("max", StringComparison.OrdinalIgnoreCase) ? "text" : "varchar(" + size + ")";
                case "nchar": case "char": return "char(" + (size ?? "1") + ")";
                case "ntext": case "text": case "xml": case "sql_variant": return "text";
                case "datetime": case "smalldatetime": case "datetime2": return "timestamp";
                case "date": return "date";
                case "uniqueidentifier": return "uuid";
                case "varbinary": case "binary": case "image": case "timestamp": case "rowversion": return "bytea";
                case "money": return "numeric(19,4)";
                // Any size given to float is ignored and the result is always double precision,
                // while SQL Server stores float(n) with n up to 24 as a 4-byte real.
                case "float": return "double precision";
                case "decimal": case "numeric": return "numeric(" + (size ?? "18,0") + ")";
                default: return size == null ? tsqlType : tsqlType + "(" + size + ")";
            }
        }

        private static readonly HashSet<string> TypeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "int", "tinyint", "bit", "nvarchar", "varchar", "sysname", "nchar", "char", "ntext", "text", "xml", "sql_variant",
            "datetime", "smalldatetime", "datetime2", "uniqueidentifier", "varbinary", "binary", "image", "money", "float",
            "decimal", "numeric", "bigint", "smallint", "real", "date", "rowversion"
        };

        /// <summary>
        /// Reads a type at t[i] (name and optional size), returns the PostgreSQL type and moves i
        /// past it; null when t[i] is no T-SQL type.
        /// </summary>
        public static string ReadType(List<Tok> t, ref int i)
        {
            if (i >= t.Count || !t[i].IsName || !TypeNames.Contains(t[i].Text)) return null;
            string name = t[i].Text;
            string size = null;
            int j = i + 1;
            if (j < t.Count && t[j].IsOp("("))
            {
                StringBuilder sb = new StringBuilder();
                for (j++; j < t.Count && !t[j].IsOp(")"); j++) sb.Append(t[j].Text);
                size = sb.ToString();
                j++;
            }
            i = j;
            return MapType(name, size);
        }

        public static string Ident(string name)
        {
            return "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";
        }

        /// <summary>Name parts of a (multi-part) name starting at t[i]; i moves past it.</summary>
        public static List<string> ReadName(List<Tok> t, ref int i)
        {
            List<string> parts = new List<string> { t[i].Text };
            i++;
            while (i + 1 < t.Count && t[i].IsOp(".") && (t[i + 1].IsName || t[i + 1].IsOp(".")))
            {
                if (t[i + 1].IsOp(".")) { parts.Add("dbo"); i++; continue; }
                parts.Add(t[i + 1].Text);
                i += 2;
            }
            return parts;
        }

        /// <summary>
        /// These renames are not exact equivalents. LEN('a ') is 1 in SQL Server because trailing
        /// spaces are not counted, but length gives 2 on text. DATALENGTH(N'ab') is 4 there because
        /// of UTF-16 storage, while octet_length counts the encoded bytes. ISNULL takes the type of
        /// its first argument, while coalesce picks a common type.
        /// </summary>
        private static readonly Dictionary<string, string> FunctionMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ISNULL", "coalesce" }, { "LEN", "length" }, { "DATALENGTH", "octet_length" }, { "NEWID", "gen_random_uuid" }
        };

        /// <summary>
        /// Rewrites one statement's tokens into PostgreSQL. Variables stay as @name (Npgsql binds
        /// them), or become the quoted parameter names of a SQL function when paramsAsNames is set.
        /// </summary>
        public static string Rewrite(List<Tok> t, bool paramsAsNames = false)
        {
            StringBuilder sb = new StringBuilder();
            string limit = null;
            bool ddl = t.Count > 1 && (t[0].Is("CREATE") || t[0].Is("ALTER")) && (t[1].Is("TABLE") || t[1].Is("VIEW"));
            for (int i = 0; i < t.Count; i++)
            {
                Tok k = t[i];
                Tok prev = i > 0 ? t[i - 1] : null;
                switch (k.Kind)
                {
                    case TokKind.Str:
                        sb.Append('\'').Append(k.Text.Replace("'", "''")).Append('\'');
                        break;
                    case TokKind.Num:
                        if (k.Text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                            sb.Append("'\\x").Append(k.Text.Length % 2 == 1 ? "0" : "").Append(k.Text.Substring(2)).Append("'::bytea");
                        else sb.Append(k.Text);
                        break;
                    case TokKind.Var:
                        sb.Append(paramsAsNames ? Ident(k.Text) : k.Text);
                        break;
                    case TokKind.Global:
                        switch (k.Up)
                        {
                            case "@@SPID": sb.Append("pg_backend_pid()"); break;
                            case "@@IDENTITY": sb.Append("scope_identity()"); break;
                            // @@VERSION gives this fixed string, unlike SQL Server, which reports
                            // its own build and platform.
                            case "@@VERSION": sb.Append("'Microsoft SQL Server (stand-in on PostgreSQL)'"); break;
                            default: sb.Append("@" + k.Text.Substring(2)); break;
                        }
                        break;
                    case TokKind.Op:
                        sb.Append(k.Text);
                        break;
                    default:
                        int at = i;
                        if ((ddl && prev != null && prev.IsName && !prev.Is("TABLE") && !prev.Is("CONSTRAINT") && !prev.Is("KEY")) || (prev != null && prev.Is("AS") && !ddl))
                        {
                            string type = ReadType(t, ref at);
                            if (type != null) { sb.Append(type).Append(' '); i = at - 1; continue; }
                        }
                        if (k.Kind == TokKind.Word && k.Up == "TOP")
                        {
                            int j = i + 1;
                            if (t[j].IsOp("(")) { limit = t[j + 1].Text; i = j + 2; }
                            else { limit = t[j].Text; i = j; }
                            continue;
                        }
                        if (k.Kind == TokKind.Word && (k.Up == "CLUSTERED" || k.Up == "NONCLUSTERED")) continue;
                        // The seed and increment of IDENTITY(seed, increment) are skipped, so the
                        // column numbers from the PostgreSQL default start of 1, unlike SQL
                        // Server, where IDENTITY(100,5) starts at 100 and steps by 5.
                        if (k.Kind == TokKind.Word && k.Up == "IDENTITY")
                        {
                            sb.Append("generated by default as identity ");
                            if (i + 1 < t.Count && t[i + 1].IsOp("(")) while (!t[i].IsOp(")")) i++;
                            continue;
                        }
                        // WITH CHECK and WITH NOCHECK are dropped, so PostgreSQL validates
                        // existing rows when the constraint is added, while SQL Server skips that
                        // check under NOCHECK.
                        if (k.Kind == TokKind.Word && k.Up == "WITH" && i + 1 < t.Count && (t[i + 1].Is("CHECK") || t[i + 1].Is("NOCHECK")))
                        {
                            i++;
                            continue;
                        }
                        if (k.Kind == TokKind.Word && k.Up == "ON" && i + 1 < t.Count && t[i + 1].Kind == TokKind.Quoted && t[i + 1].Text.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase))
                        {
                            i++;
                            continue;
                        }
                        if (k.Kind == TokKind.Word && i + 1 < t.Count && t[i + 1].IsOp("("))
                        {
                            if (FunctionMap.TryGetValue(k.Text, out string fn)) { sb.Append(fn); break; }
                            if (k.Up == "CONVERT")
                            {
                                i = RewriteConvert(t, i, sb, paramsAsNames);
                                break;
                            }
                        }
                        List<string> parts = ReadName(t, ref at);
                        i = at - 1;
                        sb.Append(QualifiedName(parts, k.Kind == TokKind.Quoted));
                        break;
                }
                sb.Append(' ');
            }
            if (limit != null) sb.Append(" LIMIT ").Append(limit);
            return sb.ToString();
        }

        private static string QualifiedName(List<string> parts, bool quoted)
        {
            string last = parts[parts.Count - 1];
            string obj = quoted || parts.Count > 1 ? Ident(last) : last.ToLowerInvariant();
            if (parts.Count == 1) return obj;
            string owner = parts[parts.Count - 2].ToLowerInvariant();
            if (owner == "information_schema") return "compat.is_" + last.ToLowerInvariant();
            if (owner == "sys") return "compat.sys_" + last.ToLowerInvariant();
            if (parts.Count == 3) return Ident(parts[0]) + "." + obj;
            if (owner == "dbo") return obj;
            return Ident(parts[0]) + "." + obj;
        }

        /// <summary>CONVERT(type, expr) becomes CAST(expr AS type); i moves to its closing parenthesis.</summary>
        private static int RewriteConvert(List<Tok> t, int i, StringBuilder sb, bool paramsAsNames)
        {
            int depth = 0, j = i + 1;
            List<Tok> inner = new List<Tok>();
            for (; j < t.Count; j++)
            {
                if (t[j].IsOp("(")) depth++;
                if (t[j].IsOp(")")) depth--;
                if (depth == 0) break;
                if (j > i + 1) inner.Add(t[j]);
            }
            List<List<Tok>> args = SplitCommas(inner);
            int at = 0;
            // Only the first two arguments of CONVERT are used; a third style argument is ignored,
            // so CONVERT(varchar, d, 120) casts without the date format that SQL Server applies
            // for that style.
            string type = ReadType(args[0], ref at) ?? args[0][0].Text;
            sb.Append("CAST(").Append(Rewrite(args[1], paramsAsNames)).Append(" AS ").Append(type).Append(')');
            return j;
        }

        /// <summary>Each lower-case identifier of the statement with the spelling it was written in.</summary>
        public static Dictionary<string, string> Spellings(List<Tok> t)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            foreach (Tok k in t)
            {
                if (k.IsName) map[k.Text.ToLowerInvariant()] = k.Text;
            }
            return map;
        }
    }
}
