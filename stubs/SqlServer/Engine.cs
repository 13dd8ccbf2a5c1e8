// Stand-in for Microsoft SQL Server: the in-memory SQL engine (the small T-SQL subset the project and its schema use).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    class SqlEx : Exception
    {
        public readonly int Number;
        public SqlEx(int number, string message) : base(message) { Number = number; }
    }

    class Col
    {
        // Type is uniqueidentifier, int, nvarchar or table (a table-type parameter); Len is in characters, -1 for max.
        public string Name, Type, TableType;
        public int Len;
        public Col(string name, string type, int len) { Name = name; Type = type; Len = len; }
    }

    class Table
    {
        public List<Col> Cols = new List<Col>();
        public List<object[]> Rows = new List<object[]>();

        public int Find(string name)
        {
            int i = Cols.FindIndex(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new SqlEx(207, "Invalid column name '" + name + "'.");
            return i;
        }
    }

    class Result
    {
        public List<Col> Cols;        // null when the statement returns no rows
        public List<object[]> Rows;
        public long Count = -1;       // -1: no row count (SET NOCOUNT ON)
        public byte Cmd;              // TDS current-command code
    }

    class Proc
    {
        public List<Col> Params = new List<Col>();
        public List<Action<Ctx>> Body;
    }

    class Ctx
    {
        public Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public bool NoCount;
        public List<Result> Out = new List<Result>();

        public object Var(string name)
        {
            if (!Vars.TryGetValue(name, out object v)) throw new SqlEx(137, "Must declare the scalar variable \"" + name + "\".");
            return v;
        }

        public void Add(Result r, long count)
        {
            r.Count = NoCount ? -1 : count;
            Out.Add(r);
        }
    }

    static class Db
    {
        public static readonly object Lock = new object();
        static readonly StringComparer CI = StringComparer.OrdinalIgnoreCase;
        public static readonly Dictionary<string, Table> Tables = new Dictionary<string, Table>(CI);
        public static readonly Dictionary<string, List<Col>> Types = new Dictionary<string, List<Col>>(CI);
        public static readonly Dictionary<string, Proc> Procs = new Dictionary<string, Proc>(CI);

        public static void Run(string sql, Ctx c)
        {
            // Any error ends the whole batch and keeps what earlier statements did. SQL Server
            // ends only the failing statement for errors such as 8152 and runs the rest.
            foreach (var s in new Parser(sql).Batch()) s(c);
        }

        public static void Exists(string name)
        {
            if (Tables.ContainsKey(name) || Types.ContainsKey(name) || Procs.ContainsKey(name))
                throw new SqlEx(2714, "There is already an object named '" + name + "' in the database.");
        }

        public static Table Source(Ctx c, string name)
        {
            if (name.StartsWith("@"))
            {
                c.Vars.TryGetValue(name, out object v);
                return v as Table ?? throw new SqlEx(1087, "Must declare the table variable \"" + name + "\".");
            }
            return Tables.TryGetValue(name, out Table t) ? t : throw new SqlEx(208, "Invalid object name '" + name + "'.");
        }

        public static Col ColOf(string name, object v) =>
            new Col(name, v is Guid ? "uniqueidentifier" : v is int ? "int" : "nvarchar", -1);

        // Converts a value for storing in col; truncate: cut long strings silently (variables) instead of failing (tables).
        public static object Convert(object v, Col col, bool truncate)
        {
            if (v == null) return null;
            if (col.Type == "uniqueidentifier")
            {
                if (v is Guid) return v;
                if (v is string s) return Guid.TryParse(s.Trim(), out Guid g) ? g
                    : throw new SqlEx(8169, "Conversion failed when converting from a character string to uniqueidentifier.");
            }
            else if (col.Type == "int")
            {
                if (v is int) return v;
                if (v is string s) return int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i
                    : throw new SqlEx(245, "Conversion failed when converting the nvarchar value '" + s + "' to data type int.");
            }
            else if (col.Type == "nvarchar")
            {
                string s = v is Guid ? v.ToString().ToUpperInvariant() : System.Convert.ToString(v, CultureInfo.InvariantCulture);
                if (col.Len < 0 || s.Length <= col.Len) return s;
                if (truncate) return s.Substring(0, col.Len);
                throw new SqlEx(8152, "String or binary data would be truncated.");
            }
            throw new SqlEx(206, "Operand type clash: " + ColOf("", v).Type + " is incompatible with " + col.Type);
        }

        // SQL equality: null when either side is NULL; a string is converted to the other side's type.
        public static bool? Equal(object a, object b)
        {
            if (a == null || b == null) return null;
            if (a is string) { var t = a; a = b; b = t; }
            if (a is string sa) return string.Equals(sa.TrimEnd(), ((string)b).TrimEnd(), StringComparison.OrdinalIgnoreCase);
            return a.Equals(Convert(b, ColOf("", a), true));
        }

        // Runs a stored procedure (or sp_executesql) with named arguments, as an RPC request does.
        public static void Call(string name, List<KeyValuePair<string, object>> args, Ctx caller)
        {
            var c = new Ctx { NoCount = caller.NoCount, Out = caller.Out };
            name = name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']');
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Count == 0 || !(args[0].Value is string stmt))
                    throw new SqlEx(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
                // The second argument, the @params definition, is skipped unread. The remaining
                // arguments keep their client types rather than being converted to the declared
                // parameter types as SQL Server does, and undeclared names are not rejected.
                foreach (var a in args.Skip(2)) c.Vars[a.Key] = a.Value;
                Run(stmt, c);
                return;
            }
            if (!Procs.TryGetValue(name, out Proc p)) throw new SqlEx(2812, "Could not find stored procedure '" + name + "'.");
            for (int i = 0; i < args.Count; i++)
            {
                string n = args[i].Key == "" && i < p.Params.Count ? p.Params[i].Name : args[i].Key;
                var prm = p.Params.Find(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase))
                    ?? throw new SqlEx(8145, n + " is not a parameter for procedure " + name + ".");
                c.Vars[prm.Name] = prm.TableType == null ? Convert(args[i].Value, prm, true) : ToType(args[i].Value as Table, Types[prm.TableType]);
            }
            // Every parameter must be supplied, because the parser accepts no default values. SQL
            // Server lets a parameter that has a default be omitted.
            var missing = p.Params.Find(x => !c.Vars.ContainsKey(x.Name));
            if (missing != null)
                throw new SqlEx(201, "Procedure or function '" + name + "' expects parameter '" + missing.Name + "', which was not supplied.");
            foreach (var s in p.Body) s(c);
        }

        // A table-valued parameter takes its column names and types from the declared table type, by position.
        static Table ToType(Table tvp, List<Col> cols)
        {
            if (tvp == null) throw new SqlEx(206, "Operand type clash: a table-valued parameter is required.");
            if (tvp.Rows.Count > 0 && tvp.Cols.Count != cols.Count)
                throw new SqlEx(8047, "The table-valued parameter has " + tvp.Cols.Count + " column(s) where its table type requires " + cols.Count + ".");
            return new Table { Cols = cols, Rows = tvp.Rows.Select(r => r.Select((v, i) => Convert(v, cols[i], false)).ToArray()).ToList() };
        }
    }

    // An expression: a column, a variable or a literal.
    class E
    {
        public string Col, Var;
        public object Lit;

        public object Eval(Ctx c, Table t, object[] row) =>
            Col != null ? (t != null ? row[t.Find(Col)] : throw new SqlEx(128, "The name \"" + Col + "\" is not permitted in this context."))
            : Var != null ? c.Var(Var) : Lit;

        public Col Meta(Ctx c, Table t) => Col != null && t != null ? t.Cols[t.Find(Col)] : Db.ColOf("", Eval(c, t, null));
    }

    // Parses a batch into statements run later (so a syntax error runs nothing); names resolve when run.
    class Parser
    {
        readonly List<KeyValuePair<char, string>> t = new List<KeyValuePair<char, string>>(); // kind: w word, q [name], v @var, s string, n number, p punctuation
        int i;

        public Parser(string s)
        {
            for (int p = 0; p < s.Length;)
            {
                char ch = s[p], nx = p + 1 < s.Length ? s[p + 1] : '\0';
                if (char.IsWhiteSpace(ch)) p++;
                else if (ch == '-' && nx == '-') while (p < s.Length && s[p] != '\n') p++;
                else if (ch == '/' && nx == '*') { int e = s.IndexOf("*/", p + 2); p = e < 0 ? s.Length : e + 2; }
                else if (ch == '\'' || (ch == 'N' || ch == 'n') && nx == '\'')
                {
                    var sb = new StringBuilder();
                    for (p += ch == '\'' ? 1 : 2; ; p++)
                    {
                        if (p >= s.Length) throw new SqlEx(105, "Unclosed quotation mark after the character string '" + sb + "'.");
                        if (s[p] != '\'') sb.Append(s[p]);
                        else if (p + 1 < s.Length && s[p + 1] == '\'') sb.Append(s[p++]);
                        else { p++; break; }
                    }
                    t.Add(new KeyValuePair<char, string>('s', sb.ToString()));
                }
                else if (ch == '[')
                {
                    // The name ends at the first ], so ]] is not read as an escaped bracket, as it
                    // is in SQL Server.
                    int e = s.IndexOf(']', p);
                    if (e < 0) throw new SqlEx(105, "Unclosed quotation mark after the character string '" + s.Substring(p) + "'.");
                    t.Add(new KeyValuePair<char, string>('q', s.Substring(p + 1, e - p - 1)));
                    p = e + 1;
                }
                else if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '@' || ch == '#')
                {
                    int b = p;
                    while (p < s.Length && (char.IsLetterOrDigit(s[p]) || "_@#$".IndexOf(s[p]) >= 0)) p++;
                    // A number is digits only, so 1.5 splits into three tokens and fails to parse.
                    // Double-quoted identifiers become punctuation.
                    t.Add(new KeyValuePair<char, string>(ch == '@' ? 'v' : char.IsDigit(ch) ? 'n' : 'w', s.Substring(b, p - b)));
                }
                else
                {
                    bool two = ch == '<' && nx == '>' || ch == '!' && nx == '=';
                    t.Add(new KeyValuePair<char, string>('p', two ? "<>" : ch.ToString()));
                    p += two ? 2 : 1;
                }
            }
        }

        bool End => i >= t.Count;
        char Kind => End ? 'e' : t[i].Key;
        bool Is(string w) => (Kind == 'w' || Kind == 'p') && t[i].Value.Equals(w, StringComparison.OrdinalIgnoreCase);
        bool Accept(string w) { if (!Is(w)) return false; i++; return true; }
        void Expect(string w) { if (!Accept(w)) throw Err(); }
        SqlEx Err() => new SqlEx(102, End ? "Incorrect syntax near the end of the batch." : "Incorrect syntax near '" + t[i].Value + "'.");

        // A name, possibly schema-qualified (dbo.x): the last part is kept.
        string Name()
        {
            string n;
            do { if (Kind != 'w' && Kind != 'q') throw Err(); n = t[i++].Value; } while (Accept("."));
            return n;
        }

        string Source() => Kind == 'v' ? t[i++].Value : Name();

        int Number()
        {
            if (Kind != 'n' || !int.TryParse(t[i].Value, out int v)) throw Err();
            i++;
            return v;
        }

        public List<Action<Ctx>> Batch()
        {
            var list = new List<Action<Ctx>>();
            // BEGIN and END are dropped as separators. IF, WHILE, DECLARE and transaction
            // statements fail as syntax errors.
            while (!End)
                if (!Accept(";") && !Accept("BEGIN") && !Accept("END")) list.Add(Statement());
            return list;
        }

        Action<Ctx> Statement()
        {
            if (Accept("CREATE")) return Create();
            if (Accept("SET"))
            {
                string opt = Name();
                bool on = Accept("ON");
                if (!on) Expect("OFF");
                // Every option but NOCOUNT is parsed and then ignored.
                return c => { if (opt.Equals("NOCOUNT", StringComparison.OrdinalIgnoreCase)) c.NoCount = on; };
            }
            if (Is("SELECT"))
            {
                var q = Query();
                return c => { var r = q(c); c.Add(r, r.Rows.Count); };
            }
            if (Accept("INSERT")) return Insert();
            if (Accept("UPDATE")) return Update();
            if (Accept("DELETE")) return Delete();
            throw Err();
        }

        Action<Ctx> Create()
        {
            if (Accept("TABLE"))
            {
                string n = Name();
                var cols = ColDefs();
                // A #name table goes into the shared Db like any other. It is neither private to
                // one connection nor dropped when that connection closes.
                return c => { Db.Exists(n); Db.Tables[n] = new Table { Cols = cols }; };
            }
            if (Accept("TYPE"))
            {
                string n = Name();
                Expect("AS"); Expect("TABLE");
                var cols = ColDefs();
                return c => { Db.Exists(n); Db.Types[n] = cols; };
            }
            if (Accept("PROCEDURE") || Accept("PROC"))
            {
                string n = Name();
                var p = new Proc();
                bool paren = Accept("(");
                while (Kind == 'v')
                {
                    p.Params.Add(Type(t[i++].Value, true));
                    Accept("READONLY");
                    if (!Accept(",")) break;
                }
                if (paren) Expect(")");
                Expect("AS");
                p.Body = Batch();
                return c => { Db.Exists(n); Db.Procs[n] = p; };
            }
            throw Err();
        }

        // Column definitions; constraints and options after each type (NULL, NOT NULL, PRIMARY KEY...) are skipped.
        List<Col> ColDefs()
        {
            var cols = new List<Col>();
            Expect("(");
            do
            {
                cols.Add(Type(Name(), false));
                // Because NOT NULL, PRIMARY KEY, UNIQUE and DEFAULT are skipped, tables accept
                // nulls and duplicate keys where SQL Server raises 515 or 2627. An omitted column
                // gets NULL, not its default.
                for (int depth = 0; !End && (depth > 0 || !Is(",") && !Is(")")); i++)
                    depth += Is("(") ? 1 : Is(")") ? -1 : 0;
            } while (Accept(","));
            Expect(")");
            return cols;
        }

        Col Type(string name, bool param)
        {
            string ty = Name().ToLowerInvariant();
            int len = 1;
            if (Accept("(")) { len = Accept("max") ? -1 : Number(); Expect(")"); }
            if (ty == "uniqueidentifier" || ty == "int") return new Col(name, ty, 0);
            // char and nchar are stored unpadded rather than blank-padded to their length. A
            // missing length means 1, as in a SQL Server declaration.
            if (ty == "nvarchar" || ty == "varchar" || ty == "nchar" || ty == "char") return new Col(name, "nvarchar", len);
            if (param && Db.Types.ContainsKey(ty)) return new Col(name, "table", 0) { TableType = ty };
            throw new SqlEx(2715, "Column, parameter, or variable " + name + ": Cannot find data type " + ty + ".");
        }

        E Expr()
        {
            if (Kind == 's') return new E { Lit = t[i++].Value };
            if (Kind == 'v') return new E { Var = t[i++].Value };
            if (Accept("-")) return new E { Lit = -Number() };
            if (Kind == 'n') return new E { Lit = Number() };
            if (Accept("NULL")) return new E();
            return new E { Col = Name() };
        }

        Func<Ctx, Table, Func<object[], bool>> Where()
        {
            // Only = and <> joined by AND are understood. OR, parentheses, LIKE, IS NULL and < or
            // > fail as syntax errors.
            var conds = new List<Tuple<E, bool, E>>();
            if (Accept("WHERE"))
                do
                {
                    var l = Expr();
                    bool eq = Accept("=");
                    if (!eq) Expect("<>");
                    conds.Add(Tuple.Create(l, eq, Expr()));
                } while (Accept("AND"));
            return (c, tb) =>
            {
                foreach (var x in conds) { x.Item1.Meta(c, tb); x.Item3.Meta(c, tb); }
                return r => conds.All(x => Db.Equal(x.Item1.Eval(c, tb, r), x.Item3.Eval(c, tb, r)) == x.Item2);
            };
        }

        Func<Ctx, Result> Query()
        {
            // FROM is required, and there are no joins, TOP or ORDER BY. A selected item can only
            // be a column, variable or literal.
            Expect("SELECT");
            List<E> cols = null;
            if (!Accept("*")) { cols = new List<E>(); do cols.Add(Expr()); while (Accept(",")); }
            Expect("FROM");
            string src = Source();
            var where = Where();
            return c =>
            {
                var tb = Db.Source(c, src);
                var ok = where(c, tb);
                var meta = cols == null ? tb.Cols : cols.Select(e => e.Meta(c, tb)).ToList();
                var rows = tb.Rows.Where(ok).Select(r => cols == null ? (object[])r.Clone() : cols.Select(e => e.Eval(c, tb, r)).ToArray());
                return new Result { Cols = meta, Rows = rows.ToList(), Cmd = 0xC1 };
            };
        }

        Action<Ctx> Insert()
        {
            Accept("INTO");
            string n = Source();
            List<string> names = null;
            if (Accept("(")) { names = new List<string>(); do names.Add(Name()); while (Accept(",")); Expect(")"); }
            Func<Ctx, Result> q = null;
            var values = new List<List<E>>();
            if (Is("SELECT")) q = Query();
            else
            {
                Expect("VALUES");
                do
                {
                    Expect("(");
                    var row = new List<E>();
                    do row.Add(Expr()); while (Accept(","));
                    Expect(")");
                    values.Add(row);
                } while (Accept(","));
            }
            return c =>
            {
                var tb = Db.Source(c, n);
                var idx = names == null ? Enumerable.Range(0, tb.Cols.Count).ToList() : names.Select(tb.Find).ToList();
                var src = q != null ? q(c).Rows : values.Select(r => r.Select(e => e.Eval(c, null, null)).ToArray()).ToList();
                var add = src.Select(v =>
                {
                    if (v.Length != idx.Count)
                        throw new SqlEx(110, "There are fewer or more columns in the INSERT statement than values specified.");
                    var row = new object[tb.Cols.Count];
                    for (int k = 0; k < idx.Count; k++) row[idx[k]] = Db.Convert(v[k], tb.Cols[idx[k]], false);
                    return row;
                }).ToList();
                tb.Rows.AddRange(add);
                c.Add(new Result { Cmd = 0xC3 }, add.Count);
            };
        }

        Action<Ctx> Update()
        {
            string n = Name();
            Expect("SET");
            var sets = new List<KeyValuePair<string, E>>();
            do { string col = Name(); Expect("="); sets.Add(new KeyValuePair<string, E>(col, Expr())); } while (Accept(","));
            var where = Where();
            return c =>
            {
                var tb = Db.Source(c, n);
                var ok = where(c, tb);
                var idx = sets.Select(s => tb.Find(s.Key)).ToList();
                var changes = tb.Rows.Where(ok).Select(r => new { r, v = sets.Select((s, k) => Db.Convert(s.Value.Eval(c, tb, r), tb.Cols[idx[k]], false)).ToList() }).ToList();
                foreach (var ch in changes)
                    for (int k = 0; k < idx.Count; k++) ch.r[idx[k]] = ch.v[k];
                c.Add(new Result { Cmd = 0xC5 }, changes.Count);
            };
        }

        Action<Ctx> Delete()
        {
            Accept("FROM");
            string n = Source();
            var where = Where();
            return c =>
            {
                var tb = Db.Source(c, n);
                var ok = where(c, tb);
                c.Add(new Result { Cmd = 0xC4 }, tb.Rows.RemoveAll(r => ok(r)));
            };
        }
    }
}
