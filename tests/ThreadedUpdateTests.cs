/*
 * Runs the multi-threaded UpdateFile() as a caller's form does and checks the result on disk and
 * in the controls handed in. RunUpdateFile configures the program and, optionally, puts the
 * controls on a shown form that counts changes raised off its thread. It then starts the download
 * and polls until btnFinish turns enabled, for at most 60 seconds.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using SystemUpdate.Updater;
using Xunit;

namespace SystemUpdate.Tests
{
    [Collection("UpdateServer")]
    public class ThreadedUpdateTests
    {
        private readonly UpdateServerFixture fixture;

        public ThreadedUpdateTests(UpdateServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void UpdateFileWithFiveThreadsFetchesEveryFileAndShowsTheProgress()
        {
            string target = TestFolders.NewFolder();

            DownLoadProgram program = RunUpdateFile(target, 5, true);

            // The eight files are the release minus update.log and AppStart.exe; empty.txt checks
            // that a zero-byte file arrives too.
            string[] files = { "big.bin", "small.txt", "readme.txt", "Plugin.dll", "SystemUpdate.Common.dll", "sub/inner.txt", "sub/readme.txt", "empty.txt" };
            foreach (string name in files)
            {
                fixture.AssertSameFile(name, target);
            }
            // Both sides are sorted, so the order of the lines is not checked; RemoveEmptyEntries
            // drops the empty piece after a trailing newline.
            Assert.Equal(files.Select(name => " --> " + System.IO.Path.GetFileName(name)).OrderBy(line => line), program.fileUpdate.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(line => line));
            Assert.Equal(files.Length, program.lvUpdateList.Items.Count);
            foreach (ListViewItem row in program.lvUpdateList.Items)
            {
                // The third column is expected to read 100% for each file.
                Assert.Equal("100%", row.SubItems[2].Text);
            }
            Assert.Equal("(8/8)", program.lbDownCount.Text);
            Assert.Equal(program.pbDownFile.Maximum, program.pbDownFile.Value);
            Assert.False(System.IO.Directory.Exists(System.IO.Path.Combine(target, "_DownLoad_Temp")));
            // With nothing to replace, no Backup folder is expected.
            Assert.False(System.IO.Directory.Exists(System.IO.Path.Combine(target, "Backup")));
        }

        [Fact]
        public void UpdateFileWithTwoThreadsKeepsExistingDllsAndWaitsForEachFile()
        {
            string target = TestFolders.NewFolder();
            byte[] old = TestFolders.Content(20, 99);
            TestFolders.Write(target, "Plugin.dll", old);
            TestFolders.Write(target, "readme.txt", old);

            DownLoadProgram program = RunUpdateFile(target, 2, false);

            // The existing Plugin.dll is expected to stay, so seven files are counted, not eight;
            // the existing readme.txt is replaced.
            Assert.Equal(old, System.IO.File.ReadAllBytes(System.IO.Path.Combine(target, "Plugin.dll")));
            foreach (string name in new[] { "big.bin", "small.txt", "readme.txt", "SystemUpdate.Common.dll", "sub/inner.txt" })
            {
                fixture.AssertSameFile(name, target);
            }
            Assert.Equal("(7/7)", program.lbDownCount.Text);
            Assert.Equal(program.pbDownFile.Maximum, program.pbDownFile.Value);
            // No Backup folder is expected here either, although readme.txt was replaced with
            // BlnBack set.
            Assert.False(System.IO.Directory.Exists(System.IO.Path.Combine(target, "Backup")));
        }

        // Hands in a ListView and a ProgressBar as a caller's form does, starts UpdateFile() and waits for btnFinish.
        // On a form, this thread shows the controls and handles their messages while it waits; the count and
        // btnFinish must then change on it.
        private DownLoadProgram RunUpdateFile(string target, int threads, bool onForm)
        {
            DownLoadProgram program = new DownLoadProgram(UpdateServerFixture.Url, "update.log");
            program.SourcePath = fixture.NewestFolder;
            program.TargePath = target;
            program.BackUpPath = "Backup";
            program.BlnBack = true;
            program.ThreadNum = threads;
            program.lvUpdateList = new ListView();
            program.lvUpdateList.View = View.Details;
            program.lvUpdateList.Columns.Add("file");
            program.lvUpdateList.Columns.Add("size");
            program.lvUpdateList.Columns.Add("progress");
            program.pbDownFile = new ProgressBar();
            // Disabled at start so that its turning enabled can mark the end for the loop below.
            program.btnFinish.Enabled = false;
            int changesOffThread = 0;
            if (onForm)
            {
                Form form = new Form();
                form.Controls.AddRange(new Control[] { program.lvUpdateList, program.pbDownFile, program.lbDownCount, program.btnFinish });
                form.Show();
                // InvokeRequired is true when the change is raised on a thread other than the
                // form's; each such change is counted, and the count must stay 0.
                EventHandler changed = (sender, e) => changesOffThread += form.InvokeRequired ? 1 : 0;
                program.lbDownCount.TextChanged += changed;
                program.btnFinish.EnabledChanged += changed;
            }

            // The loop below waits for btnFinish, so the test does not rely on UpdateFile() having
            // finished when it returns.
            program.UpdateFile();
            Stopwatch watch = Stopwatch.StartNew();
            while (!program.btnFinish.Enabled && watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                // DoEvents handles this thread's pending messages, so work queued to the form's
                // thread can run while the test waits.
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(program.btnFinish.Enabled);
            Assert.Equal(0, changesOffThread);
            return program;
        }
    }
}
