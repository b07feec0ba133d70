/*
 * Checks the update server for a newer release of a product and prints what the server holds. When
 * the client is behind, it downloads that release into a folder through a window. The updateUrl
 * from the check becomes SourcePath, and the form from CreateForm presses btnStart once it is
 * shown, which calls UpdateFile(). The form closes when btnFinish turns enabled; only then does
 * Application.Run return, and the results left in the controls and in fileUpdate are printed.
 */
using System;
using System.Data;
using System.Windows.Forms;
using SystemUpdate.Updater;

namespace SystemUpdate.Example
{
    // Plays the library's caller: asks the update server for a newer version and, when there is one, fetches it
    // into a folder with DownLoadProgram.UpdateFile() while a small form shows the progress.
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Four arguments are required and a fifth, the thread count, is optional; any other
            // count prints the usage and returns 1.
            if (args.Length < 4 || args.Length > 5)
            {
                Console.Error.WriteLine("usage: UpdaterExample.exe <serverUrl> <pudgk> <clientVersion> <targetFolder> [threads]");
                return 1;
            }
            DownLoadProgram program = new DownLoadProgram(args[0], "update.log");
            string updateUrl = "";
            string serverVersion = "";
            // updateUrl and serverVersion are filled by the call and are printed even when no
            // update is needed.
            bool needUpdate = program.CheckNeedUpdate(args[2], ref updateUrl, ref serverVersion, args[1]);
            Console.WriteLine("update needed: " + needUpdate);
            Console.WriteLine("server version: " + serverVersion);
            Console.WriteLine("update url: " + updateUrl);
            foreach (DataRow row in program.GetServerVersions(args[1]).Rows)
            {
                Console.WriteLine("server has version " + row[0]);
            }
            if (!needUpdate)
            {
                Console.WriteLine("no update: version " + args[2] + " is up to date");
                return 0;
            }

            // The location reported by the check is what gets downloaded.
            program.SourcePath = updateUrl;
            program.TargePath = args[3];
            // A relative backup folder; the tests find it under the target folder.
            program.BackUpPath = "Backup";
            program.BlnBack = true;
            if (args.Length == 5)
            {
                // int.Parse throws on a non-numeric fifth argument, ending the program without the
                // usage message.
                program.ThreadNum = int.Parse(args[4]);
            }
            Application.Run(CreateForm(program));

            Console.WriteLine("files fetched " + program.lbDownCount.Text);
            foreach (ListViewItem item in program.lvUpdateList.Items)
            {
                Console.WriteLine(item.SubItems[0].Text + "\t" + item.SubItems[1].Text + "\t" + item.SubItems[2].Text);
            }
            Console.WriteLine("fileUpdate:" + program.fileUpdate);
            return 0;
        }

        // The caller's form: its ListView and ProgressBar are handed in, the library's buttons and label are put on it.
        private static Form CreateForm(DownLoadProgram program)
        {
            Form form = new Form();
            form.Text = "SystemUpdate";
            form.Width = 560;
            form.Height = 360;

            program.lvUpdateList = new ListView();
            program.lvUpdateList.View = View.Details;
            program.lvUpdateList.Dock = DockStyle.Fill;
            program.lvUpdateList.Columns.Add("File", 260);
            program.lvUpdateList.Columns.Add("Size", 120);
            program.lvUpdateList.Columns.Add("Progress", 120);
            program.pbDownFile = new ProgressBar();
            program.pbDownFile.Dock = DockStyle.Bottom;

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 36;
            program.btnStart.Text = "Start";
            program.btnFinish.Text = "Finish";
            // Starting disabled matters: the handler below treats btnFinish becoming enabled as
            // the end of the download.
            program.btnFinish.Enabled = false;
            program.lbDownCount.AutoSize = true;
            buttons.Controls.Add(program.btnStart);
            buttons.Controls.Add(program.btnFinish);
            buttons.Controls.Add(program.lbDownCount);

            form.Controls.Add(program.lvUpdateList);
            form.Controls.Add(program.pbDownFile);
            form.Controls.Add(buttons);

            program.btnStart.Click += (sender, e) => program.UpdateFile();
            // UpdateFile() enables btnFinish when every file is fetched.
            program.btnFinish.EnabledChanged += (sender, e) =>
            {
                if (program.btnFinish.Enabled)
                {
                    // BeginInvoke queues the close on the form's thread instead of closing inside
                    // the EnabledChanged handler itself.
                    form.BeginInvoke((MethodInvoker)form.Close);
                }
            };
            // Pressing Start on Shown begins the download once the window is up, so the run needs
            // no user input.
            form.Shown += (sender, e) => program.btnStart.PerformClick();
            return form;
        }
    }
}
