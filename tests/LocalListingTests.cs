/*
 * Builds a small local tree and checks that DownLoadProgram.GetDirectoryContents lists it keyed by
 * full path, with one Resource per entry carrying name, path, folder flag and size.
 */
using System.Collections;
using SystemUpdate.Common;
using SystemUpdate.Updater;
using Xunit;

namespace SystemUpdate.Tests
{
    public class LocalListingTests
    {
        [Fact]
        public void GetDirectoryContentsListsFilesAndFoldersAndGoesDeepOnlyWhenAsked()
        {
            string folder = TestFolders.NewFolder();
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, "a.txt"), new byte[3]);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, "b.dll"), new byte[10]);
            string sub = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(folder, "sub")).FullName;
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(sub, "c.txt"), new byte[7]);
            DownLoadProgram program = new DownLoadProgram("tcp://localhost:1/", "update.log");

            SortedList shallow = program.GetDirectoryContents(folder, false);
            SortedList deep = program.GetDirectoryContents(folder, true);

            // Shallow gives a.txt, b.dll and the sub folder, whose size is expected to be 0; c.txt
            // inside sub is not listed.
            Assert.Equal(3, shallow.Count);
            AssertEntry(shallow, System.IO.Path.Combine(folder, "a.txt"), "a.txt", false, 3);
            AssertEntry(shallow, System.IO.Path.Combine(folder, "b.dll"), "b.dll", false, 10);
            AssertEntry(shallow, sub, "sub", true, 0);
            // Deep adds only c.txt, giving 4 entries, and c.txt is keyed by its own full path
            // under sub.
            Assert.Equal(4, deep.Count);
            AssertEntry(deep, System.IO.Path.Combine(sub, "c.txt"), "c.txt", false, 7);
        }

        private static void AssertEntry(SortedList list, string path, string name, bool isFolder, long size)
        {
            // The SortedList indexer gives null for a missing key, so NotNull reports an absent
            // entry before the field checks.
            Resource r = (Resource)list[path];
            Assert.NotNull(r);
            Assert.Equal(name, r.Name);
            Assert.Equal(path, r.Url);
            Assert.Equal(isFolder, r.IsFolder);
            Assert.Equal(size, r.Size);
        }
    }
}
