// Stand-in for SQL Server: the in-memory databases and the small SQL subset ZBackup and its tests send.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServer
{
	class SqlErr : Exception
	{
		public int n;
		public SqlErr(int n, string m) : base(m) { this.n = n; }
	}

	class Tok
	{
		public char k;
		public string s;
		public int ln;
	}

	class Col
	{
		public string name, type, def, coll;
		public int len, scale;
		public bool nul = true, ident;

		// i int, l bigint, b bit, s nvarchar(4000), m nvarchar(max): how a value goes on the wire.
		public char Kind
		{
			get
			{
				if (type == "int" || type == "smallint" || type == "tinyint")
					return 'i';
				if (type == "bigint" || type == "bit")
					return type == "bit" ? 'b' : 'l';
				return len < 0 || len > 4000 || type.EndsWith("text") || type == "image" || type == "xml" ? 'm' : 's';
			}
		}
	}

	// A PRIMARY KEY (P), UNIQUE (U), index (I), FOREIGN KEY (F) or CHECK (C).
	class Con
	{
		public string name, filter, rt, clause;
		public char kind;
		public bool uniq, cascade;
		public bool? clus;
		public List<string> cols, rcols;
		public HashSet<string> keys;
	}

	class Tab
	{
		public string name;
		public int id;
		public long last;
		public List<Col> cols = new List<Col>();
		public List<object[]> rows = new List<object[]>();
		public List<Con> cons = new List<Con>();
	}

	class Mod
	{
		public string name, type, text, parent;
	}

	class Db
	{
		public string name, coll;
		public int id;
		public List<Tab> tabs = new List<Tab>();
		public List<Mod> mods = new List<Mod>();
	}

	class Sql
	{
		public const string Coll = "SQL_Latin1_General_CP1_CI_AS";
		static Dictionary<string, Db> dbs = new Dictionary<string, Db>(StringComparer.OrdinalIgnoreCase)
		{
			{ "master", new Db { name = "master", coll = Coll, id = 1 } }
		};
		static int oid = 1000, dbid = 4;
		static readonly string[] Types = ("int bigint smallint tinyint bit varchar nvarchar char nchar varbinary binary text ntext image xml datetime "
			+ "datetime2 date time smalldatetime datetimeoffset decimal numeric float real money smallmoney uniqueidentifier sysname").Split(' ');

		List<Tok> toks;
		int i;
		bool skip;
		Conn c;
		Resp r;
		Db db;
		Tab cur;
		Dictionary<string, object> prm;

		public static Db Find(string n) => dbs.ContainsKey(n) ? dbs[n] : null;
		static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		static bool Like(string s, string p) => Regex.IsMatch(s, "^" + Regex.Escape(p).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase);
		static bool Sys(string n) => !Like(n, "sysdiagrams") && !Like(n, "%federation_%") && !Like(n, "dtproperties");
		static SqlErr Exists(string n) => new SqlErr(2714, "There is already an object named '" + n + "' in the database.");
		IEnumerable<Tab> Tabs() => D.tabs.OrderBy(t => t.name, StringComparer.OrdinalIgnoreCase);
		Tok P => toks[i];
		Tok T(int k) => toks[Math.Min(i + k, toks.Count - 1)];
		bool Is(string w, int k = 0) => (T(k).k == 'i' || T(k).k == 'o') && Eq(T(k).s, w);
		SqlErr Syn() => new SqlErr(102, "Incorrect syntax near '" + (P.k == 0 ? "end of batch" : P.s) + "'.");

		Db D
		{
			get
			{
				return db ?? Use(c.db);
			}
		}

		// Runs one batch (or sp_executesql statement) under the store lock; an error ends it like SQL Server's abort.
		public static void Run(Conn c, string q, Dictionary<string, object> prm, Resp r)
		{
			bool err = true;
			lock (dbs)
			{
				try
				{
					new Sql { c = c, r = r, prm = prm ?? new Dictionary<string, object>() }.Batch(q);
					err = false;
				}
				catch (Exception e)
				{
					r.Error(e is SqlErr ? ((SqlErr)e).n : 50000, e.Message);
				}
				if (err)
					r.Done(2, 0, 0);
			}
			r.End(err);
		}

		// The program's catalog queries are known by a distinctive part and answered from what is held.
		void Batch(string q)
		{
			// Catalog queries are matched by substrings of the whole batch rather than parsed. Any
			// batch that contains one of these texts gets the canned answer, whatever else it
			// says, while SQL Server would run it.
			db = Find(c.db);
			string l = q.ToLowerInvariant();
			toks = Lex(q);
			var ci = StringComparer.OrdinalIgnoreCase;
			if (l.Contains("dm_db_partition_stats"))
			{
				object rows = null, kb = null, sid;
				if (!l.Contains("@schemaid") || prm.TryGetValue("@schemaid", out sid) && Str(sid) == "1")
				{
					var ts = D.tabs.Where(t => !t.name.StartsWith("federation", StringComparison.OrdinalIgnoreCase)).ToList();
					rows = (long)ts.Where(t => t.cons.Any(k => k.clus == true)).Sum(t => t.rows.Count);
					// The size is estimated from the held values. It is not a count of allocated
					// pages as sys.dm_db_partition_stats reports in SQL Server.
					kb = ts.Sum(t => (t.rows.Sum(x => 9 + x.Sum(v => v == null ? 0 : v is string ? 2 * ((string)v).Length : v is long ? 8 : v is bool ? 1 : 4)) + 8059) / 8060 * 8);
				}
				Out("li", new[] { new[] { rows, kb } });
			}
			else if (l.Contains("xprocs") && l.Contains("xtables"))
			{
				// Any batch that names both of these words empties every table and module of the
				// current database and runs none of its own statements.
				D.tabs.Clear();
				D.mods.Clear();
				Done(0, 0, false);
			}
			else if (l.Contains("referential_constraints"))
				Out("ssssss", from t in Tabs() from k in t.cons.Where(x => x.kind == 'F').OrderBy(x => x.name, ci) from j in Enumerable.Range(0, k.cols.Count)
					let ix = ByIndex(k) select new object[] { k.name, k.cascade ? "CASCADE" : "NO ACTION", t.name, k.cols[j], ix ? null : k.rt, ix ? null : k.rcols[j] });
			else if (l.Contains("sql_modules"))
			{
				if (l.Contains("with objs"))
					throw new SqlErr(208, "Invalid object name 'sys.sql_expression_dependencies'.");
				Out("m", from m in D.mods.OrderBy(x => x.type, StringComparer.Ordinal)
					where !Like(m.name, "fn_diagram%") && !Like(m.name, "%federation_%") && !Like(m.name, "%database_firewall%") && !Like(m.name, "dt_%")
					select new object[] { m.text });
			}
			else if (l.Contains("check_constraints"))
				Out("sss", from t in D.tabs from k in t.cons where k.kind == 'C' select new object[] { t.name, k.name, k.clause });
			else if (l.Contains("sys.index_columns"))
				Out("ssbbbsbm", from t in Tabs() where Sys(t.name) from k in t.cons.Where(x => "PUI".IndexOf(x.kind) >= 0).OrderBy(x => x.name, ci) from n in k.cols
					select new object[] { k.name, t.name, k.kind == 'P', k.kind == 'U', k.uniq, n, k.filter != null, k.filter });
			else if (l.Contains("sys.types"))
				Out("iis", D.tabs.Where(t => Sys(t.name)).SelectMany(t => new[] { new object[] { t.id, 0, "[" + t.name + "]" } }
					.Concat(t.cols.Select((x, k) => new object[] { t.id, k + 1, ColText(x, l) }))));
			else if (l.Contains("is_primary_key is null"))
				Out("s", from t in D.tabs where !t.cons.Any(x => x.kind == 'P') select new object[] { t.name });
			else if (Is("CREATE") && new[] { "VIEW", "FUNCTION", "PROC", "PROCEDURE", "TRIGGER" }.Contains(T(1).s.ToUpperInvariant()))
				Module(q);
			else
				while (P.k != 0)
					if (!Eat(";"))
						Stmt();
		}

		static readonly Dictionary<string, int> TypeIds = new Dictionary<string, int> { { "text", 35 }, { "varchar", 167 }, { "char", 175 },
			{ "varbinary", 165 }, { "binary", 173 }, { "nvarchar", 231 }, { "nchar", 239 }, { "decimal", 106 }, { "numeric", 108 } };

		// A column as XSchema's sqgettables CASE (the query q) builds it from sys.columns and sys.types: a type's
		// arm "when <user_type_id> then" adds what it names of precision and scale, length and collation.
		string ColText(Col c, string q)
		{
			int id, a;
			string e = "[" + c.name + "] " + c.type, arm = "";
			if (TypeIds.TryGetValue(c.type, out id) && (a = q.IndexOf("when " + id + " then")) >= 0)
				arm = q.Substring(a, q.IndexOf('\n', a) - a);
			if (arm.Contains("b.precision"))
				e += "(" + c.len + "," + c.scale + ")";
			else if (arm.Contains("b.max_length"))
				e += "(" + (c.len < 0 ? "max" : c.len.ToString()) + ")";
			if (arm.Contains("b.collation_name"))
				e += " COLLATE " + (c.coll ?? D.coll);
			return e + (c.ident ? " IDENTITY(1,1)" : "") + (c.nul ? "" : " NOT NULL") + (c.def != null ? " DEFAULT " + c.def : "");
		}

		// A foreign key whose referenced columns are a unique index, not a PRIMARY KEY or UNIQUE constraint:
		// INFORMATION_SCHEMA.KEY_COLUMN_USAGE has no row for such a key.
		bool ByIndex(Con k)
		{
			return !Tab(k.rt).cons.Any(x => x.kind != 'I' && IsKey(x, k.rcols));
		}

		// A unique key on just these columns, in any order: one a foreign key may reference.
		static bool IsKey(Con x, List<string> cols) => x.uniq && x.cols.Count == cols.Count && !x.cols.Except(cols, StringComparer.OrdinalIgnoreCase).Any();

		void Out(string kinds, IEnumerable<object[]> rows)
		{
			var cs = kinds.Select(k => new Col { name = "", type = k == 'i' ? "int" : k == 'l' ? "bigint" : k == 'b' ? "bit" : "nvarchar", len = k == 'm' ? -1 : 4000 }).ToList();
			r.Cols(cs);
			int n = 0;
			foreach (var x in rows)
			{
				r.Row(cs, x);
				n++;
			}
			Done(0xC1, n, true);
		}

		void Done(int cmd, long n, bool cnt)
		{
			if (!skip)
				r.Done(cnt ? 0x10 : 0, cmd, n);
		}

		// Tokens: i word, q [quoted] name, s 'string', S N'string', n number, v @variable, o operator.
		static List<Tok> Lex(string q)
		{
			var l = new List<Tok>();
			int p = 0, ln = 0, n = q.Length;
			while (true)
			{
				while (p < n && char.IsWhiteSpace(q[p]))
					ln += q[p++] == '\n' ? 1 : 0;
				if (p >= n)
					break;
				char ch = q[p], k = 'o', nx = p + 1 < n ? q[p + 1] : ' ';
				int a = p;
				string s = null;
				bool cm = ch == '-' && nx == '-' || ch == '/' && nx == '*';
				if (cm)
				{
					int e = ch == '-' ? q.IndexOf('\n', p) : q.IndexOf("*/", p + 2) + 2;
					p = e < 2 ? n : e;
				}
				else if (ch == '[' || ch == '"')
				{
					k = 'q';
					s = Quoted(q, ref p, ch == '[' ? ']' : '"');
				}
				else if (ch == '\'' || (ch == 'N' || ch == 'n') && nx == '\'')
				{
					k = ch == '\'' ? 's' : 'S';
					p += k == 'S' ? 1 : 0;
					s = Quoted(q, ref p, '\'');
				}
				else if (char.IsLetterOrDigit(ch) || "_@#".IndexOf(ch) >= 0 || ch == '.' && char.IsDigit(nx))
				{
					k = char.IsDigit(ch) || ch == '.' ? 'n' : ch == '@' ? 'v' : 'i';
					while (p < n && (char.IsLetterOrDigit(q[p]) || "_@#$".IndexOf(q[p]) >= 0 || k == 'n' && q[p] == '.'))
						p++;
				}
				else
					p += "<>!".IndexOf(ch) >= 0 && "=>".IndexOf(nx) >= 0 ? 2 : 1;
				if (!cm)
					l.Add(new Tok { k = k, s = s ?? q.Substring(a, p - a), ln = ln });
				ln += q.Substring(a, p - a).Count(x => x == '\n');
			}
			for (int e = 0; e < 3; e++)
				l.Add(new Tok { k = '\0', s = "", ln = -1 });
			return l;
		}

		static string Quoted(string q, ref int p, char e)
		{
			var b = new StringBuilder();
			for (p++; p < q.Length; b.Append(q[p++]))
				if (q[p] == e && (++p >= q.Length || q[p] != e))
					return b.ToString();
			throw new SqlErr(105, "Unclosed quotation mark after the character string '" + b + "'.");
		}

		bool Eat(string w)
		{
			if (!Is(w))
				return false;
			i++;
			return true;
		}

		bool Need(string w)
		{
			if (!Eat(w))
				throw Syn();
			return true;
		}

		// A name, maybe [db].[dbo].[x]: the last part is kept.
		string Name()
		{
			string n;
			do
			{
				if (P.k != 'i' && P.k != 'q')
					throw Syn();
				n = toks[i++].s;
			}
			while (Eat("."));
			return n;
		}

		List<string> ColList()
		{
			var l = new List<string>();
			Need("(");
			do
			{
				l.Add(Name());
				if (!Eat("ASC"))
					Eat("DESC");
			}
			while (Eat(","));
			Need(")");
			return l;
		}

		void Paren()
		{
			Need("(");
			for (int d = 0; P.k != 0 && !(d == 0 && Is(")")); i++)
				d += Is("(") ? 1 : Is(")") ? -1 : 0;
			Need(")");
		}

		// The text SQL Server keeps for a default, check or filter: [names], (numbers), one pair of outer parentheses.
		string Render(int a, int b)
		{
			while (b - a > 2 && toks[a].s == "(" && Match(a) == b - 1)
			{
				a++;
				b--;
			}
			var s = new StringBuilder();
			for (int k = a; k < b; k++)
			{
				Tok t = toks[k], n = toks[k + 1];
				string u = t.s.ToUpperInvariant();
				if (t.s == "(" && n.k == 'n' && toks[k + 2].s == ")" || t.s == "-" && n.k == 'n' && (k == a || toks[k - 1].k == 'o' && toks[k - 1].s != ")"))
				{
					s.Append("(" + (t.s == "-" ? "-" : "") + n.s + ")");
					k += t.s == "-" ? 1 : 2;
				}
				else if (t.k == 'n')
					s.Append("(" + t.s + ")");
				else if (t.k == 's' || t.k == 'S')
					s.Append((t.k == 'S' ? "N'" : "'") + t.s.Replace("'", "''") + "'");
				else if (t.k == 'i' && "AND OR NOT IS NULL LIKE IN BETWEEN".Split(' ').Contains(u))
					s.Append(" " + u + " ");
				else if (t.k == 'i' || t.k == 'q')
					s.Append(n.s == "(" && t.k == 'i' ? t.s.ToLowerInvariant() : "[" + t.s + "]");
				else
					s.Append(t.s);
			}
			return "(" + Regex.Replace(s.ToString().Trim(), "  +", " ").Replace("( ", "(").Replace(" )", ")") + ")";
		}

		int Match(int a)
		{
			for (int k = a, d = 0; k < toks.Count; k++)
				if ((d += toks[k].s == "(" ? 1 : toks[k].s == ")" ? -1 : 0) == 0)
					return k;
			return -1;
		}

		public static string Str(object v)
		{
			if (v is bool)
				return (bool)v ? "1" : "0";
			if (v is DateTime)
				return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
			return v == null ? null : v is byte[] ? "0x" + BitConverter.ToString((byte[])v).Replace("-", "") : Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		static bool Num(object v, out decimal d)
		{
			d = 0;
			if (v is string)
				return decimal.TryParse(((string)v).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
			if (!(v is int || v is long || v is decimal || v is double || v is float || v is short || v is byte || v is bool))
				return false;
			d = Convert.ToDecimal(v);
			return true;
		}

		static object Norm(decimal d)
		{
			if (d != decimal.Truncate(d))
				return d;
			return d >= int.MinValue && d <= int.MaxValue ? (int)d : d >= long.MinValue && d <= long.MaxValue ? (object)(long)d : d;
		}

		// Numbers compare as numbers, text without case and trailing blanks (the _CI_AS collation); null when one side is NULL.
		static int? Cmp(object a, object b)
		{
			decimal x, y;
			if (a == null || b == null)
				return null;
			if (!(a is string && b is string) && Num(a, out x) && Num(b, out y))
				return x.CompareTo(y);
			return string.Compare(Str(a).TrimEnd(), Str(b).TrimEnd(), StringComparison.OrdinalIgnoreCase);
		}

		// A value as the column keeps it: int, long, bool or text.
		static object Conv(Col c, object v)
		{
			char k = c.Kind;
			decimal d;
			if (v == null)
				return null;
			if (k == 'b' && v is string && (Eq((string)v, "true") || Eq((string)v, "false")))
				return Eq((string)v, "true");
			if (k == 'i' || k == 'l' || k == 'b')
			{
				if (!Num(v, out d) || v is string && d != decimal.Truncate(d))
					throw new SqlErr(245, "Conversion failed when converting the value '" + Str(v) + "' to data type " + c.type + ".");
				return k == 'b' ? d != 0 : k == 'l' ? (object)(long)d : (int)d;
			}
			string s = Str(v);
			if (c.len > 0 && s.Length > c.len && c.type.EndsWith("char"))
				throw new SqlErr(8152, "String or binary data would be truncated.");
			return s;
		}

		object Fn(string f, string a)
		{
			switch (f.ToUpperInvariant())
			{
				// The result is text, where SQL Server's GETDATE returns a datetime.
				case "GETDATE": case "CURRENT_TIMESTAMP": return Str(DateTime.Now);
				case "DB_NAME": return D.name;
				case "DB_ID": var d = a == null ? D : Find(a); return d == null ? null : (object)d.id;
				// The argument is ignored: SCHEMA_NAME always gives dbo and SCHEMA_ID always 1.
				// SQL Server looks up the schema it is given.
				case "SCHEMA_NAME": return "dbo";
				case "SCHEMA_ID": return 1;
				// Only 'collation' gives a value, and that value is the fixed Coll. Every other
				// property gives null, unlike SQL Server, which answers many properties.
				case "SERVERPROPERTY": return Eq(a, "collation") ? Coll : null;
				case "OBJECT_ID":
					a = a.Substring(a.LastIndexOf('.') + 1).Trim('[', ']');
					var t = D.tabs.Find(x => Eq(x.name, a));
					// A view, procedure, function or trigger gives 1 here instead of its own
					// object id.
					return t != null ? t.id : D.mods.Any(x => Eq(x.name, a)) ? (object)1 : null;
				// The version text is fixed. SQL Server reports its own build.
				case "@@VERSION": return "Microsoft SQL Server 2017 (RTM) - 14.0.1000.169 (stand-in for ZBackup)";
				case "@@SPID": return c.spid;
				// Always 0 in this stub. SQL Server counts the open transactions.
				case "@@TRANCOUNT": return 0;
			}
			throw new SqlErr(195, "'" + f + "' is not a recognized built-in function name.");
		}

		// A value: literal, @parameter, NULL, -x, (x), a function of literals, or a column of cur (x is the row).
		Func<object[], object> Expr()
		{
			Tok t = toks[i++];
			object v = null;
			if (t.k == 's' || t.k == 'S')
				v = t.s;
			else if (t.k == 'n')
			{
				decimal d;
				v = decimal.TryParse(t.s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? Norm(d) : t.s;
			}
			else if (t.s == "-" || t.s == "(")
			{
				var f = Expr();
				if (t.s == "(")
					Need(")");
				return t.s == "(" ? f : x => Norm(-Convert.ToDecimal(f(x)));
			}
			else if (t.k == 'v')
			{
				if (t.s.StartsWith("@@"))
					v = Fn(t.s, null);
				else if (!prm.TryGetValue(t.s, out v))
					throw new SqlErr(137, "Must declare the scalar variable \"" + t.s + "\".");
			}
			else if (t.k == 'i' && (Is("(") || Eq(t.s, "CURRENT_TIMESTAMP")))
			{
				string a = null;
				if (Eat("(") && !Eat(")"))
				{
					a = Str(Expr()(null));
					Need(")");
				}
				v = Fn(t.s, a);
			}
			else if (t.k == 'q' || t.k == 'i' && !Eq(t.s, "NULL"))
			{
				i--;
				string n = Name();
				int ix = -1;
				return x =>
				{
					if (x == null)
						throw new SqlErr(207, "Invalid column name '" + n + "'.");
					return x[ix < 0 ? ix = Ix(cur, n) : ix];
				};
			}
			else if (t.k != 'i')
			{
				i--;
				throw Syn();
			}
			return x => v;
		}

		// col op value [AND ...] [OR ...], op one of = <> != < > <= >= or IS [NOT] NULL.
		Func<object[], bool> Cond()
		{
			var f = And();
			if (!Eat("OR"))
				return f;
			var g = Cond();
			return x => f(x) || g(x);
		}

		Func<object[], bool> And()
		{
			var l = Expr();
			Func<object[], bool> f;
			if (Eat("IS"))
			{
				bool no = Eat("NOT");
				Need("NULL");
				f = x => (l(x) == null) != no;
			}
			else
			{
				string op = P.s;
				if (P.k != 'o' || !new[] { "=", "<>", "!=", "<", ">", "<=", ">=" }.Contains(op))
					throw Syn();
				i++;
				var r = Expr();
				f = x =>
				{
					int? c = Cmp(l(x), r(x));
					return c != null && (op == "=" ? c == 0 : op == "<" ? c < 0 : op == ">" ? c > 0 : op == "<=" ? c <= 0 : op == ">=" ? c >= 0 : c != 0);
				};
			}
			if (!Eat("AND"))
				return f;
			var g = And();
			return x => f(x) && g(x);
		}

		Tab Tab(string n)
		{
			var t = D.tabs.Find(x => Eq(x.name, n));
			if (t == null)
				throw new SqlErr(208, "Invalid object name '" + n + "'.");
			return t;
		}

		static int Ix(Tab t, string n)
		{
			int k = t == null ? -1 : t.cols.FindIndex(x => Eq(x.name, n));
			if (k < 0)
				throw new SqlErr(207, "Invalid column name '" + n + "'.");
			return k;
		}

		bool Used(string n) => D.tabs.Any(x => Eq(x.name, n) || x.cons.Any(y => y.kind != 'I' && Eq(y.name, n))) || D.mods.Any(x => Eq(x.name, n));

		void Stmt()
		{
			Tok t = toks[i++];
			string w = t.k == 'i' ? t.s.ToUpperInvariant() : "";
			if (w == "CREATE")
				Create();
			else if (w == "DROP")
				Drop();
			else if (w == "ALTER")
				Alter();
			else if (w == "INSERT")
				Insert();
			else if (w == "SELECT")
				Select();
			else if (w == "UPDATE" || w == "DELETE")
				Change(w == "DELETE");
			else if (w == "USE")
			{
				string n = Name();
				if (!skip)
					Use(n);
				Done(0, 0, false);
			}
			else if (w == "SET" || w == "PRINT")
			{
				// SET and PRINT are skipped to the end of their line. No option takes effect and
				// PRINT sends no message, unlike SQL Server.
				while (P.k != 0 && P.ln == t.ln && !Is(";"))
					i++;
				Done(0, 0, false);
			}
			else if (w == "IF")
			{
				bool old = skip;
				skip |= !Cond()(null);
				Stmt();
				skip = old;
			}
			else
			{
				i--;
				throw Syn();
			}
		}

		Db Use(string n)
		{
			var d = Find(n);
			if (d == null)
				throw new SqlErr(911, "Database '" + n + "' does not exist. Make sure that the name is entered correctly.");
			r.Env(1, d.name, c.db);
			c.db = d.name;
			return db = d;
		}

		void Create()
		{
			bool u = Eat("UNIQUE");
			bool? cl = Eat("CLUSTERED") ? true : Eat("NONCLUSTERED") ? false : (bool?)null;
			if (Eat("INDEX"))
			{
				var k = new Con { kind = 'I', uniq = u, clus = cl == true, name = Name() };
				Need("ON");
				string tn = Name();
				k.cols = ColList();
				if (Eat("WHERE"))
				{
					int a = i, d = 0;
					while (Eat("("))
						d++;
					Cond();
					while (d-- > 0)
						Need(")");
					k.filter = Render(a, i);
				}
				if (!skip)
					AddCon(Tab(tn), k, false);
			}
			else if (Eat("DATABASE"))
			{
				string n = Name(), co = Eat("COLLATE") ? Name() : Coll;
				if (!skip && Find(n) != null)
					throw new SqlErr(1801, "Database '" + n + "' already exists. Choose a different database name.");
				if (!skip)
					dbs[n] = new Db { name = n, coll = co, id = ++dbid };
			}
			else
			{
				Need("TABLE");
				var t = new Tab { name = Name(), id = ++oid };
				var pend = new List<Con>();
				Need("(");
				do
					if (IsCon())
						pend.Add(ConDef(Eat("CONSTRAINT") ? Name() : null, null));
					else
						t.cols.Add(ColDef(pend));
				while (Eat(","));
				Need(")");
				if (skip)
					return;
				if (Used(t.name))
					throw Exists(t.name);
				D.tabs.Add(t);
				try
				{
					foreach (var k in pend)
						AddCon(t, k, true);
				}
				catch
				{
					D.tabs.Remove(t);
					throw;
				}
			}
			Done(0, 0, false);
		}

		bool IsCon() => Is("CONSTRAINT") || Is("PRIMARY") || Is("UNIQUE") || Is("FOREIGN") || Is("CHECK");

		Col ColDef(List<Con> pend)
		{
			var c = new Col { name = Name(), type = Name().ToLowerInvariant() };
			// Only the listed system types are known. An alias type made with CREATE TYPE fails
			// with 2715 here, while SQL Server accepts it.
			if (!Types.Contains(c.type))
				throw new SqlErr(2715, "Column, parameter, or variable #1: Cannot find data type " + c.type + ".");
			c.len = c.type.EndsWith("char") || c.type.EndsWith("binary") ? 1 : c.type == "decimal" || c.type == "numeric" ? 18 : 0;
			if (Eat("("))
			{
				c.len = Eat("MAX") ? -1 : int.Parse(toks[i++].s);
				if (Eat(","))
					c.scale = int.Parse(toks[i++].s);
				Need(")");
			}
			while (true)
				if (Eat("COLLATE"))
					c.coll = Name();
				else if (Eat("IDENTITY"))
				{
					c.ident = true;
					c.nul = false;
					if (Is("("))
						Paren();
				}
				else if (Eat("NOT"))
				{
					Need("NULL");
					c.nul = false;
				}
				else if (Eat("NULL"))
					c.nul = !c.ident;
				else if (Eat("DEFAULT"))
				{
					int a = i;
					if (Is("("))
						Paren();
					else
					{
						Eat("-");
						if (toks[i++].k == 'i' && Is("("))
							Paren();
					}
					c.def = Render(a, i);
				}
				else if (Is("CONSTRAINT") && Is("DEFAULT", 2))
					i += 2;
				else if (IsCon() || Is("REFERENCES"))
					pend.Add(ConDef(Eat("CONSTRAINT") ? Name() : null, c.name));
				else
					return c;
		}

		Con ConDef(string name, string col)
		{
			var c = new Con { name = name };
			if (Eat("PRIMARY") && Eat("KEY"))
				c.kind = 'P';
			else if (Eat("UNIQUE"))
				c.kind = 'U';
			else if (Eat("FOREIGN") && Eat("KEY") || Is("REFERENCES"))
				c.kind = 'F';
			else
			{
				Need("CHECK");
				c.kind = 'C';
				int a = i + 1;
				Paren();
				c.clause = Render(a, i - 1);
				return c;
			}
			c.clus = Eat("CLUSTERED") ? true : Eat("NONCLUSTERED") ? false : (bool?)null;
			c.cols = col != null && !Is("(") ? new List<string> { col } : ColList();
			if (c.kind != 'F')
				return c;
			Need("REFERENCES");
			c.rt = Name();
			if (Is("("))
				c.rcols = ColList();
			while (Eat("ON"))
			{
				bool del = Eat("DELETE") || !Need("UPDATE");
				c.cascade |= del && Is("CASCADE");
				i += Is("CASCADE") ? 1 : 2;
			}
			return c;
		}

		// The names as the table spells them; a missing one fails with SQL Server's error for the constraint.
		List<string> Cols(Tab t, List<string> l, Con k, string side)
		{
			return l.Select(n =>
			{
				var c = t.cols.Find(x => Eq(x.name, n));
				if (c == null && side == null)
					throw new SqlErr(1911, "Column name '" + n + "' does not exist in the target table or view.");
				if (c == null)
					throw new SqlErr(side == "referencing" ? 1769 : 1770, "Foreign key '" + k.name + "' references invalid column '" + n + "' in " + side + " table '" + t.name + "'.");
				return c.name;
			}).ToList();
		}

		void AddCon(Tab t, Con c, bool create)
		{
			c.name = c.name ?? (c.kind == 'P' ? "PK" : c.kind == 'U' ? "UQ" : c.kind == 'F' ? "FK" : "CK") + "__" + t.name + "__" + (++oid).ToString("X8");
			if (c.kind == 'I' ? t.cons.Any(x => x.kind == 'I' && Eq(x.name, c.name)) : Used(c.name))
				throw Exists(c.name);
			if (c.kind == 'C')
			{
				t.cons.Add(c);
				return;
			}
			c.cols = Cols(t, c.cols, c, c.kind == 'F' ? "referencing" : null);
			if (c.kind == 'P' && t.cons.Any(x => x.kind == 'P'))
				throw new SqlErr(1779, "Table '" + t.name + "' already has a primary key defined on it.");
			foreach (var x in t.cols.Where(x => c.kind == 'P' && c.cols.Contains(x.name)))
			{
				if (x.nul && !create)
					throw new SqlErr(8111, "Cannot define PRIMARY KEY constraint on nullable column in table '" + t.name + "'.");
				x.nul = false;
			}
			if (c.kind == 'F')
			{
				var rt = D.tabs.Find(x => Eq(x.name, c.rt));
				if (rt == null)
					throw new SqlErr(1767, "Foreign key '" + c.name + "' references invalid table '" + c.rt + "'.");
				var pk = rt.cons.Find(x => x.kind == 'P');
				c.rt = rt.name;
				c.rcols = Cols(rt, c.rcols ?? (pk != null ? pk.cols : c.cols), c, "referenced");
				if (!rt.cons.Any(x => IsKey(x, c.rcols)) || c.cols.Count != c.rcols.Count)
					throw new SqlErr(1776, "There are no primary or candidate keys in the referenced table '" + rt.name
						+ "' that match the referencing column list in the foreign key '" + c.name + "'.");
			}
			else
			{
				c.clus = c.clus ?? c.kind == 'P' && !t.cons.Any(x => x.clus == true);
				c.uniq |= c.kind != 'I';
				Uniq(t, t.rows, c);
			}
			t.cons.Add(c);
		}

		static string Key(Tab t, Con c, object[] x) => string.Join("\u0001", c.cols.Select(n => (Str(x[Ix(t, n)]) ?? "\u0002").TrimEnd().ToUpperInvariant()));

		// PRIMARY KEY / UNIQUE: rows being added (add), all the rows of the table, or a new constraint (only).
		static void Uniq(Tab t, List<object[]> rows, Con only, bool add = false)
		{
			foreach (var c in only != null ? new List<Con> { only } : t.cons)
			{
				if (!c.uniq || c.filter != null)
					continue;
				var set = add ? c.keys ?? (c.keys = new HashSet<string>(t.rows.Select(x => Key(t, c, x)))) : new HashSet<string>();
				foreach (var x in rows.Where(x => !set.Add(Key(t, c, x))))
				{
					t.cons.ForEach(k => k.keys = null);
					string v = "The duplicate key value is (" + string.Join(", ", c.cols.Select(n => Str(x[Ix(t, n)]) ?? "<NULL>")) + ").";
					if (only != null)
						throw new SqlErr(1505, "The CREATE UNIQUE INDEX statement terminated because a duplicate key was found for the object name 'dbo."
							+ t.name + "' and the index name '" + c.name + "'. " + v);
					if (c.kind == 'I')
						throw new SqlErr(2601, "Cannot insert duplicate key row in object 'dbo." + t.name + "' with unique index '" + c.name + "'. " + v);
					throw new SqlErr(2627, "Violation of " + (c.kind == 'P' ? "PRIMARY" : "UNIQUE") + " KEY constraint '" + c.name
						+ "'. Cannot insert duplicate key in object 'dbo." + t.name + "'. " + v);
				}
			}
		}

		void Alter()
		{
			Need("TABLE");
			string tn = Name();
			if (Eat("WITH"))
				i++;
			// Only ADD of constraints is understood. Any other ALTER TABLE form is a syntax error
			// here, while SQL Server supports many more.
			Need("ADD");
			var pend = new List<Con>();
			do
				pend.Add(ConDef(Eat("CONSTRAINT") ? Name() : null, null));
			while (Eat(","));
			if (skip)
				return;
			var t = Tab(tn);
			foreach (var k in pend)
				AddCon(t, k, false);
			Done(0, 0, false);
		}

		void Drop()
		{
			string k = toks[i++].s.ToUpperInvariant();
			if (!new[] { "TABLE", "VIEW", "PROC", "PROCEDURE", "FUNCTION", "TRIGGER", "DATABASE" }.Contains(k))
			{
				i--;
				throw Syn();
			}
			bool ie = Eat("IF") && Eat("EXISTS");
			var ns = new List<string>();
			do
				ns.Add(Name());
			while (Eat(","));
			foreach (var n in skip ? new List<string>() : ns)
			{
				var e = new SqlErr(3701, "Cannot drop the " + (k == "PROC" ? "procedure" : k.ToLowerInvariant()) + " '" + n + "', because it does not exist or you do not have permission.");
				if (k == "DATABASE")
				{
					var d = Find(n);
					if (d != null && (Eq(c.db, d.name) || d.id == 1))
						throw new SqlErr(3702, "Cannot drop database \"" + n + "\" because it is currently in use.");
					if (d == null && !ie)
						throw e;
					dbs.Remove(n);
				}
				else if (k == "TABLE")
				{
					var t = D.tabs.Find(x => Eq(x.name, n));
					if (t != null && D.tabs.Any(x => x != t && x.cons.Any(y => y.kind == 'F' && Eq(y.rt, t.name))))
						throw new SqlErr(3726, "Could not drop object '" + n + "' because it is referenced by a FOREIGN KEY constraint.");
					if (t == null && !ie)
						throw e;
					D.tabs.Remove(t);
					D.mods.RemoveAll(m => Eq(m.parent, n));
				}
				else if (D.mods.RemoveAll(m => Eq(m.name, n) && (k == "VIEW" ? "V" : k == "TRIGGER" ? "TR" : k == "FUNCTION" ? "FN IF TF" : "P").Split(' ').Contains(m.type)) == 0 && !ie)
					throw e;
			}
			Done(0, 0, false);
		}

		// CREATE VIEW / FUNCTION / PROCEDURE / TRIGGER: the whole batch is the module, kept as sent.
		void Module(string q)
		{
			i = 1;
			string k = toks[i++].s.ToUpperInvariant(), par = null, n = Name();
			if (k == "TRIGGER" && Eat("ON") && Tab(par = Name()) == null)
				return;
			// Only the word after RETURNS is looked at to pick the module type, and the body is
			// kept unchecked. SQL Server compiles the body and reports syntax errors.
			int rt = toks.FindIndex(x => x.k == 'i' && Eq(x.s, "RETURNS")) + 1;
			string ty = k == "VIEW" ? "V" : k == "TRIGGER" ? "TR" : k != "FUNCTION" ? "P" : rt == 0 ? "FN" : Eq(toks[rt].s, "TABLE") ? "IF" : toks[rt].k == 'v' ? "TF" : "FN";
			if (Used(n))
				throw Exists(n);
			D.mods.Add(new Mod { name = n, type = ty, text = q, parent = par });
			Done(0, 0, false);
		}

		object DefVal(Col c) => new Sql { c = this.c, db = db, prm = prm, toks = Lex(c.def) }.Expr()(null);

		void Insert()
		{
			Eat("INTO");
			string tn = Name();
			List<string> cn = Is("(") ? ColList() : null;
			var vals = new List<List<Func<object[], object>>>();
			Need("VALUES");
			do
			{
				var l = new List<Func<object[], object>>();
				Need("(");
				do
					l.Add(Expr());
				while (Eat(","));
				Need(")");
				vals.Add(l);
			}
			while (Eat(","));
			if (skip)
				return;
			var t = Tab(tn);
			var cs = cn != null ? cn.Select(n => t.cols[Ix(t, n)]).ToList() : vals[0].Count == t.cols.Count ? t.cols : t.cols.Where(x => !x.ident).ToList();
			var add = new List<object[]>();
			long last = t.last;
			foreach (var l in vals)
			{
				if (l.Count != cs.Count)
					throw new SqlErr(cn == null ? 213 : l.Count < cs.Count ? 109 : 110, "Column name or number of supplied values does not match table definition.");
				var row = new object[t.cols.Count];
				var set = new bool[row.Length];
				for (int j = 0; j < cs.Count; j++)
				{
					int x = t.cols.IndexOf(cs[j]);
					row[x] = Conv(cs[j], l[j](null));
					set[x] = true;
				}
				for (int j = 0; j < row.Length; j++)
				{
					var c = t.cols[j];
					// An explicit identity value is kept when it is given in a column list, or
					// when a list-less INSERT supplies every column. SQL Server refuses that
					// unless IDENTITY_INSERT is ON and a column list is used.
					if (c.ident && row[j] != null)
						last = Math.Max(last, Convert.ToInt64(row[j]));
					else if (c.ident)
						row[j] = Conv(c, ++last);
					else if (!set[j] && c.def != null)
						row[j] = Conv(c, DefVal(c));
					NotNull(t, c, row[j], "INSERT");
				}
				add.Add(row);
			}
			// Only PRIMARY KEY and UNIQUE keys are checked before the rows are added. FOREIGN KEY
			// and CHECK constraints are not evaluated, while SQL Server rejects rows that break
			// them.
			Uniq(t, add, null, true);
			t.rows.AddRange(add);
			t.last = last;
			Done(0xC3, add.Count, true);
		}

		void NotNull(Tab t, Col c, object v, string op)
		{
			if (v == null && !c.nul)
				throw new SqlErr(515, "Cannot insert the value NULL into column '" + c.name + "', table '" + D.name + ".dbo." + t.name + "'; column does not allow nulls. " + op + " fails.");
		}

		Func<object[], bool> Where(string tn)
		{
			cur = skip ? null : Tab(tn);
			// A WHERE clause here allows only comparisons, IS [NOT] NULL, AND and OR. LIKE, IN,
			// BETWEEN and parenthesised conditions, which SQL Server accepts, are syntax errors
			// here.
			return Eat("WHERE") ? Cond() : x => true;
		}

		// UPDATE t SET col = value [, ...] [WHERE ...] or DELETE [FROM] t [WHERE ...].
		void Change(bool del)
		{
			if (del)
				Eat("FROM");
			string tn = Name();
			var sets = new List<Tuple<string, Func<object[], object>>>();
			if (!del && Need("SET"))
				do
				{
					string n = Name();
					Need("=");
					sets.Add(Tuple.Create(n, Expr()));
				}
				while (Eat(","));
			var w = Where(tn);
			if (skip)
				return;
			var t = cur;
			int cnt = t.rows.Count(x => w(x));
			if (del)
				t.rows.RemoveAll(x => w(x));
			else
			{
				var nr = t.rows.Select(x => !w(x) ? x : sets.Aggregate((object[])x.Clone(), (y, s) =>
				{
					var c = t.cols[Ix(t, s.Item1)];
					NotNull(t, c, y[t.cols.IndexOf(c)] = Conv(c, s.Item2(x)), "UPDATE");
					return y;
				})).ToList();
				Uniq(t, nr, null);
				t.rows = nr;
			}
			t.cons.ForEach(k => k.keys = null);
			Done(del ? 0xC4 : 0xC5, cnt, true);
		}

		// SELECT * | COUNT(*) | col [AS n] | value [, ...] [FROM t [WHERE ...] [ORDER BY col [DESC]]].
		void Select()
		{
			var its = new List<Tuple<string, Func<object[], object>, string>>();
			do
			{
				string col = null;
				Func<object[], object> f = null;
				if (Eat("*"))
					col = "*";
				else if (Is("COUNT") && Is("(", 1))
				{
					i++;
					Paren();
					col = "#";
				}
				else
				{
					f = Expr();
					if (toks[i - 1].k == 'q' || toks[i - 1].k == 'i' && !Eq(toks[i - 1].s, "NULL"))
						col = toks[i - 1].s;
				}
				its.Add(Tuple.Create(Eat("AS") ? Name() : f != null ? col ?? "" : "", f, col));
			}
			while (Eat(","));
			Tab t = null;
			Func<object[], bool> w = x => true;
			if (Eat("FROM"))
			{
				w = Where(Name());
				t = cur;
			}
			Func<object[], object> ob = null;
			bool desc = false;
			if (Eat("ORDER") && Eat("BY"))
			{
				ob = Expr();
				desc = Eat("DESC");
				if (!desc)
					Eat("ASC");
			}
			if (skip)
				return;
			var rows = t == null ? new List<object[]> { null } : t.rows.Where(w).ToList();
			if (ob != null)
				rows = rows.OrderBy(x => ob(x), Comparer<object>.Create((u, v) => (desc ? -1 : 1) * (u == null ? (v == null ? 0 : -1) : v == null ? 1 : Cmp(u, v).Value))).ToList();
			var cs = new List<Col>();
			var fs = new List<Func<object[], object>>();
			int cnt = rows.Count;
			foreach (var it in its)
				if (it.Item3 == "*")
				{
					if (t == null)
						throw new SqlErr(263, "Must specify table to select from.");
					cs.AddRange(t.cols);
					fs.AddRange(t.cols.Select((x, j) => (Func<object[], object>)(y => y[j])));
				}
				else
				{
					object v = it.Item3 == "#" ? cnt : it.Item3 == null && cnt > 0 ? it.Item2(rows[0]) : null;
					var c = it.Item3 != null && it.Item3 != "#" && t != null ? t.cols[Ix(t, it.Item3)] : new Col { type = v is int ? "int" : v is long ? "bigint" : v is bool ? "bit" : "nvarchar", len = 4000 };
					cs.Add(new Col { name = it.Item1, type = c.type, len = c.len });
					fs.Add(it.Item3 == "#" ? x => v : it.Item2);
				}
			if (its.Any(x => x.Item3 == "#"))
				rows = new List<object[]> { null };
			r.Cols(cs);
			foreach (var x in rows)
				r.Row(cs, fs.Select(f => f(x)).ToArray());
			Done(0xC1, rows.Count, true);
		}
	}
}
