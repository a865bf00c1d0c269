/*
 * Queues finished export files, packs them into one 7zr archive per folder on a background thread,
 * and can pass each finished archive to a second thread that uploads it to Azure blob storage.
 * AddFile feeds the shared files queue under a lock and starts both threads on its first call with
 * a non-empty file. DoCompress drains that queue, adds each completed archive to ZipFiles and
 * signals zipsem once for UploadAll. WaitThread (through Done) pushes a "-" marker that makes
 * DoCompress finish; DoCompress then releases zipsem once more so UploadAll finds no new archive
 * and returns. SetAzureAccount must be called before any upload, since DoUpload builds its
 * credentials from those two fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading;


namespace ZBackup
{
    class XCmp
    {
        /// <summary>
        /// Set by the first AddFile that queues a file and never reset, so every later call only
        /// enqueues; Done uses it to tell whether there is anything to wait for.
        /// </summary>
        public static Thread cmpthread = null;
        /// <summary>
        /// Queue of file paths waiting for DoCompress, guarded by lock(files); a "-" entry is the
        /// stop marker, so real paths must not start with '-'.
        /// </summary>
        static List<string> files = new List<string>();
        static SemaphoreSlim sem = new SemaphoreSlim(0);
        /// <summary>
        /// Bytes queued since the last 7zr run; once it passes 1023*256 = 261888, DoCompress packs
        /// what it has of the current folder without waiting for the folder to end.
        /// </summary>
        static long pending = 0;
        /// <summary>
        /// Read only when the compressor thread is about to start, so it must be set before the
        /// first AddFile.
        /// </summary>
        public static bool UploadToStorage = false;

        /// <summary>
        /// Paths of finished archives in completion order, guarded by lock; UploadAll walks it with
        /// its own index and never removes entries.
        /// </summary>
        static List<string> ZipFiles = new List<string>();
        /// <summary>
        /// Released once per archive added to ZipFiles, plus once more when DoCompress stops.
        /// </summary>
        static SemaphoreSlim zipsem = new SemaphoreSlim(0);
        static Thread zthread = null;

        private enum Direction { Compress, Decompress }


        /// <summary>
        /// A missing or zero-length file is deleted instead of queued (FileInfo.Delete does nothing
        /// for a missing file); the length is added to pending under the same lock as the enqueue.
        /// </summary>
        public static void AddFile(string filename)
        {
            FileInfo fi = new FileInfo(filename);
            if (!fi.Exists || fi.Length == 0)
                fi.Delete();
            else
            {
                lock (files)
                {
                    files.Add(filename);
                    pending += fi.Length;
                }
                if (cmpthread == null)
                {
                    // zthread is assigned before DoCompress starts, so DoCompress sees it when
                    // deciding whether to queue archives for upload.
                    if (UploadToStorage && zthread == null)
                        (zthread = new Thread(UploadAll)).Start();
                    (cmpthread = new Thread(DoCompress)).Start();
                }
            }
        }

        /// <summary>
        /// Returns the directory part of a path, e.g. "C:\bk\db1\t.dat" gives "C:\bk\db1"; the path
        /// must contain a separator, or LastIndexOf returns -1 and Substring throws.
        /// </summary>
        static string PrefixStr(string s)
        {
            return s.Substring(0, s.LastIndexOf(Path.DirectorySeparatorChar));
        } 

        /// <summary>
        /// Groups consecutive queue entries that share a parent folder into one archive named after
        /// that folder with a .zbcp extension, e.g. files under "C:\bk\db1" go to "C:\bk\db1.zbcp".
        /// Each pass takes the leading run of same-folder entries; an entry from another folder or
        /// the "-" marker ends the folder, stays queued and sets doCompress. The batch is packed
        /// when the folder ended or pending is large; otherwise the thread sleeps 100 ms and polls
        /// again.
        /// </summary>
        static void DoCompress()
        {
            string arcfolder = null;
            string arcfile = null;
            long size = 0;
            bool stoprequest = false;
            bool doCompress = false;
            List<string> ilst = new List<string>();
            while (true)
            {
                // Runs on the pass after a folder's last batch was packed: removes the folder if
                // 7zr left it empty, logs the size from the last 7zr run and queues the archive
                // for upload.
                if (doCompress)
                {
                    if (Directory.GetFiles(arcfolder).Length == 0)
                        Directory.Delete(arcfolder, true);
                    XBcp.Log(string.Format("{0} completed {1} KB\r\n", arcfile, size/1024));
                    if (zthread!=null)
                    {
                        lock (ZipFiles)
                        {
                            ZipFiles.Add(arcfile);
                        }
                        zipsem.Release();
                    }
                    arcfolder = null;
                    doCompress = false;
                }
                // Checked only after the final folder has been closed above, so the last archive
                // is still logged and queued.
                if (stoprequest) break;
                lock (files)
                {
                    int rem = 0;
                    foreach (string fn in files)
                    {
                        if (fn[0] == '-') stoprequest = true;
                        else if (arcfolder == null)
                        {
                            arcfolder = PrefixStr(fn);
                            arcfile = Path.ChangeExtension(arcfolder, "zbcp");
                        }
                        // The trailing separator keeps a sibling such as "C:\bk\db10" from
                        // matching "C:\bk\db1"; the comparison ignores case.
                        if (!stoprequest && fn.StartsWith(arcfolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            ilst.Add(fn);
                            rem++;
                        }
                        else
                        {
                            doCompress = true;
                            break;
                        }
                    }
                    // Only the taken prefix is removed; the entry that stopped the scan stays
                    // first for the next pass, and the "-" marker is never removed.
                    files.RemoveRange(0, rem);
                }
                // Several batches of one folder can land in the same archive because 7zr's "a"
                // command adds to an existing archive; size then holds the whole archive's length
                // after the last add.
                if (ilst.Count > 0 && (doCompress || pending > 1023 * 256))
                {
                    Form1.ShowSize(0, ilst.Count);
                    size = ExecuteZipList(arcfile, ilst.ToArray());
                    Form1.ShowSize(size, 0);
                    ilst.Clear();
                    pending = 0;
                }
                else if (!stoprequest) Thread.Sleep(100);
            }
            // This extra release wakes UploadAll after the last archive; next then equals
            // ZipFiles.Count, so it returns. The join waits at most 60 seconds for uploads still
            // running.
            zipsem.Release();
            if (zthread != null) zthread.Join(60000);
        }

        public static void Done()
        {
            if (cmpthread != null) WaitThread();
        }


        /// <summary>
        /// Requires cmpthread to be non-null. Blocks until DoCompress has packed everything queued
        /// before the marker and waited for the upload thread.
        /// </summary>
        public static void WaitThread()
        {
            lock (files)
            {
                files.Add("-");
            }
            cmpthread.Join();
        }


        public XCmp(string filename, string directory, int method = 0)
        {
        }

        /// <summary>
        /// Runs 7zr.exe hidden and without the shell. If starting it throws Win32Exception, the
        /// executable is downloaded next to this assembly and started from there. With wait false
        /// the process is returned still running; the caller disposes the returned Process.
        /// </summary>
        public static Process ExecuteSilent(string args, bool wait = true) {
            Process p = new Process();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.FileName = "7zr.exe";
            p.StartInfo.Arguments = args;
            try
            {
                p.Start();
            } catch (System.ComponentModel.Win32Exception) {
                Backup.ShowMsg("Downloading 7zip ....\r\n");
                p.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),"7zr.exe");
                System.Net.WebClient wc = new System.Net.WebClient();
                wc.DownloadFile("https://downloads.example/programs/7zr.exe", p.StartInfo.FileName);
                p.Start();
            }
            if (wait) p.WaitForExit();
            return p;
        }

        /// <summary>
        /// Writes the paths to a list file beside the archive (the archive name with .txt, e.g.
        /// "C:\bk\db1.zbcp" uses "C:\bk\db1.txt") and passes it to 7zr with the @ syntax at
        /// compression level 1, answering yes to prompts. On success the source files and the list
        /// file are deleted and the archive length is returned.
        /// </summary>
        public static long ExecuteZipList(string filename, string[] list) {
            string target = Path.ChangeExtension(filename, "txt");
            File.WriteAllLines(target, list, Encoding.Default);
            using (Process p = XCmp.ExecuteSilent(String.Format("a \"{0}\" \"@{1}\" -mx1 -y", filename, target), true))
            {
                if (p.ExitCode != 0)
                {
                    // The files stay in their folder, which DoCompress then keeps.
                    XBcp.Log(String.Format("**** 7zr failed ({0}) on {1} ****\r\n", p.ExitCode, filename));
                    // Exit code 1 marks the whole run as failed, while DoCompress goes on packing
                    // the other folders.
                    Environment.ExitCode = 1;
                    return -1;
                }
            }
            foreach (string s in list)
                File.Delete(s);
            File.Delete(target);
            return new FileInfo(filename).Length;
        }

        /// <summary>
        /// Account key and name for DoUpload, set through SetAzureAccount.
        /// </summary>
        static string akey;
        static string accname;
        /// <summary>
        /// Lets DoUpload clear old automatic backups only on its first call in the process.
        /// </summary>
        static bool autodeleted = false;

        public static void SetAzureAccount(string name, string key)
        {
            akey = key;
            accname = name;
        }

        /// <summary>
        /// Takes ZipFiles in order, one archive per zipsem signal; an archive is deleted locally
        /// only when CopyToStorage reports success, otherwise it stays on disk.
        /// </summary>
        static void UploadAll()
        {
            int next = 0;
            string arcfile="";
            while (true)
            {
                zipsem.Wait();
                lock (ZipFiles)
                {
                   if (next < ZipFiles.Count)
                       arcfile = ZipFiles[next++];
                   else
                       return;
                }
                if (CopyToStorage(arcfile))
                    File.Delete(arcfile);
            }
        }

        /// <summary>
        /// Builds "&lt;archive name&gt;.&lt;yyMMddHHmm&gt;.auto.&lt;ten random capital
        /// letters&gt;.zbcp", e.g. "C:\bk\db1.zbcp" gives "db1.", the minute stamp, ".auto.", the
        /// letters and ".zbcp". The ".auto." part is what DeleteMaskedBlobs later matches.
        /// </summary>
        public static string RandomBUName(string filename)
        {
            Random rand = new Random();
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < 10; i++) s.Append((char)(65 + rand.Next(26)));
            return (String.Format("{0}.{1}.auto.{2}.zbcp", 
                Path.GetFileNameWithoutExtension(filename),
                DateTime.Now.ToString("yyMMddHHmm"), s.ToString()));
        }

        /// <summary>
        /// Returns the minute stamp, a dot, ten random capital letters and then the suffix
        /// unchanged, so the suffix must carry its own dot if one is wanted.
        /// </summary>
        public static string RandomXdtName(string suffix)
        {
            StringBuilder s = new StringBuilder(200);
            s.Append(DateTime.Now.ToString("yyMMddHHmm"));
            s.Append('.');
            Random rand = new Random();
            for (int i = 0; i < 10; i++) s.Append((char)(65 + rand.Next(26)));
            s.Append(suffix);
            return s.ToString();
        }

        /// <summary>
        /// Uploads under blobname and then deletes the local file; a missing file is skipped, so
        /// the companion .log file is optional.
        /// </summary>
        static void SendFile(Microsoft.WindowsAzure.StorageClient.CloudBlobContainer acontainer, string filename, string blobname)
        {
            if (File.Exists(filename))
            {
                Microsoft.WindowsAzure.StorageClient.CloudBlob blob = acontainer.GetBlobReference(blobname);
                blob.UploadFile(filename);
                File.Delete(filename);
            }

        }

        /// <summary>
        /// Connects to the account's blob endpoint and gets the named container; a container
        /// created by this call is set to no public access.
        /// </summary>
        static void DoUpload(string containername, string filename, string dname)
        {
            Microsoft.WindowsAzure.StorageCredentialsAccountAndKey credentials;
            credentials = new Microsoft.WindowsAzure.StorageCredentialsAccountAndKey(accname, akey);
            Microsoft.WindowsAzure.StorageClient.CloudBlobClient cloudblob;
            cloudblob = new Microsoft.WindowsAzure.StorageClient.CloudBlobClient(
                string.Format("https://{0}.blob.core.windows.net", accname), credentials);
            Microsoft.WindowsAzure.StorageClient.CloudBlobContainer container;
            container = cloudblob.GetContainerReference(containername);
            if (container.CreateIfNotExist())
            {
                Microsoft.WindowsAzure.StorageClient.BlobContainerPermissions perms = new Microsoft.WindowsAzure.StorageClient.BlobContainerPermissions();
                perms.PublicAccess = Microsoft.WindowsAzure.StorageClient.BlobContainerPublicAccessType.Off;
                container.SetPermissions(perms);
            }

            // Older automatic backups go before the first upload of a run, so this run's archives all stay.
            if (!autodeleted)
                DeleteMaskedBlobs(container, ".auto.");
            autodeleted = true;

            // The archive goes first, then the .log file with the same base path, under the blob
            // name with "zbcp" replaced by "log".
            SendFile(container, filename, dname);
            SendFile(container, Path.ChangeExtension(filename, "log"), dname.Replace("zbcp", "log"));
        }

        /// <summary>
        /// Deletes every blob in the container whose URI contains mask, ignoring case; the cast
        /// requires the listing to yield blobs, not directories.
        /// </summary>
        static void DeleteMaskedBlobs(Microsoft.WindowsAzure.StorageClient.CloudBlobContainer container, string mask)
        { 
            foreach (Microsoft.WindowsAzure.StorageClient.IListBlobItem blobitem in container.ListBlobs())
            {
                if (blobitem.Uri.ToString().IndexOf(mask, StringComparison.OrdinalIgnoreCase) >= 0)
                    ((Microsoft.WindowsAzure.StorageClient.CloudBlob)blobitem).Delete();
            }
        }

        /// <summary>
        /// Uploads to the "newback" container. Any exception from naming or uploading is caught:
        /// its message is appended to azure.log in the current directory, the exit code becomes 1
        /// and false is returned, so UploadAll keeps the archive.
        /// </summary>
        static bool CopyToStorage(string filename)
        {
            try
            {
                string dname = RandomBUName(filename);
                DoUpload("newback", filename, dname);
                return true;
            }
            catch (Exception e)
            {
                File.AppendAllText("azure.log", "Exception: " + e.Message);
                Environment.ExitCode = 1;
                return false;
            }
        }

     
        /// <summary>
        /// Runs CopyToStorage on a new thread and returns at once; the result is not observed.
        /// </summary>
        static void Upload(string filename) {
            ThreadStart uptoblob = delegate
            {
                CopyToStorage(filename);
            };
            new Thread(uptoblob).Start();
        }

        /// <summary>
        /// Extracts with 7zr's "e" command, which drops stored folder paths and writes every file
        /// straight into directory, overwriting without asking.
        /// </summary>
        public static Process Unzip(string file, string directory, bool wait = true)
        {
            return ExecuteSilent(String.Format("e \"{0}\" \"-o{1}\" -y", file, directory), wait);
        }


    }
}
