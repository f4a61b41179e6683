// Stand-in for SQL Server (see Program.cs): one client connection. Runs SQL batches, RPC calls
// and transaction requests on its own PostgreSQL connection; interprets T-SQL control flow,
// variables, procedures and triggers, and hands every plain statement to PostgreSQL rewritten.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Npgsql;

namespace SqlServerStandIn
{
    /// <summary>
    /// Runs one client's TDS requests on a private PostgreSQL connection, with the current
    /// database, the one open transaction and a transaction counter kept across requests, while
    /// variables, row counts and the return status live in a fresh context for each batch, call or
    /// trigger run.
    /// </summary>
    internal class Var
    {
        public string PgType;
        public object Value;
    }

    internal class Ctx
    {
        public Dictionary<string, Var> Vars = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase);
        public TdsWriter Out;
        public bool InProc;
        public int ReturnStatus;
    }

    internal class SqlError : Exception
    {
        public int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    internal class Session : IDisposable
    {
        private readonly NpgsqlConnection _pg;
        private NpgsqlTransaction _tran;
        private string _db;
        private long _tranId;

        private Session(NpgsqlConnection pg)
        {
            _pg = pg;
        }

        public static Session Open(Login7 login, TdsWriter w)
        {
            string db = string.IsNullOrEmpty(login.Database) ? "master" : login.Database;
            if (login.IntegratedSecurity)
            {
                // Integrated (Windows) authentication is always refused here, whereas SQL Server
                // can accept such logins.
                return Refuse(w, 18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.");
            }
            if (login.UserName != Program.Login || login.Password != Program.Password)
            {
                return Refuse(w, 18456, "Login failed for user '" + login.UserName + "'.");
            }
            NpgsqlConnection pg = new NpgsqlConnection(Program.PgConnString);
            pg.Open();
            Session s = new Session(pg);
            if (!s.DatabaseExists(db))
            {
                s.Dispose();
                return Refuse(w, 4060, "Cannot open database \"" + db + "\" requested by the login. The login failed.");
            }
            s.Scalar("SELECT set_config('cdc.login', @l, false), set_config('cdc.host', @h, false), set_config('cdc.app', @a, false)",
                new NpgsqlParameter("l", login.UserName), new NpgsqlParameter("h", login.HostName), new NpgsqlParameter("a", login.AppName));
            s.Use(db);
            w.EnvChange(1, s._db, "master");
            // The collation change carries an empty value in this stub, while SQL Server sends a
            // five-byte collation.
            w.EnvChangeBytes(7, TdsType.Collation, new byte[0]);
            w.LoginAck();
            w.EnvChange(4, (login.PacketSize >= 512 && login.PacketSize <= 32767 ? login.PacketSize : 4096).ToString(), "4096");
            w.DoneToken(TdsWriter.Done, 0, 0);
            return s;
        }

        private static Session Refuse(TdsWriter w, int number, string message)
        {
            w.Message(true, number, 14, message);
            w.DoneToken(TdsWriter.Done, TdsWriter.DoneError, 0);
            return null;
        }

        public void Dispose()
        {
            _pg.Dispose();
        }

        private bool DatabaseExists(string db)
        {
            return db.Equals("master", StringComparison.OrdinalIgnoreCase) ||
                Scalar("SELECT 1 FROM compat.databases WHERE lower(name) = lower(@n)", new NpgsqlParameter("n", db)) != null;
        }

        private void Use(string db)
        {
            if (!DatabaseExists(db)) throw new SqlError(911, "Database '" + db + "' does not exist. Make sure that the name is entered correctly.");
            _db = (string)(Scalar("SELECT name FROM compat.databases WHERE lower(name) = lower(@n)", new NpgsqlParameter("n", db)) ?? "master");
            Scalar("SELECT set_config('search_path', @p, false)", new NpgsqlParameter("p", TSql.Ident(_db) + ", compat, public"));
        }

        private object Scalar(string sql, params NpgsqlParameter[] ps)
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, _pg, _tran))
            {
                cmd.Parameters.AddRange(ps);
                object v = cmd.ExecuteScalar();
                return v is DBNull ? null : v;
            }
        }

        #region Messages

        public void Batch(byte[] msg, TdsWriter w)
        {
            int headers = BitConverter.ToInt32(msg, 0);
            string sql = Encoding.Unicode.GetString(msg, headers, msg.Length - headers);
            Ctx ctx = new Ctx { Out = w };
            Guarded(w, TdsWriter.Done, () => RunText(sql, ctx));
        }

        /// <summary>Runs the work; an error becomes an ERROR token. Ends with the final DONE.</summary>
        private void Guarded(TdsWriter w, byte doneToken, Action work)
        {
            ushort status = 0;
            try
            {
                // Any error ends the whole batch, call or request at the failing statement, and is
                // always reported with severity 16; in SQL Server many statement-level errors,
                // such as a duplicate key, let the rest of the batch run.
                work();
            }
            catch (Exception ex)
            {
                PostgresException pex = ex as PostgresException;
                // Only three PostgreSQL states are mapped to SQL Server error numbers (unique
                // violation to 2627, missing table to 208, missing function to 2812); every other
                // database error is reported as 50000 here.
                int number = ex is SqlError se ? se.Number : pex == null ? 50000 :
                    pex.SqlState == "23505" ? 2627 : pex.SqlState == "42P01" ? 208 : pex.SqlState == "42883" ? 2812 : 50000;
                w.Message(true, number, 16, pex != null ? pex.MessageText : ex.Message);
                status = TdsWriter.DoneError;
            }
            w.DoneToken(doneToken, status, 0);
        }

        public void Rpc(byte[] msg, TdsWriter w)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(msg));
            r.ReadBytes(r.ReadInt32() - 4);
            ushort nameLen = r.ReadUInt16();
            string proc = nameLen == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(nameLen * 2));
            r.ReadUInt16();
            List<RpcParam> ps = new List<RpcParam>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                RpcParam p = new RpcParam();
                p.Name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                p.Output = (r.ReadByte() & 0x01) != 0;
                p.Value = TdsType.ReadTypeAndValue(r, out p.Type);
                ps.Add(p);
            }
            Ctx ctx = new Ctx { Out = w, InProc = true };
            Guarded(w, TdsWriter.DoneProc, () =>
            {
                Dictionary<string, object> outs = Call(proc, ps, ctx);
                w.ReturnStatus(ctx.ReturnStatus);
                for (int i = 0; i < ps.Count; i++)
                {
                    if (ps[i].Output) w.ReturnValue(i, ps[i].Name, ps[i].Type, outs.TryGetValue(ps[i].Name, out object v) ? v : null);
                }
            });
        }

        public void TransactionRequest(byte[] msg, TdsWriter w)
        {
            int headers = BitConverter.ToInt32(msg, 0);
            ushort request = BitConverter.ToUInt16(msg, headers);
            Guarded(w, TdsWriter.Done, () =>
            {
                switch (request)
                {
                    case 5: BeginTran(w); break;
                    case 7: EndTran(true, w); break;
                    case 8: EndTran(false, w); break;
                    // Distributed transaction requests are rejected here, though SQL Server's
                    // transaction manager supports them.
                    default: throw new SqlError(8501, "The stand-in does not support distributed transactions (transaction manager request " + request + ").");
                }
            });
        }

        private void BeginTran(TdsWriter w)
        {
            // SQL Server accepts a nested BEGIN TRANSACTION and raises @@TRANCOUNT; this stub
            // refuses a second one while a transaction is open.
            if (_tran != null) throw new SqlError(8525, "The stand-in does not support nested transactions.");
            _tran = _pg.BeginTransaction();
            w.EnvChangeBytes(8, BitConverter.GetBytes(++_tranId), new byte[0]);
        }

        private void EndTran(bool commit, TdsWriter w)
        {
            if (_tran == null) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            try
            {
                if (commit) _tran.Commit(); else _tran.Rollback();
            }
            finally
            {
                _tran = null;
                w.EnvChangeBytes((byte)(commit ? 9 : 10), new byte[0], BitConverter.GetBytes(_tranId));
            }
        }

        #endregion

        #region Statements

        private void RunText(string sql, Ctx ctx)
        {
            List<Tok> t = TSql.Tokenize(sql);
            Run(t, 0, t.Count, ctx, sql);
        }

        /// <summary>Runs the statements of t[from..end); true when RETURN was met.</summary>
        private bool Run(List<Tok> t, int from, int end, Ctx ctx, string source)
        {
            int i = from;
            while (i < end)
            {
                if (t[i].IsOp(";")) { i++; continue; }
                int stop = Extent(t, i, end);
                if (RunOne(t, i, stop, ctx, source)) return true;
                i = stop;
            }
            return false;
        }

        private static bool IsBlockBegin(List<Tok> t, int i)
        {
            return t[i].Is("BEGIN") && !(i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION")));
        }

        private static int MatchingEnd(List<Tok> t, int i, int end)
        {
            int depth = 0;
            for (; i < end; i++)
            {
                if (IsBlockBegin(t, i) || t[i].Is("CASE")) depth++;
                else if (t[i].Is("END") && --depth == 0) return i;
            }
            throw new SqlError(102, "Incorrect syntax: BEGIN without END.");
        }

        /// <summary>The end of the statement at t[i], compound statements included.</summary>
        private static int Extent(List<Tok> t, int i, int end)
        {
            if (IsBlockBegin(t, i)) return MatchingEnd(t, i, end) + 1;
            if (t[i].Is("CREATE") && IsModule(t, i)) return end;
            if (t[i].Is("IF"))
            {
                int condEnd = TSql.StatementEnd(t, i, end);
                int thenEnd = Extent(t, condEnd, end);
                if (thenEnd < end && t[thenEnd].IsOp(";")) thenEnd++;
                return thenEnd < end && t[thenEnd].Is("ELSE") ? Extent(t, thenEnd + 1, end) : thenEnd;
            }
            return TSql.StatementEnd(t, i, end);
        }

        private static bool IsModule(List<Tok> t, int i)
        {
            int j = i + 1;
            if (t.Count > j + 1 && t[j].Is("OR") && t[j + 1].Is("ALTER")) j += 2;
            return j < t.Count && (t[j].Is("PROCEDURE") || t[j].Is("PROC") || t[j].Is("TRIGGER") || t[j].Is("FUNCTION"));
        }

        private bool RunOne(List<Tok> t, int i, int end, Ctx ctx, string source)
        {
            if (IsBlockBegin(t, i)) return Run(t, i + 1, end - 1, ctx, source);
            if (t[i].Is("IF"))
            {
                int condEnd = TSql.StatementEnd(t, i, end);
                int thenEnd = Extent(t, condEnd, end);
                int elseAt = thenEnd < end && t[thenEnd].IsOp(";") ? thenEnd + 1 : thenEnd;
                if (Convert.ToInt32(Eval("CASE WHEN " + TSql.Rewrite(t.GetRange(i + 1, condEnd - i - 1)) + " THEN 1 ELSE 0 END", t.GetRange(i + 1, condEnd - i - 1), ctx)) == 1)
                    return RunOne(t, condEnd, thenEnd, ctx, source);
                if (elseAt < end && t[elseAt].Is("ELSE")) return RunOne(t, elseAt + 1, end, ctx, source);
                return false;
            }
            List<Tok> s = t.GetRange(i, end - i);
            if (s.Count > 0 && s[s.Count - 1].IsOp(";")) s.RemoveAt(s.Count - 1);
            if (s.Count == 0) return false;
            string first = s[0].Up;
            switch (first)
            {
                case "DECLARE":
                    Declare(s, ctx);
                    return false;
                case "SET":
                    if (s.Count > 2 && s[1].Kind == TokKind.Var)
                    {
                        List<Tok> expr = s.GetRange(3, s.Count - 3);
                        Assign(ctx, s[1].Text, Eval(TSql.Rewrite(expr), expr, ctx));
                    }
                    return false;
                case "PRINT":
                    // PRINT is dropped here; SQL Server sends the text to the client as an
                    // informational message.
                    return false;
                case "RETURN":
                    if (s.Count > 1) ctx.ReturnStatus = Convert.ToInt32(Eval(TSql.Rewrite(s.GetRange(1, s.Count - 1)), s, ctx));
                    return true;
                case "USE":
                    Use(s[1].Text);
                    // The old database name is sent empty here, while SQL Server reports the
                    // database being left.
                    ctx.Out.EnvChange(1, _db, "");
                    return false;
                case "EXEC":
                case "EXECUTE":
                    Exec(s, ctx);
                    return false;
                case "BEGIN":
                    BeginTran(ctx.Out);
                    return false;
                case "COMMIT":
                case "ROLLBACK":
                    EndTran(first == "COMMIT", ctx.Out);
                    return false;
                case "CREATE":
                case "DROP":
                case "ALTER":
                    if (Ddl(s, ctx, source)) return false;
                    break;
                case "SELECT":
                    if (SelectAssign(s, ctx)) return false;
                    break;
                case "INSERT":
                case "UPDATE":
                case "DELETE":
                    Dml(s, ctx);
                    return false;
            }
            Execute(s, ctx);
            return false;
        }

        private void Declare(List<Tok> s, Ctx ctx)
        {
            foreach (List<Tok> item in TSql.SplitCommas(s.GetRange(1, s.Count - 1)))
            {
                int at = 1;
                if (item[at].Is("AS")) at++;
                string type = TSql.ReadType(item, ref at) ?? item[at++].Text;
                Var v = new Var { PgType = type };
                ctx.Vars[item[0].Text] = v;
                if (at < item.Count && item[at].IsOp("="))
                {
                    List<Tok> expr = item.GetRange(at + 1, item.Count - at - 1);
                    Assign(ctx, item[0].Text, Eval(TSql.Rewrite(expr), expr, ctx));
                }
            }
        }

        private static void Assign(Ctx ctx, string name, object value)
        {
            if (!ctx.Vars.TryGetValue(name, out Var v)) throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
            v.Value = Coerce(v.PgType, value);
        }

        private static object Coerce(string pgType, object value)
        {
            if (value == null || value is DBNull || pgType == null) return value is DBNull ? null : value;
            string t = pgType.ToLowerInvariant();
            if (t == "integer") return Convert.ToInt32(value);
            if (t == "bigint") return Convert.ToInt64(value);
            if (t == "smallint") return Convert.ToInt16(value);
            if (t == "boolean") return Convert.ToBoolean(value);
            if (t.StartsWith("varchar") || t.StartsWith("char") || t == "text") return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            if (t.StartsWith("numeric")) return Convert.ToDecimal(value);
            if (t == "double precision") return Convert.ToDouble(value);
            if (t == "timestamp") return Convert.ToDateTime(value);
            return value;
        }

        /// <summary>SELECT @a = expr, ... [FROM ...]: the last row's values go to the variables.</summary>
        private bool SelectAssign(List<Tok> s, Ctx ctx)
        {
            int at = 1;
            if (s[at].Is("TOP")) at += s[at + 1].IsOp("(") ? 4 : 2;
            if (!(s.Count > at + 1 && s[at].Kind == TokKind.Var && s[at + 1].IsOp("="))) return false;
            int from = at;
            int depth = 0;
            while (from < s.Count && !(depth == 0 && s[from].Is("FROM")))
            {
                if (s[from].IsOp("(")) depth++;
                if (s[from].IsOp(")")) depth--;
                from++;
            }
            List<string> names = new List<string>();
            List<Tok> select = s.GetRange(0, at);
            foreach (List<Tok> item in TSql.SplitCommas(s.GetRange(at, from - at)))
            {
                names.Add(item[0].Text);
                if (select.Count > at) select.Add(new Tok { Kind = TokKind.Op, Text = "," });
                select.AddRange(item.Skip(2));
            }
            select.AddRange(s.Skip(from));
            using (NpgsqlCommand cmd = Command(TSql.Rewrite(select), select, ctx))
            using (NpgsqlDataReader r = cmd.ExecuteReader())
            {
                object[] last = null;
                while (r.Read())
                {
                    last = new object[r.FieldCount];
                    r.GetValues(last);
                }
                if (last != null) for (int i = 0; i < names.Count; i++) Assign(ctx, names[i], last[i]);
            }
            return true;
        }

        private object Eval(string pgExpr, List<Tok> toks, Ctx ctx)
        {
            using (NpgsqlCommand cmd = Command("SELECT " + pgExpr, toks, ctx))
            {
                object v = cmd.ExecuteScalar();
                return v is DBNull ? null : v;
            }
        }

        private NpgsqlCommand Command(string sql, List<Tok> toks, Ctx ctx)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sql, _pg, _tran);
            HashSet<string> bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Tok k in toks)
            {
                string name = k.Kind == TokKind.Var ? k.Text : k.Kind == TokKind.Global ? "@" + k.Text.Substring(2) : null;
                if (name == null || !bound.Add(name)) continue;
                if (!ctx.Vars.TryGetValue(name, out Var v))
                {
                    if (k.Kind == TokKind.Global) continue;
                    throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
                }
                NpgsqlParameter p = new NpgsqlParameter(name.Substring(1), v.Value ?? DBNull.Value);
                if (v.PgType != null && v.PgType != "text" || v.Value == null) p.DataTypeName = v.PgType == null ? "text" : PgTypeName(v.PgType);
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        private static string PgTypeName(string pgType)
        {
            int paren = pgType.IndexOf('(');
            string t = paren < 0 ? pgType : pgType.Substring(0, paren);
            return t == "varchar" ? "character varying" : t == "char" ? "character" : t;
        }

        /// <summary>Runs a plain statement: a result set, or a row count.</summary>
        private int Execute(List<Tok> s, Ctx ctx)
        {
            string sql = TSql.Rewrite(s);
            using (NpgsqlCommand cmd = Command(sql, s, ctx))
            using (NpgsqlDataReader r = cmd.ExecuteReader())
            {
                if (r.FieldCount > 0)
                {
                    SendResult(r, TSql.Spellings(s), ctx);
                    return 0;
                }
                int rows = Math.Max(0, r.RecordsAffected);
                SetRowCount(ctx, rows);
                if (ctx.Out != null) ctx.Out.DoneToken(ctx.InProc ? TdsWriter.DoneInProc : TdsWriter.Done, (ushort)(TdsWriter.DoneMore | TdsWriter.DoneCount), rows);
                return rows;
            }
        }

        private static void SetRowCount(Ctx ctx, int rows)
        {
            ctx.Vars["@rowcount"] = new Var { PgType = "integer", Value = rows };
        }

        private static void SendResult(NpgsqlDataReader r, Dictionary<string, string> spell, Ctx ctx)
        {
            List<string> names = new List<string>();
            List<TdsType> types = new List<TdsType>();
            for (int c = 0; c < r.FieldCount; c++)
            {
                string name = r.GetName(c);
                names.Add(name == "?column?" ? "" : spell.TryGetValue(name, out string sp) ? sp : name);
                types.Add(TdsType.For(r.GetFieldType(c)));
            }
            List<object[]> rows = new List<object[]>();
            while (r.Read())
            {
                object[] row = new object[r.FieldCount];
                r.GetValues(row);
                for (int c = 0; c < row.Length; c++)
                {
                    if (row[c] is char ch) row[c] = ch.ToString();
                    int size = row[c] is string str ? str.Length * 2 : row[c] is byte[] b ? b.Length : 0;
                    if (size > 8000) types[c].Length = 0xFFFF;
                }
                rows.Add(row);
            }
            SetRowCount(ctx, rows.Count);
            if (ctx.Out == null) return;
            ctx.Out.ColMetadata(names, types);
            foreach (object[] row in rows) ctx.Out.Row(types, row);
            ctx.Out.DoneToken(ctx.InProc ? TdsWriter.DoneInProc : TdsWriter.Done, (ushort)(TdsWriter.DoneMore | TdsWriter.DoneCount), rows.Count);
        }

        #endregion

        #region Triggers

        /// <summary>
        /// INSERT, UPDATE or DELETE; when the table has triggers, its changed rows are caught in the
        /// temporary tables inserted and deleted, and each trigger runs after the statement.
        /// </summary>
        private void Dml(List<Tok> s, Ctx ctx)
        {
            int at = 1;
            if (s[at].Is("INTO") || s[at].Is("FROM")) at++;
            if (s[at].Is("TOP")) at += s[at + 1].IsOp("(") ? 4 : 2;
            int nameAt = at;
            List<string> name = TSql.ReadName(s, ref at);
            List<string> triggers = new List<string>();
            // Triggers are looked up only for names of one or two parts, so a three- or four-part
            // table name runs with no trigger, unlike SQL Server, which fires them however the
            // table is named.
            if (name.Count < 3)
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT definition FROM compat.modules WHERE db = @db AND type = 'TR' AND parent = @t ORDER BY id", _pg, _tran))
                {
                    cmd.Parameters.AddWithValue("db", _db);
                    cmd.Parameters.AddWithValue("t", name[name.Count - 1].ToLowerInvariant());
                    using (NpgsqlDataReader r = cmd.ExecuteReader()) while (r.Read()) triggers.Add(r.GetString(0));
                }
            }
            if (triggers.Count == 0)
            {
                Execute(s, ctx);
                return;
            }
            string table = TSql.Rewrite(s.GetRange(nameAt, at - nameAt));
            bool own = _tran == null;
            if (own) _tran = _pg.BeginTransaction();
            try
            {
                Scalar("DROP TABLE IF EXISTS pg_temp.inserted, pg_temp.deleted; CREATE TEMP TABLE inserted (LIKE " + table + "); CREATE TEMP TABLE deleted (LIKE " + table + ")");
                int rows = Execute(s, ctx);
                foreach (string definition in triggers)
                {
                    List<Tok> t = TSql.Tokenize(definition);
                    int body = 0;
                    while (!t[body].Is("AS")) body++;
                    Ctx tctx = new Ctx { Out = null, InProc = true };
                    SetRowCount(tctx, rows);
                    Run(t, body + 1, t.Count, tctx, definition);
                }
                Scalar("DROP TABLE pg_temp.inserted, pg_temp.deleted");
                if (own) { _tran.Commit(); _tran = null; }
            }
            catch
            {
                if (own) { _tran.Rollback(); _tran = null; }
                throw;
            }
        }

        #endregion

        #region Modules

        /// <summary>CREATE/DROP of databases, procedures, triggers and functions; false for the rest.</summary>
        private bool Ddl(List<Tok> s, Ctx ctx, string source)
        {
            bool create = s[0].Is("CREATE") || s[0].Is("ALTER");
            int at = 1;
            bool orAlter = s[0].Is("ALTER");
            if (s[at].Is("OR")) { orAlter = true; at += 2; }
            string kind = s[at].Up;
            if (kind == "DATABASE")
            {
                string db = s[at + 1].Text;
                if (create)
                {
                    if (DatabaseExists(db)) throw new SqlError(1801, "Database '" + db + "' already exists. Choose a different database name.");
                    Scalar("INSERT INTO compat.databases(name) VALUES (@n); CREATE SCHEMA " + TSql.Ident(db), new NpgsqlParameter("n", db));
                }
                else
                {
                    Scalar("DELETE FROM compat.databases WHERE lower(name) = lower(@n); DROP SCHEMA " + TSql.Ident(db) + " CASCADE; DELETE FROM compat.modules WHERE db = @n", new NpgsqlParameter("n", db));
                }
                if (ctx.Out != null) ctx.Out.DoneToken(ctx.InProc ? TdsWriter.DoneInProc : TdsWriter.Done, TdsWriter.DoneMore, 0);
                return true;
            }
            string type = kind == "PROC" || kind == "PROCEDURE" ? "P" : kind == "TRIGGER" ? "TR" : kind == "FUNCTION" ? "FN" : null;
            if (type == null) return false;
            at++;
            // DROP ... IF EXISTS only skips the two keywords; a module that does not exist still
            // raises error 3701 in DropModule, whereas SQL Server completes silently.
            if (!create && s[at].Is("IF")) at += 2;
            if (!create)
            {
                foreach (List<Tok> item in TSql.SplitCommas(s.GetRange(at, s.Count - at)))
                {
                    int n = 0;
                    List<string> parts = TSql.ReadName(item, ref n);
                    DropModule(type, parts[parts.Count - 1]);
                }
                return true;
            }
            List<string> nameParts = TSql.ReadName(s, ref at);
            string name = nameParts[nameParts.Count - 1];
            string definition = source.Substring(s[0].Start);
            string parent = null;
            bool exists = Scalar("SELECT 1 FROM compat.modules WHERE db = @db AND lower(name) = lower(@n)", new NpgsqlParameter("db", _db), new NpgsqlParameter("n", name)) != null;
            if (exists && !orAlter) throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
            if (exists) DropModule(type, name);
            if (type == "TR")
            {
                at++;
                List<string> table = TSql.ReadName(s, ref at);
                parent = table[table.Count - 1].ToLowerInvariant();
                Scalar("CREATE OR REPLACE TRIGGER tsql_capture AFTER INSERT OR UPDATE OR DELETE ON " + TSql.Ident(parent) +
                    " FOR EACH ROW EXECUTE FUNCTION compat.capture_row()");
            }
            else if (type == "FN")
            {
                CreateFunction(s, at, name);
            }
            Scalar("INSERT INTO compat.modules(db, name, type, parent, definition) VALUES (@db, @n, @t, @p, @d)",
                new NpgsqlParameter("db", _db), new NpgsqlParameter("n", name), new NpgsqlParameter("t", type),
                new NpgsqlParameter("p", (object)parent ?? DBNull.Value), new NpgsqlParameter("d", definition));
            return true;
        }

        private void DropModule(string type, string name)
        {
            object parent = Scalar("DELETE FROM compat.modules WHERE db = @db AND lower(name) = lower(@n) AND type = @t RETURNING coalesce(parent, '')",
                new NpgsqlParameter("db", _db), new NpgsqlParameter("n", name), new NpgsqlParameter("t", type));
            if (parent == null) throw new SqlError(3701, "Cannot drop '" + name + "', because it does not exist or you do not have permission.");
            if (type == "TR" && Scalar("SELECT 1 FROM compat.modules WHERE db = @db AND type = 'TR' AND parent = @p", new NpgsqlParameter("db", _db), new NpgsqlParameter("p", parent)) == null)
            {
                Scalar("DROP TRIGGER IF EXISTS tsql_capture ON " + TSql.Ident((string)parent));
            }
            if (type == "FN") Scalar("DROP FUNCTION IF EXISTS " + TSql.Ident(name));
        }

        /// <summary>CREATE FUNCTION f(@a t, ...) RETURNS t AS BEGIN RETURN expr END as a SQL function.</summary>
        private void CreateFunction(List<Tok> s, int at, string name)
        {
            int close = at;
            for (int depth = 0; ; close++)
            {
                if (s[close].IsOp("(")) depth++;
                if (s[close].IsOp(")") && --depth == 0) break;
            }
            List<string> args = new List<string>();
            foreach (List<Tok> p in TSql.SplitCommas(s.GetRange(at + 1, close - at - 1)))
            {
                if (p.Count == 0) continue;
                int i = p[1].Is("AS") ? 2 : 1;
                args.Add(TSql.Ident(p[0].Text) + " " + PolymorphicType(p, i));
            }
            int r = close + 2;
            string returns = PolymorphicType(s, r);
            TSql.ReadType(s, ref r);
            int ret = r;
            while (!s[ret].Is("RETURN")) ret++;
            int endAt = s.Count - 1;
            while (!s[endAt].Is("END")) endAt--;
            // Only the expression after the body's first RETURN is kept; any other statements in
            // the function body are never run, unlike a SQL Server scalar function.
            string expr = TSql.Rewrite(s.GetRange(ret + 1, endAt - ret - 1), true);
            Scalar("DROP FUNCTION IF EXISTS " + TSql.Ident(name) + "; CREATE FUNCTION " + TSql.Ident(name) + "(" + string.Join(", ", args) + ") RETURNS " + returns +
                " LANGUAGE sql AS $body$ SELECT CAST((" + expr + ") AS " + returns + ") $body$");
        }

        private static string PolymorphicType(List<Tok> t, int i)
        {
            return t[i].Text.Equals("sql_variant", StringComparison.OrdinalIgnoreCase) ? "anyelement" : TSql.ReadType(t, ref i);
        }

        #endregion

        #region Procedures

        private class RpcParam
        {
            public string Name;
            public bool Output;
            public object Value;
            public TdsType Type;
        }

        private class ProcParam
        {
            public string Name, PgType;
            public List<Tok> Default;
        }

        /// <summary>EXEC proc args | EXEC (@sql) | EXEC sp_executesql @stmt, @params, args.</summary>
        private void Exec(List<Tok> s, Ctx ctx)
        {
            int at = 1;
            if (s[at].IsOp("("))
            {
                List<Tok> expr = s.GetRange(2, s.Count - 3);
                RunText(Convert.ToString(Eval(TSql.Rewrite(expr), expr, ctx)), new Ctx { Out = ctx.Out, InProc = ctx.InProc });
                return;
            }
            string statusVar = null;
            if (s[at].Kind == TokKind.Var && s[at + 1].IsOp("=")) { statusVar = s[at].Text; at += 2; }
            List<string> name = TSql.ReadName(s, ref at);
            List<RpcParam> args = new List<RpcParam>();
            List<string> outVars = new List<string>();
            foreach (List<Tok> item in TSql.SplitCommas(s.GetRange(at, s.Count - at)))
            {
                if (item.Count == 0) continue;
                RpcParam p = new RpcParam { Name = "" };
                int v = 0;
                if (item.Count > 1 && item[0].Kind == TokKind.Var && item[1].IsOp("=")) { p.Name = item[0].Text; v = 2; }
                int stop = item.Count;
                if (item[stop - 1].Is("OUTPUT") || item[stop - 1].Is("OUT")) { p.Output = true; stop--; }
                List<Tok> expr = item.GetRange(v, stop - v);
                p.Value = Eval(TSql.Rewrite(expr), expr, ctx);
                outVars.Add(p.Output ? item[v].Text : null);
                args.Add(p);
            }
            Ctx inner = new Ctx { Out = ctx.Out, InProc = true };
            Dictionary<string, object> outs = Call(name[name.Count - 1], args, inner);
            for (int i = 0; i < args.Count; i++)
            {
                if (outVars[i] != null && outs.TryGetValue(args[i].Name, out object val)) Assign(ctx, outVars[i], val);
            }
            if (statusVar != null) Assign(ctx, statusVar, inner.ReturnStatus);
        }

        /// <summary>Runs sp_executesql or a catalog procedure with the given arguments.</summary>
        private Dictionary<string, object> Call(string proc, List<RpcParam> args, Ctx ctx)
        {
            if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) return CallProc(proc, args, ctx);
            return ExecuteSql((string)args[0].Value, args.Count > 1 ? (string)args[1].Value : null, args.Skip(2).ToList(), ctx);
        }

        private Dictionary<string, object> ExecuteSql(string stmt, string paramDecl, List<RpcParam> args, Ctx ctx)
        {
            List<ProcParam> ps = paramDecl == null ? new List<ProcParam>() : ParseParams(TSql.Tokenize(paramDecl), 0, int.MaxValue);
            return Invoke(ps, args, ctx, c => RunText(stmt, c));
        }

        private Dictionary<string, object> CallProc(string name, List<RpcParam> args, Ctx ctx)
        {
            if (name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase)) name = name.Substring(4);
            name = name.Trim('[', ']');
            string definition = (string)Scalar("SELECT definition FROM compat.modules WHERE db = @db AND type = 'P' AND lower(name) = lower(@n)",
                new NpgsqlParameter("db", _db), new NpgsqlParameter("n", name));
            if (definition == null) throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            List<Tok> t = TSql.Tokenize(definition);
            int at = 1;
            while (!(t[at].Is("PROC") || t[at].Is("PROCEDURE"))) at++;
            at++;
            TSql.ReadName(t, ref at);
            int body = at;
            for (int depth = 0; !(depth == 0 && t[body].Is("AS")); body++)
            {
                if (t[body].IsOp("(")) depth++;
                if (t[body].IsOp(")")) depth--;
            }
            if (t[at].IsOp("(")) at++;
            List<ProcParam> ps = ParseParams(t, at, body);
            return Invoke(ps, args, ctx, c => Run(t, body + 1, t.Count, c, definition));
        }

        private static List<ProcParam> ParseParams(List<Tok> t, int from, int end)
        {
            List<ProcParam> ps = new List<ProcParam>();
            end = Math.Min(end, t.Count);
            if (end > from && t[end - 1].IsOp(")") && t[from - 1 >= 0 ? from - 1 : 0].IsOp("(")) end--;
            foreach (List<Tok> p in TSql.SplitCommas(t.GetRange(from, end - from)))
            {
                if (p.Count == 0 || p[0].Kind != TokKind.Var) continue;
                int i = p[1].Is("AS") ? 2 : 1;
                ProcParam pp = new ProcParam { Name = p[0].Text };
                pp.PgType = p[i].Text.Equals("sql_variant", StringComparison.OrdinalIgnoreCase) ? null : TSql.ReadType(p, ref i) ?? p[i++].Text;
                if (pp.PgType == null) i++;
                if (i < p.Count && p[i].IsOp("="))
                {
                    int stop = p.Count;
                    while (p[stop - 1].Is("OUTPUT") || p[stop - 1].Is("OUT") || p[stop - 1].Is("READONLY")) stop--;
                    pp.Default = p.GetRange(i + 1, stop - i - 1);
                }
                ps.Add(pp);
            }
            return ps;
        }

        /// <summary>Binds arguments (by name, else by position) and runs the body; returns the parameters' final values.</summary>
        private Dictionary<string, object> Invoke(List<ProcParam> ps, List<RpcParam> args, Ctx ctx, Action<Ctx> body)
        {
            // Arguments that match no parameter by name or position are ignored here, whereas SQL
            // Server rejects a call with too many arguments.
            for (int i = 0; i < ps.Count; i++)
            {
                RpcParam arg = args.FirstOrDefault(a => a.Name.Equals(ps[i].Name, StringComparison.OrdinalIgnoreCase))
                    ?? (i < args.Count && args[i].Name == "" ? args[i] : null);
                ctx.Vars[ps[i].Name] = new Var { PgType = ps[i].PgType };
                if (arg != null) Assign(ctx, ps[i].Name, arg.Value);
                else if (ps[i].Default != null) Assign(ctx, ps[i].Name, Eval(TSql.Rewrite(ps[i].Default), ps[i].Default, ctx));
                else throw new SqlError(201, "Procedure or function expects parameter '" + ps[i].Name + "', which was not supplied.");
            }
            body(ctx);
            return ctx.Vars.ToDictionary(v => v.Key, v => v.Value.Value, StringComparer.OrdinalIgnoreCase);
        }

        #endregion
    }
}
