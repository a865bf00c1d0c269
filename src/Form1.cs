// Form1: the window shown while a job runs, with the messages of Backup.ShowMsg and the figures of ShowSize.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZBackup
{
    class Form1 : Form
    {
        static Form1 shown;
        TextBox msgs = new TextBox();
        Label sizes = new Label();

        public Form1()
        {
            Text = "ZBackup";
            ClientSize = new Size(640, 400);
            msgs.Multiline = true;
            msgs.ReadOnly = true;
            msgs.ScrollBars = ScrollBars.Vertical;
            msgs.Dock = DockStyle.Fill;
            sizes.Dock = DockStyle.Bottom;
            Controls.Add(msgs);
            Controls.Add(sizes);
            shown = this;
        }

        // Runs a on the window's thread; the job's threads call in here.
        static void Post(Action a)
        {
            Form1 f = shown;
            if (f != null && f.IsHandleCreated)
                f.BeginInvoke(a);
        }

        public static void AddMsg(string s)
        {
            Post(() => shown.msgs.AppendText(s));
        }

        // count > 0: that many files are being packed; else size is the archive's size in bytes.
        public static void ShowSize(long size, int count)
        {
            Post(() => shown.sizes.Text = count > 0 ? string.Format("Packing {0} files", count) : string.Format("Archive {0} KB", size / 1024));
        }

        public static void Finish()
        {
            Post(() => shown.Close());
        }
    }
}
