// Stand-in for SQL Server: a small TDS 7.x server on 127.0.0.1:PORT answering from the in-memory store in Sql.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
	// The tokens of one response, little-endian; Send cuts it into packets.
	class Resp
	{
		public MemoryStream ms = new MemoryStream();
		public bool rpc;
		public int ret;
		int done = -1;

		public void B(params int[] v) => Array.ForEach(v, x => ms.WriteByte((byte)x));
		public void U16(int v) => B(v, v >> 8);
		public void I32(long v) => B((int)v, (int)(v >> 8), (int)(v >> 16), (int)(v >> 24));
		public void I64(long v) => B(Enumerable.Range(0, 8).Select(k => (int)(v >> 8 * k)).ToArray());
		public void Ws(string s) => B(Encoding.Unicode.GetBytes(s).Select(x => (int)x).ToArray());
		public void Bv(string s)
		{
			B(s.Length);
			Ws(s);
		}

		// A token with its 2-byte length in front of the data.
		public void Tok(int t, Action a)
		{
			B(t, 0, 0);
			long p = ms.Position, e;
			a();
			e = ms.Position;
			ms.Position = p - 2;
			U16((int)(e - p));
			ms.Position = e;
		}

		public void Env(int t, string nv, string ov) => Tok(0xE3, () => { B(t); Bv(nv); Bv(ov); });
		public void Coll() => B(9, 4, 0xD0, 0, 0x34);
		public void Error(int n, string m, int cls = 16) => Tok(0xAA, () => { I32(n); B(1, cls); U16(m.Length); Ws(m); Bv("ZBACKUPSQL"); Bv(""); I32(1); });

		// DONE (or DONEINPROC inside an RPC) with the MORE bit; End clears it on the last one.
		public void Done(int st, int cmd, long n)
		{
			done = (int)ms.Position;
			B(rpc ? 0xFF : 0xFD);
			U16(st | 1);
			U16(cmd);
			I64(n);
		}

		public void End(bool err)
		{
			if (rpc)
			{
				if (!err)
				{
					B(0x79);
					I32(0);
				}
				if (ret > 0)
				{
					B(0xAC, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0x26, 4, 4);
					I32(ret);
				}
				Done(err ? 2 : 0, 0, 0);
				ms.GetBuffer()[done] = 0xFE;
			}
			else if (done < 0)
				Done(0, 0, 0);
			ms.GetBuffer()[done + 1] &= 0xFE;
		}

		// Every column is sent nullable: the managed client reads a non-nullable int as a fixed INT4.
		public void Cols(List<Col> cs)
		{
			B(0x81);
			U16(cs.Count);
			foreach (var c in cs)
			{
				char k = c.Kind;
				B(0, 0, 0, 0, 1, 0);
				if (k == 'i' || k == 'l' || k == 'b')
					B(k == 'b' ? 0x68 : 0x26, k == 'i' ? 4 : k == 'l' ? 8 : 1);
				else
				{
					B(0xE7);
					U16(k == 'm' ? 0xFFFF : 8000);
					Coll();
				}
				Bv(c.name);
			}
		}

		public void Row(List<Col> cs, object[] v)
		{
			B(0xD1);
			for (int j = 0; j < cs.Count; j++)
			{
				char k = cs[j].Kind;
				if (v[j] == null)
				{
					if (k == 'm')
						I64(-1);
					else
						B(k == 's' ? new[] { 0xFF, 0xFF } : new[] { 0 });
				}
				else if (k == 'i' || k == 'l')
				{
					B(k == 'i' ? 4 : 8);
					if (k == 'i')
						I32(Convert.ToInt32(v[j]));
					else
						I64(Convert.ToInt64(v[j]));
				}
				else if (k == 'b')
					B(1, Convert.ToBoolean(v[j]) ? 1 : 0);
				else
				{
					var b = Encoding.Unicode.GetBytes(Sql.Str(v[j]));
					int n = k == 'm' ? b.Length : Math.Min(b.Length, 8000);
					if (k == 'm')
						I64(n);
					if (k == 'm' && n > 0)
						I32(n);
					if (k == 's')
						U16(n);
					ms.Write(b, 0, n);
					if (k == 'm')
						I32(0);
				}
			}
		}
	}

	// Reads an RPC request: ints, names and parameter values (TYPE_INFO, then the value).
	class Rd
	{
		public byte[] b;
		public int p;

		public int U8() => b[p++];
		public int U16() => BitConverter.ToUInt16(b, (p += 2) - 2);
		public int I32() => BitConverter.ToInt32(b, (p += 4) - 4);
		public string Str(int n) => Encoding.Unicode.GetString(b, (p += 2 * n) - 2 * n, 2 * n);

		public object Val()
		{
			int t = U8(), max = 0, sc = 0, n = -1, fx = "\x1F\x30\x32\x34\x38\x3B\x3D\x3E\x7F".IndexOf((char)t);
			bool big = t >= 0xA5, lng = t == 0x22 || t == 0x23 || t == 0x63;
			if (fx >= 0)
				n = new[] { 0, 1, 1, 2, 4, 4, 8, 8, 8 }[fx];
			else
			{
				max = big ? U16() : lng ? I32() : U8();
				if (t == 0x6A || t == 0x6C)
					sc = b[(p += 2) - 1];
				if (t == 0xA7 || t == 0xAF || t == 0xE7 || t == 0xEF || t == 0x23 || t == 0x63)
					p += 5;
			}
			var d = new MemoryStream();
			if (big && max == 0xFFFF)
			{
				if (BitConverter.ToInt64(b, (p += 8) - 8) == -1)
					return null;
				while ((n = I32()) > 0)
					d.Write(b, (p += n) - n, n);
			}
			else
			{
				if (fx < 0)
					n = big ? U16() : lng ? I32() : U8();
				if (n == 0xFFFF && big || n == -1 || n == 0 && !big && !lng || t == 0x1F)
					return null;
				d.Write(b, (p += n) - n, n);
			}
			var a = d.ToArray();
			switch (t)
			{
				case 0x30: return (int)a[0];
				case 0x32: case 0x68: return a[0] != 0;
				case 0x34: case 0x38: case 0x7F: case 0x26:
					return n == 8 ? BitConverter.ToInt64(a, 0) : n == 4 ? BitConverter.ToInt32(a, 0) : n == 2 ? BitConverter.ToInt16(a, 0) : (object)(int)a[0];
				case 0x3B: case 0x3E: case 0x6D: return n == 4 ? BitConverter.ToSingle(a, 0) : BitConverter.ToDouble(a, 0);
				case 0x3D: case 0x6F: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(a, 0)).AddMilliseconds(BitConverter.ToUInt32(a, 4) / 0.3);
				case 0x6A: case 0x6C:
					var w = new int[3];
					Buffer.BlockCopy(a, 1, w, 0, Math.Min(12, n - 1));
					return new decimal(w[0], w[1], w[2], a[0] == 0, (byte)sc);
				case 0xA7: case 0xAF: case 0x23: return Encoding.GetEncoding(1252).GetString(a);
				case 0xE7: case 0xEF: case 0x63: return Encoding.Unicode.GetString(a);
			}
			return a;
		}
	}

	// One client connection on its own thread.
	class Conn
	{
		static int ids = 50;
		public string db = "master";
		public int spid = Interlocked.Increment(ref ids);
		string logindb = "master";
		int psize = 4096;
		Dictionary<int, string[]> prep = new Dictionary<int, string[]>();
		Stream s;

		static void Main(string[] a)
		{
			var l = new TcpListener(IPAddress.Loopback, int.Parse(a[0]));
			l.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + a[0]);
			while (true)
				new Thread(new Conn { s = l.AcceptTcpClient().GetStream() }.Run) { IsBackground = true }.Start();
		}

		bool Full(byte[] b)
		{
			for (int o = 0, k; o < b.Length; o += k)
				if ((k = s.Read(b, o, b.Length - o)) <= 0)
					return false;
			return true;
		}

		// One message, put together from its packets; st collects their status bits.
		byte[] Read(out int type, out int st)
		{
			var m = new MemoryStream();
			var h = new byte[8];
			type = st = 0;
			do
			{
				if (!Full(h))
					return null;
				type = h[0];
				st |= h[1];
				var b = new byte[(h[2] << 8 | h[3]) - 8];
				if (!Full(b))
					return null;
				m.Write(b, 0, b.Length);
			}
			while ((h[1] & 1) == 0);
			return m.ToArray();
		}

		void Send(MemoryStream ms)
		{
			var d = ms.ToArray();
			int o = 0, id = 1, n;
			do
			{
				n = Math.Min(psize - 8, d.Length - o);
				var p = new byte[n + 8];
				new byte[] { 4, (byte)(o + n >= d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, (byte)spid, (byte)id++ }.CopyTo(p, 0);
				Array.Copy(d, o, p, 8, n);
				s.Write(p, 0, p.Length);
			}
			while ((o += n) < d.Length);
		}

		// Length of the ALL_HEADERS block in front of a batch or RPC (0 when there is none).
		static int Hdr(byte[] m)
		{
			int n = m.Length >= 4 ? BitConverter.ToInt32(m, 0) : 0;
			return n >= 4 && n <= m.Length ? n : 0;
		}

		void Run()
		{
			try
			{
				int t, st;
				byte[] m;
				while ((m = Read(out t, out st)) != null)
				{
					var r = new Resp();
					// On a connection reset only the database goes back to the one chosen at
					// login; SQL Server also resets the rest of the session, such as SET options
					// and temporary tables.
					if ((st & 0x18) != 0)
						db = logindb;
					if (t == 0x12)
						r.B(0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 14, 0, 3, 0xE8, 0, 0, 2, 0, 0);
					else if (t == 0x10 && !Login(m, r))
					{
						Send(r.ms);
						break;
					}
					else if (t == 1)
						Sql.Run(this, Encoding.Unicode.GetString(m, Hdr(m), m.Length - Hdr(m)), null, r);
					else if (t == 3)
						Rpc(m, r);
					else if (t != 0x10)
					{
						// Any other message type, such as a bulk load or a transaction manager
						// request, gets only an empty DONE here, while SQL Server carries it out;
						// only an attention is marked as acknowledged.
						r.Done(t == 6 ? 0x20 : 0, 0, 0);
						r.End(false);
					}
					Send(r.ms);
				}
			}
			catch (IOException)
			{
			}
			finally
			{
				s.Close();
			}
		}

		// LOGIN7: any login and password; the database must exist (empty means master).
		bool Login(byte[] m, Resp r)
		{
			Func<int, string> str = at => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), 2 * BitConverter.ToUInt16(m, at + 2));
			uint v = BitConverter.ToUInt32(m, 4);
			int ps = BitConverter.ToInt32(m, 8);
			string n = str(68);
			var d = Sql.Find(n == "" ? "master" : n);
			if (d == null)
			{
				r.Error(4060, "Cannot open database \"" + n + "\" requested by the login. The login failed.", 11);
				r.Error(18456, "Login failed for user '" + str(40) + "'.", 14);
				r.Done(2, 0, 0);
				r.End(true);
				return false;
			}
			db = logindb = d.name;
			psize = ps >= 512 && ps <= 32767 ? ps : 4096;
			r.Env(1, db, "master");
			r.Tok(0xE3, () => { r.B(7, 5); r.Coll(); r.B(0); });
			r.Env(2, "us_english", "");
			// The TDS version in this LOGINACK echoes whatever the client's LOGIN7 asked for,
			// where SQL Server answers with the version it agrees to use.
			r.Tok(0xAD, () => { r.B(1, (int)(v >> 24), (int)(v >> 16), (int)(v >> 8), (int)v); r.Bv("Microsoft SQL Server"); r.B(14, 0, 3, 0xE8); });
			r.Env(4, psize.ToString(), "4096");
			r.End(false);
			return true;
		}

		// RPC: sp_executesql (@stmt, @params, values) and the prepared family (sp_prepexec, sp_execute...) FreeTDS uses for SQLPrepare.
		void Rpc(byte[] m, Resp r)
		{
			var p = new Rd { b = m, p = Hdr(m) };
			int nl = p.U16(), id = nl == 0xFFFF ? p.U16() - 10 : -1, h = 0, v0 = 2;
			string name = nl != 0xFFFF ? p.Str(nl) : id >= 0 && id < 6 ? "sp_executesql sp_prepare sp_execute sp_prepexec - sp_unprepare".Split(' ')[id] : "procid " + (id + 10);
			var ns = new List<string>();
			var vs = new List<object>();
			for (p.U16(); p.p < m.Length && m[p.p] < 0x80; vs.Add(p.Val()))
			{
				ns.Add(p.Str(p.U8()));
				p.U8();
			}
			r.rpc = true;
			name = name.Substring(name.LastIndexOf('.') + 1).ToLowerInvariant();
			string[] q = null;
			if (name == "sp_executesql" && vs.Count > 0)
				q = new[] { Sql.Str(vs[0]), vs.Count > 1 ? Sql.Str(vs[1]) : null };
			else if ((name == "sp_prepexec" || name == "sp_prepare") && vs.Count > 2)
			{
				prep[r.ret = h = prep.Count + 1] = q = new[] { Sql.Str(vs[2]), Sql.Str(vs[1]) };
				v0 = 3;
			}
			else if ((name == "sp_execute" || name == "sp_unprepare") && vs.Count > 0 && prep.ContainsKey(h = Convert.ToInt32(vs[0])))
			{
				// sp_unprepare leaves its handle in prep, so a later sp_execute with it still
				// runs; SQL Server frees the handle, and a later use of it fails.
				q = prep[h];
				v0 = 1;
			}
			if (q == null)
			{
				// Every procedure other than these gets error 2812 here, even a system procedure
				// that SQL Server has.
				r.Error(2812, "Could not find stored procedure '" + name + "'.");
				r.Done(2, 0, 0);
				r.End(true);
				return;
			}
			var decl = Regex.Matches(q[1] ?? "", @"@\w+").Cast<Match>().Select(x => x.Value).ToList();
			var prm = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			for (int k = v0; k < vs.Count; k++)
				prm[ns[k] != "" ? ns[k] : k - v0 < decl.Count ? decl[k - v0] : "@" + k] = vs[k];
			Sql.Run(this, name == "sp_prepare" || name == "sp_unprepare" ? "" : q[0], prm, r);
		}
	}
}
