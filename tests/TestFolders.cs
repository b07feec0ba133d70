namespace SystemUpdate.Tests
{
    internal static class TestFolders
    {
        // A new empty folder under the system's temporary folder.
        public static string NewFolder()
        {
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SystemUpdateTests", System.IO.Path.GetRandomFileName());
            return System.IO.Directory.CreateDirectory(path).FullName;
        }
    }
}
