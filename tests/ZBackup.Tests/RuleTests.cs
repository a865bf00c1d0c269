// The rules the jobs rest on: job-file parameters, the export list, file names, connection strings.
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZBackup.Tests
{
    /// <summary>
    /// Checks XScript and XBcp string rules against fixed inputs. Only the first test shares state:
    /// XScript.InitScript loads a job file, and CreateDB, GetSQLStr and ExportList then read what
    /// it stored, so it must run first.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void JobFileParamsAndExportList()
        {
            string job = Path.GetTempFileName();
            // The job file gives CREATEDB, the parameter MIN=5, and an export list of CUST plus an
            // O#ORD# query entry.
            File.WriteAllText(job, "***PARAMS\nCREATEDB=CREATE DATABASE {0} (MAXSIZE = 2 GB)\n***SQLPARAMS\nMIN=5\n***EXPORT\nCUST\nO#ORD#SELECT * FROM ORD WHERE ID > {MIN}\n");
            XScript.InitScript(job);
            Assert.Equal("CREATE DATABASE {0} (MAXSIZE = 2 GB)", XScript.CreateDB);

            // Both {MIN} become 5, while an unknown {MAX} and an unclosed {MIN stay as written.
            Assert.Equal("WHERE A > 5 AND B = 5", XScript.GetSQLStr("WHERE A > {MIN} AND B = {MIN}"));
            Assert.Equal("WHERE A > {MAX}", XScript.GetSQLStr("WHERE A > {MAX}"));
            Assert.Equal("WHERE A > {MIN", XScript.GetSQLStr("WHERE A > {MIN"));

            // File entries come first in file order, the O#ORD# entry stands for ORD with its
            // {MIN} left unreplaced, and EMPTY, absent from the file, follows.
            List<string> list = XScript.ExportList(new List<string> { "CUST", "EMPTY", "ORD" });
            Assert.Equal(new[] { "CUST", "O#ORD#SELECT * FROM ORD WHERE ID > {MIN}", "EMPTY" }, list);
        }

        [Fact]
        public void FileNameGetsTheExtension()
        {
            XBcp bcp = new XBcp("127.0.0.1,1433", "db", "sa", "x");
            // A bare name gets .zbcp appended, and a name ending in .xbcp is kept.
            bcp.FileName = "db";
            Assert.Equal("db.zbcp", bcp.FileName);
            bcp.FileName = "db.xbcp";
            Assert.Equal("db.xbcp", bcp.FileName);
        }

        [Fact]
        public void AzureServerForms()
        {
            // With the flag true, a short name and a bare port expand to full hosts, and abc.x
            // gets tcp: and a user@abc login, while without it the server passes through
            // unchanged.
            Assert.Equal("Server=sqlzb.datahost.example;Database=db;User ID=bob;Password=pw;Trusted_Connection=False;",
                XBcp.NetConnectStr("sqlzb", "db", "bob", "pw", true));
            Assert.Equal("Server=tcp:sql01.cloudhost.example,1433;Database=db;User ID=bob;Password=pw;Trusted_Connection=False;",
                XBcp.NetConnectStr("1433", "db", "bob", "pw", true));
            Assert.Equal("Server=tcp:abc.database.windows.net;Database=db;User ID=bob@abc;Password=pw;Trusted_Connection=False;",
                XBcp.NetConnectStr("abc.x", "db", "bob", "pw", true));
            Assert.Equal("Server=abc.x;Database=db;User ID=bob;Password=pw;Trusted_Connection=False;",
                XBcp.NetConnectStr("abc.x", "db", "bob", "pw"));
        }

        [Fact]
        public void IntegratedOrSqlLogin()
        {
            // An empty user selects integrated login and a null ODBC user the trusted form.
            Assert.Equal("Integrated Security=True", XBcp.NetUser("", "pw"));
            Assert.Equal("User ID=bob;Password=pw;Trusted_Connection=False;", XBcp.NetUser("bob", "pw"));
            Assert.Equal("Trusted_Connection=yes", XBcp.ODBCUser(null, "pw"));
            Assert.Equal("Uid=bob;Pwd=pw", XBcp.ODBCUser("bob", "pw"));
        }
    }
}
