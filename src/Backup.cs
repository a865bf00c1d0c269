// Backup: the start of ZBackup and the settings of the job it runs (command line, job file, .xco files).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ZBackup
{
    /// <summary>
    /// Holds the job's settings in static fields. Run fills some of them from the command line and
    /// reads the rest when it builds the XBcp.
    /// </summary>
    static class Backup
    {
        public static bool IsAzure = false;
        public static List<string> Azuredata = new List<string>();
        public static bool DoSplit = false;
        public static List<string> Tables = null;
        // 0 export, 1 import, 2 copy
        public static int Importing = 0;
        /// <summary>
        /// Run passes these to the XBcp it builds, after XScript.InitScript(args[0]) has run.
        /// Nothing in this file assigns them, so they stay null unless they are set elsewhere.
        /// </summary>
        public static string FileName, ServerName, DatabaseName, User, Password;
        public static string CpServer, CpDatabase, CpUser, CpPassword;

        /// <summary>
        /// This text is also the message of the exception thrown for no arguments or an unknown
        /// option, so it reaches the log as "Exception: Usage: …".
        /// </summary>
        const string usage = "Usage: ZBackup JOBFILE [-azure SERVER;DATABASE;USER;PASSWORD] [-split] [-tables T1,T2] [-include T1,T2] [-expcol] [-upload ACCOUNT KEY]";

        [STAThread]
        static void Main(string[] args)
        {
            Form1 form = new Form1();
            // The job starts on its own thread once the form loads, which keeps the window's
            // message loop free. The thread is marked background, so it does not keep the process
            // alive.
            form.Load += delegate { new Thread(() => Run(args)) { IsBackground = true }.Start(); };
            Application.Run(form);
            // Application.Run returns when Form1.Finish closes the window. Run has set ExitCode to
            // 1 by then if the job failed.
            Environment.Exit(Environment.ExitCode);
        }

        static void Run(string[] args)
        {
            try
            {
                if (args.Length == 0)
                    throw new Exception(usage);
                // The loop starts at 1 because args[0] is the job file. An option given without
                // its value makes args[++i] throw, and the catch below logs that like any other
                // failure.
                for (int i = 1; i < args.Length; i++)
                {
                    string a = args[i].ToLower();
                    if (a == "-azure")
                    {
                        IsAzure = true;
                        // Each -azure adds one more entry, so the option may repeat.
                        Azuredata.Add(args[++i]);
                    }
                    else if (a == "-split") DoSplit = true;
                    else if (a == "-tables") Tables = args[++i].ToLower().Split(',').ToList();
                    else if (a == "-include") XBcp.loadincluded(args[++i]);
                    else if (a == "-expcol") XSchema.expcol = true;
                    else if (a == "-upload")
                    {
                        XCmp.UploadToStorage = true;
                        // -upload takes two values, so i moves past both.
                        XCmp.SetAzureAccount(args[i + 1], args[i + 2]);
                        i += 2;
                    }
                    else throw new Exception(usage);
                }
                XBcp.ScriptFile = args[0];
                XScript.InitScript(args[0]);
                XBcp bcp = new XBcp(ServerName, DatabaseName, User, Password, IsAzure);
                bcp.FileName = FileName;
                // Any value of Importing other than 0 or 1 runs the copy.
                if (Importing == 0) bcp.ExportAll();
                else if (Importing == 1) bcp.ImportAll();
                else bcp.CopyAll(CpServer, CpDatabase, CpUser, CpPassword);
            }
            catch (Exception e)
            {
                XBcp.Log(string.Format("Exception: {0}\r\n", e.Message));
                Environment.ExitCode = 1;
            }
            // This runs after success and after failure alike, so the window always closes and
            // Main can return.
            Form1.Finish();
        }

        public static void ShowMsg(string s)
        {
            Console.Write(s);
            Form1.AddMsg(s);
        }

        // The first line of an .xco file is "server;database;user;password", as SRCDB and DSTDB.
        public static void GetFromXCO(string file, bool destination)
        {
            // Only the first line is read. An empty file throws here.
            XScript.SetParam(destination ? "DSTDB" : "SRCDB", File.ReadAllLines(file)[0]);
        }
    }
}
