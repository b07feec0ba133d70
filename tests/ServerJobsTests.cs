/*
 * Drives DownLoadProgram against the update server the fixture runs. It covers version checks in
 * both overloads, the version list, CopyDirectory with its exclusions, fileLists and backups, a
 * single-file download and a release holding an invalid file name. Copies are compared byte for
 * byte with the fixture's newest release, and each test writes into its own new temp folder.
 */
using System;
using System.Data;
using SystemUpdate.Updater;
using Xunit;

namespace SystemUpdate.Tests
{
    [Collection("UpdateServer")]
    public class ServerJobsTests
    {
        private readonly UpdateServerFixture fixture;

        public ServerJobsTests(UpdateServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void CheckNeedUpdateFindsTheNewestVersionInBothForms()
        {
            DownLoadProgram program = new DownLoadProgram(UpdateServerFixture.Url, "update.log");
            string updateUrl = "";
            string serverVersion = "";

            Assert.True(program.CheckNeedUpdate("1.0.0.0", ref updateUrl, ref serverVersion, UpdateServerFixture.Product));
            Assert.Equal("1.2.0.0", serverVersion);
            Assert.Equal(fixture.NewestFolder, updateUrl);
            Assert.False(program.CheckNeedUpdate("1.2.0.0", ref updateUrl, ref serverVersion, UpdateServerFixture.Product));

            string assemblyVersion = typeof(SystemUpdate.Common.Resource).Assembly.GetName().Version.ToString();
            // Cleared so that the next assertion proves the second overload set updateUrl itself
            // rather than keeping the first call's value.
            updateUrl = "";
            Assert.True(program.CheckNeedUpdate("0.9.0.0", ref updateUrl, ref serverVersion, UpdateServerFixture.Product, "SystemUpdate.Common.dll"));
            Assert.Equal(assemblyVersion, serverVersion);
            Assert.Equal(fixture.NewestFolder, updateUrl);
            Assert.False(program.CheckNeedUpdate(assemblyVersion, ref updateUrl, ref serverVersion, UpdateServerFixture.Product, "SystemUpdate.Common.dll"));
        }

        [Fact]
        public void GetServerVersionsListsEveryVersion()
        {
            DataTable versions = new DownLoadProgram(UpdateServerFixture.Url, "update.log").GetServerVersions(UpdateServerFixture.Product);

            // The server sorts version folders oldest first, so the rows are expected in that
            // order.
            Assert.Equal(new[] { "1.0.0.0", "1.2.0.0" }, new[] { (string)versions.Rows[0]["Version"], (string)versions.Rows[1]["Version"] });
        }

        [Fact]
        public void CopyDirectoryCopiesTheReleaseButTheExceptionsIntoANewFolder()
        {
            // The app folder does not exist beforehand; CopyDirectory is expected to create it.
            string target = System.IO.Path.Combine(TestFolders.NewFolder(), "app");
            DownLoadProgram program = new DownLoadProgram(UpdateServerFixture.Url, "update.log");
            program.SourcePath = fixture.NewestFolder;
            program.TargePath = target;

            int count = program.CopyDirectory();

            // Ten is the number of files in the release, update.log and AppStart.exe included,
            // although those two are expected to stay behind.
            Assert.Equal(10, count);
            foreach (string name in new[] { "big.bin", "small.txt", "readme.txt", "Plugin.dll", "SystemUpdate.Common.dll", "sub/inner.txt" })
            {
                fixture.AssertSameFile(name, target);
                // fileUpdate is checked only for containing each bare file name.
                Assert.Contains(System.IO.Path.GetFileName(name), program.fileUpdate);
            }
            Assert.False(System.IO.File.Exists(System.IO.Path.Combine(target, "update.log")));
            Assert.False(System.IO.File.Exists(System.IO.Path.Combine(target, "AppStart.exe")));
        }

        [Fact]
        public void CopyDirectoryKeepsExistingDllsOutsideFileListsAndBacksUpReplacedFiles()
        {
            string target = TestFolders.NewFolder();
            byte[] old = TestFolders.Content(20, 99);
            foreach (string name in new[] { "readme.txt", "Plugin.dll", "SystemUpdate.Common.dll", "sub/inner.txt" })
            {
                TestFolders.Write(target, name, old);
            }
            DownLoadProgram program = new DownLoadProgram(UpdateServerFixture.Url, "update.log");
            program.SourcePath = fixture.NewestFolder;
            program.TargePath = target;
            program.BackUpPath = "Backup";
            program.BlnBack = true;
            // Only Plugin.dll is listed, so the existing SystemUpdate.Common.dll is expected to
            // stay as it is with no backup, while the listed DLL is replaced.
            program.fileLists = "Plugin.dll";

            program.CopyDirectory();

            Assert.Equal(old, System.IO.File.ReadAllBytes(System.IO.Path.Combine(target, "SystemUpdate.Common.dll")));
            fixture.AssertSameFile("readme.txt", target);
            fixture.AssertSameFile("Plugin.dll", target);
            fixture.AssertSameFile("sub/inner.txt", target);
            Assert.Equal(old, System.IO.File.ReadAllBytes(System.IO.Path.Combine(target, "Backup", "readme.txt")));
            Assert.Equal(old, System.IO.File.ReadAllBytes(System.IO.Path.Combine(target, "Backup", "Plugin.dll")));
            Assert.Equal(old, System.IO.File.ReadAllBytes(System.IO.Path.Combine(target, "Backup", "sub", "inner.txt")));
            Assert.False(System.IO.File.Exists(System.IO.Path.Combine(target, "Backup", "SystemUpdate.Common.dll")));
        }

        // A backup left in Backup/sub by an earlier run makes the backup of sub/readme.txt fail: the installed
        // sub/readme.txt stays, and so does the backup just made of readme.txt; in both twins.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CopyDirectoryKeepsTheInstalledFileAndOtherBackupsWhenABackupFails(bool olderTwin)
        {
            string target = TestFolders.NewFolder();
            byte[] old = TestFolders.Content(20, 99);
            TestFolders.Write(target, "readme.txt", old);
            TestFolders.Write(target, "sub/readme.txt", old);
            // Seed 98 makes this earlier backup differ from the old content written with seed 99.
            TestFolders.Write(target, "Backup/sub/readme.txt", TestFolders.Content(20, 98));
            // Holding CopyDirectory as a Func lets the same failure and the same assertions run
            // for both twins.
            Func<int> copyDirectory;
            if (olderTwin)
            {
                // The older twin takes the release folder and the target in its constructor
                // instead of SourcePath and TargePath.
                DownLoadProgram_BAK twin = new DownLoadProgram_BAK(fixture.NewestFolder, target);
                twin.BackUpPath = "Backup";
                twin.BlnBack = true;
                copyDirectory = twin.CopyDirectory;
            }
            else
            {
                DownLoadProgram program = new DownLoadProgram(UpdateServerFixture.Url, "update.log");
                program.SourcePath = fixture.NewestFolder;
                program.TargePath = target;
                program.BackUpPath = "Backup";
                program.BlnBack = true;
                copyDirectory = program.CopyDirectory;
            }

            Assert.Throws<System.IO.IOException>(() => copyDirectory());

            Assert.Equal(old, System.IO.File.ReadAllBytes(System.IO.Path.Combine(target, "sub", "readme.txt")));
            Assert.Equal(old, System.IO.File.ReadAllBytes(System.IO.Path.Combine(target, "Backup", "readme.txt")));
        }

        [Fact]
        public void UpdateFileDownloadsOneFileWhole()
        {
            string descFile = System.IO.Path.Combine(TestFolders.NewFolder(), "big.bin");

            // Fetches big.bin, at 300001 bytes the largest release file, straight to descFile
            // through the two-path UpdateFile overload.
            new DownLoadProgram(UpdateServerFixture.Url, "update.log").UpdateFile(System.IO.Path.Combine(fixture.NewestFolder, "big.bin"), descFile);

            Assert.Equal(System.IO.File.ReadAllBytes(System.IO.Path.Combine(fixture.NewestFolder, "big.bin")), System.IO.File.ReadAllBytes(descFile));
        }

        [Fact]
        public void CopyDirectoryRefusesAnEntryThatIsNotAPlainFileName()
        {
            string parent = TestFolders.NewFolder();
            DownLoadProgram program = new DownLoadProgram(UpdateServerFixture.Url, "update.log");
            // The bad release holds a file named ... next to ok.txt.
            program.SourcePath = fixture.BadFolder;
            program.TargePath = System.IO.Path.Combine(parent, "app");

            Exception error = Assert.Throws<Exception>(() => program.CopyDirectory());

            // The exact message text is asserted, so rewording it breaks this test.
            Assert.Equal("文件:...名称无效!升级失败!", error.Message);
            // The parent must hold only the new app folder, and app must be empty: ok.txt was not
            // copied either, and nothing was written beside the target.
            Assert.Equal(new[] { program.TargePath }, System.IO.Directory.GetFileSystemEntries(parent));
            Assert.Empty(System.IO.Directory.GetFileSystemEntries(program.TargePath));
        }
    }
}
