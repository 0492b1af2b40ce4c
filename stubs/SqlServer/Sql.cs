// SQL Server stand-in for the back end's tests: T-SQL tokens, statement splitting and the rewrites to SQLite's dialect.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A token: K = 'w' word/@param, 'q' quoted identifier, 's' string literal, 'n' number, 'p' punctuation.</summary>
    class Tok
    {
        public readonly char K;
        public readonly string S, U;
        public Tok(char k, string s) { K = k; S = s; U = k == 'w' || k == 'q' ? s.ToUpperInvariant() : s; }
    }

    static class Sql
    {
        public const string DtFormat = "yyyy-MM-dd HH:mm:ss.fff";
        public const string FmtGlob = "[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9] [0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9]";
        public static string Fmt(DateTime d) => d.ToString(DtFormat, CultureInfo.InvariantCulture);
        public static bool IsFmt(string s) => s.Length == 23 && DateTime.TryParseExact(s, DtFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

        public static DateTime? ParseDt(object v)
        {
            if (v is DateTime d) return d;
            if (!(v is string s)) return null;
            if (DateTime.TryParseExact(s.Trim(), DtFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out d)
                || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
            return null;
        }

        public static List<Tok> Tokenize(string s)
        {
            var t = new List<Tok>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
                if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
                if (c == '\'' || c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : c;
                    var sb = new StringBuilder();
                    for (i++; i < n; sb.Append(s[i++]))
                        if (s[i] == close)
                        {
                            if (i + 1 < n && s[i + 1] == close) { i++; continue; }
                            i++;
                            break;
                        }
                    t.Add(new Tok(c == '\'' ? 's' : 'q', sb.ToString()));
                    continue;
                }
                int st = i;
                if (char.IsDigit(c) || c == '.' && i + 1 < n && char.IsDigit(s[i + 1]))
                {
                    while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '.' || (s[i] == '-' || s[i] == '+') && (s[i - 1] == 'e' || s[i - 1] == 'E') && char.IsDigit(s[st]))) i++;
                    t.Add(new Tok('n', s.Substring(st, i - st)));
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    while (i < n && (char.IsLetterOrDigit(s[i]) || "_@#$".IndexOf(s[i]) >= 0)) i++;
                    t.Add(new Tok('w', s.Substring(st, i - st)));
                    continue;
                }
                string two = i + 1 < n ? s.Substring(i, 2) : "";
                if (two == "<>" || two == "!=" || two == "<=" || two == ">=" || two == "||") { t.Add(new Tok('p', two)); i += 2; continue; }
                t.Add(new Tok('p', c.ToString()));
                i++;
            }
            return t;
        }

        static readonly HashSet<string> Starts = new HashSet<string> {
            "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER", "IF", "ELSE", "BEGIN", "END", "USE", "SET",
            "EXEC", "EXECUTE", "DECLARE", "PRINT", "TRUNCATE", "GRANT" };

        /// <summary>Splits a batch into statements: at ';' and where a statement keyword starts a new one (T-SQL needs no ';').</summary>
        public static List<List<Tok>> Split(List<Tok> toks)
        {
            var res = new List<List<Tok>>();
            List<Tok> cur = null;
            int depth = 0, cases = 0;
            void Flush() { if (cur != null && cur.Count > 0) res.Add(cur); cur = null; }
            foreach (var x in toks)
            {
                if (depth == 0 && x.K == 'p' && x.S == ";") { Flush(); continue; }
                if (depth == 0 && x.K == 'w' && Starts.Contains(x.U) && !Continues(cur, x.U, cases))
                {
                    Flush();
                    cur = new List<Tok> { x };
                    if (x.U == "ELSE" || x.U == "BEGIN" || x.U == "END") Flush();
                }
                else (cur ??= new List<Tok>()).Add(x);
                if (x.K == 'p' && x.S == "(") depth++;
                else if (x.K == 'p' && x.S == ")") depth--;
                else if (x.K == 'w' && x.U == "CASE") cases++;
                else if (x.K == 'w' && x.U == "END" && cases > 0) cases--;
            }
            Flush();
            return res;
        }

        static bool Continues(List<Tok> cur, string u, int cases)
        {
            if (cur == null || cur.Count == 0) return false;
            if (cases > 0) return u == "END" || u == "ELSE";
            string head = cur[0].U, prev = cur[cur.Count - 1].U;
            if (head == "IF") return false;
            switch (u)
            {
                case "SELECT": return prev == "UNION" || prev == "ALL" || prev == "EXCEPT" || prev == "INTERSECT" || prev == "AS"
                                      || head == "INSERT" && !cur.Any(t => t.U == "VALUES" || t.U == "SELECT");
                case "SET": return head == "UPDATE" || head == "ALTER";
                case "ALTER": case "DROP": return head == "ALTER";
                case "DELETE": case "UPDATE": return prev == "ON";
                default: return false;
            }
        }

        static bool Is(List<Tok> t, int i, string p) => i >= 0 && i < t.Count && t[i].K == 'p' && t[i].S == p;
        static Tok W(string s) => new Tok('w', s);
        static Tok P(string s) => new Tok('p', s);

        public static int Match(List<Tok> t, int open)
        {
            for (int i = open, d = 0; i < t.Count; i++)
                if (Is(t, i, "(")) d++;
                else if (Is(t, i, ")") && --d == 0) return i;
            throw new TsqlError("Incorrect syntax: missing ')'.", 102);
        }

        public static List<List<Tok>> SplitCommas(List<Tok> t, int from, int to)
        {
            var res = new List<List<Tok>> { new List<Tok>() };
            for (int i = from, d = 0; i < to; i++)
            {
                if (Is(t, i, "(")) d++; else if (Is(t, i, ")")) d--;
                if (d == 0 && Is(t, i, ",")) res.Add(new List<Tok>()); else res[res.Count - 1].Add(t[i]);
            }
            return res.Where(x => x.Count > 0).ToList();
        }

        public static int TopLevel(List<Tok> t, string word)
        {
            for (int i = 0, d = 0; i < t.Count; i++)
            {
                if (Is(t, i, "(")) d++; else if (Is(t, i, ")")) d--;
                else if (d == 0 && t[i].K == 'w' && t[i].U == word) return i;
            }
            return -1;
        }

        public static string Quote(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

        public static string Emit(List<Tok> t)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < t.Count; i++)
            {
                var x = t[i];
                bool tight = i == 0 || Is(t, i, ".") || Is(t, i - 1, ".") || Is(t, i - 1, "(") || Is(t, i, ")") || Is(t, i, ",")
                             || Is(t, i, "(") && t[i - 1].K == 'w' && !Starts.Contains(t[i - 1].U) && t[i - 1].U != "AS";
                if (!tight) sb.Append(' ');
                sb.Append(x.K == 's' ? "'" + x.S.Replace("'", "''") + "'" : x.K == 'q' ? Quote(x.S) : x.S);
            }
            return sb.ToString();
        }

        static string SqliteType(string tsql)
        {
            switch (tsql.ToLowerInvariant())
            {
                case "int": case "bigint": case "smallint": case "tinyint": case "bit": return "INTEGER";
                case "float": case "real": case "decimal": case "numeric": case "money": return "REAL";
                case "varbinary": case "binary": case "image": return "BLOB";
                default: return "TEXT";
            }
        }

        /// <summary>Expression-level T-SQL to SQLite: hints, ISNULL, getdate()-n, DATEADD units, CAST, TOP n, '+' on strings.</summary>
        public static List<Tok> Rewrite(List<Tok> src, Func<Tok, bool> isText)
        {
            var t = new List<Tok>(src);
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].K == 'w' && t[i].S.StartsWith("@") && !t[i].S.StartsWith("@@")) t[i] = W(t[i].S.ToLowerInvariant());
                if (Is(t, i, "(") && i + 2 < t.Count && t[i + 1].U == "NOLOCK" && Is(t, i + 2, ")"))
                {
                    int from = i > 0 && t[i - 1].U == "WITH" ? i - 1 : i;
                    t.RemoveRange(from, i + 3 - from);
                    i = from - 1;
                    continue;
                }
                if (t[i].K == 'w' && t[i].U == "ISNULL" && Is(t, i + 1, "(")) t[i] = W("ifnull");
            }
            // getdate() - n  =>  dateadd('DAY', -(n), getdate())
            for (int i = 0; i + 4 < t.Count; i++)
                if (t[i].U == "GETDATE" && Is(t, i + 1, "(") && Is(t, i + 2, ")") && (Is(t, i + 3, "-") || Is(t, i + 3, "+")))
                {
                    int s = i + 4, e = Is(t, s, "(") ? Match(t, s) : s;
                    var rep = new List<Tok> { W("dateadd"), P("("), new Tok('s', "DAY"), P(","), P(t[i + 3].S), P("(") };
                    rep.AddRange(t.GetRange(s, e - s + 1));
                    rep.AddRange(new[] { P(")"), P(","), W("getdate"), P("("), P(")"), P(")") });
                    t.RemoveRange(i, e - i + 1);
                    t.InsertRange(i, rep);
                }
            for (int i = 0; i + 2 < t.Count; i++)
                if ((t[i].U == "DATEADD" || t[i].U == "DATEDIFF" || t[i].U == "DATEPART") && Is(t, i + 1, "(") && t[i + 2].K == 'w') t[i + 2] = new Tok('s', t[i + 2].U);
            // CAST(x AS type)
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].K != 'w' || t[i].U != "CAST" || !Is(t, i + 1, "(")) continue;
                int e = Match(t, i + 1), at = -1;
                for (int k = i + 2, d = 0; k < e; k++)
                    if (Is(t, k, "(")) d++; else if (Is(t, k, ")")) d--; else if (d == 0 && t[k].U == "AS") at = k;
                if (at < 0) continue;
                string type = t[at + 1].S;
                var rep = new List<Tok>();
                if (type.ToLowerInvariant().Contains("date")) rep.AddRange(new[] { W("tsql_datetime"), P("(") });
                else rep.AddRange(new[] { W("CAST"), P("(") });
                rep.AddRange(t.GetRange(i + 2, at - i - 2));
                if (!type.ToLowerInvariant().Contains("date")) rep.AddRange(new[] { W("AS"), W(SqliteType(type)) });
                rep.Add(P(")"));
                t.RemoveRange(i, e - i + 1);
                t.InsertRange(i, rep);
            }
            // SELECT [DISTINCT] TOP n ...  =>  SELECT ... LIMIT n (at the end of that SELECT's parentheses)
            for (int i = 1; i < t.Count; i++)
            {
                if (t[i].K != 'w' || t[i].U != "TOP" || !(t[i - 1].U == "SELECT" || t[i - 1].U == "DISTINCT" || t[i - 1].U == "ALL")) continue;
                int e = Is(t, i + 1, "(") ? Match(t, i + 1) : i + 1;
                var n = t.GetRange(i + 1, e - i);
                t.RemoveRange(i, e - i + 1);
                int j = i;
                for (int d = 0; j < t.Count; j++)
                    if (Is(t, j, "(")) d++;
                    else if (Is(t, j, ")")) { if (d == 0) break; d--; }
                t.Insert(j, W("LIMIT"));
                t.InsertRange(j + 1, n);
            }
            // select items "t.col" get "AS col": SQL Server's ORDER BY col means the select list's column, SQLite's only an alias
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].K != 'w' || t[i].U != "SELECT") continue;
                int start = i + 1;
                if (start < t.Count && (t[start].U == "DISTINCT" || t[start].U == "ALL")) start++;
                for (int j = start, d = 0; j <= t.Count; j++)
                {
                    bool end = j == t.Count || d == 0 && (Is(t, j, ")") || t[j].K == 'w' && (t[j].U == "FROM" || t[j].U == "INTO" || t[j].U == "UNION" || t[j].U == "ORDER"));
                    if (j < t.Count && Is(t, j, "(")) d++;
                    else if (j < t.Count && Is(t, j, ")") && d > 0) d--;
                    if (!end && !(d == 0 && Is(t, j, ","))) continue;
                    if (j - start == 3 && Is(t, start + 1, ".") && "wq".IndexOf(t[start].K) >= 0 && "wq".IndexOf(t[start + 2].K) >= 0)
                    {
                        t.InsertRange(j, new[] { W("AS"), new Tok('q', t[start + 2].S) });
                        j += 2;
                    }
                    if (end) break;
                    start = j + 1;
                }
            }
            // '+' joins strings when an operand is a string (literal, string parameter, text column) and none is a number
            for (int i = 1; i + 1 < t.Count; i++)
            {
                if (!Is(t, i, "+")) continue;
                Tok l = t[i - 1], r = t[i + 1];
                if ((r.K == 'w' || r.K == 'q') && Is(t, i + 2, ".") && i + 3 < t.Count) r = t[i + 3];
                bool operand(Tok x, int at) => x.K == 's' || x.K == 'n' || (x.K == 'w' || x.K == 'q') && !Is(t, at + 1, "(");
                bool lo = operand(l, i - 1), ro = operand(r, t.IndexOf(r, i));
                if (l.K == 'n' || r.K == 'n') continue;
                if (lo && isText(l) || ro && isText(r)) t[i] = P("||");
            }
            // text column < number: SQL Server compares as numbers, SQLite as text ('5' > 20)
            for (int i = 1; i + 1 < t.Count; i++)
            {
                if (!(Is(t, i, "<") || Is(t, i, ">") || Is(t, i, "<=") || Is(t, i, ">=")) || t[i + 1].K != 'n' || "wq".IndexOf(t[i - 1].K) < 0 || !isText(t[i - 1])) continue;
                int s = Is(t, i - 2, ".") && i >= 3 ? i - 3 : i - 1;
                t.Insert(i, P(")"));
                t.InsertRange(i, new[] { W("AS"), W("NUMERIC") });
                t.InsertRange(s, new[] { W("CAST"), P("(") });
                i += 5;
            }
            return t;
        }
    }
}
