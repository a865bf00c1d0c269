/*
 * Loads a staged script file of parameters and SQL, and runs each stage's SQL against a database
 * when asked. InitScript splits the file at lines starting with "***" into the stages named in
 * stagesstr. PARAMS lines set program options through SetParam, SQLPARAMS lines fill a name/value
 * table used to replace {name} in SQL, and the other stages keep their text in scripts. RunScript
 * later splits a stage's text into GO batches and runs them in order, stopping at the first
 * failure. ExportList and CheckDestination apply the EXPORT list and the CREATEDB option.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data.SqlClient;


namespace ZBackup
{

    static class XScript
    {
        /// <summary>
        /// Returns the text from ofs up to the next "GO" plus newline (case-insensitive) and moves
        /// ofs past it; the last piece is the rest of the string and sets ofs to -1, after which
        /// null is returned. E.g. "A\r\nGO\r\nB" yields "A\r\n", then "B", then null.
        /// </summary>
        static string NextSql(this string sql, ref int ofs)
        {
            string cmd = null;
            if (ofs >= 0)
            {
                int e = sql.IndexOf("GO" + Environment.NewLine, ofs, StringComparison.OrdinalIgnoreCase);
                if (e >= 0)
                {
                    cmd = sql.Substring(ofs, e - ofs);
                    ofs = e + 2 + Environment.NewLine.Length;
                }
                else
                {
                    cmd = sql.Substring(ofs);
                    ofs = -1;
                }
            }
            return cmd;
        }

        /// <summary>
        /// The default timeout is 3000 seconds.
        /// </summary>
        private static void RunSql(this SqlConnection con, string sql, int secs = 3000)
        {
            using (SqlCommand cmd = new SqlCommand(sql, con))
            {
                cmd.CommandTimeout = secs;
                cmd.ExecuteNonQuery();
            }
        }

        private static Object ExecuteScalar(this SqlConnection con, string sql)
        {
            using (SqlCommand cmd = new SqlCommand(sql, con))
            {
                return cmd.ExecuteScalar();
            }
        }


        /// <summary>
        /// The order must match the stages enum, since stage values index both this array and
        /// scripts.
        /// </summary>
        static readonly string[] stagesstr = { "PARAMS", "SQLPARAMS", "PREPARE", "EXPORT", "BEFORECON", "AFTERCON", "UNPREPARE" };

        /// <summary>
        /// One builder per stage, null until InitScript meets that stage's header.
        /// </summary>
        static StringBuilder[] scripts = new StringBuilder[stagesstr.Length];


        /// <summary>
        /// Splits on Environment.NewLine only and keeps empty entries.
        /// </summary>
        public static string[] SplitLines(this string s)
        {
            return s.Split(new string[] {Environment.NewLine}, System.StringSplitOptions.None);
        }


        private static StringBuilder GetScript(stages stage) { return scripts[(int)stage]; }
        
        
        /// <summary>
        /// A missing stage, or one under 5 characters, counts as success. Each batch is trimmed and
        /// has its {name} parameters replaced before it runs on one shared connection; the first
        /// failing batch is logged with its text, sets exit code 1 and returns false, skipping the
        /// rest.
        /// </summary>
        public static bool RunScript(string constr, stages stage)
        {
            StringBuilder sb = scripts[(int)stage];
            if (sb == null || sb.Length < 5) return true;
            XBcp.Log(string.Format("Executing {0}\r\n", stage));
            string sql = sb.ToString();
            int ofs = 0;
            using (SqlConnection con = new SqlConnection(constr))
            {
                con.Open();
                while (true)
                {
                    string s = sql.NextSql(ref ofs);
                    if (s == null) break;
                    s = GetSQLStr(s.Trim());
                    if (!string.IsNullOrEmpty(s))
                    {
                        try { con.RunSql(s); }
                        catch (Exception e)
                        {
                            XBcp.Log(string.Format("Exception: {0} \r\n{1}\r\n", e.Message, s));
                            Environment.ExitCode = 1;
                            return false;
                        }
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Matches by prefix in array order, so a header may carry text after the stage name;
        /// returns -1 when nothing matches.
        /// </summary>
        private static int GetStage(string s)
        {
            for (int i = 0; i < stagesstr.Length; i++)
                if (s.StartsWith(stagesstr[i], StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>
        /// With AllTables off, returns the EXPORT lines as they are, or null when there is no
        /// EXPORT stage. Otherwise the EXPORT lines come first, in order, followed by every table
        /// in tables whose name none of them covers, compared in upper case.
        /// </summary>
        public static List<String> ExportList(List<string> tables)
        {
            StringBuilder sb = GetScript(stages.Export);
            List<string> list = null;
            if (sb != null)
                list = SplitLines(sb.ToString()).ToList();

           if (!AllTables) return list;
           if (list == null || list.Count == 0) return tables;

            List<string> r = new List<string>();
            List<string> done = new List<string>();

            foreach (string s in list)
                if (!string.IsNullOrEmpty(s))
                {
                    r.Add(s);
                    String[] a = s.Split(new char[] { '#' }, 3);
                    // A line is split into at most 3 parts on '#'; the name is the next-to-last
                    // part, or the whole line when there is no '#'. E.g. "A#B#C" names B, "A#B"
                    // names A and "T" names T.
                    string name = (a.Length > 1 ? a[a.Length - 2] : a[0]).ToUpper();
                    if (done.IndexOf(name) < 0) done.Add(name);
                }

            foreach (string s in tables)
            {
                string ts = s.ToUpper();
                if (done.IndexOf(ts) < 0)
                    r.Add(s);
            }

            return r;
        }

        /// <summary>
        /// Unknown names are ignored. COMMAND maps IN, OUT and COPY to Importing 1, 0 and 2.
        /// SPLITCON is matched by prefix and turns AllCon off whatever its value. THREADCOUNT must
        /// be an integer, or Convert.ToInt32 throws.
        /// </summary>
        internal static void SetParam(string prm, string value)
        {
            if (prm.Equals("COMMAND", StringComparison.OrdinalIgnoreCase))
            {
                if (value.Equals("IN", StringComparison.OrdinalIgnoreCase)) Backup.Importing = 1;
                else if (value.Equals("OUT", StringComparison.OrdinalIgnoreCase)) Backup.Importing = 0;
                else if (value.Equals("COPY", StringComparison.OrdinalIgnoreCase)) Backup.Importing = 2;
            }
            else if (prm.Equals("LOGFILE", StringComparison.OrdinalIgnoreCase)) XBcp.prmlogfile = value;
            else if (prm.Equals("FILE", StringComparison.OrdinalIgnoreCase)) Backup.FileName = value;
            else if (prm.Equals("THREADCOUNT", StringComparison.OrdinalIgnoreCase)) 
                threadcount = Convert.ToInt32(value);
            else if (prm.StartsWith("SPLITCON", StringComparison.OrdinalIgnoreCase)) AllCon = false;
            else if (prm.Equals("CREATEDB", StringComparison.OrdinalIgnoreCase))
                CreateDB = value;
            else if (prm.Equals("SRCDB", StringComparison.OrdinalIgnoreCase))
            {
                // An .xco value is read by Backup.GetFromXCO; otherwise the value must be
                // server;database;user;password with all four parts present.
                if (value.EndsWith(".xco"))
                    Backup.GetFromXCO(value, false);
                else
                {
                    string[] a = value.Split(new char[] { ';' });
                    Backup.ServerName = a[0];
                    Backup.DatabaseName = a[1];
                    Backup.User = a[2];
                    Backup.Password = a[3];
                }
            }
            else if (prm.Equals("DSTDB", StringComparison.OrdinalIgnoreCase))
            {
                // Same layout as SRCDB, filling the copy-target fields.
                if (value.EndsWith(".xco"))
                    Backup.GetFromXCO(value, true);
                else
                {
                    string[] a = value.Split(new char[] { ';' });
                    Backup.CpServer = a[0];
                    Backup.CpDatabase = a[1];
                    Backup.CpUser = a[2];
                    Backup.CpPassword = a[3];
                }
            }

        }

        /// <summary>
        /// Splits at the first '=' only, so values may contain '='; a line without '=' passes null
        /// as the value.
        /// </summary>
        private static void CheckParam(string s)
        {
            string[] p = s.Split(new char[] { '=' }, 2);
            SetParam(p[0], p.Length > 1 ? p[1] : null);
        }

        static Dictionary<string, string> SqlParams = null;

        /// <summary>
        /// Each line needs an '='; a name repeated in the file makes Dictionary.Add throw.
        /// </summary>
        private static void CheckSQLParam(string s)
        {
            string[] p = s.Split(new char[] { '=' }, 2);
            if (SqlParams == null) SqlParams = new Dictionary<string, string>();
            SqlParams.Add(p[0], p[1]);
        }

        /// <summary>
        /// Starts at index p and replaces each {name} found in SqlParams; unknown names and a '{'
        /// with no '}' are left unchanged. After a replacement, scanning resumes past the inserted
        /// text, so values are not expanded again. E.g. "select {n}" with n=5: p=7, f=3, key "n",
        /// result "select 5".
        /// </summary>
        private static string ReplaceQ(string sql, int p)
        {
            int e;
            while (p < sql.Length && (e = sql.IndexOf('{', p)) >= 0)
            {
                int f = 0;
                p = e;
                while (e < sql.Length) 
                { 
                    bool b = sql[e]=='}';
                    ++e;
                    if (b)
                    {
                        // f is the length of the token including both braces.
                        f = e-p;
                        break;
                    }
                }
         
                String r;
                if (f > 0 && SqlParams.TryGetValue(sql.Substring(p+1, f-2), out r))
                {
                    sql = sql.Remove(p, f).Insert(p, r);
                    p += r.Length;
                }
                else
                    p = e;
            }
            return sql;
        }

        /// <summary>
        /// Returns sql untouched when no SQL parameters were loaded or it has no '{'.
        /// </summary>
        public static string GetSQLStr(string sql)
        {
            int i;
            if (SqlParams == null || (i = sql.IndexOf('{')) < 0) return sql;
            return ReplaceQ(sql, i);
        }

        /// <summary>
        /// Lines before the first header, blank lines and lines starting with '#' are ignored. A
        /// header that repeats a stage starts that stage's text again and discards what was
        /// collected; an unknown header throws.
        /// </summary>
        public static void InitScript(string filename)
        {
            HasScript = true;
            string[] ini = File.ReadAllLines(filename);
            int action = -1;
            foreach (string s in ini)
            {
                if (string.IsNullOrEmpty(s)) continue;
                if (s.StartsWith("***"))
                {
                    action = GetStage(s.Substring(3).TrimStart());
                    if (action < 0) throw new Exception("Unknown Script Stage " + s);
                    scripts[action] = new StringBuilder();
                }
                else
                {
                    if (s[0] == '#') continue;
                    if (action == (int)stages.Params) CheckParam(s);
                    else if (action == (int)stages.SqlParams) CheckSQLParam(s);
                    else if (action > 0) scripts[action].AppendLine(s);
                }
            }
        }

        /// <summary>
        /// Does nothing unless CREATEDB was given. Drops and recreates the target database through
        /// master, on a connection string made by replacing "&lt;db&gt;;" with "master;", e.g.
        /// "...Database=Shop;..." becomes "...Database=master;...". The name is bracket-quoted with
        /// ']' doubled, and its quotes are doubled inside DB_ID.
        /// </summary>
        public static void CheckDestination(string constr)
        {
            if (CreateDB != null)
            {
                string cpdb = (Backup.Importing == 2 ? Backup.CpDatabase : Backup.DatabaseName);
                constr = constr.Replace(cpdb + ";", "master;");
                string qdb = "[" + cpdb.Replace("]", "]]") + "]";
                using (SqlConnection con = new SqlConnection(constr))
                {
                    con.Open();
                    XScript.RunSql(con, string.Format("IF DB_ID('{0}') IS NOT NULL DROP DATABASE {1}", cpdb.Replace("'", "''"), qdb), 3000);
                    string cmd;
                    // A CREATEDB value over 20 characters is taken as the whole statement, with
                    // {0} standing for the quoted name; a shorter one only switches the feature
                    // on, and the source collation read by XSchema is used when known.
                    if (CreateDB.Length > 20)
                        cmd = CreateDB;
                    else if (XBcp.SrcCollation == null)
                        cmd = "CREATE DATABASE {0}";
                    else
                        cmd = "CREATE DATABASE {0} COLLATE " + XBcp.SrcCollation;
                    cmd = string.Format(cmd, qdb);

                    XScript.RunSql(con, cmd, 3000);
                    XBcp.Log(cmd + "\r\n");
                }
            }
        }

        
        /// <summary>
        /// Values are indexes into stagesstr and scripts.
        /// </summary>
        public enum stages { Params, SqlParams, Prepare, Export, BeforeCon, AfterCon, UnPrepare };
        public static bool AllTables = true;
        public static string CreateDB = null;
        public static bool HasScript = false;
        public static bool AllCon = true;
        /// <summary>
        /// Overridden by the THREADCOUNT parameter.
        /// </summary>
        public static int threadcount = 5;
    }
}
