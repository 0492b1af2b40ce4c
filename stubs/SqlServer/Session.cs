// SQL Server stand-in for the back end's tests: a session runs T-SQL batches on SQLite, one file per database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    class Result
    {
        public string[] Names, Decl;
        public List<object[]> Rows;
        public long Count;
        public int Cmd;
        public string Error;
        public int ErrNo = 50000;
    }

    class TsqlError : Exception { public int No; public TsqlError(string m, int no) : base(m) { No = no; } }

    class Session : IDisposable
    {
        public static string Dir;
        public static readonly object Gate = new object();
        public string Db, LoginDb, User, Password;
        static readonly HashSet<string> Linked = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // sp_addlinkedserver's servers
        SqliteConnection conn;
        readonly HashSet<string> attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, object> prms;
        Dictionary<string, string> colTypes;
        List<Result> output;

        public static string Find(string db) =>
            Directory.GetFiles(Dir, "*.db").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(db, StringComparison.OrdinalIgnoreCase));

        public string Login(string db)
        {
            if (string.IsNullOrEmpty(db)) db = "master";
            if (Find(db) == null) return "Cannot open database \"" + db + "\" requested by the login. The login failed.";
            Use(db);
            LoginDb = Db;
            return null;
        }

        public void Reset() { if (!Db.Equals(LoginDb, StringComparison.OrdinalIgnoreCase)) Use(LoginDb); }

        public void Dispose() => conn?.Dispose();

        void Use(string db)
        {
            string file = Find(db) ?? throw new TsqlError("Database '" + db + "' does not exist. Make sure that the name is entered correctly.", 911);
            conn?.Dispose();
            conn = new SqliteConnection("Data Source=" + file + ";Pooling=False");
            conn.Open();
            Db = Path.GetFileNameWithoutExtension(file);
            attached.Clear();
            colTypes = null;
            Functions();
            Exec("CREATE TEMP TABLE sysdatabases(name TEXT COLLATE NOCASE, dbid INTEGER, filename TEXT)");
            Exec("CREATE TEMP VIEW systypes AS SELECT column1 AS name, column2 AS xtype FROM (VALUES ('varchar',167),('nvarchar',231),('char',175),('nchar',239),('text',35),('ntext',99)," +
                 "('sysname',231),('int',56),('bigint',127),('smallint',52),('tinyint',48),('bit',104),('datetime',61),('smalldatetime',58),('date',40),('float',62),('real',59)," +
                 "('decimal',106),('numeric',108),('money',60),('image',34),('varbinary',165),('binary',173),('uniqueidentifier',36),('integer',56))");
            Exec("CREATE TEMP VIEW sysobjects AS SELECT name, rowid AS id, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS xtype, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type, " +
                 "1 AS uid, 0 AS parent_obj FROM main.sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite%'");
            Exec("CREATE TEMP VIEW syscolumns AS SELECT p.name AS name, m.rowid AS id, ifnull(t.xtype, 167) AS xtype, p.cid + 1 AS colid, " +
                 "CASE WHEN p.\"notnull\" THEN 0 ELSE 1 END AS isnullable FROM main.sqlite_master m JOIN pragma_table_info(m.name) p " +
                 "LEFT JOIN systypes t ON t.name = lower(trim(substr(p.type, 1, instr(p.type || '(', '(') - 1))) WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite%'");
        }

        public void Exec(string sql)
        {
            using var c = conn.CreateCommand();
            c.CommandText = sql;
            c.ExecuteNonQuery();
        }

        /// <summary>T-SQL functions the parts call that SQLite lacks.</summary>
        void Functions()
        {
            static bool Nul(object o) => o == null || o is DBNull;
            conn.CreateFunction("getdate", () => Sql.Fmt(DateTime.Now));
            conn.CreateFunction("newid", () => Guid.NewGuid().ToString());
            conn.CreateFunction<object, object>("len", x => Nul(x) ? null : (object)(long)Types.Text(x).TrimEnd(' ').Length);
            conn.CreateFunction<object, object>("isnumeric", x => Nul(x) ? 0L : double.TryParse(Types.Text(x), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _) ? 1L : 0L);
            conn.CreateFunction<object, object, object>("charindex", (f, s) => CharIndex(f, s, 1L));
            conn.CreateFunction<object, object, object, object>("charindex", CharIndex);
            conn.CreateFunction<object, object>("tsql_datetime", x => Nul(x) ? null : Sql.Fmt(Sql.ParseDt(x) ??
                throw new TsqlError("Conversion failed when converting date and/or time from character string.", 241)));
            conn.CreateFunction<string, object, object, object>("dateadd", (unit, n, d) =>
            {
                if (Nul(n) || Nul(d)) return null;
                var t = Sql.ParseDt(d) ?? throw new TsqlError("Conversion failed when converting date and/or time from character string.", 241);
                double k = Convert.ToDouble(n, CultureInfo.InvariantCulture);
                switch (unit.ToUpperInvariant())
                {
                    case "YEAR": case "YY": case "YYYY": return Sql.Fmt(t.AddYears((int)k));
                    case "MONTH": case "MM": case "M": return Sql.Fmt(t.AddMonths((int)k));
                    case "DAY": case "DD": case "D": return Sql.Fmt(t.AddDays(k));
                    case "WEEK": case "WK": case "WW": return Sql.Fmt(t.AddDays(7 * k));
                    case "HOUR": case "HH": return Sql.Fmt(t.AddHours(k));
                    case "MINUTE": case "MI": case "N": return Sql.Fmt(t.AddMinutes(k));
                    case "SECOND": case "SS": case "S": return Sql.Fmt(t.AddSeconds(k));
                    default: return Sql.Fmt(t.AddMilliseconds(k));
                }
            });
        }

        static object CharIndex(object find, object s, object start)
        {
            if (find == null || s == null || find is DBNull || s is DBNull) return null;
            int from = Math.Max(1, (int)Convert.ToInt64(start)) - 1;
            string str = Types.Text(s);
            return from > str.Length ? 0L : (long)(str.IndexOf(Types.Text(find), from, StringComparison.OrdinalIgnoreCase) + 1);
        }

        // ---- batches ----

        public List<Result> Run(string sql, Dictionary<string, object> parameters)
        {
            output = new List<Result>();
            prms = parameters;
            foreach (var chunk in Regex.Split(sql, @"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                var stmts = Sql.Split(Sql.Tokenize(chunk));
                for (int i = 0; i < stmts.Count;) i = Step(stmts, i, true);
            }
            return output;
        }

        /// <summary>Runs statement i (IF, BEGIN ... END blocks included) and returns the index after it.</summary>
        int Step(List<List<Tok>> s, int i, bool run)
        {
            var t = s[i];
            switch (t[0].U)
            {
                case "IF":
                    bool cond = run && Guard(() => Condition(t.Skip(1).ToList()));
                    int j = i + 1 < s.Count ? Step(s, i + 1, run && cond) : i + 1;
                    if (j < s.Count && s[j][0].U == "ELSE") j = j + 1 < s.Count ? Step(s, j + 1, run && !cond) : j + 1;
                    return j;
                case "BEGIN":
                    for (i++; i < s.Count && s[i][0].U != "END";) i = Step(s, i, run);
                    return i + 1;
                case "ELSE": case "END": return i + 1;
                default:
                    if (run) Guard(() => { Statement(t); return true; });
                    return i + 1;
            }
        }

        bool Guard(Func<bool> f)
        {
            try { return f(); }
            catch (SqliteException e)
            {
                bool dup = e.SqliteErrorCode == 19 && e.Message.Contains("UNIQUE");
                output.Add(new Result { Error = (dup ? "Cannot insert duplicate key row. " : "") + e.Message, ErrNo = dup ? 2601 : 50000 });
            }
            catch (TsqlError e) { output.Add(new Result { Error = e.Message, ErrNo = e.No }); }
            catch (Exception e) { output.Add(new Result { Error = "SQL Server stand-in: " + e.Message }); }
            return false;
        }

        bool Condition(List<Tok> cond) => Convert.ToInt64(Query("SELECT CASE WHEN " + Translate(cond) + " THEN 1 ELSE 0 END", 0, false).Rows[0][0]) == 1;

        void Statement(List<Tok> t)
        {
            string w1 = t.Count > 1 ? t[1].U : "";
            switch (t[0].U)
            {
                case "USE": Use(t[1].S); return;
                case "SET": case "PRINT": case "GRANT": case "DECLARE": return;
                case "EXEC" or "EXECUTE" when w1 == "SP_ADDLINKEDSERVER" && t.Count > 2:
                    if (!Linked.Add(t[2].S)) throw new TsqlError("The server '" + t[2].S + "' already exists.", 15028);
                    return;
                case "EXEC": case "EXECUTE": throw new TsqlError("Could not find stored procedure '" + (w1 == "" ? "" : t[1].S) + "'.", 2812);
                case "CREATE" when w1 == "DATABASE":
                    if (Find(t[2].S) != null) throw new TsqlError("Database '" + t[2].S + "' already exists. Choose a different database name.", 1801);
                    File.Create(Path.Combine(Dir, t[2].S + ".db")).Dispose();
                    return;
                case "DROP" when w1 == "DATABASE":
                    string f = Find(t[2].S) ?? throw new TsqlError("Cannot drop the database '" + t[2].S + "', because it does not exist.", 3701);
                    File.Delete(f);
                    return;
                case "CREATE" when w1 == "TABLE": CreateTable(Prefixes(t)); colTypes = null; return;
                case "CREATE" when w1 == "INDEX" || w1 == "UNIQUE" || w1 == "CLUSTERED" || w1 == "NONCLUSTERED":
                    Query(Sql.Emit(Prefixes(t).Where((x, k) => x.U != "CLUSTERED" && x.U != "NONCLUSTERED").TakeWhile(x => x.U != "WITH").ToList()), 0); return;
                case "ALTER" when w1 == "LOGIN" || w1 == "DATABASE": return;
                case "ALTER" when w1 == "TABLE": AlterTable(Prefixes(t)); colTypes = null; return;
                case "DROP": Query(Translate(t), 0); colTypes = null; return;
                case "SELECT":
                    int into = Sql.TopLevel(t, "INTO");
                    if (into > 0)
                    {
                        int from = Sql.TopLevel(t, "FROM");
                        var target = t.Skip(into + 1).Take((from < 0 ? t.Count : from) - into - 1);
                        var select = t.Take(into).Concat(from < 0 ? new List<Tok>() : t.Skip(from)).ToList();
                        Query("CREATE TABLE " + Sql.Emit(Prefixes(target.ToList())) + " AS " + Translate(select), 0xC3);
                        colTypes = null;
                        return;
                    }
                    Query(Translate(t), 0xC1); return;
                case "INSERT":
                    if (w1 != "INTO") t.Insert(1, new Tok('w', "INTO"));
                    if (t.Count > 9 && t[3].S == "." && t[5].S == "." && t[7].S == "." && t[9].S == "(") { InsertLinked(t); return; }
                    Query(Translate(t), 0xC3); return;
                case "DELETE":
                    if (w1 != "FROM") t.Insert(1, new Tok('w', "FROM"));
                    Query(Translate(t), 0xC4); return;
                case "UPDATE": Query(Translate(t), 0xC5); return;
                case "CHECKPOINT": return; // SQLite has written each commit to its file: nothing is left to write
                case "DBCC" when (w1 == "SHRINKFILE" || w1 == "SHRINKDATABASE") && t.Count > 3:
                    // the database's files are <db> and <db>_log, as CREATE DATABASE names them
                    if (!t[3].S.Equals(Db, StringComparison.OrdinalIgnoreCase) && !(w1 == "SHRINKFILE" && t[3].S.Equals(Db + "_log", StringComparison.OrdinalIgnoreCase)))
                        throw new TsqlError(w1 == "SHRINKFILE" ? "Could not locate file '" + t[3].S + "' for database '" + Db + "' in sys.database_files. The file either does not exist or was dropped."
                            : "Could not find database '" + t[3].S + "'. The database either does not exist, or was dropped before a statement tried to use it.", w1 == "SHRINKFILE" ? 8985 : 2520);
                    Exec("VACUUM");
                    return;
                default: Query(Translate(t), 0); return;
            }
        }

        /// <summary>INSERT INTO [server].db.dbo.table (cols) SELECT ...: the rows selected here go to the linked server, with this login.</summary>
        void InsertLinked(List<Tok> t)
        {
            if (!Linked.Contains(t[2].S)) throw new TsqlError("Could not find server '" + t[2].S + "' in sys.servers. Verify that the correct server name was specified.", 7202);
            int close = Sql.Match(t, 9);
            string cols = Sql.Emit(t.GetRange(10, close - 10));
            var rows = Query(Translate(t.Skip(close + 1).ToList()), 0, false).Rows;
            using var remote = new System.Data.SqlClient.SqlConnection("Server=" + t[2].S + ";Database=" + t[4].S + ";User ID=" + User + ";Password=" + Password + ";Pooling=false");
            remote.Open();
            foreach (var row in rows)
            {
                using var c = remote.CreateCommand();
                c.CommandText = "INSERT INTO " + Sql.Emit(t.GetRange(6, 3)) + " (" + cols + ") VALUES (" + string.Join(",", row.Select((v, i) => "@p" + i)) + ")";
                for (int i = 0; i < row.Length; i++) c.Parameters.AddWithValue("@p" + i, row[i] ?? DBNull.Value);
                c.ExecuteNonQuery();
            }
            output.Add(new Result { Cmd = 0xC3, Count = rows.Count });
        }

        Result Query(string sql, int cmd, bool keep = true)
        {
            using var c = conn.CreateCommand();
            c.CommandText = sql;
            if (sql.IndexOf("sysdatabases", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Exec("DELETE FROM temp.sysdatabases");
                int id = 1;
                foreach (var f in Directory.GetFiles(Dir, "*.db").OrderBy(x => x))
                {
                    using var ins = conn.CreateCommand();
                    ins.CommandText = "INSERT INTO temp.sysdatabases VALUES ($n, $i, $f)";
                    ins.Parameters.AddWithValue("$n", Path.GetFileNameWithoutExtension(f));
                    ins.Parameters.AddWithValue("$i", id++);
                    ins.Parameters.AddWithValue("$f", f);
                    ins.ExecuteNonQuery();
                }
            }
            foreach (Match m in Regex.Matches(Regex.Replace(sql, "'(?:[^']|'')*'", "''"), @"(?<![\w@])@\w+"))
                if (!c.Parameters.Contains(m.Value))
                {
                    if (!prms.TryGetValue(m.Value, out var v)) throw new TsqlError("Must declare the scalar variable \"" + m.Value + "\".", 137);
                    c.Parameters.AddWithValue(m.Value, v ?? DBNull.Value);
                }
            using var r = c.ExecuteReader();
            var res = new Result { Cmd = cmd };
            if (r.FieldCount > 0)
            {
                res.Names = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray();
                res.Decl = Enumerable.Range(0, r.FieldCount).Select(r.GetDataTypeName).ToArray();
                res.Rows = new List<object[]>();
                while (r.Read())
                {
                    var row = new object[r.FieldCount];
                    for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                    res.Rows.Add(row);
                }
            }
            else res.Count = r.RecordsAffected;
            if (keep) output.Add(res);
            return res;
        }

        // ---- DDL ----

        void CreateTable(List<Tok> t)
        {
            int open = t.FindIndex(x => x.S == "(");
            int close = Sql.Match(t, open);
            var name = t.Skip(2).Take(open - 2).ToList();
            var defs = Sql.SplitCommas(t, open + 1, close);
            bool identity = defs.Any(d => d.Any(x => x.U == "IDENTITY"));
            var outDefs = new List<string>();
            var dates = new List<string>();
            foreach (var d in defs)
            {
                string first = d[0].K == 'w' ? d[0].U : "";
                if (first == "CONSTRAINT" || first == "PRIMARY" || first == "UNIQUE" || first == "FOREIGN" || first == "CHECK")
                {
                    var c = d.Skip(first == "CONSTRAINT" ? 2 : 0).Where(x => x.U != "CLUSTERED" && x.U != "NONCLUSTERED").ToList();
                    int with = Sql.TopLevel(c, "WITH"), on = Sql.TopLevel(c, "ON");
                    if (c[0].U == "PRIMARY" && on > 0 && c[on - 1].S == ")") c = c.Take(on).ToList();
                    if (with > 0) c = c.Take(with).ToList();
                    if (identity && c[0].U == "PRIMARY") { c.RemoveAt(1); c[0] = new Tok('w', "UNIQUE"); }
                    outDefs.Add(Translate(c));
                }
                else
                {
                    outDefs.Add(ColumnDef(d, identity, out bool isDate));
                    if (isDate) dates.Add(d[0].S);
                }
            }
            Query("CREATE TABLE " + Sql.Emit(name) + " (" + string.Join(", ", outDefs) + ")", 0, false);
            // datetime columns keep one text form ('yyyy-MM-dd HH:mm:ss.fff') so they compare and sort as SQL Server's do
            string schema = name.Count == 3 ? Sql.Emit(name.Take(2).ToList()) : "";
            string table = Sql.Emit(name.Skip(name.Count - 1).ToList());
            foreach (var col in dates)
            {
                string c = Sql.Quote(col), when = "WHEN NEW." + c + " NOT GLOB '" + Sql.FmtGlob + "' ";
                string body = "BEGIN UPDATE " + table + " SET " + c + " = tsql_datetime(NEW." + c + ") WHERE rowid = NEW.rowid; END";
                Exec("CREATE TRIGGER " + schema + Sql.Quote("dt_" + name.Last().S + "_" + col + "_ins") + " AFTER INSERT ON " + table + " " + when + body);
                Exec("CREATE TRIGGER " + schema + Sql.Quote("dt_" + name.Last().S + "_" + col + "_upd") + " AFTER UPDATE OF " + c + " ON " + table + " " + when + body);
            }
        }

        string ColumnDef(List<Tok> d, bool tableHasIdentity, out bool isDate)
        {
            string type = d.Count > 1 ? d[1].S.ToLowerInvariant() : "";
            int i = 2;
            if (i < d.Count && d[i].S == "(")
            {
                int e = Sql.Match(d, i);
                if (d[i + 1].U != "MAX") type += Sql.Emit(d.Skip(i).Take(e - i + 1).ToList());
                i = e + 1;
            }
            isDate = type.Contains("date") || type == "smalldatetime";
            if (d.Any(x => x.U == "IDENTITY")) return Sql.Quote(d[0].S) + " INTEGER PRIMARY KEY AUTOINCREMENT";
            var sb = Sql.Quote(d[0].S) + " " + type;
            if (Regex.IsMatch(type, "char|text|uniqueidentifier|sysname")) sb += " COLLATE NOCASE";
            for (; i < d.Count; i++)
            {
                switch (d[i].U)
                {
                    case "NOT": sb += " NOT NULL"; i++; break;
                    case "CONSTRAINT": i++; break;
                    case "DEFAULT":
                        int s = i + 1, e = s;
                        if (d[s].S == "(") e = Sql.Match(d, s);
                        else if (d[s].S == "-" || d[s].S == "+") e = s + 1;
                        else if (s + 1 < d.Count && d[s + 1].S == "(") e = Sql.Match(d, s + 1);
                        sb += " DEFAULT (" + Translate(d.Skip(s).Take(e - s + 1).ToList()) + ")";
                        i = e;
                        break;
                    case "PRIMARY": sb += tableHasIdentity ? " UNIQUE" : " PRIMARY KEY"; i++; break;
                    case "UNIQUE": sb += " UNIQUE"; break;
                    case "REFERENCES": case "CHECK":
                        int end = i + 1;
                        while (end < d.Count && d[end].S != "(") end++;
                        end = end < d.Count ? Sql.Match(d, end) : d.Count - 1;
                        sb += " " + Translate(d.Skip(i).Take(end - i + 1).ToList());
                        i = end;
                        break;
                    case "COLLATE": i++; break;
                }
            }
            return sb;
        }

        void AlterTable(List<Tok> t)
        {
            int act = 3;
            string head = "ALTER TABLE " + Sql.Emit(t.Skip(2).Take(1).ToList()) + " ";
            if (t.Count > 4 && t[3].S == ".") { act = 5; head = "ALTER TABLE " + Sql.Emit(t.Skip(2).Take(3).ToList()) + " "; }
            switch (t[act].U)
            {
                case "ALTER": return; // ALTER COLUMN: SQLite keeps any value in any column; nothing to change
                case "ADD":
                    foreach (var d in Sql.SplitCommas(t, act + 1, t.Count))
                    {
                        if (d[0].U == "COLUMN") d.RemoveAt(0);
                        if (d[0].U == "CONSTRAINT") throw new TsqlError("SQL Server stand-in: ALTER TABLE ADD CONSTRAINT is not supported.", 50000);
                        Query(head + "ADD COLUMN " + ColumnDef(d, false, out _), 0, false);
                    }
                    return;
                default: Query(Translate(t), 0, false); return;
            }
        }

        // ---- expression-level translation ----

        /// <summary>db..table and db.dbo.table become the attached database's table; dbo. goes.</summary>
        List<Tok> Prefixes(List<Tok> t)
        {
            var o = new List<Tok>();
            for (int i = 0; i < t.Count; i++)
            {
                bool ident(int k) => k < t.Count && (t[k].K == 'w' || t[k].K == 'q');
                bool dot(int k) => k < t.Count && t[k].S == ".";
                bool afterDot = i > 0 && t[i - 1].S == ".";
                if (!afterDot && ident(i) && dot(i + 1) && (dot(i + 2) && ident(i + 3) || t.Count > i + 4 && t[i + 2].U == "DBO" && dot(i + 3) && ident(i + 4)))
                {
                    int tab = dot(i + 2) ? i + 3 : i + 4;
                    string db = t[i].S;
                    if (!db.Equals(Db, StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(t[tab].U, "^SYS(DATABASES|OBJECTS|COLUMNS|TYPES)$"))
                    {
                        string file = Find(db) ?? throw new TsqlError("Database '" + db + "' does not exist. Make sure that the name is entered correctly.", 911);
                        if (attached.Add(db)) Exec("ATTACH DATABASE '" + file.Replace("'", "''") + "' AS " + Sql.Quote(db));
                        o.Add(new Tok('q', db)); o.Add(new Tok('p', "."));
                    }
                    o.Add(t[tab]);
                    i = tab;
                }
                else if (!afterDot && t[i].U == "DBO" && dot(i + 1) && ident(i + 2)) { o.Add(t[i + 2]); i += 2; }
                else o.Add(t[i]);
            }
            return o;
        }

        string Translate(List<Tok> t) => Sql.Emit(Sql.Rewrite(Prefixes(t), IsText));

        bool IsText(Tok x)
        {
            if (x.K == 's') return true;
            if (x.K == 'n') return false;
            if (x.S.StartsWith("@")) return prms.TryGetValue(x.S.ToLowerInvariant(), out var v) && v is string;
            if (colTypes == null)
            {
                colTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var r = Query("SELECT p.name, p.type FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table'", 0, false);
                foreach (var row in r.Rows) colTypes.TryAdd((string)row[0], (string)row[1] ?? "");
            }
            return colTypes.TryGetValue(x.S, out var type) && Regex.IsMatch(type, "char|text|uniqueidentifier|sysname", RegexOptions.IgnoreCase);
        }
    }
}
