/*
 * Builds a releases tree under a test folder, registers a client-side callback channel and
 * launches UpdateServer.exe from the test output folder, through mono when running on Mono. The
 * constructor blocks on the server's first output line, which the server prints only after
 * registering its channel and service. Tests therefore never start before the server listens. One
 * instance serves every class in the UpdateServer collection, Dispose stops the process, and
 * parallel test runs are turned off for the whole assembly.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SystemUpdate.Tests
{
    // Starts the update server stand-in (stubs/UpdateServer) as its own program on a releases folder made here:
    // product "demo" with versions 1.0.0.0 and 1.2.0.0, and product "bad" whose release holds a file named "...".
    public class UpdateServerFixture : IDisposable
    {
        // The port that the shipped IpList.xml names.
        public const int Port = 8085;
        /// <summary>
        /// Must name the same port as Port.
        /// </summary>
        public const string Url = "tcp://localhost:8085/";
        public const string Product = "demo";

        private readonly Process server;

        public UpdateServerFixture()
        {
            string releasesFolder = TestFolders.NewFolder();
            TestFolders.Write(releasesFolder, "demo/1.0.0.0/readme.txt", TestFolders.Content(10, 1));
            NewestFolder = System.IO.Path.Combine(releasesFolder, "demo", "1.2.0.0");
            // big.bin, at 300001 bytes, is by far the largest release file.
            TestFolders.Write(NewestFolder, "big.bin", TestFolders.Content(300001, 2));
            TestFolders.Write(NewestFolder, "small.txt", TestFolders.Content(3, 3));
            TestFolders.Write(NewestFolder, "readme.txt", TestFolders.Content(5000, 4));
            TestFolders.Write(NewestFolder, "Plugin.dll", TestFolders.Content(2000, 5));
            // update.log and AppStart.exe are the files the tests expect copies to leave out.
            TestFolders.Write(NewestFolder, "update.log", TestFolders.Content(50, 6));
            TestFolders.Write(NewestFolder, "AppStart.exe", TestFolders.Content(60, 7));
            TestFolders.Write(NewestFolder, "sub/inner.txt", TestFolders.Content(700, 8));
            TestFolders.Write(NewestFolder, "sub/readme.txt", TestFolders.Content(800, 11));
            TestFolders.Write(NewestFolder, "empty.txt", new byte[0]);
            // The real Common assembly is copied so that the assembly-name version check has a
            // loadable DLL with a genuine version.
            System.IO.File.Copy(typeof(SystemUpdate.Common.Resource).Assembly.Location, System.IO.Path.Combine(NewestFolder, "SystemUpdate.Common.dll"));
            BadFolder = System.IO.Path.Combine(releasesFolder, "bad", "1.0.0.0");
            TestFolders.Write(BadFolder, "...", TestFolders.Content(10, 9));
            TestFolders.Write(BadFolder, "ok.txt", TestFolders.Content(10, 10));

            // A Remoting client that passes objects to the server (the FileStream of UpdateFile(remotingFile,
            // descFile)) listens on a channel of its own, so that the server can call back into them.
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
            Hashtable props = new Hashtable();
            // Port 0 lets the channel pick a free port.
            props["port"] = 0;
            props["name"] = "callbacks";
            ChannelServices.RegisterChannel(new TcpChannel(props, new BinaryClientFormatterSinkProvider(), serverProvider), false);

            string exe = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateServer.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            ProcessStartInfo start = new ProcessStartInfo(mono ? "mono" : exe);
            start.Arguments = (mono ? "\"" + exe + "\" " : "") + Port + " \"" + releasesFolder + "\"";
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            server = Process.Start(start);
            // If the server dies without printing, ReadLine returns null once its output closes,
            // and the check below reports that together with stderr.
            string line = server.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("tcp://localhost:" + Port))
            {
                // Stops a server that is still running before the error is thrown.
                Dispose();
                throw new InvalidOperationException("the update server stand-in did not start: " + line + server.StandardError.ReadToEnd());
            }
        }

        public string NewestFolder { get; private set; }
        public string BadFolder { get; private set; }

        // The file at relativePath in target is byte-equal to the newest release's.
        public void AssertSameFile(string relativePath, string target)
        {
            Assert.Equal(System.IO.File.ReadAllBytes(System.IO.Path.Combine(NewestFolder, relativePath)), System.IO.File.ReadAllBytes(System.IO.Path.Combine(target, relativePath)));
        }

        public void Dispose()
        {
            // Kills only while the process is still running; WaitForExit then makes sure it is
            // gone before Dispose returns.
            if (!server.HasExited)
            {
                server.Kill();
            }
            server.WaitForExit();
        }
    }

    /// <summary>
    /// Binds the fixture to the collection name the test classes use, so one server process serves
    /// all of them.
    /// </summary>
    [CollectionDefinition("UpdateServer")]
    public class UpdateServerCollection : ICollectionFixture<UpdateServerFixture>
    {
    }
}
