/*
 * Checks that the older DownLoadProgram_BAK, built from the release folder and a target, reports
 * the newest release and copies it, leaving out SystemUpdate.Common.dll as well as update.log and
 * AppStart.exe.
 */
using SystemUpdate.Updater;
using Xunit;

namespace SystemUpdate.Tests
{
    [Collection("UpdateServer")]
    public class OlderTwinTests
    {
        private readonly UpdateServerFixture fixture;

        public OlderTwinTests(UpdateServerFixture fixture)
        {
            this.fixture = fixture;
        }

        // DownLoadProgram_BAK finds the server through the IpList.xml shipped beside the Updater.
        [Fact]
        public void CheckNeedUpdateAndCopyDirectoryReachTheServerThatIpListNames()
        {
            string target = TestFolders.NewFolder();
            DownLoadProgram_BAK program = new DownLoadProgram_BAK(fixture.NewestFolder, target);
            string updateUrl = "";
            string serverVersion = "";

            Assert.True(program.CheckNeedUpdate("1.0.0.0", ref updateUrl, ref serverVersion, UpdateServerFixture.Product));
            Assert.Equal("1.2.0.0", serverVersion);
            Assert.Equal(fixture.NewestFolder, updateUrl);
            // The newest release holds ten files, and ten is the expected count even though three
            // of them are expected not to arrive.
            Assert.Equal(10, program.CopyDirectory());

            foreach (string name in new[] { "big.bin", "small.txt", "readme.txt", "Plugin.dll", "sub/inner.txt" })
            {
                fixture.AssertSameFile(name, target);
            }
            // Unlike DownLoadProgram in ServerJobsTests, this twin is expected not to copy
            // SystemUpdate.Common.dll.
            foreach (string name in new[] { "SystemUpdate.Common.dll", "update.log", "AppStart.exe" })
            {
                Assert.False(System.IO.File.Exists(System.IO.Path.Combine(target, name)));
            }
        }
    }
}
