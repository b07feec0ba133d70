/*
 * Downloads a folder tree from a remote update service into a local target folder, optionally
 * backing up each local file before it is replaced. The service proxy comes from .NET Remoting, at
 * an address read once from IpList.xml. CopyDirectory asks the server for one folder's listing,
 * drops unsafe entry names, recurses into subfolders and hands each file to UpdateFile. UpdateFile
 * filters the file, calls BackUpFile to back up and delete the existing copy, then pulls the file
 * in chunks and logs its name in fileUpdate. fileCount grows across all CopyDirectory calls and is
 * never reset in this class, and TargePath, BackUpPath and BlnBack must be set before a backed-up
 * download starts.
 */
using System;
using System.Data;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using SystemUpdate.Common;

namespace SystemUpdate.Updater
{
    /// <summary>
    /// 升级程序类 
    /// </summary>
    public class DownLoadProgram_BAK
    {
        //每次下载读取的字节数
        private const int READ_COUNT = 104800;
        /// <summary>
        /// Set to the server-reported size of each file just before UpdateFile is called, and
        /// readable through CurrentDownloadFileSize.
        /// </summary>
        private long currentFileSize;   //当前下载文件大小
        /// <summary>
        /// Shared by all instances and filled on first read of URL; it stays empty, and the XML is
        /// read again on the next access, when no ServerUrl element is marked as used.
        /// </summary>
        private static string _Url = "";
        private int fileCount;         //下载文件计数
        private SortedList directoryList; //目录列表 
        private int fileTotal;		  //下载文件总数
        /// <summary>
        /// UpdateFile tests this with string Contains, so it is a substring match: if it holds
        /// "Main.exe", a file named "in.exe" also matches.
        /// </summary>
        public string fileLists = "";	  
        /// <summary>
        /// Collects the name of each file fully downloaded; only the parameterless CopyDirectory
        /// resets it, to "\n".
        /// </summary>
        public string fileUpdate="";
        //更新服务
        private IUpdateServer server;
        private string sourcePath;     //源文件路径
        private string targePath;       //目标文件路径
        private int _returnValue;      //返回值
        /// <summary>
        /// Combined with TargePath, so a relative name puts the backup folder inside the target
        /// folder.
        /// </summary>
        private string backupPath;//下载时要备份的路径
        private bool blnBack = false;//下载时是否需要备份
        //构造函数
        public DownLoadProgram_BAK()
        {
            Type type = typeof(IUpdateServer);
            // The object URI is the interface name without its first letter, "IUpdateServer"
            // becoming "UpdateServer", appended to the configured URL; reading URL here means a
            // missing IpList.xml makes the constructor throw.
            server = (IUpdateServer)Activator.GetObject(type, URL + type.Name.Substring(1));
        }

        //构造函数
        public DownLoadProgram_BAK(string _sourcePath, string _targePath)
        {
            // These paths are the source and target that the parameterless CopyDirectory uses.
            sourcePath = _sourcePath;
            targePath = _targePath;
            Type type = typeof(IUpdateServer);
            server = (IUpdateServer)Activator.GetObject(type, URL + type.Name.Substring(1));


        }


        //得到服务url
        public static string URL
        {
            get
            {
                if (_Url == "")
                {
                    // IpList.xml is looked up next to the application, not in the current working
                    // directory.
                    string path = System.AppDomain.CurrentDomain.BaseDirectory;
                    path = Path.Combine(path, "IpList.xml");
                    XmlDocument doc = new XmlDocument();
                    doc.Load(path);
                    XmlNodeList list = doc.GetElementsByTagName("ServerUrl");
                    for (int i = 0; i < list.Count; i++)
                    {
                        // Elements are checked in document order and the first whose IsUsed is "1"
                        // wins; an earlier element without an IsUsed attribute makes the indexer
                        // return null and the read throws.
                        if (list.Item(i).Attributes["IsUsed"].InnerXml == "1")
                        {
                            _Url = list.Item(i).InnerXml;
                            break;
                        }
                    }
                }
                return _Url;
            }
        }

