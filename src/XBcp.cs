/*
 * Backs up, restores and copies a SQL Server database as a schema script plus one bulk-copy data
 * file per table, kept in a working directory beside the archive. Export writes the schema file,
 * then each table's data, and hands every path to XCmp for packing. Import unpacks either a
 * length-prefixed deflate stream or a zip extracted in the background, runs the first schema batch
 * to create tables, loads the data files, and finally runs the remaining batches for constraints
 * and indexes. CopyAll does the same between two live databases with threads that share a table
 * counter. NextSql's offset is shared by CreateTables and CreateRestDB, so table creation must run
 * before the final step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace ZBackup {
  class XBcp {
    private string dbname, dbserver, username, password, connstr, odbcstr, odbcstr1;
    /// <summary>
    /// Working directory for the per-table files; CheckFiles derives it from filename unless an
    /// import was given a .tmp directory directly.
    /// </summary>
    private string filename, filesdir = "";
    /// <summary>
    /// Table list returned by XSchema.GetSchema; it sets the export order unless XScript.ExportList
    /// supplies another.
    /// </summary>
    public List<string> tables = new List<string>();
    public static string logfile = null;
    public static string prmlogfile = null;
    public static bool keepfiles = false;
    public static string ScriptFile = null;
    static string DestSchemaId = null;
    public static string SrcSchemaId = null;
    public static string SrcCollation = null;
    public object locker = new Object();
    /// <summary>
    /// True when the last text written to the log ended a line; it decides whether the next write
    /// gets a timestamp.
    /// </summary>
    static bool waseol = true;
    public static List<string> includedtables = null;
    static FileStream xbcpFile = null;
    static DeflateStream inflater = null;
    /// <summary>
    /// Filled only when Backup.IsAzure is set, and read only behind that same check.
    /// </summary>
    List<string> NoPrimary = null;
    /// <summary>
    /// Matches a dbo schema prefix with or without brackets, in any case, so CreateRestDB can
    /// replace it with the connection's own schema.
    /// </summary>
    Regex dboRegex = new Regex(@"([[]{0,1}dbo[\]]{0,1}\.)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
    bool IsExport, IsMulti;
    ODBCProcs odbc;
    bool HasCstInfo = false;

    public string FileName {
      get { return filename; }
      set { 
        // A name with no extension gets .zbcp, so "db" becomes "db.zbcp" and ImportAll picks the
        // zip path.
        filename = value;
        if (Path.GetExtension(filename) == string.Empty)
          filename = Path.ChangeExtension(filename, "zbcp");
      }
    }

    /// <summary>
    /// Must run before any file work: it sets filesdir and logfile, which Log and GetFileName
    /// depend on.
    /// </summary>
    void CheckFiles() {
      filesdir = null;
      // An export removes any old archive of the same name so that XCmp starts a fresh file.
      if (IsExport) {
        if (File.Exists(filename))
          File.Delete(filename);
      } else if (filename.EndsWith(".tmp")) {
        filesdir = filename;
        filename = Path.ChangeExtension(filename, "zbcp");
        keepfiles = true;
      } 
      if (filesdir == null)
        filesdir = Path.ChangeExtension(filename, "tmp");
      // An explicit log path wins; otherwise the log sits beside the archive with a .log extension
      // and is cleared at each start.
      if (prmlogfile != null) 
        logfile = prmlogfile;
      else 
        logfile = Path.ChangeExtension(filename, "log");
      if (File.Exists(logfile))
        File.Delete(logfile);
      if (!Directory.Exists(filesdir))
        Directory.CreateDirectory(filesdir);
    }
    /// <summary>
    /// Names starting with an underscore are schema scripts (.SQL), and all others are table data
    /// (.BCP); "_SCHEMA" becomes filesdir\_SCHEMA.SQL.
    /// </summary>
    public string GetFileName(string tablename) {
      return Path.Combine(filesdir, Path.ChangeExtension(tablename, tablename[0]=='_'?".SQL":".BCP"));
    }

    public void ExtractSchema(string cstr) {
      using (SqlConnection conn = new SqlConnection(cstr)) {
        conn.Open();
        tables = XSchema.GetSchema(conn, GetFileName("_SCHEMA"));
        // Tables without a primary key are recorded so includetable and CheckPrimary can skip or
        // report them.
        if (Backup.IsAzure)
          NoPrimary = XSchema.GetNoPrimary(conn);
      }
    }


int schemaofs;
string schemasql;
    /// <summary>
    /// Returns the next batch split on "GO" lines; after the last batch schemaofs is -1 and
    /// every later call returns null.
    /// </summary>
    private string NextSql() {
      string sql = null;
      if (schemaofs >= 0) {
        // Batches end at "GO" followed by a line break, matched in any case; for "A\r\nGO\r\nB"
        // the first call returns "A\r\n" and the second returns "B".
        int ix = schemasql.IndexOf("GO" + Environment.NewLine, schemaofs, StringComparison.OrdinalIgnoreCase);
        if (ix >= 0) {
          sql = schemasql.Substring(schemaofs, ix-schemaofs);
          schemaofs = ix + ("GO" + Environment.NewLine).Length;
        } else {
          sql = schemasql.Substring(schemaofs);
          schemaofs = -1;
        }
      } 
      return sql;
    }

/// <summary>
/// Foreign keys are collected and dropped in one EXEC before the tables, because a table still
/// referenced by a foreign key cannot be dropped.
/// </summary>
const string delsql = @"DECLARE  @ANAME  varchar(64),
		 @BNAME  varchar(64),
		 @SQL VARCHAR(max)


DECLARE XPROCS CURSOR FOR
SELECT [NAME] FROM sysobjects WHERE [type] = 'P' AND category = 0 
OPEN XPROCS
FETCH XPROCS INTO @ANAME
WHILE @@Fetch_Status = 0
BEGIN
    SELECT @SQL = 'DROP PROCEDURE [' + RTRIM(@ANAME) +']'
	EXEC(@SQL)
	PRINT 'Dropped Proc: ' + @ANAME
	FETCH XPROCS INTO @ANAME
END
CLOSE XPROCS
DEALLOCATE XPROCS

DECLARE XVIEWS CURSOR FOR
SELECT [NAME] FROM sysobjects WHERE [type] = 'V' AND category = 0
OPEN XVIEWS
FETCH XVIEWS INTO @ANAME
WHILE @@Fetch_Status = 0
BEGIN
    SELECT @SQL = 'DROP VIEW [' + RTRIM(@ANAME) +']'
	EXEC(@SQL)
	PRINT 'Dropped View: ' + @ANAME
	FETCH XVIEWS INTO @ANAME
END
CLOSE XVIEWS
DEALLOCATE XVIEWS

DECLARE XFUNCTIONS CURSOR FOR
SELECT [NAME] FROM sysobjects WHERE [type] IN (N'FN', N'IF', N'TF', N'FS', N'FT') AND category = 0
OPEN XFUNCTIONS
FETCH XFUNCTIONS INTO @ANAME
WHILE @@Fetch_Status = 0
BEGIN
    SELECT @SQL = 'DROP FUNCTION [' + RTRIM(@ANAME) +']'
	EXEC(@SQL)
	PRINT 'Dropped Function: ' + @ANAME
	FETCH XFUNCTIONS INTO @ANAME
END
CLOSE XFUNCTIONS
DEALLOCATE XFUNCTIONS

DECLARE XCONSTRAINTS CURSOR FOR
SELECT TABLE_NAME, CONSTRAINT_NAME FROM 
   INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE constraint_catalog=DB_NAME() AND CONSTRAINT_TYPE = 'FOREIGN KEY'
SELECT @SQL = '';
OPEN XCONSTRAINTS
FETCH XCONSTRAINTS INTO @ANAME, @BNAME
WHILE @@Fetch_Status = 0
BEGIN
    SELECT @SQL = @SQL + 'ALTER TABLE [' + RTRIM(@ANAME) +'] DROP CONSTRAINT [' + RTRIM(@BNAME)+'];';
--	EXEC(@SQL)
--	PRINT 'Dropped FK Constraint: ' + @BNAME + ' on ' + @ANAME
	FETCH XCONSTRAINTS INTO @ANAME, @BNAME
END
CLOSE XCONSTRAINTS
DEALLOCATE XCONSTRAINTS
EXEC(@SQL)

DECLARE XTABLES CURSOR FOR
SELECT [NAME] FROM sysobjects WHERE [type] = 'U' AND category = 0
OPEN XTABLES
FETCH XTABLES INTO @ANAME
WHILE @@Fetch_Status = 0
BEGIN
    SELECT @SQL = 'DROP TABLE [' + RTRIM(@ANAME) +']'
	EXEC(@SQL)
	PRINT 'Dropped Table: ' + @ANAME
	FETCH XTABLES INTO @ANAME
END
CLOSE XTABLES
DEALLOCATE XTABLES
";

const string scsql = @"select object_id id, 0 idx, '['+name+']' expr from sys.objects a where type='U'
union  
select b.object_id id, b.column_id idx, 
--b.name colname, b.system_type_id, b.max_length, b.is_nullable, b.is_identity,
  b.name+
  (case b.system_type_id 
     when 52 then ' SMALLINT'
     when 56 then ' INT'
     when 61 then ' DATETIME'
     when 62 then ' FLOAT'
     when 34 then ' IMAGE'
     when 35 then ' TEXT COLLATE '+b.collation_name
     when 167 then ' VARCHAR('+CONVERT(VARCHAR(6), b.max_length)+') COLLATE '+b.collation_name
     when 231 then ' NVARCHAR('+CONVERT(VARCHAR(6), b.max_length)+')'   
     else ' UNKNOWN_'+CONVERT(VARCHAR(4), b.system_type_id)
   end
  )+ 
  (case b.is_identity when 0 then '' else ' IDENTITY(1,1)' end)+
  (case b.is_nullable when 0 then ' NOT NULL' else '' end)+
  (case default_object_id when 0 then '' else ' DEFAULT '+object_definition(default_object_id) end) expr
  from sys.tables a, sys.columns b where b.object_id=a.object_id 
--  order by a.name, b.column_id
union
select parent_object_id id,10000 idx, 'CONSTRAINT '+name+' PRIMARY KEY ('+
       STUFF((SELECT ',' + cast(COLUMN_NAME AS VARCHAR) FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE c WHERE c.CONSTRAINT_NAME = name ORDER BY ORDINAL_POSITION FOR XML PATH('')),1,1,'') 	
       +')' expr
       FROM sys.objects where type='PK'
order by id, idx";

    /// <summary>
    /// Runs each CREATE TABLE statement as its own batch, so a large schema is not sent in one
    /// command.
    /// </summary>
    public void CreateTablesSplit(SqlConnection conn, string asql) {
      int p = 0;
      do {
        int p0 = p;
        // Searching from p+10 skips the match at p itself; with a second CREATE TABLE at 40, the
        // chunk [0,40) runs, then the rest from 40, and IndexOf returning -1 ends the loop.
        p = asql.IndexOf("CREATE TABLE", p+10);
        if (p >= 0) 
          RunSql(conn, asql.Substring(p0, p-p0));
        else
          RunSql(conn, asql.Substring(p0));
      } while (p > 0);
    }

    /// <summary>
    /// Only the first batch, the table definitions, runs here; schemaofs is left after it so
    /// CreateRestDB later runs the rest.
    /// </summary>
    public void CreateTables(string cstr) {
      schemasql = File.ReadAllText(GetFileName("_SCHEMA"), Encoding.UTF8);
      schemaofs = 0;
      string asql = NextSql();
      using (SqlConnection conn = new SqlConnection(cstr)) {
        conn.Open();
        // Procedures, views, functions, foreign keys and user tables in the destination are
        // dropped first, so the schema batch starts from an empty database.
        RunSql(conn, delsql);
        if (Backup.DoSplit) 
          CreateTablesSplit(conn, asql);
        else 
          RunSql(conn, asql);
        if (Backup.IsAzure)
          NoPrimary = XSchema.GetNoPrimary(conn);
      }
    }

    void RunSql(SqlConnection conn, string asql) {
      using (SqlCommand cmd = new SqlCommand(asql, conn)) {
        cmd.CommandTimeout = 3000;
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// The text before the line with the first "FOREIGN KEY" runs as one batch; each later line
    /// then runs alone, so one failing constraint is logged without stopping the others.
    /// </summary>
    void RunSplit(SqlConnection conn, string sql) {  // for FKs
      int k = sql.IndexOf("FOREIGN KEY");
      if (k > 0) {
        while (sql[k] != '\n') k--;  // back to beginning of line
        // k now points just past the newline, so the line holding the first FOREIGN KEY starts the
        // per-line part.
        k++;
        RunSql(conn, sql.Substring(0, k));  // non-FK part
        string[] lines = XScript.SplitLines(sql.Substring(k));
        foreach (string s in lines) {
          try {
            string s1 = s.Trim();
            if (!string.IsNullOrEmpty(s1))
              RunSql(conn, s1);
          } catch (Exception ex) {
            Log(string.Format("Exception: {0}\r\n",ex.Message));
          }
        }
      } else 
        RunSql(conn, sql);
    }

    /// <summary>
    /// Runs every batch still left in schemasql, which holds constraints and indexes once
    /// CreateTables has taken the first batch.
    /// </summary>
    void CreateRestDB(string cstr) {
      string asql, schemaname;
      SqlConnection conn = new SqlConnection(cstr);
      try {
        conn.Open();
        // HasCstInfo is set by ProcessItem when a CSTINFO table was seen; a failure of this update
        // is ignored.
        if (HasCstInfo) {
          try {
            RunSql(conn, "UPDATE CSTINFO SET SOUPDDATE=GETDATE() WHERE CSTTYPE=98");
          } catch {}
        }
        // The current schema name plus a dot replaces dbo prefixes, so objects are created in the
        // schema the login resolves to.
        using (SqlCommand cmd = new SqlCommand("SELECT SCHEMA_NAME()", conn)) {
          schemaname = cmd.ExecuteScalar().ToString() + ".";
        }
        // The destination schema id is kept for GetRecs, which filters row counts by schema on
        // Azure.
        if (Backup.IsAzure) {
          using (SqlCommand cmd2 = new SqlCommand("SELECT SCHEMA_ID()", conn)) {
            DestSchemaId = cmd2.ExecuteScalar().ToString();
          }
        }
        bool first = true;
        while ((asql = NextSql()) != null) {
          // Batches of ten characters or fewer, such as blank text between GO lines, are skipped.
          if (asql.Length > 10) {
            string acmd = dboRegex.Replace(asql, schemaname);
            // Only the first real batch goes through RunSplit, unless XScript.AllCon is set.
            if (first && !XScript.AllCon) 
              RunSplit(conn, acmd);
            else
              RunSql(conn, acmd);
            first = false;
          }
        }
      } finally {
        conn.Dispose();
      }
    }

    /// <summary>
    /// Entries have the form "file#table#stmt": "T1#Orders#x" gives file T1 (filesdir\T1.BCP),
    /// table Orders and the statement from GetSQLStr("x"); a name without '#' is used as both and
    /// has no statement.
    /// </summary>
    string ExtractNames(string aname, out string filename, out string tblname, out string stmt) {
      stmt = null;
      // The split is limited to three parts, so any further '#' stays inside the statement part.
      string[] names = aname.Split(new char[]{'#'}, 3);
      if (names.Length > 1) {
        stmt = XScript.GetSQLStr(names[names.Length-1]);
        tblname = names[names.Length-2];
      } else 
        tblname = aname;
      filename = GetFileName(names[0]);
      return names[0];
    }

    /// <summary>
    /// Returns the data file path even for skipped tables, so callers can still add it to the
    /// archive or delete it.
    /// </summary>
    private string ProcessItem(string aname) {
      string stmt;
      string datafile;
      string tablename = ExtractNames(aname, out datafile, out aname, out stmt);
      string msg = "";
      if (aname.Equals("CSTINFO", StringComparison.OrdinalIgnoreCase))
        HasCstInfo = true;
      // With a Backup.Tables filter, only tables whose lowercased name is in it are copied; schema
      // items always run.
      if (aname[0] != '_' && Backup.Tables != null && Backup.Tables.IndexOf(aname.ToLower()) < 0)
        return datafile;

      Log(string.Format("{0} '{1}'", IsExport ? "Exporting" : "Importing", tablename));
      int r = 0;
      XBcp.StartTimer();
      // Underscore items are schema work: export extracts the schema, and import runs CreateRestDB
      // for names whose second letter is 'F' (such as "_FINAL") and CreateTables otherwise.
      if (aname[0] == '_') {
        if (IsExport)
          ExtractSchema(connstr);
        else {
          if (aname[1] == 'F')
            CreateRestDB(connstr);
          else
            CreateTables(connstr);
        }
      } else {
        r = odbc.DoBcp(aname, datafile, IsExport, stmt);
        msg = String.Format(" ({0} rows)", r);
        // A failed bulk copy still logs its row count, but the process exit code becomes 1.
        if (!odbc.LastSucceeded) {
          msg += " **** ERRORS RETURNED **** " + odbc.GetError(IntPtr.Zero);
          Environment.ExitCode = 1;
        }
      }
      Log(string.Format(" completed in {0} msecs{1}.\r\n", GetElapsed(), msg));
      return datafile;
    }
    
    static int starttime;
    static public void StartTimer() { starttime = Environment.TickCount; }
    /// <summary>
    /// Elapsed time is a subtraction of two TickCount readings, so one shared start time serves
    /// every timed step.
    /// </summary>
    static public int GetElapsed() { return Environment.TickCount - starttime; }

    static public void Log(string s) {
      if (logfile != null) {
        // Threads share this file, so writes and the waseol update happen under one lock.
        lock (logfile) {
          if (waseol)
            s = string.Format("{0:yyyy-MM-dd HH:mm:ss}:  {1}", DateTime.Now, s);
          File.AppendAllText(logfile, s);
          // A write without a line end, such as "Importing 'X'", makes the next write continue the
          // same timestamped line.
          waseol = s.EndsWith("\r\n");
        }  
      }
      Backup.ShowMsg(s);
    }

    void CheckPrimary() {
      if (Backup.IsAzure && NoPrimary.Count > 0) {
        foreach (var s in NoPrimary) 
          Log(string.Format(" **** TABLE '{0}' HAS NO PRIMARY KEY ****\r\n",s));
      }
    }

    ODBCProcs CreateODBC(string cstr) {
      ODBCProcs o = new ODBCProcs();
      o.Init(true);
      o.Connect(cstr);
      return o;
    }

    /// <summary>
    /// An explicit include list wins and needs an exact, case-sensitive match; without one, Azure
    /// tables that lack a primary key are left out.
    /// </summary>
    public bool includetable (string tblname) {
      if (includedtables != null)
        return (includedtables.IndexOf(tblname) >= 0);
      if (Backup.IsAzure && NoPrimary.Count > 0) {
        foreach (var s in NoPrimary) {
          if (tblname.Equals(s,StringComparison.OrdinalIgnoreCase))
            return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Entries are kept as written, so spaces after commas become part of the table names.
    /// </summary>
    public static void loadincluded (string tablelist) {
      includedtables = tablelist.Split(',').ToList();
    }

    /// <summary>
    /// Shared by all CopyThread threads; Interlocked.Increment gives each a distinct 1-based index,
    /// so with three tables the results 1 to 3 are used and any result above 3 ends a thread.
    /// </summary>
    int currtable = 0;
    List<Thread> threads = new List<Thread>();
    /// <summary>
    /// Each thread opens its own export connection to the source and its own import connection to
    /// the destination.
    /// </summary>
    public void CopyThread (object o) {
      List<string> tables = (List<string>)o;
      ODBCProcs odbc = this.CreateODBC(this.odbcstr);
      ODBCProcs odbc1 = this.CreateODBC(this.odbcstr1);
      int i;
      while ((i = Interlocked.Increment(ref currtable)) <= tables.Count) {
        string tname = tables[i-1];
        string stmt;
        string datafile;
        string tablename = ExtractNames(tname, out datafile, out tname, out stmt);
        if (includetable(tname)) {
        int r=odbc.DoBcp(tname, datafile, true, stmt);

        int r1 = 0;
        // Import runs only when the export returned rows, so an empty table reports 0 imported.
        if (r > 0)
          r1 = odbc1.DoBcp(tname, datafile, false, null);
        // Asterisks mark any table whose exported and imported counts differ.
        string s = string.Format("Table '{0}' {3}exported {1} rows imported {2} rows\r\n", new object[]{ tablename, r, r1, r==r1 ? "" : "******* "});
          Log(s);
        // The data file is removed once copied; a failed delete is ignored, and Directory.Delete
        // at the end of CopyAll clears what remains.
        try {
          File.Delete(datafile);
        } catch {}
        }
      }
      odbc.Done();
      odbc1.Done();
    }

    /// <summary>
    /// Missing destination user, password, server or database fall back to the source values, and
    /// copying a database onto itself throws.
    /// </summary>
    public void CopyAll (string cpserver, string cpname, string cpuser = null, string cppass = null) {
      currtable = 0;
      if (string.IsNullOrEmpty(cpuser)) cpuser = username;
      if (string.IsNullOrEmpty(cppass)) cppass = password;
      // A server whose second character is above '9' is taken as a host name: short "sql" names
      // get a fixed domain, and a short name copied from a ".net" source becomes an Azure address.
      // Otherwise a name without a dot goes after a fixed host and comma, as the port.
      if (cpserver == null)
        cpserver = dbserver;
      else if (cpserver[1]>'9') {
        if (cpserver.StartsWith("sql")) {
          if (cpserver.IndexOf('.') < 0)
            cpserver = string.Format("tcp:{0}.datahost.example", cpserver);
        } else if (dbserver.EndsWith(".net") && !cpserver.EndsWith(".net")) {
          int ix = username.IndexOf('@');
          if (ix >= 0) 
            cpuser = cpuser.Split('@')[0]+ "@" + cpserver;
          cpserver = string.Format("tcp:{0}.database.windows.net", cpserver);
        }
      } else if (cpserver.IndexOf('.')<0) 
        cpserver = "tcp:sql01.cloudhost.example," + cpserver;
      if (cpname == null) cpname = dbname;
      if (cpserver == this.dbserver && cpname == this.dbname)
        throw new Exception("Source and Destination Db's are equal");
      if (filename == null) filename = dbname;
      // The ADO.NET string drives schema and script work, and the ODBC string drives the bulk copy
      // into the destination.
      string destconn = string.Format(NetStr, cpserver, cpname, NetUser(cpuser, cppass));
      odbcstr1 = string.Format(ODBCProcs.OdbcStr, cpserver, cpname, ODBCUser(cpuser,cppass));
      CheckFiles();
      XScript.RunScript(connstr, XScript.stages.Prepare);
      Log("Extracting Schema\r\n");
      ExtractSchema(connstr);
      CheckPrimary();
      Log("Creating Destination Tables\r\n");
      XScript.CheckDestination(destconn);
      CreateTables(destconn);

      // All threads get the same list and take tables from it through currtable.
      List<string> lst = XScript.ExportList(tables);
      if (lst == null)
        lst = tables;
      for (int i=0; i<XScript.threadcount; i++) {
        Thread t = new Thread(CopyThread);
        threads.Add(t);
        t.Start(lst);
      }
      WaitForThreads();

      // A copy restricted by an include list stops after the data, skipping constraints and the
      // row-count check.
      if (includedtables == null) {
        if (XScript.RunScript(destconn, XScript.stages.BeforeCon)) {
          Log("Creating Constraints, Indices\r\n");

          CreateRestDB(destconn);

          if (XScript.RunScript(destconn, XScript.stages.AfterCon)) {
            if (XScript.RunScript(connstr, XScript.stages.UnPrepare)) {
              // On Azure, the final row counts use credentials from fields 2 and 3 of the first
              // Backup.Azuredata entry.
              if (Backup.IsAzure) {
                string[] s = Backup.Azuredata[0].Split(';');
                connstr = string.Format(NetStr, dbserver, dbname, NetUser(s[2],s[3]));
                destconn = string.Format(NetStr, cpserver, cpname, NetUser(s[2],s[3]));
              }
            }
          }
          // A mismatch in total rows between source and destination marks the run as failed
          // through the exit code.
          long[] o = GetRecs(connstr, SrcSchemaId);
          long[] d = GetRecs(destconn, DestSchemaId);
          Log(string.Format("{4}Old Rows: {0} in {1} KB. Copied Rows: {2} in {3} KB.", o[0], o[1], d[0], d[1], o[0]==d[0] ? "" : "******* "));
          if (o[0] != d[0])
            Environment.ExitCode = 1;
        }
      }
      // The working directory and any files left in it are removed recursively.
      Directory.Delete(filesdir, true);
    }
    /// <summary>
    /// Returns {rows, KB}; rows count only clustered-index partitions (index_id 1), and KB is
    /// reserved pages times 8, so 100 pages give 800.
    /// </summary>
    public static long[] GetRecs(string cstr, string schemaID) {
      var res = new long[2];
      string sql = @"select sum(case when index_id=1 then row_count else 0 end) as Rows, CAST((sum(reserved_page_count) * 8.0) AS INT) as SizeKB
            from sys.dm_db_partition_stats ddps, sys.objects so 
            where ddps.object_id = so.object_id and not (so.name like 'federation%')";
      try {
        using (SqlConnection conn = new SqlConnection(cstr)) {
          conn.Open(); 
          if (Backup.IsAzure)
            sql = sql + " and so.schema_id=@schemaid";
          using (SqlCommand cmd = new SqlCommand(sql, conn)) {
            // On Azure the totals cover only the given schema, as recorded in SrcSchemaId or
            // DestSchemaId.
            if (Backup.IsAzure)
              cmd.Parameters.AddWithValue("@schemaid", (object)schemaID ?? DBNull.Value);
            using (SqlDataReader rdr = cmd.ExecuteReader()) {
              if (rdr.Read()){
                res[0] = Convert.ToInt64(rdr[0]);
                res[1] = Convert.ToInt64(rdr[1]);
              }
            }
          }
        }
      } catch (Exception ex) {
        // Errors are logged, and the result stays {0, 0}.
        Log("Exception Getting Size: " + ex.Message);
      }
      return res;
    }

    public XBcp(string dbserver, string dbname, string username, string password, bool isazure=false, bool ismulti = false) {
      if (isazure)
        CheckAzure(ref dbserver, ref username);
      this.dbname = dbname;
      this.dbserver = dbserver;
      this.username = username;
      this.password = password;
      IsMulti = ismulti;
      // Both connection strings are built once from the possibly rewritten server and user.
      connstr = string.Format(NetStr, dbserver, dbname, NetUser(username,password));
      odbcstr = string.Format(ODBCProcs.OdbcStr, dbserver, dbname, ODBCUser(username,password));
    }

    const string NetStr = "Server={0};Database={1};{2}";
    public static string NetConnectStr(string dbserver, string dbname, string username, string password, bool IsAzure = false) {
      if (IsAzure)
        CheckAzure(ref dbserver, ref username);
      return string.Format(NetStr, dbserver, dbname, NetUser(username,password));
    }

    /// <summary>
    /// A "sql" name without a dot gets a fixed domain; a name starting with a digit goes after a
    /// fixed host as the port and leaves the user alone; any other name is cut at its first dot and
    /// becomes an Azure address with the user rewritten.
    /// </summary>
    static void CheckAzure(ref string dbserver, ref string username) {
      int ix = dbserver.IndexOf('.');
      if (dbserver.StartsWith("sql") && ix < 0) {
        dbserver = dbserver + ".datahost.example";
      } else if (dbserver[0] <= '9') {
        dbserver = "tcp:sql01.cloudhost.example," + dbserver;
        return;      
      } else {
        if (ix > 0) 
          dbserver = dbserver.Substring(0,ix);
        // For example, server "s1.x" and user "u" become "tcp:s1.database.windows.net" and "u@s1".
        username = string.Format("{0}@{1}", username, dbserver);
        dbserver = string.Format("tcp:{0}.database.windows.net", dbserver);
      }
    }

    /// <summary>
    /// An empty user name selects Windows integrated security instead of SQL credentials.
    /// </summary>
    public static string NetUser(string username,string password) {
      if (string.IsNullOrEmpty(username)) 
        return "Integrated Security=True";
      else 
        return string.Format("User ID={0};Password={1};Trusted_Connection=False;", username, password);
    }

    public static string ODBCUser(string username,string password) {
      if (string.IsNullOrEmpty(username))
        return "Trusted_Connection=yes";
      else 
        return string.Format("Uid={0};Pwd={1}", username, password);
    }


    private void ExecuteZip(string arguments, bool wait) {
      Log("Zipping " + arguments + "\r\n");
      Process unzip = Process.Start("zip.exe", arguments);
      while (!unzip.HasExited) 
        Thread.Sleep(50);
      foreach (string s in Directory.GetFiles(filesdir))  
        File.Delete(s);
    }

    /// <summary>
    /// The schema is added to the archive first, so an importer can create tables before any data
    /// arrives.
    /// </summary>
    public long ExportAll() {  
      IsExport = true;
      CheckFiles();
      XCmp cpfile = new XCmp(filename, filesdir, IsMulti ? 5 : 1);
      odbc = this.CreateODBC(this.odbcstr);
      XCmp.AddFile(ProcessItem("_SCHEMA"));
      List<string> lst = XScript.ExportList(this.tables);
      if (lst == null) 
        lst = this.tables;
      for (int i=0; i<lst.Count; i++) 
        XCmp.AddFile(ProcessItem(lst[i]));
      // The ODBC connection is closed before XCmp.Done finishes the archive.
      odbc.Done();
      XCmp.Done();
      CheckPrimary();
      return 0;
    }

    public void DeCompress() { //use filesdir, decompress it and import all
      // Room for the longest name a one-byte length allows (255) plus the four-byte data length
      // that follows it.
      byte[] pre = new byte[255 + sizeof(Int32)];
      byte[] buf = new byte[4096];
      // Entry names are decoded with a fixed code page, so the writer must use the same one.
      Encoding enc = Encoding.GetEncoding(1253);
      using (xbcpFile = File.OpenRead(filename)) {
        using (inflater = new DeflateStream(xbcpFile, CompressionMode.Decompress)) {
          while (true) {
            // Each entry is a length byte, the name, a four-byte length in BitConverter byte
            // order, then the data; end of stream ends the loop.
            int preln = inflater.ReadByte();
            if (preln < 0)
              break;
            // Name and length are read until pre holds both (a read may return fewer bytes), so the
            // length always starts at offset preln in pre.
            for (int got = 0, n = 1; got < preln+sizeof(Int32) && n > 0; got += n)
              n = inflater.Read(pre, got, preln+sizeof(Int32)-got);
            string fname = enc.GetString(pre, 0, preln);
            int len = BitConverter.ToInt32(pre, preln);  // always after name
            string entryfile = GetFileName(fname);
            // The resolved path must stay inside filesdir, so a name such as "..\t" that climbs
            // out is rejected before any file is created.
            if (!IsInFilesDir(entryfile))
              throw new InvalidDataException(string.Format("Invalid entry name '{0}' in archive", fname));
            using (FileStream f = File.Create(entryfile)) {
              while (len > 0) {
                int xlen = len>4096 ? 4096 : len;
                // A short read writes what arrived and continues; a read returning 0 ends the
                // entry early.
                int got = inflater.Read(buf, 0, xlen);
                if (got <= 0)
                  break;
                f.Write(buf, 0, got);
                len -= got;
              }
            }
            // Each entry is imported right after it is written and then deleted, so only one
            // entry's file is on disk at a time.
            ProcessItem(fname);
            File.Delete(entryfile);
          }
        } 
      }
      // After the last entry, the remaining schema batches add constraints and indexes to the
      // loaded data.
      ProcessItem("_FINAL");
    }

    private bool IsInFilesDir(string path) {
      // The trailing separator stops a sibling such as "db.tmp2" from passing as a prefix match of
      // "db.tmp".
      string basedir = Path.GetFullPath(filesdir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
      return Path.GetFullPath(path).StartsWith(basedir, StringComparison.OrdinalIgnoreCase);
    }

    public void ImportAll() {
      IsExport = false;
      CheckFiles();
      odbc = new ODBCProcs();
      odbc.Init(true);
      XScript.CheckDestination(connstr);
      odbc.Connect(this.odbcstr);

      // Only .xbcp and .zbcp archives are read; any other extension imports nothing.
      switch (Path.GetExtension(filename).ToLower()) {
      case ".xbcp":
        DeCompress();
        break;
      case ".zbcp":
        DeZip();
        break;
      }
      
      foreach (var s in Directory.GetDirectories(filesdir))
        Directory.Delete(s);
      // A directory supplied as .tmp input sets keepfiles in CheckFiles and is left in place.
      if (!keepfiles)
        Directory.Delete(filesdir);
      odbc.Done();
    }

    FilePick filepick;
    /// <summary>
    /// Hands out the files of a background unzip to import threads as they finish extracting.
    /// </summary>
    public class FilePick {
      private Process unzip;
      private string filesdir;
      private List<string> avail = new List<string>();
      int pos = 0;
      bool terminated = false;
      bool schemafound = false;
      /// <summary>
      /// Starting one second in the past makes the first RefreshFiles call scan at once.
      /// </summary>
      int nextcheck = Environment.TickCount - 1000;
      public FilePick(string filename, string filesdir) {
        this.unzip = XCmp.Unzip(filename, filesdir, false);
        this.filesdir = filesdir;
        // The constructor blocks until _SCHEMA.SQL appears, so tables exist before any data file
        // is picked; an unzip that ends without it fails the import.
        while (!schemafound && !terminated) {
          Thread.Sleep(50);
          RefreshFiles();
        }
        if (!schemafound)
          throw new Exception("No _SCHEMA.SQL in " + filename);
      }

      /// <summary>
      /// Scans at most every 500 ms and returns whether unpicked files are waiting; the schema file
      /// is only noted and never handed out.
      /// </summary>
      bool RefreshFiles() {
        int now = Environment.TickCount;
        if (now < nextcheck)
          return false;
        nextcheck = now + 500;
        // Exit status is read before the listing, so once the unzip has ended, a scan sees every
        // file it wrote.
        terminated = unzip.HasExited;
        string[] files = Directory.GetFiles(filesdir);
        int top = files.Length;
        if (!terminated)
          top--;          // last one is locked by compress
        for (int i=0; i<top; i++) {
          if (files[i].EndsWith("_SCHEMA.SQL", StringComparison.OrdinalIgnoreCase))
            schemafound = true;
          else if (avail.IndexOf(files[i]) < 0)
            avail.Add(files[i]);
        }
        // pos only moves forward and avail only grows, so each file is returned once.
        return (pos < avail.Count);
      }

      /// <summary>
      /// The lock gives each thread a different file; null comes back only after the unzip has
      /// ended and every file has been handed out.
      /// </summary>
      public string Pick() {
        while (true) {
          lock (this) {
            if (pos < avail.Count)
              return avail[pos++];
            if (RefreshFiles()) {
              return avail[pos++];
            }
          }
          if (terminated)
            break;
          Thread.Sleep(50);
        }
        return null;
      }
    }

    /// <summary>
    /// Runs on each of the DeZip threads with its own ODBC connection until Pick returns null.
    /// </summary>
    void RunImport() {
      ODBCProcs odbc = CreateODBC(odbcstr);
      while (true) {
        string s = filepick.Pick();
        if (s == null) {
          odbc.Done();
          return;
        }
        // Empty data files are skipped but still deleted unless keepfiles is set.
        if (new FileInfo(s).Length > 0) {
          // The table name comes from the file name in upper case, which is also how the NoPrimary
          // lookup is matched.
          string tablename = Path.GetFileNameWithoutExtension(s).ToUpper();
          if (Backup.IsAzure && NoPrimary.IndexOf(tablename) >= 0) {
            Log(string.Format(" **** TABLE '{0}' HAS NO PRIMARY KEY ****\r\n",tablename));
            Environment.ExitCode = 1;
          } else {
            int t = Environment.TickCount;
            int r = odbc.DoBcp(tablename, s, false, null);
            string msg;
            // A result of -1 marks a failed load; the row count is still logged.
            if (r == -1) {
              Environment.ExitCode = 1;
              msg = " **** ERRORS RETURNED **** ";
            } else
              msg = string.Format(" in {0} msecs threading", Environment.TickCount - t);
            msg = string.Format("Table '{0}' {1} rows imported{2}\r\n", tablename,r,msg);
            Log(msg);
          }
        }
        if (!keepfiles)
          File.Delete(s);
      }
    }

    private void WaitForThreads(int msecs=100) {
      foreach (Thread t in threads) 
        t.Join();
      threads.Clear();
    }

    /// <summary>
    /// The order matters: schema extracted, tables created, data loaded on four threads, then
    /// constraints added by "_FINAL" once all loads have joined.
    /// </summary>
    public void DeZip () {
      Log("Decompressing...\r\n");
      // The constructor returns only after _SCHEMA.SQL exists, so ProcessItem can read it straight
      // away.
      filepick = new FilePick(filename, filesdir);
      string s = ProcessItem("_SCHEMA");
      if (!keepfiles)
        File.Delete(s);

      for (int i=0; i<4; i++) {
        Thread t = new Thread(RunImport);
        threads.Add(t);
        t.Start();
      }
      WaitForThreads();
      ProcessItem("_FINAL");
    }
  }
}
