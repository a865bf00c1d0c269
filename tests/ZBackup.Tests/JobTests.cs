// Each job of ZBackup run through the start script with a job file, against the SQL Server stand-in on port 1433.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ZBackup.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder in
    /// dir and starts with tdsport null; the databases live on the one server and each test names
    /// its own.
    /// </summary>
    public class JobTests
    {
        const string server = "127.0.0.1,1433";
        /// <summary>
        /// FindRoot runs once for the class and climbs from the test binaries' folder to the first
        /// folder that holds a file named zbackup; if no folder up to the root has one,
        /// GetDirectoryName gives null, the next Path.Combine throws, and every test fails in the
        /// type initialiser.
        /// </summary>
        static readonly string root = FindRoot();
        /// <summary>
        /// Eight hex digits of a new GUID give a folder such as zbt3f9a0c12 under the temp folder,
        /// so repeated runs do not share files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "zbt" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public JobTests()
        {
            Directory.CreateDirectory(dir);
        }

        static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "zbackup")))
                d = Path.GetDirectoryName(d);
            return d;
        }

        static string Con(string db)
        {
            // With Pooling=false each SqlConnection is a fresh login that closes its socket on
            // dispose, so no idle connection stays on a database that NewDb later drops.
            return string.Format("Server={0};Database={1};User ID=sa;Password=x;Pooling=false", server, db);
        }

        static void Sql(string db, string sql)
        {
            using (SqlConnection con = new SqlConnection(Con(db)))
            {
                con.Open();
                using (SqlCommand cmd = new SqlCommand(sql, con))
                    cmd.ExecuteNonQuery();
            }
        }

        static List<string> Rows(string db, string sql)
        {
            List<string> rows = new List<string>();
            using (SqlConnection con = new SqlConnection(Con(db)))
            {
                con.Open();
                // Each row becomes its columns joined by '|', with NULL written as the word NULL
                // and any other value by ToString; after Seed, SELECT * FROM CUST ORDER BY ID
                // gives "1|Ann|Ελένη" and "3|Cy|c".
                using (SqlDataReader dr = new SqlCommand(sql, con).ExecuteReader())
                    while (dr.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, dr.FieldCount).Select(i => dr.IsDBNull(i) ? "NULL" : dr[i].ToString())));
            }
            return rows;
        }

        static void NewDb(string db)
        {
            // Dropping first lets a test rerun on a server that still holds the database from an
            // earlier run; the name goes into the brackets as it is, so it must not contain ']'.
            Sql("master", string.Format("IF DB_ID('{0}') IS NOT NULL DROP DATABASE [{0}]", db));
            Sql("master", string.Format("CREATE DATABASE [{0}]", db));
        }

        // Tables with a primary key, an IDENTITY column (with a gap), NULLs, a unique constraint, an index,
        // a foreign key, a check, a view; EMPTY stays empty.
        static void Seed(string db)
        {
            NewDb(db);
            // CUST gets IDs 1, 2 and 3 from its IDENTITY, and deleting 2 leaves the gap, so a copy
            // that renumbered rows would fail SameData.
            StringBuilder sb = new StringBuilder(@"CREATE TABLE CUST (ID int IDENTITY(1,1) NOT NULL, NAME varchar(50) NOT NULL, NOTE nvarchar(max) NULL, CONSTRAINT PK_CUST PRIMARY KEY (ID))
ALTER TABLE CUST ADD CONSTRAINT UQ_CUST_NAME UNIQUE (NAME)
CREATE TABLE ORD (ID int NOT NULL, CUSTID int NOT NULL, QTY int NULL, CONSTRAINT PK_ORD PRIMARY KEY (ID))
ALTER TABLE ORD ADD CONSTRAINT FK_ORD_CUST FOREIGN KEY (CUSTID) REFERENCES CUST (ID)
ALTER TABLE ORD ADD CONSTRAINT CK_ORD_QTY CHECK (QTY > 0)
CREATE INDEX IX_ORD_CUST ON ORD (CUSTID)
CREATE TABLE EMPTY (ID int NOT NULL, CONSTRAINT PK_EMPTY PRIMARY KEY (ID))
INSERT INTO CUST (NAME, NOTE) VALUES ('Ann', N'Ελένη'), ('Bob', NULL), ('Cy', 'c')
DELETE FROM CUST WHERE ID = 2
");
            // ORD gets rows 1 to 300. An even ID points at customer 1 and an odd one at 3, both
            // still there after the delete, so the foreign key holds. Every seventh QTY is NULL
            // (42 rows) and the rest equal the ID, which passes QTY > 0. With CUST's 2 rows that
            // makes the 302 rows the copy tests count.
            for (int i = 1; i <= 300; i++)
                sb.AppendFormat("INSERT INTO ORD VALUES ({0}, {1}, {2})\n", i, i % 2 == 0 ? 1 : 3, i % 7 == 0 ? "NULL" : i.ToString());
            Sql(db, sb.ToString());
            // The view goes in its own batch because CREATE VIEW must be the first statement of a
            // batch in SQL Server.
            Sql(db, "CREATE VIEW V_ORD AS SELECT ID, QTY FROM ORD");
        }

        // The schema as the program itself reads it, to compare two databases; a module keeps the line
        // ends of the batch that made it, so white space is folded.
        string Schema(string db)
        {
            string f = Path.Combine(dir, db + ".sql");
            using (SqlConnection con = new SqlConnection(Con(db)))
            {
                con.Open();
                XSchema.GetSchema(con, f);
            }
            return Regex.Replace(File.ReadAllText(f), @"\s+", " ");
        }

        static void SameData(string src, string dst)
        {
            // Only CUST and ORD are compared, each ordered by ID so that the order in which either
            // server returns rows does not matter; EMPTY and tables a test adds need their own
            // checks.
            foreach (string t in new[] { "CUST", "ORD" })
                Assert.Equal(Rows(src, "SELECT * FROM " + t + " ORDER BY ID"), Rows(dst, "SELECT * FROM " + t + " ORDER BY ID"));
        }

        static string Job(string command, string src, string more)
        {
            return string.Format("***PARAMS\nCOMMAND={0}\nSRCDB={1}\n{2}\n", command, src, more);
        }

        // FreeTDS has no default port for a server named without one: the Azure-mode run sets TDSPORT.
        string tdsport = null;
        // What the last run wrote to the console.
        string output;

        int Run(string job, params string[] args)
        {
            // A new job file for each run lets one test start several runs without their jobs
            // overwriting each other.
            string jobfile = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".job");
            File.WriteAllText(jobfile, job);
            // Each argument is wrapped in double quotes, which keeps paths with spaces whole.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(root, "zbackup"), "\"" + jobfile + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.WorkingDirectory = dir;
            // The StorageClient stub puts containers under this folder, so uploads land in
            // dir/store.
            psi.EnvironmentVariables["ZBACKUP_STORAGE"] = Path.Combine(dir, "store");
            if (tdsport != null)
                psi.EnvironmentVariables["TDSPORT"] = tdsport;
            using (Process p = Process.Start(psi))
            {
                // Output is read asynchronously before the wait, so the child cannot block on a
                // full pipe; a run longer than five minutes fails the assert.
                var read = p.StandardOutput.ReadToEndAsync();
                Assert.True(p.WaitForExit(300000));
                output = read.Result;
                return p.ExitCode;
            }
        }

        string Export(string db, params string[] args)
        {
            // The archive goes in the test folder as <db>.zbcp, and a nonzero exit fails the test
            // at once; extra args go straight to the command line, as in Export("opt", "-tables",
            // "cust", "-expcol").
            string file = Path.Combine(dir, db + ".zbcp");
            Assert.Equal(0, Run(Job("OUT", server + ";" + db + ";sa;x", "FILE=" + file), args));
            return file;
        }

        static string Exec(string cmd, string args)
        {
            // Runs a tool found on the PATH (every caller here runs 7zr) and returns only its
            // standard output; the exit code is not checked, and there is no timeout.
            ProcessStartInfo psi = new ProcessStartInfo(cmd, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                string s = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return s;
            }
        }

        static void Extract(string archive, string folder)
        {
            // The e command writes every entry straight into the folder without subfolders, and -y
            // answers yes to any overwrite prompt.
            Exec("7zr", string.Format("e \"{0}\" \"-o{1}\" -y", archive, folder));
        }

        [Fact]
        public void ExportPacksSchemaAndEachNonEmptyTable()
        {
            Seed("exp");
            // A foreign key that references a unique index, not a key constraint, does not stop the export.
            Sql("exp", "CREATE TABLE T3 (A int NOT NULL)\nCREATE UNIQUE INDEX IX_T3 ON T3 (A)\nCREATE TABLE T4 (A int REFERENCES T3 (A))");
            string file = Export("exp");
            string list = Exec("7zr", "l \"" + file + "\"");
            Assert.Contains("_SCHEMA.SQL", list);
            Assert.Contains("CUST.BCP", list);
            Assert.Contains("ORD.BCP", list);
            // EMPTY has no rows, so no EMPTY.BCP is expected even though the table exists.
            Assert.DoesNotContain("EMPTY.BCP", list);
            // The log sits beside the archive with its extension changed, so exp.zbcp gets
            // exp.log.
            string log = File.ReadAllText(Path.ChangeExtension(file, "log"));
            Assert.Contains("Exporting 'ORD'", log);
            Assert.Contains("completed in", log);

            // When 7-Zip fails, the run fails and the table files stay in the folder.
            string locked = Path.Combine(dir, "locked.zbcp");
            // A folder takes the archive's name, so 7-Zip cannot create the archive file there.
            Directory.CreateDirectory(locked);
            Assert.Equal(1, Run(Job("OUT", server + ";exp;sa;x", "FILE=" + locked)));
            // The table files are expected in a folder named after the archive, with .tmp in place
            // of .zbcp.
            Assert.True(File.Exists(Path.Combine(dir, "locked.tmp", "ORD.BCP")));
        }

        [Fact]
        public void ImportZbcpReplacesTheDatabase()
        {
            Seed("impsrc");
            Sql("impsrc", "CREATE TABLE T1 (A char(3), B decimal(10,2))\nCREATE TABLE T2 (A binary(2))\nCREATE UNIQUE INDEX IX_A ON T1 (A)\nCREATE INDEX IX_A ON T2 (A)");
            string file = Export("impsrc");
            NewDb("imp");
            Sql("imp", "CREATE TABLE OTHER (ID int)");
            Assert.Equal(0, Run(Job("IN", server + ";imp;sa;x", "FILE=" + file)));
            // OTHER existed only in the target before the import, so a failing query on it shows
            // the database was replaced rather than merged into.
            Assert.ThrowsAny<SqlException>(() => Rows("imp", "SELECT * FROM OTHER"));

            // From a .tmp folder the extracted files are kept; an archive 7-Zip cannot read fails and leaves the database.
            File.Copy(file, Path.Combine(dir, "keep.zbcp"));
            // The job names keep.tmp while keep.zbcp sits beside it.
            Assert.Equal(0, Run(Job("IN", server + ";imp;sa;x", "FILE=" + Path.Combine(dir, "keep.tmp"))));
            Assert.True(File.Exists(Path.Combine(dir, "keep.tmp", "ORD.BCP")));
            // CREATEDB=1 creates a target that is not there before the import connects to it; an archive holds no collation, so the server's default is taken.
            Sql("master", "DROP DATABASE imp");
            Assert.Equal(0, Run(Job("IN", server + ";imp;sa;x", "CREATEDB=1\nFILE=" + file)));
            File.WriteAllText(Path.Combine(dir, "junk.zbcp"), "junk");
            // junk.zbcp is plain text that 7-Zip cannot open; the checks below run after this
            // failed import, so they compare the database made by the CREATEDB run.
            Assert.Equal(1, Run(Job("IN", server + ";imp;sa;x", "FILE=" + Path.Combine(dir, "junk.zbcp"))));

            SameData("impsrc", "imp");
            string schema = Schema("imp");
            Assert.Equal(Schema("impsrc"), schema);
            // Lengths, precision and scale, a unique index and one index name on two tables come back whole.
            foreach (string s in new[] { "[A] char(3)", "[B] decimal(10,2)", "[A] binary(2)", "CREATE UNIQUE INDEX [IX_A] ON [T1] ([A])", "CREATE INDEX [IX_A] ON [T2] ([A])" })
                Assert.Contains(s, schema);
        }

        [Fact]
        public void ImportXbcpReadsTheDeflateStream()
        {
            Seed("xsrc");
            // An entry name longer than 60 bytes.
            string lng = new string('L', 70);
            // Seventy characters still fit the one-byte name length of the xbcp layout, which
            // allows up to 255.
            Sql("xsrc", "CREATE TABLE " + lng + " (ID int)\nINSERT INTO " + lng + " VALUES (7)");
            string files = Path.Combine(dir, "x");
            Extract(Export("xsrc"), files);
            // Entries are named without their extension, so ORD.BCP becomes ORD; OrderBy puts the
            // schema file first and keeps the rest in GetFiles order.
            string file = Xbcp("xsrc", Directory.GetFiles(files).OrderBy(f => f.Contains("_SCHEMA") ? 0 : 1)
                .Select(f => Tuple.Create(Path.GetFileNameWithoutExtension(f), File.ReadAllBytes(f))));
            NewDb("x");
            Assert.Equal(0, Run(Job("IN", server + ";x;sa;x", "FILE=" + file)));
            SameData("xsrc", "x");
            Assert.Equal(new[] { "7" }, Rows("x", "SELECT * FROM " + lng));
            Assert.Equal(Schema("xsrc"), Schema("x"));

            // An entry whose name leads out of the files folder is refused before anything is written.
            file = Xbcp("evil", new[] { Tuple.Create("../EVIL", new byte[] { 1 }) });
            Assert.Equal(1, Run(Job("IN", server + ";x;sa;x", "FILE=" + file)));
            // The entry's name climbs one folder up, and the assert looks in the test folder for
            // the EVIL.BCP that it would have produced.
            Assert.False(File.Exists(Path.Combine(dir, "EVIL.BCP")));
        }

        // The layout DeCompress reads: name length byte, name, 4-byte length, content; all Deflated.
        string Xbcp(string name, IEnumerable<Tuple<string, byte[]>> entries)
        {
            string file = Path.Combine(dir, name + ".xbcp");
            // DeflateStream writes raw Deflate with no zlib or gzip header; BitConverter writes
            // the 4-byte content length in the machine's byte order, which is little-endian on the
            // usual platforms.
            using (DeflateStream z = new DeflateStream(File.Create(file), CompressionMode.Compress))
                foreach (var e in entries)
                {
                    // The name length is a single byte, so a name must stay under 256 bytes;
                    // Encoding.ASCII turns any non-ASCII character into '?'.
                    byte[] n = Encoding.ASCII.GetBytes(e.Item1);
                    z.WriteByte((byte)n.Length);
                    z.Write(n, 0, n.Length);
                    z.Write(BitConverter.GetBytes(e.Item2.Length), 0, 4);
                    z.Write(e.Item2, 0, e.Item2.Length);
                }
            return file;
        }

        [Fact]
        public void CopyComparesRowsAndIncludeCopiesOnlyTheList()
        {
            Seed("cpsrc");
            NewDb("cp");
            string file = Path.Combine(dir, "cp");
            // FILE has no extension here, so the log is read from FILE plus .log.
            string job = Job("COPY", server + ";cpsrc;sa;x", "DSTDB=" + server + ";cp;sa;x\nTHREADCOUNT=2\nFILE=" + file);
            Assert.Equal(0, Run(job));
            SameData("cpsrc", "cp");
            Assert.Equal(Schema("cpsrc"), Schema("cp"));
            Match m = Regex.Match(File.ReadAllText(file + ".log"), @"Old Rows: (\d+) in \d+ KB. Copied Rows: (\d+) in");
            // 302 is CUST's 2 rows plus ORD's 300, counted before and after the copy.
            Assert.Equal("302", m.Groups[1].Value);
            Assert.Equal("302", m.Groups[2].Value);

            // With -include CUST only CUST is copied: ORD comes out empty in the destination, and
            // no constraints step is logged.
            Assert.Equal(0, Run(job, "-include", "CUST"));
            Assert.Equal(Rows("cpsrc", "SELECT * FROM CUST"), Rows("cp", "SELECT * FROM CUST"));
            Assert.Empty(Rows("cp", "SELECT * FROM ORD"));
            Assert.DoesNotContain("Creating Constraints", File.ReadAllText(file + ".log"));

            // Replacing ";cp;" changes only DSTDB, because in SRCDB ";cpsrc;" has an 's' after
            // "cp"; both sides then name cpsrc, and the run must stop.
            Assert.Equal(1, Run(job.Replace(";cp;", ";cpsrc;")));
            Assert.Contains("Source and Destination Db's are equal", output);
        }

        [Fact]
        public void StagesRunWithSqlParamsAndStopAtAFailure()
        {
            Seed("stsrc");
            Sql("stsrc", "CREATE TABLE STAGES (NAME varchar(20))");
            NewDb("st");
            string file = Path.Combine(dir, "st");
            // MINID=250 turns the EXPORT query into WHERE ID > 250, which selects IDs 251 to 300,
            // the 50 rows checked below; {TAG} becomes ok in each stage statement.
            string job = Job("COPY", server + ";stsrc;sa;x", "DSTDB=" + server + ";st;sa;x\nFILE=" + file) +
                "***SQLPARAMS\nMINID=250\nTAG=ok\n***EXPORT\nORD#ORD#SELECT * FROM ORD WHERE ID > {MINID}\n" +
                "***PREPARE\nINSERT INTO STAGES VALUES ('prepare {TAG}')\n***BEFORECON\nINSERT INTO STAGES VALUES ('before {TAG}')\n" +
                "***AFTERCON\nINSERT INTO STAGES VALUES ('after {TAG}')\n***UNPREPARE\nINSERT INTO STAGES VALUES ('unprepare {TAG}')\n";
            Run(job);
            // The source holds the PREPARE and UNPREPARE rows, and the destination holds the rows
            // up to AFTERCON, in the order the stages run.
            Assert.Equal(new[] { "prepare ok", "unprepare ok" }, Rows("stsrc", "SELECT * FROM STAGES"));
            Assert.Equal(new[] { "prepare ok", "before ok", "after ok" }, Rows("st", "SELECT * FROM STAGES"));
            Assert.Equal(new[] { "50" }, Rows("st", "SELECT COUNT(*) FROM ORD"));

            // Clearing the source table keeps the first run's rows out of the second run.
            Sql("stsrc", "DELETE FROM STAGES");
            // The failing insert and a GO go in front of BEFORECON's own statement, so the stage
            // breaks at its first batch; the destination is expected to hold only 'prepare ok',
            // which shows that neither BEFORECON's insert nor AFTERCON ran.
            Assert.Equal(1, Run(job.Replace("***BEFORECON\n", "***BEFORECON\nINSERT INTO NOSUCH VALUES (1)\nGO\n")));
            Assert.Equal(new[] { "prepare ok" }, Rows("st", "SELECT * FROM STAGES"));
            string log = File.ReadAllText(file + ".log");
            Assert.Contains("Exception:", log);
            Assert.DoesNotContain("Old Rows", log);
        }

        [Fact]
        public void CreateDbMakesTheDestination()
        {
            Seed("cdsrc");
            // The destination is only dropped, so the copy has to make it through CREATEDB=1; the
            // log is expected to show the CREATE DATABASE with a COLLATE clause.
            Sql("master", "IF DB_ID('cd') IS NOT NULL DROP DATABASE [cd]");
            string file = Path.Combine(dir, "cd");
            Assert.Equal(0, Run(Job("COPY", server + ";cdsrc;sa;x", "DSTDB=" + server + ";cd;sa;x\nCREATEDB=1\nFILE=" + file)));
            SameData("cdsrc", "cd");
            Assert.Contains("CREATE DATABASE [cd] COLLATE", File.ReadAllText(file + ".log"));
        }

        [Fact]
        public void TablesSplitAndExpcolOptions()
        {
            Seed("opt");
            string files = Path.Combine(dir, "opt");
            // -tables is given cust in lower case and CUST.BCP is still expected, so the table
            // list matches without regard to case; -expcol is expected to put COLLATE into
            // _SCHEMA.SQL.
            string file = Export("opt", "-tables", "cust", "-expcol");
            string list = Exec("7zr", "l \"" + file + "\"");
            Assert.Contains("CUST.BCP", list);
            Assert.DoesNotContain("ORD.BCP", list);
            Extract(file, files + "c");
            Assert.Contains("COLLATE", File.ReadAllText(Path.Combine(files + "c", "_SCHEMA.SQL")));

            // A foreign key that fails is logged and the ones after it are still made.
            Extract(Export("opt"), files);
            string schema = File.ReadAllText(Path.Combine(files, "_SCHEMA.SQL"));
            Assert.DoesNotContain("COLLATE", schema);
            // The bad key goes just before FK_ORD_CUST; if the export wrote that line any other
            // way, IndexOf would give -1 and Insert would throw.
            int fk = schema.IndexOf("ALTER TABLE [ORD] ADD CONSTRAINT [FK_ORD_CUST]");
            File.WriteAllText(Path.Combine(files, "_SCHEMA.SQL"), schema.Insert(fk, "ALTER TABLE [ORD] ADD CONSTRAINT [FK_BAD] FOREIGN KEY ([CUSTID]) REFERENCES [NOSUCH]([ID])\n"));
            file = Path.Combine(dir, "split.zbcp");
            // 7zr a packs the edited files into a new archive, which is then imported with
            // SPLITCON=1 and -split.
            Exec("7zr", string.Format("a \"{0}\" \"{1}\" -y", file, Path.Combine(files, "*")));
            NewDb("split");
            Assert.Equal(0, Run(Job("IN", server + ";split;sa;x", "FILE=" + file + "\nSPLITCON=1"), "-split"));
            Assert.Contains("Exception:", File.ReadAllText(Path.ChangeExtension(file, "log")));
            SameData("opt", "split");
            // Equal schemas show that FK_ORD_CUST was still made after FK_BAD failed, and that
            // FK_BAD left nothing behind.
            Assert.Equal(Schema("opt"), Schema("split"));
        }

        [Fact]
        public void AzureLeavesOutTablesWithoutPrimaryKey()
        {
            Seed("azsrc");
            Sql("azsrc", "CREATE TABLE NOPK (ID int)\nINSERT INTO NOPK VALUES (1)");
            NewDb("az");
            string file = Path.Combine(dir, "az");
            // This is set on this instance only, so the other tests run without TDSPORT.
            tdsport = "1433";
            // Source and destination are named without a port, and -azure gets the source
            // connection as its own argument.
            Assert.Equal(0, Run(Job("COPY", "sqlzb;azsrc;sa;x", "DSTDB=sqlzb.datahost.example;az;sa;x\nFILE=" + file), "-azure", "sqlzb;azsrc;sa;x"));
            string log = File.ReadAllText(file + ".log");
            Assert.Contains("TABLE 'NOPK' HAS NO PRIMARY KEY", log);
            // NOPK's single row is left out, so the counts stay at 302, as in the plain copy.
            Assert.Empty(Rows("az", "SELECT * FROM NOPK"));
            SameData("azsrc", "az");
            Assert.Contains("Old Rows: 302 in", log);
            Assert.Contains("Copied Rows: 302 in", log);
        }

        [Fact]
        public void UploadMovesArchiveAndLogToStorage()
        {
            Seed("up");
            string store = Path.Combine(dir, "store", "newback");
            Directory.CreateDirectory(store);
            // An older blob whose name fits the same pattern; the count of two blobs below shows
            // it is gone after the upload.
            File.WriteAllText(Path.Combine(store, "up.2001010000.auto.OLDOLDOLDO.zbcp"), "old");
            Stopwatch sw = Stopwatch.StartNew();
            string file = Export("up", "-upload", "acct", "key");
            // The whole export and upload must finish within a minute, and the local archive must
            // be gone afterwards.
            Assert.True(sw.Elapsed.TotalSeconds < 60);
            Assert.False(File.Exists(file));
            string[] blobs = Directory.GetFiles(store).Select(Path.GetFileName).OrderBy(s => s).ToArray();
            Assert.Equal(2, blobs.Length);
            // Each name is the database, ten digits, auto and ten capital letters; when sorted by
            // name, the log is expected first.
            Assert.Matches(@"^up\.\d{10}\.auto\.[A-Z]{10}\.log$", blobs[0]);
            Assert.Matches(@"^up\.\d{10}\.auto\.[A-Z]{10}\.zbcp$", blobs[1]);
            Assert.Contains("_SCHEMA.SQL", Exec("7zr", "l \"" + Path.Combine(store, blobs[1]) + "\""));

            // An upload that fails keeps the archive and fails the run.
            Directory.Delete(Path.Combine(dir, "store"), true);
            // A plain file named store stands where the storage root folder should be, so no
            // container folder can be made or written under it.
            File.WriteAllText(Path.Combine(dir, "store"), "");
            Assert.Equal(1, Run(Job("OUT", server + ";up;sa;x", "FILE=" + file), "-upload", "acct", "key"));
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void SourceFromXcoFile()
        {
            Seed("xco");
            string xco = Path.Combine(dir, "src.xco");
            // SRCDB is the path of a file that holds the connection text.
            File.WriteAllText(xco, server + ";xco;sa;x\n");
            string file = Path.Combine(dir, "xco.zbcp");
            Assert.Equal(0, Run(Job("OUT", xco, "FILE=" + file)));
            Assert.Contains("ORD.BCP", Exec("7zr", "l \"" + file + "\""));
        }

        [Fact]
        public void MissingTableInListIsAnError()
        {
            Seed("err");
            string file = Path.Combine(dir, "err.zbcp");
            // NOSUCH is named in the EXPORT section but is not in the database; the run is
            // expected to exit with 1 and the log to carry the errors marker.
            Assert.Equal(1, Run(Job("OUT", server + ";err;sa;x", "FILE=" + file) + "***EXPORT\nNOSUCH\n"));
            Assert.Contains("**** ERRORS RETURNED ****", File.ReadAllText(Path.ChangeExtension(file, "log")));
        }
    }
}