        //检测更新  返回值updateUrl为最高版本号下载地址
        public bool CheckNeedUpdate(string clientVersion, ref string updateUrl, ref string serverVersion,string pudgk)
        {
            // Passes straight through to the server, which fills updateUrl and serverVersion
            // through the ref parameters.
            return server.CheckForUpdate(clientVersion, ref updateUrl, ref serverVersion,pudgk);

        }
        //获取服务端版本号
        public DataTable GetServerVersions(string pudgk)
        {
            return this.server.GetServerVersions(pudgk);
        }

        //名称只能是单个文件或目录名,不能指向目标目录之外
        private static bool IsPlainEntryName(string name)
        {
            // Empty and whitespace names and the "." and ".." references are refused, because
            // joined to targetPath they would point at the folder itself or its parent.
            if (string.IsNullOrEmpty(name) || name.Trim() == "" || name == "." || name == "..")
            {
                return false;
            }
            // On Windows the invalid-name set includes both slashes, so "..\\x.dll" or
            // "sub\\a.dll" is refused while "a.dll" passes.
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Recursive worker: each call fetches one server folder with deep set to false and
        /// descends itself into subfolders.
        /// </summary>
        public int CopyDirectory(string sourePath, string targetPath)
        {
            // Each call, including recursive ones, overwrites DirectoryList; the foreach below
            // reads the property once when it starts, so a nested call does not disturb the outer
            // loop.
            DirectoryList = server.GetDirectoryContents(sourePath, false); 
            // Only the last character is examined: "C:\\App" becomes "C:\\App\\", while
            // "C:\\App\\" stays as it is.
            targetPath = targetPath.LastIndexOf("\\", targetPath.Length - 1, 1) > 0 ? targetPath : targetPath + "\\";

            foreach (DictionaryEntry de in DirectoryList)
            {
                Resource resource = (Resource)de.Value;
                if (!IsPlainEntryName(resource.Name))
                {
                    continue;
                }
                // The local folder is created only once a valid entry exists, so an empty remote
                // folder leaves no local folder.
                if (!Directory.Exists(targetPath))
                {
                    Directory.CreateDirectory(targetPath);
                }
                if (!resource.IsFolder)
                {
                    // Counted before UpdateFile runs, so files that UpdateFile then skips are
                    // counted too.
                    this.fileCount++;
                    string fileURL = targetPath + resource.Name;
                    // Both branches record the size and call UpdateFile; whether to download is
                    // decided inside UpdateFile.
                    if (!File.Exists(fileURL))
                    {
                        this.currentFileSize = resource.Size;
                        this.UpdateFile(resource.Url, fileURL, READ_COUNT);
                    }
                    else
                    {
                        this.currentFileSize = resource.Size;
                        this.UpdateFile(resource.Url, fileURL, READ_COUNT);
                    }
                }
                else
                {
                    // Recurses with the server-side Url as the source and a target ending in a
                    // backslash.
                    string fileURL = targetPath + resource.Name + "\\";
                    this.CopyDirectory(resource.Url, fileURL);
                }
            }
            // The total includes every earlier call on this instance.
            return this.fileCount;
        }


        /// <summary> 
        /// 复制服务器（远程）文件到目标地址 
        /// </summary> 
        /// <returns>文件总数</returns> 
        public int CopyDirectory()
        {
            string sourePath = SourcePath;
            string targetPath = TargePath;
            // The log is reset here, but fileCount is not, so a second run returns the two runs'
            // sum.
            fileUpdate = "\n";
            DirectoryList = server.GetDirectoryContents(sourePath, false);
            targetPath = targetPath.LastIndexOf("\\", targetPath.Length - 1, 1) > 0 ? targetPath : targetPath + "\\";

            foreach (DictionaryEntry de in DirectoryList)
            {
                Resource resource = (Resource)de.Value;
                if (!IsPlainEntryName(resource.Name))
                {
                    continue;
                }
                if (!Directory.Exists(targetPath))
                {
                    Directory.CreateDirectory(targetPath);
                }
                if (!resource.IsFolder)
                {
                    this.fileCount++;
                    string fileURL = targetPath + resource.Name;
                    if (!File.Exists(fileURL))
                    {
                        this.currentFileSize = resource.Size;
                        this.UpdateFile(resource.Url, fileURL, READ_COUNT);
                    }
                    else
                    {
                        this.currentFileSize = resource.Size;
                        this.UpdateFile(resource.Url, fileURL, READ_COUNT);
                    }
                }
                else
                {
                    string fileURL = targetPath + resource.Name + "\\";
                    this.CopyDirectory(resource.Url, fileURL);
                }
            }
            return this.fileCount;
        }

        /// <summary> 
        /// 备份本地文件 
        /// </summary> 
        private void BackUpFile(string descFile, int count)
        {
            // With backup on, the existing file is copied into a tree under TargePath\\BackUpPath
            // that mirrors its relative path, and only then deleted.
            if (BlnBack)
            {
                if (File.Exists(descFile))
                {
                    // With targePath "C:\\App\\", BackUpPath "bak" and descFile
                    // "C:\\App\\sub\\a.dll", file is "sub\\a.dll" and the copy goes to
                    // "C:\\App\\bak\\sub\\a.dll"; descFile must lie under targePath for this to
                    // work.
                    string file = descFile.Substring(targePath.TrimEnd('\\').Length + 1);
                    string fileName = descFile.Substring(descFile.LastIndexOf("\\") + 1);
                    string bakPath = Path.Combine(TargePath, this.backupPath);
                    if (!Directory.Exists(bakPath))
                        Directory.CreateDirectory(bakPath);
                    if (file.IndexOf("\\") > 0)
                    {
                        bakPath = Path.Combine(bakPath, file.Substring(0, file.LastIndexOf("\\")));
                    }
                    if (!Directory.Exists(bakPath))
                        Directory.CreateDirectory(bakPath);
                    try
                    {
                        // Overwrite is off, so a backup file already at that path makes Copy throw
                        // and the original is left in place; the handler in UpdateFile then
                        // deletes that backup file before rethrowing.
                        File.Copy(descFile, Path.Combine(bakPath, fileName), false);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    //备份成功后才删除原文件
                    {
                        FileInfo bakFile = new FileInfo(descFile);
                        // Attributes formats as a flag list such as "ReadOnly, Archive"; it is
                        // cleared to Normal so Delete is not refused for a read-only file.
                        if (bakFile.Attributes.ToString().ToLower().IndexOf("readonly") != -1)
                        {
                            bakFile.Attributes = FileAttributes.Normal;
                        }
                        try
                        {
                            bakFile.Delete();
                        }
                        catch
                        {
                            // The message says the file is in use when Archive is set; if the
                            // attributes were reset to Normal above, the generic failure message
                            // is used instead.
                            if (bakFile.Attributes.ToString().ToLower().IndexOf("archive") != -1)
                            {
                                throw new Exception("文件:" + descFile.Substring(descFile.LastIndexOf("\\") + 1) + "正在被使用!升级失败!");
                            }
                            else
                            {
                                throw new Exception("文件:" + descFile.Substring(descFile.LastIndexOf("\\") + 1) + "升级失败!");
                            }
                        }
                    }
                }
                // The backup path ends here; what follows only deletes, when backup is off.
                return;
            }
            if (!File.Exists(descFile))
            {
                return;
            }
            FileInfo desFileInfo = new FileInfo(descFile);
            if (desFileInfo.Attributes.ToString().ToLower().IndexOf("readonly") != -1)
            {
                desFileInfo.Attributes = FileAttributes.Normal;
            }
            try
            {
                desFileInfo.Delete();
            }
            catch
            {
                if (desFileInfo.Attributes.ToString().ToLower().IndexOf("archive") != -1)
                {
                    throw new Exception("文件:" + descFile.Substring(descFile.LastIndexOf("\\") + 1) + "正在被使用!升级失败!");
                }
                else
                {
                    throw new Exception("文件:" + descFile.Substring(descFile.LastIndexOf("\\") + 1) + "升级失败!");
                }
            }
        }

        /// <summary>
        /// Builds the same Resource listing as the server does, but from a local folder, keyed by
        /// full path.
        /// </summary>
        public SortedList GetDirectoryContents(string url, bool deep)
        {
            DirectoryInfo dir = new DirectoryInfo(url);
            return this.GetDirectoryContents(dir, deep);
        }

        //得到目录下递归所有目录和文件
        private SortedList GetDirectoryContents(DirectoryInfo dir, bool deep)
        {
            SortedList list = this.GetDirectoryContents(dir);
            if (deep)
            {
                // Subfolder entries are merged into one list; keys are full paths, so Add cannot
                // meet a duplicate within one tree.
                DirectoryInfo[] dirs = dir.GetDirectories();
                foreach (DirectoryInfo subDir in dirs)
                {
                    SortedList subList = this.GetDirectoryContents(subDir, deep);
                    foreach (object key in subList.Keys)
                    {
                        list.Add(key, subList[key]);
                    }
                }
            }
            return list;
        }

        //得到目录下当前所有目录和文件
        private SortedList GetDirectoryContents(DirectoryInfo dir)
        {
            SortedList sList = new SortedList();
            Resource res;
            // Files and folders go into one list; a folder's Size is 0, and both are ordered by
            // full path.
            DirectoryInfo[] dirs = dir.GetDirectories();
            FileInfo[] files = dir.GetFiles();

            foreach (FileInfo file in files)
            {
                res = new Resource();
                res.Name = file.Name;
                res.IsFolder = false;
                res.Size = file.Length;
                res.Url = file.FullName;
                res.LastModified = file.LastWriteTime;
                sList.Add(file.FullName, res);
            }
            foreach (DirectoryInfo nDir in dirs)
            {
                res = new Resource();
                res.Name = nDir.Name;
                res.IsFolder = true;
                res.Size = 0;
                res.Url = nDir.FullName;
                res.LastModified = nDir.LastWriteTime;
                sList.Add(nDir.FullName, res);
            }
            return sList;
        }
        //得到目录内容		
        public SortedList DirectoryList
        {
            get
            {
                return directoryList;
            }
            set
            {
                this.directoryList = value;
            }
        }

        //得到当前下载文件大小
        public long CurrentDownloadFileSize
        {
            get
            {
                return currentFileSize;
            }
            set
            {
                currentFileSize = value;
            }
        }
        //升级本地一个文件 
        public void UpdateFile(string remotingFile, string descFile)
        {
            long fileLength = 0;
            // CreateNew throws if the file already exists, so the caller must delete it first.
            FileStream do_stream = new System.IO.FileStream(descFile, FileMode.CreateNew);
            try
            {
                // The whole file arrives in one call; with a length of 0 nothing is written and an
                // empty file remains.
                MemoryStream local_stream = (MemoryStream)server.LoadFile(remotingFile, ref fileLength);
                if (fileLength > 0)
                {
                    local_stream.WriteTo(do_stream);
                    local_stream.Close();
                }

            }
            finally
            {
                // Closes the local file even when the transfer fails, which may leave an empty
                // file behind.
                do_stream.Close();
            }
        }

        //升级本地一个文件 
        public void UpdateFile(string remotingFile, string descFile, int count)
        {
            string fileName = "";
            string fileType = "";
            try
            {
                // With no backslash the whole string is used; a null descFile is caught here,
                // which leaves fileName empty so the check below returns.
                fileName = descFile.Substring(descFile.LastIndexOf('\\') + 1);
            }
            catch
            {
            }
            // The text after the last dot; a name without a dot, such as "README", yields the
            // whole name, so it counts as neither EXE nor DLL.
            fileType = fileName.Substring(fileName.LastIndexOf('.') + 1);
            // These names are never downloaded: anything containing "AppStart", and exact matches
            // after Trim for the updater's own libraries and update.log.
            if (fileName.IndexOf("AppStart") >= 0 || fileName.Trim() == "" || fileName.Trim() == "DevExpress.Utils3.dll" || fileName.Trim() == "ICSharpCode.SharpZipLib.dll" || fileName.Trim() == "SystemUpdate.Common.dll" || fileName.Trim() == "SystemUpdate.Updater.dll" || fileName.Trim() == "SystemUpdate.Server.dll" || fileName.Trim() == "update.log")
            {
                return;
            }

            // Downloads when the file is missing locally, is named in fileLists, or is not an EXE
            // or DLL; an existing "Main.exe" not in fileLists is kept, while "config.xml" is
            // always replaced.
            if (!File.Exists(descFile) || fileLists.Contains(fileName) || (fileType.ToUpper() != "EXE" && fileType.ToUpper() != "DLL"))
            {
                try
                {
                    // BackUpFile deletes the existing file in both modes, which is what lets the
                    // CreateNew below succeed.
                    BackUpFile(descFile, count);

                }
                catch (Exception ex)
                {
                    // Removes the file at the mirrored backup path so a failed backup leaves no
                    // copy there, then rethrows.
                    if (BlnBack)
                    {
                        string path = Path.Combine(TargePath, backupPath);
                        path = Path.Combine(path, descFile.Substring(targePath.TrimEnd('\\').Length + 1));
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                    }
                    throw ex;
                }
                // Starting at 1 makes the loop run at least once; it ends when the server returns
                // 0 bytes.
                int returnCount = 1;
                long readStart = 0;
                FileStream do_stream = new System.IO.FileStream(descFile, FileMode.CreateNew);
                BinaryWriter bw = new BinaryWriter(do_stream);
                try
                {
                    while (returnCount > 0)
                    {
                        byte[] local_do_byte = server.LoadFile(remotingFile, readStart, count, ref returnCount);
                        // If the server returns full chunks, a 250,000-byte file arrives as
                        // 104,800, 104,800 and 40,400 bytes, and a fourth call returning 0 ends
                        // the loop.
                        readStart = readStart + returnCount;
                        if (returnCount > 0)
                        {
                            bw.Write(local_do_byte, 0, returnCount);
                        }
                    }
                    // The name is logged only after the whole file has been written.
                    fileUpdate += " -----" + fileName + "\r\n";
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    // On failure the local file stays partly written, and the original has already
                    // been deleted or moved to the backup folder.
                    bw.Close();
                    do_stream.Close();
                }

            }
        }

        //得到文件最后修改时间
        public DateTime GetLastModTime(string url)
        {
            // A missing path does not throw; FileInfo returns a fixed placeholder time instead.
            FileInfo fileInfo = new FileInfo(url);
            return fileInfo.LastWriteTime;
        }

        public string SourcePath
        {
            get
            {
                return sourcePath;
            }
            set
            {
                sourcePath = value;
            }
        }

        /// <summary>
        /// BackUpFile and UpdateFile cut this prefix, minus any trailing backslash, off each target
        /// file path, so it must match the start of every descFile.
        /// </summary>
        public string TargePath
        {
            get
            {
                return targePath;
            }
            set
            {
                targePath = value;
            }
        }

        public int ReturnValue
        {
            get
            {
                return this._returnValue;
            }
            set
            {
                this._returnValue = value;
            }
        }

        //备份路径
        public string BackUpPath
        {
            get
            {
                return this.backupPath;
            }
            // Path.Combine returns a rooted second argument unchanged, so an absolute path here
            // puts backups outside TargePath.
            set
            {
                this.backupPath = value;
            }
        }

        //是否进行备份

        public bool BlnBack
        {
            get
            {
                return this.blnBack;
            }
            // When true, BackUpFile copies each existing file before deleting it; when false it
            // only deletes.
            set
            {
                this.blnBack = value;
            }
        }

    }
}
