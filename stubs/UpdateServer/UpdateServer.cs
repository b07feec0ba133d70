// Stand-in for the update server: the real one is another program that is not in this repository.
// It serves IUpdateServer over .NET Remoting from a releases folder laid out as
// <releasesFolder>/<pudgk>/<version>/... (one folder per product key, one per released version).
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using SystemUpdate.Common;

namespace SystemUpdate.Stubs
{
    public class UpdateServer : MarshalByRefObject, IUpdateServer
    {
        public static string ReleasesFolder { get; set; }

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: UpdateServer.exe <port> <releasesFolder>");
                return 1;
            }
            int port = int.Parse(args[0]);
            ReleasesFolder = System.IO.Path.GetFullPath(args[1]);
            Hashtable props = new Hashtable();
            props["port"] = port;
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
            ChannelServices.RegisterChannel(new TcpChannel(props, new BinaryClientFormatterSinkProvider(), serverProvider), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(UpdateServer), "UpdateServer", WellKnownObjectMode.Singleton);
            Console.WriteLine("tcp://localhost:" + port + "/UpdateServer serves " + ReleasesFolder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public DataTable GetServerVersions(string pudgk)
        {
            DataTable table = new DataTable("Versions");
            table.Columns.Add("Version", typeof(string));
            table.Columns.Add("Url", typeof(string));
            foreach (string folder in VersionFolders(pudgk))
            {
                table.Rows.Add(System.IO.Path.GetFileName(folder), folder);
            }
            return table;
        }

        public bool CheckForUpdate(string clientVersion, ref string updateUrl, ref string serverVersion, string pudgk)
        {
            string newest = NewestFolder(pudgk);
            if (newest == null)
            {
                return false;
            }
            updateUrl = newest;
            serverVersion = System.IO.Path.GetFileName(newest);
            return new Version(serverVersion) > new Version(clientVersion);
        }

        public bool CheckForUpdate(string clientVersion, ref string updateUrl, ref string serverVersion, string pudgk, string AssemName)
        {
            string newest = NewestFolder(pudgk);
            if (newest == null)
            {
                return false;
            }
            updateUrl = newest;
            serverVersion = AssemblyName.GetAssemblyName(System.IO.Path.Combine(newest, AssemName)).Version.ToString();
            return new Version(serverVersion) > new Version(clientVersion);
        }

        public SortedList GetDirectoryContents(string url, bool deep)
        {
            SortedList list = new SortedList();
            System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(url);
            foreach (System.IO.FileSystemInfo entry in dir.GetFileSystemInfos())
            {
                Resource r = new Resource();
                r.Name = entry.Name;
                r.Url = entry.FullName;
                r.IsFolder = entry is System.IO.DirectoryInfo;
                r.Size = r.IsFolder ? 0 : ((System.IO.FileInfo)entry).Length;
                r.LastModified = entry.LastWriteTime;
                list.Add(entry.FullName, r);
                if (deep && r.IsFolder)
                {
                    foreach (DictionaryEntry de in GetDirectoryContents(entry.FullName, true))
                    {
                        list.Add(de.Key, de.Value);
                    }
                }
            }
            return list;
        }

        public byte[] LoadFile(string filename, long index, int count, ref int rCount)
        {
            using (System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                byte[] buffer = new byte[Math.Max(0, Math.Min(count, fs.Length - index))];
                fs.Seek(index, System.IO.SeekOrigin.Begin);
                rCount = fs.Read(buffer, 0, buffer.Length);
                return buffer;
            }
        }

        public System.IO.Stream LoadFile(string filename, ref long index)
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(filename));
            index = ms.Length;
            return ms;
        }

        // The folders of a product whose names are versions, oldest first.
        private static string[] VersionFolders(string pudgk)
        {
            ArrayList folders = new ArrayList();
            string productFolder = System.IO.Path.Combine(ReleasesFolder, pudgk);
            if (System.IO.Directory.Exists(productFolder))
            {
                foreach (string folder in System.IO.Directory.GetDirectories(productFolder))
                {
                    Version version;
                    if (Version.TryParse(System.IO.Path.GetFileName(folder), out version))
                    {
                        folders.Add(folder);
                    }
                }
            }
            string[] result = (string[])folders.ToArray(typeof(string));
            Array.Sort(result, (a, b) => Version.Parse(System.IO.Path.GetFileName(a)).CompareTo(Version.Parse(System.IO.Path.GetFileName(b))));
            return result;
        }

        private static string NewestFolder(string pudgk)
        {
            string[] folders = VersionFolders(pudgk);
            return folders.Length == 0 ? null : folders[folders.Length - 1];
        }
    }
}
