/*
 * Hands out fresh folders under one temp root unique to the test run and writes reproducible test
 * bytes into them. The root and everything beneath it is deleted recursively when the app domain
 * unloads or the process exits.
 */
using System;

namespace SystemUpdate.Tests
{
    internal static class TestFolders
    {
        private static readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SystemUpdateTests-" + Guid.NewGuid().ToString("N"));

        static TestFolders()
        {
            // Both events use this handler, so the existence check keeps a second call from
            // failing on a root that is already deleted.
            EventHandler removeRoot = (sender, e) =>
            {
                if (System.IO.Directory.Exists(Root))
                {
                    System.IO.Directory.Delete(Root, true);
                }
            };
            AppDomain.CurrentDomain.DomainUnload += removeRoot;
            AppDomain.CurrentDomain.ProcessExit += removeRoot;
        }

        // A new empty folder, removed with all the others when the tests end.
        public static string NewFolder()
        {
            return System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Root, System.IO.Path.GetRandomFileName())).FullName;
        }

        // Bytes that differ from file to file and from position to position.
        public static byte[] Content(int length, int seed)
        {
            byte[] bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                // Example with seed 2: 2, 33, 64 and so on; at i = 251 the i / 251 term adds 1,
                // giving 7784, stored as 104 after the byte cast.
                bytes[i] = (byte)(i * 31 + seed + i / 251);
            }
            return bytes;
        }

        public static void Write(string folder, string relativePath, byte[] bytes)
        {
            string path = System.IO.Path.Combine(folder, relativePath);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, bytes);
        }
    }
}
