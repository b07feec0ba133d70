/*
 * Mirrors a remote folder tree onto a local target folder. The folder listings and file bytes come
 * through a .NET Remoting proxy to IUpdateServer, and each file is replaced under a fixed
 * keep-or-replace rule, optionally after a backup copy. Two paths do the copying. CopyDirectory
 * walks the tree on the calling thread and pulls each file in READ_COUNT chunks. UpdateFile()
 * starts a background thread that runs TStart: GetFiles first counts the work, then each file's
 * byte range is split among one to five DownLoadN workers, whose numbered .tmp parts CreateFile
 * joins into the target. Per-file state and progress live in instance fields, so only one file is
 * in flight at a time, and WinForms controls are updated through ChangeControl.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data;
using System.Collections;
using System.Threading;
using SystemUpdate.Common;

namespace SystemUpdate.Updater
{

	/// <summary>
	/// The walk, its worker threads and the UI callbacks all read and write the same instance
	/// fields, so two runs on one instance at the same time would share that per-file state.
	/// </summary>
	public class DownLoadProgram
	{
		/// <summary>
		/// Builds the remote proxy from whatever the static URL already holds. Unlike the other
		/// constructor, it leaves the lists, counters and controls at their defaults, so
		/// exceptionFileList stays null.
		/// </summary>
		public DownLoadProgram()
		{
			// Activator.GetObject only creates a Remoting proxy, and nothing reaches the server
			// until a method is called. The endpoint is URL followed by the interface name without
			// its leading I, that is URL + "UpdateServer".
			server=(IUpdateServer)Activator.GetObject(typeof(IUpdateServer),URL+typeof(IUpdateServer).Name.Substring(1));
		}
		/// <summary>
		/// Sets up the exception list, the default of three workers and placeholder controls. It
		/// then stores url in the static _Url before building the proxy, so every instance created
		/// afterwards, through either constructor, uses this address.
		/// </summary>
		public DownLoadProgram(string url, string _exceptionFileList)
		{
            fileLists = "";
            fileUpdate = "";
            exceptionFileList = _exceptionFileList;
            UnDownLoadList =_exceptionFileList;

            // Fresh controls give the UI updates a target; the caller may replace these public
            // fields with the form's own controls. lvUpdateList and pbDownFile are not created
            // here and must be assigned before UpdateFile() runs.
            lbDownCount=new Label();
            label2=new Label();
            btnStart=new Button();

            btnFinish=new Button();
            Filename="";
            FileType="";
            RemotingFile="";
            DescFile="";

            // ThreadNum sets how many DownLoadN workers share each file. Values 1 to 5 are
            // honoured, and any other value runs as a single worker in both TStart and
            // SetSplitBytes.
            ThreadNum=3;
            K=1;
            dFiles="";
			// Must come before the proxy is built below, because GetObject reads URL, which
			// returns _Url.
			_Url = url;
			server=(IUpdateServer)Activator.GetObject(typeof(IUpdateServer),URL+typeof(IUpdateServer).Name.Substring(1));
		}

		#region 属性
		/// <summary>
		/// Static, so the address is shared by every instance, and each call of the url constructor
		/// overwrites it.
		/// </summary>
		public static string URL
		{
			get
			{
				return _Url;
			}
			set
			{
				_Url = value;
			}
		}
		#endregion

		/// <summary>
		/// Asks the server whether clientVersion needs an update for pudgk. Because the arguments
		/// are ref, the server's values for updateUrl and serverVersion come back to the caller,
		/// and the bool result is returned unchanged.
		/// </summary>
		public bool CheckNeedUpdate(string clientVersion, ref string updateUrl, ref string serverVersion, string pudgk)
		{
			return server.CheckForUpdate(clientVersion,ref updateUrl, ref serverVersion, pudgk);
		}
        /// <summary>
        /// 检查版本号上用
        /// </summary>
        /// <param name="clientVersion"></param>
        /// <param name="updateUrl"></param>
        /// <param name="serverVersion"></param>
        /// <param name="pudgk"></param>
        /// <param name="AssemName"></param>
        /// <returns></returns>
        public bool CheckNeedUpdate(string clientVersion, ref string updateUrl, ref string serverVersion, string pudgk,string AssemName)
        {
            // Same as the four-argument overload, but AssemName is also passed on to the server's
            // CheckForUpdate.
            return server.CheckForUpdate(clientVersion, ref updateUrl, ref serverVersion, pudgk,AssemName);
        }

		public DataTable GetServerVersions(string pudgk)
		{
			// Returns the server's DataTable for pudgk as it is, with no local processing.
			return server.GetServerVersions(pudgk);
		}

        /// <summary>
        /// Copies one remote folder, and by recursion its subfolders, into targetPath on the
        /// calling thread. Each file goes through UpdateFile(url, path, READ_COUNT), which itself
        /// decides whether an existing file is replaced. fileCount is an instance field that is not
        /// reset here, so the return value is the running total of file entries this instance has
        /// seen.
        /// </summary>
        public int CopyDirectory(string sourePath, string targetPath)
        {
            // Each nested call overwrites DirectoryList. The foreach below keeps the enumerator of
            // the list fetched here, so recursion does not disturb this level's loop.
            DirectoryList = server.GetDirectoryContents(sourePath, false);
            // Appends a backslash only when the last character is not one: "C:\App" becomes
            // "C:\App\" and "C:\App\" is kept. LastIndexOf here looks at that single final
            // character only.
            targetPath = targetPath.LastIndexOf("\\", targetPath.Length - 1, 1) > 0 ? targetPath : targetPath + "\\";
            Resource r;
            string targetFilePath;

            foreach (DictionaryEntry de in DirectoryList)
            {
                r = (Resource)de.Value;
                // The folder is created inside the loop, so an empty remote folder produces no
                // local folder.
                if (!System.IO.Directory.Exists(targetPath))
                {
                    System.IO.Directory.CreateDirectory(targetPath);
                }
                if (!r.IsFolder)
                {
                    // The count rises before UpdateFile decides anything, so excluded and kept
                    // files are counted too.
                    fileCount++;
                    // EntryName throws on a name that is blank after trimming spaces and dots or
                    // that holds an invalid file-name character, so the joined path stays directly
                    // inside targetPath.
                    targetFilePath = targetPath + EntryName(r.Name);
                    if (!System.IO.File.Exists(targetFilePath))
                    {
                        // CurrentDownloadFileSize is set before each transfer, so a reader of the
                        // property sees the size of the file being pulled.
                        CurrentDownloadFileSize = r.Size;
                        UpdateFile(r.Url, targetFilePath, READ_COUNT);
                    }
                    else
                    {
                        CurrentDownloadFileSize = r.Size;
                        UpdateFile(r.Url, targetFilePath, READ_COUNT);
                    }
                }
                else
                {
                    // Subfolders recurse with a trailing backslash already on the local path,
                    // which the recursive call then keeps.
                    targetFilePath = targetPath + EntryName(r.Name) + "\\";
                    CopyDirectory(r.Url, targetFilePath);
                }
            }
            return fileCount;
        }

        /// <summary>
        /// Parameterless form that uses SourcePath and TargePath, which must be set first. It
        /// resets the fileUpdate log to a single newline, walks the top level itself and hands
        /// subfolders to the two-argument overload. fileCount is not reset, so repeated calls keep
        /// adding to it.
        /// </summary>
        public int CopyDirectory()
        {
            string sourePath = SourcePath;
            string targetPath = TargePath;
            fileUpdate = "\n";

            // The listing taken here decides which entries are copied. A top-level folder entry is
            // passed on by its Url, not rebuilt from SourcePath.
            DirectoryList = server.GetDirectoryContents(sourePath, false);
            targetPath = targetPath.LastIndexOf("\\", targetPath.Length - 1, 1) > 0 ? targetPath : targetPath + "\\";
            Resource r;
            string targetFilePath;

            foreach ( DictionaryEntry de in DirectoryList ) 
            {
                r=(Resource)de.Value;
                if (!System.IO.Directory.Exists(targetPath))
                {
                    System.IO.Directory.CreateDirectory(targetPath);
                }
                if (!r.IsFolder) 
                {
                    fileCount += 1;
                    targetFilePath = targetPath + EntryName(r.Name);
                    if (!System.IO.File.Exists(targetFilePath))
                    {
                        CurrentDownloadFileSize = r.Size;
                        UpdateFile(r.Url, targetFilePath, READ_COUNT);
                    }
                    else
                    {
                        CurrentDownloadFileSize = r.Size;
                        UpdateFile(r.Url, targetFilePath, READ_COUNT);
                    }
                } 
                else 
                {
                    targetFilePath = targetPath + EntryName(r.Name) + "\\";
                    CopyDirectory(r.Url,targetFilePath);
                }
            }
            return fileCount;
        }

        /// <summary>
        /// Number of bytes requested per LoadFile call in the single-thread copy, and the upper
        /// limit of each worker request. If the server returns full chunks, a 250000-byte file
        /// takes reads of 104800, 104800 and 40400 bytes.
        /// </summary>
        private const int READ_COUNT = 104800;

        /// <summary>
        /// Local destination of the file the workers are downloading. CreateFile writes it, so it
        /// must not change until the merge has finished.
        /// </summary>
        private string DescFile;
        /// <summary>
        /// Remote path that every DownLoadN worker reads from for the current file.
        /// </summary>
        private string RemotingFile;
        /// <summary>
        /// Number of files merged so far in the current TStart run, shown against allCount as
        /// (done/total).
        /// </summary>
        private int downCount;
        private string UnDownLoadList;
        
        private System.Threading.Thread threadDown;
        /// <summary>
        /// Names that force a download even when an EXE or DLL of that name already exists. The
        /// test is a case-sensitive substring search in this whole string.
        /// </summary>
        public string fileLists="";
        /// <summary>
        /// Log of replaced files. The single-thread path appends " -----name" lines and the
        /// threaded path appends " --&gt; name" lines.
        /// </summary>
        public string fileUpdate="";
        /// <summary>
        /// Semicolon-separated names of the files GetFiles found need downloading; allCount counts
        /// its entries.
        /// </summary>
        private string dFiles;
        
        
        /// <summary>
        /// Names never downloaded. A file is skipped when its upper-cased name occurs anywhere in
        /// the upper-cased string, so "a.dll;b.dll" excludes both a.dll and b.dll.
        /// </summary>
        public string exceptionFileList;
        public int ThreadNum;

        /// <summary>
        /// Cached part lengths for the current file. It is set back to null before each entry so
        /// that the SplitBytes getter recomputes it from the new CurrentResource.
        /// </summary>
        private long[] _SplitBytes;
        /// <summary>
        /// InitBuffers fills these with one array per part length.
        /// </summary>
        private byte[] Buffer1;
        private byte[] Buffer2;
        private byte[] Buffer3;
        private byte[] Buffer4;
        private byte[] Buffer5;
        /// <summary>
        /// Bytes written so far by each worker. currentBytes sums them for the percentage column.
        /// </summary>
        private long currentBytes1;
        private long currentBytes2;
        private long currentBytes3;
        private long currentBytes4;
        private long currentBytes5;
        private string Filename;
        private string FileType;
        /// <summary>
        /// Completion flags of the five workers. Each worker sets its own flag in finally, and
        /// TStart presets the flags of the workers it does not start, so finished waits only on the
        /// running ones.
        /// </summary>
        private bool finished1;
        private bool finished2;
        private bool finished3;
        private bool finished4;
        private bool finished5;
        /// <summary>
        /// Sum of the sizes of every file GetFiles marked for download. It is the progress bar
        /// maximum, and the workers add each chunk's length to the bar's value.
        /// </summary>
        private int fileAllBytes;
        /// <summary>
        /// Remote entry being processed. FileBytes and SetSplitBytes read its Size, so it must be
        /// set before SplitBytes is first read for that file.
        /// </summary>
        private SystemUpdate.Common.Resource CurrentResource;
        public Button btnStart;
        public Button btnFinish;
        public Label label2;
        public Label lbDownCount;
        /// <summary>
        /// Must be assigned by the caller. TStart adds one row per downloaded file, and the workers
        /// rewrite the third column of the last row with the percentage.
        /// </summary>
        public ListView lvUpdateList;
        /// <summary>
        /// Must be assigned by the caller. Besides showing progress, it is the lock object that
        /// makes the workers' UI updates take turns.
        /// </summary>
        public ProgressBar pbDownFile;
        /// <summary>
        /// Counts passes of TStart's wait loops and is shown on label2 on every pass. It is reset
        /// to 1 when a run starts.
        /// </summary>
        private int K;
        

        /// <summary>
        /// Makes room for a new copy at descFile. With BlnBack false, an existing file is deleted.
        /// With BlnBack true, it is first copied under TargePath joined with BackUpPath, keeping
        /// its path relative to targePath, and deleted only after the copy succeeded. A failed
        /// delete becomes an exception naming the file, so the caller stops before opening the new
        /// copy with FileMode.CreateNew.
        /// </summary>
        private void BackUpFile(string descFile, int count)
        {
            if (!BlnBack)
            {
                #region 不需要备份
                // A missing file needs nothing, so new files go straight to download.
                if (System.IO.File.Exists(descFile))
                {
                    System.IO.FileInfo fi=new System.IO.FileInfo(descFile);
                    // FileAttributes is a flags enum whose ToString names each set flag, such as
                    // "ReadOnly, Archive", so this text test finds ReadOnly. Clearing it lets
                    // File.Delete remove a read-only file.
                    if (fi.Attributes.ToString().ToLower().IndexOf("readonly")!= -1)
                    {
                        fi.Attributes=System.IO.FileAttributes.Normal;
                    }
                    try
                    {
                        System.IO.File.Delete(descFile);
                    }
                    catch 
                    {
                        // The message depends only on the Archive flag: when it is set the file is
                        // reported as in use, otherwise as a plain failure. Both messages carry
                        // only the part after the last backslash.
                        if ( fi.Attributes.ToString().ToLower().IndexOf("archive") != -1 )
                        {
                            throw new Exception("文件:"+descFile.Substring(descFile.LastIndexOf ("\\")+1)+"正在被使用!升级失败!");
                        }
                        else
                        {
                            throw new Exception("文件:"+descFile.Substring(descFile.LastIndexOf("\\")+1)+"升级失败!");
                        }
                    }
                }
                
                #endregion
            }
            else
            {
                #region 备份
                // Nothing exists to back up or delete, so the new file can be written directly.
                if (!System.IO.File.Exists(descFile))
                {
                    return;
                }
                // Path of descFile relative to the target root. With targePath "C:\App\" and
                // descFile "C:\App\bin\a.dll", TrimEnd leaves "C:\App" (6 characters), so backDir
                // is "bin\a.dll". descFile must lie under targePath for this cut to be right.
                string backDir = descFile.Substring(targePath.TrimEnd('\\').Length + 1);
                string backFile = descFile.Substring(descFile.LastIndexOf("\\") + 1);

                // The backup root is TargePath joined with BackUpPath; for example, "Bak" gives
                // "C:\App\Bak".
                string BakfileTarg = System.IO.Path.Combine(TargePath, backupPath);
                if (!System.IO.Directory.Exists(BakfileTarg))
                {
                    System.IO.Directory.CreateDirectory(BakfileTarg);
                }
                // Only a relative path with a folder part adds subfolders. "bin\a.dll" gives
                // "C:\App\Bak\bin", while a top-level "a.dll" goes straight into the backup root.
                if (backDir.IndexOf("\\") > 0)
                {
                    BakfileTarg = System.IO.Path.Combine(BakfileTarg, backDir.Substring(0, backDir.LastIndexOf("\\")));

                }
                if (!System.IO.Directory.Exists(BakfileTarg))
                {
                    System.IO.Directory.CreateDirectory(BakfileTarg);
                }
                try
                {
                    // File.Copy without the overwrite flag throws when a backup of that name
                    // already exists. Any failure propagates, and the original file stays in place
                    // because the delete below is not reached.
                    System.IO.File.Copy(descFile, System.IO.Path.Combine(BakfileTarg, backFile));
                }
                catch (System.Exception ex)
                {
                    throw ex;
                }
                //备份成功后才删除原文件
                {
                    // Same read-only clearing and message choice as the no-backup branch, now run
                    // only after the copy exists.
                    System.IO.FileInfo fi = new System.IO.FileInfo(descFile);
                    if (fi.Attributes.ToString().ToLower().IndexOf("readonly") != -1)
                    {
                        fi.Attributes = System.IO.FileAttributes.Normal;
                    }

                    try
                    {
                        System.IO.File.Delete(descFile);
                    }
                    catch 
                    {
                        if (fi.Attributes.ToString().ToLower().IndexOf("archive") != -1)
                        {
                            throw new Exception("文件:" + descFile.Substring(descFile.LastIndexOf("\\") + 1) + "正在被使用!升级失败!");
                        }
                        else
                        {
                            throw new Exception("文件:" + descFile.Substring(descFile.LastIndexOf("\\") + 1) + "升级失败!");
                        }
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Lists a local folder in the same SortedList shape that the server listing is read in:
        /// keyed by full path, with one Resource per entry. With deep true, the entries of all
        /// subfolders are merged in. Full paths are unique, so SortedList.Add meets no duplicate
        /// key.
        /// </summary>
        public SortedList GetDirectoryContents( string url, bool deep )
        {
            DirectoryInfo dir = new DirectoryInfo(url);
            return this.GetDirectoryContents(dir, deep);
        }

        private SortedList GetDirectoryContents( DirectoryInfo dir, bool deep )
        {
            // 1.得到当前目录下的所有文件及目录
            SortedList list = GetDirectoryContents(dir);

            // 2.如果deep参数为true,则遍历所有子目录.
            if ( deep )
            {
                // Recurses once per subfolder and copies its entries into this level's list. Each
                // subfolder appears both as its own folder entry and through its contents.
                DirectoryInfo[] dirs = dir.GetDirectories();
                foreach ( DirectoryInfo d in dirs )
                {
                    SortedList subList = GetDirectoryContents(d, deep);
                    foreach ( object key in subList.Keys )
                    {
                        list.Add(key, subList[key]);
                    }
                }
            }
            return list;
        }

        private SortedList GetDirectoryContents( DirectoryInfo dir )
        {
            // One level only. Files get their length as Size; folders get Size 0 and IsFolder
            // true. Both carry their full path as Url and their last write time.
            SortedList files = new SortedList();
            Resource r;

            // 1.得到目录下的所有文件及目录
            foreach ( FileInfo file in dir.GetFiles() )
            {
                r = new Resource();
                r.Name = file.Name;
                r.IsFolder = false;
                r.Size = file.Length;
                r.Url = file.FullName;
                r.LastModified = file.LastWriteTime;
                // The full path is the key, so the list is ordered by path rather than by files
                // first and then folders.
                files.Add(file.FullName, r);
            }
            foreach ( DirectoryInfo d in dir.GetDirectories() )
            {
                r = new Resource();
                r.Name = d.Name;
                r.IsFolder = true;
                r.Size = 0;
                r.Url = d.FullName;
                r.LastModified = d.LastWriteTime;
                files.Add(d.FullName, r);
            }
            return files;
        }

		/// <summary>
		/// Last listing fetched from the server. Every CopyDirectory, TStart and GetFiles call,
		/// nested ones included, overwrites it, so after a walk it holds the last folder listed.
		/// </summary>
		public SortedList DirectoryList
		{
			get
			{
				return directoryList;
			}
			set
			{
				directoryList = value;
			}
		}

		/// <summary>
		/// Size of the file the single-thread copy is pulling; CopyDirectory sets it before each
		/// UpdateFile call.
		/// </summary>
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

		/// <summary>
		/// Fetches a whole remote file in one LoadFile call and writes it to descFile.
		/// FileMode.CreateNew throws if descFile already exists, so the caller must remove it
		/// first. When the server reports zero bytes, the new file stays empty.
		/// </summary>
		public void UpdateFile( string remotingFile, string descFile )
		{
			long totalBytes=0;
			FileStream fs = new FileStream(descFile, FileMode.CreateNew);

			try
			{
				// The server's stream is cast to MemoryStream so that WriteTo can copy its whole
				// buffer in one step.
				MemoryStream ms = (MemoryStream)server.LoadFile(remotingFile,ref totalBytes);
				if (totalBytes > 0)
				{
					ms.WriteTo(fs);
					ms.Close();
				}
			}
			finally
			{
				fs.Close();
			}
		}

        /// <summary>
        /// Chunked single-thread download with the same keep-or-replace rule as TStart. It returns
        /// without action for names containing "AppStart", blank names and names in
        /// exceptionFileList. Otherwise it downloads when the target is missing, the name is in
        /// fileLists, or the extension is not EXE or DLL. So an existing Main.exe not in fileLists
        /// is kept, while an existing config.xml is replaced. count bytes are requested per call.
        /// </summary>
        public void UpdateFile(string remotingFile, string descFile,int count)
        {
            string sFilename="";
            string sFileType="";
            try 
            {
                sFilename=descFile.Substring(descFile.LastIndexOf('\\') + 1);
                
            }  
            catch
            {
            }
            // With no dot in the name, LastIndexOf gives -1, so the whole name becomes the type.
            // "README" therefore counts as a non-EXE/DLL file and is always replaced.
            sFileType=sFilename.Substring(sFilename.LastIndexOf('.')+1);
            // The "AppStart" test is case-sensitive, while the exception-list test upper-cases
            // both sides.
            if (sFilename.IndexOf("AppStart")>=0 || sFilename.Trim() == ""|| exceptionFileList.ToUpper().Contains(sFilename.ToUpper()))
            {
                return;
            }
            if (!System.IO.File.Exists(descFile) || fileLists.Contains(sFilename) || (sFileType.ToUpper() != "EXE" && sFileType.ToUpper() != "DLL"))
            {
                try
                {
                    // The old file must be gone before the CreateNew open below; with BlnBack set,
                    // it is copied to the backup folder first.
                    this.BackUpFile(descFile, count);
                }              
                catch (System.Exception ex)
                {
                    // With backup on, any backup copy of this file is removed before the error is
                    // rethrown. The original is still in place, since BackUpFile deletes it only
                    // as its last step.
                    if (this.BlnBack)
                    {
                        string backupFile = System.IO.Path.Combine(this.TargePath, backupPath);
                        // Same relative-path cut as in BackUpFile: "C:\App\bin\a.dll" under
                        // "C:\App" maps to "C:\App\Bak\bin\a.dll".
                        backupFile = System.IO.Path.Combine(backupFile,descFile.Substring(targePath.TrimEnd('\\').Length + 1));
                        if (System.IO.File.Exists(backupFile))
                        {
                            System.IO.File.Delete(backupFile);
                        }
                    }
                    throw ex;
                }

                // Starting at 1 makes the loop run at least once; the first call that reports zero
                // bytes read ends it.
                int readBytes = 1;
                long startPos = 0;

                FileStream fs = new FileStream(descFile, FileMode.CreateNew);
                BinaryWriter w = new BinaryWriter(fs);
                try
                {
                    while (readBytes > 0)
                    {
                        // Each call asks for count bytes at startPos, and only readBytes bytes of
                        // the returned array are written. If the server returns full chunks, a
                        // 250000-byte file with count 104800 arrives as 104800, 104800 and 40400
                        // bytes, and then a zero-byte call ends the loop.
                        byte[] b = server.LoadFile(remotingFile, startPos, count, ref readBytes);

                        startPos += readBytes;

                        if (readBytes > 0)
                        {
                            w.Write(b,0,readBytes);
                        }

                    }
                    // Logged only after the whole file has been written.
                    fileUpdate +=" -----" + sFilename + "\r\n";
                }
                catch (System.Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    // The writer and the stream are closed even when a call throws, so the partly
                    // written file is not left open.
                    w.Close();
                    fs.Close();
                }
            }
        }
		//服务器返回的名称只能是当前目录下的单个文件或目录名
		private static string EntryName(string name)
		{
			// A null or empty name is returned unchanged. A name made only of spaces and dots,
			// such as "..", or one holding any invalid file-name character, which includes both
			// path separators, throws. So a folder path plus this name always points directly
			// inside that folder.
			if (!string.IsNullOrEmpty(name) && (name.Trim(' ', '.').Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
			{
				throw new Exception("文件:" + name + "名称无效!升级失败!");
			}
			return name;
		}
		//时间对比取得最后修改时间
		public DateTime GetLastModTime( string url )
		{
			// Reads the local file's last write time through FileInfo, in the same local time that
			// GetDirectoryContents stores as LastModified.
			FileInfo fi = new FileInfo(url);
			return fi.LastWriteTime;
		}
        private static string _Url="";
		private IUpdateServer server;
		private SortedList directoryList;
		private long currentFileSize;
		/// <summary>
		/// Running count of files. CopyDirectory adds every file entry and TStart adds every
		/// downloaded file, and no method of this class resets it.
		/// </summary>
		private int fileCount;
		private int fileTotal;
		private string sourcePath;

		/// <summary>
		/// Remote root folder where the parameterless CopyDirectory, TStart and GetFiles start.
		/// </summary>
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
		private string targePath;

		/// <summary>
		/// Local root. It is also the base for the backup folder, the _DownLoad_Temp folder and the
		/// relative paths cut in BackUpFile and TStart.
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

        private int _returnValue = -1;
        public int ReturnValue
        {
            get { return _returnValue; }
            set { _returnValue = value; }
        }

        /// <summary>
        /// Folder name under TargePath that receives backups. TStart deletes that folder after a
        /// run in which every entry succeeded.
        /// </summary>
        private string backupPath="";
        private bool blnBack=false;

        public string BackUpPath
        {
            get { return backupPath; }
            set { backupPath = value; }
        }

        /// <summary>
        /// True makes BackUpFile copy each replaced file into the backup folder before deleting it;
        /// false deletes it outright.
        /// </summary>
        public bool BlnBack
        {
            get { return blnBack; }
            set { blnBack = value; }
        }
        #region 多线程开始
        
        
        /// <summary>
        /// Part lengths for the current file, computed on first use from ThreadNum and
        /// CurrentResource.Size. Every worker and CreateFile read the same cached array until
        /// TStart clears it for the next entry.
        /// </summary>
        private long[] SplitBytes
        {
            get
            {
                if (_SplitBytes == null)
                {
                    _SplitBytes = SetSplitBytes(this.ThreadNum);
                }
                return _SplitBytes;
            }
        }

        /// <summary>
        /// Bytes all workers have written for the current file, capped at FileBytes so that the
        /// percentage cannot pass 100.
        /// </summary>
        private long currentBytes
        {
            get
            {
                long cBytes = currentBytes1 + currentBytes2 + currentBytes3 + currentBytes4 + currentBytes5;
                return cBytes <= FileBytes ? cBytes : FileBytes;
            }
        }

        /// <summary>
        /// Size of the current remote entry. SetSplitBytes and the percentage both divide this one
        /// value.
        /// </summary>
        private long FileBytes
        {
            get
            {
                return CurrentResource.Size;
            }
        }

        /// <summary>
        /// True only when all five flags are set, which is why TStart presets the flags of the
        /// workers it does not start.
        /// </summary>
        private bool finished
        {
            get
            {
                return finished1 && finished2 && finished3 && finished4 && finished5;
            }
        }
        //创建文件
        private void CreateFile()
        {
            // Joins the part files 1.tmp to ThreadNum.tmp, in that order, into DescFile. That
            // order matches the byte ranges the workers read, with part 1 at the start of the
            // file. CreateNew needs BackUpFile to have removed the old file, and GetTmpFile2
            // deletes each part once it has been copied.
            FileStream fs = new FileStream(DescFile, FileMode.CreateNew);
            BinaryWriter w = new BinaryWriter(fs);
            try
            {
                for (int i = 0; i < ThreadNum; i++)
                {
                    GetTmpFile2(w,i+1);
                }
                // Logged only after every part has been appended.
                fileUpdate += " --> " + Filename + "\n";
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                w.Close();
                fs.Close();
            }
        }
       
        /// <summary>
        /// 删除备份文件
        /// </summary>
        /// <param name="backupPath"></param>
        private void DeleteBackUpDirectory(string backupPath)
        {
            // Deletes the files first, clearing ReadOnly so that Delete succeeds, then recurses
            // into subfolders, and removes the folder once it is empty. Errors are swallowed at
            // the level where they happen: a locked file leaves its folder and the parent folders
            // in place, and nothing is reported.
            try
            {
                foreach (string sf in System.IO.Directory.GetFiles(backupPath))
                {
                    System.IO.FileInfo fi = new System.IO.FileInfo(sf);
                    if (fi.Attributes.ToString().ToLower().IndexOf("readonly") != -1)
                    {
                        fi.Attributes = System.IO.FileAttributes.Normal;
                    }
                    fi.Delete();
                }
                string[] stries = System.IO.Directory.GetDirectories(backupPath);
                foreach (string sr in stries)
                {
                    this.DeleteBackUpDirectory(sr);
                }
                System.IO.Directory.Delete(backupPath);
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Worker 1 of up to five. It downloads bytes 0 to SplitBytes[0]-1 of RemotingFile into
        /// 1.tmp in TmpDownFile. DownLoad2 to DownLoad5 differ only in their part index, their
        /// start offset (the sum of the earlier part lengths) and their temp file number. finally
        /// sets finished1 even after an error, so TStart's wait loop does not keep waiting on this
        /// worker.
        /// </summary>
        private void DownLoad1()
        {
            finished1 = false;               //is download finished
            int readCount = READ_COUNT;		//read bytes one time,can't greater this values
            string rfile = RemotingFile;
            int read = 1;					//really bytes dowloaded ,when the download finished , the value will 0
            long pos = 0;					//Reading starting position
            currentBytes1 = 0;               //Has been downloaded  bytes
            string tmpDF = TmpDownFile;
            // A folder path gets a backslash appended before the part name, if it lacks one.
            tmpDF = tmpDF.LastIndexOf("\\", tmpDF.Length - 1, 1) > 0 ? tmpDF : tmpDF + "\\";
            tmpDF += "1.tmp";
            // A part left by an earlier run is deleted so that CreateNew can open the file.
            if (System.IO.File.Exists(tmpDF))
            {
                System.IO.File.Delete(tmpDF);
            }
            FileStream fs = new FileStream(tmpDF, FileMode.CreateNew);
            BinaryWriter w = new BinaryWriter(fs);
            try
            {
                // The first request is no larger than the part: with a 50000-byte part, it asks
                // for 50000 bytes rather than READ_COUNT.
                readCount = readCount <= SplitBytes[0] ? readCount : (int)SplitBytes[0];
                while (read > 0)
                {
                    byte[] b = server.LoadFile(rfile, pos, readCount, ref read);

                    if (read > 0)
                    {
                        // The whole returned array is written, so the array the server returns
                        // must be exactly read bytes long.
                        w.Write(b);
                    }

                    pos += read;
                    currentBytes1 += read;
                    // The next request is the smaller of the last request and what remains of this
                    // part. For a 250000-byte part: 104800, 104800, then 40400. Once the remainder
                    // reaches 0, the next request asks for 0 bytes and the zero read ends the
                    // loop, so requests never reach into the next part.
                    readCount = SplitBytes[0] - currentBytes1 > readCount ? readCount : (int)(SplitBytes[0] - currentBytes1);

                    // Workers share the controls, so pbDownFile also serves as the lock that makes
                    // their updates take turns. The percentage is currentBytes*100/FileBytes:
                    // 150000 of 300000 bytes shows 50%, and a zero-byte file shows 100%. Invoke
                    // inside ChangeControl blocks this worker until the UI thread has applied the
                    // update.
                    lock (pbDownFile)
                    {
                        ChangeControl(lvUpdateList, delegate { lvUpdateList.Items[lvUpdateList.Items.Count - 1].SubItems[2].Text = (FileBytes == 0 ? 100 : (int)(currentBytes * 100 / FileBytes)).ToString() + "%"; });
                        // The bar grows by each chunk, so across a run it climbs toward
                        // fileAllBytes, the maximum set by TStart.
                        ChangeControl(pbDownFile, delegate { pbDownFile.Value += read; });
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                w.Close();
                fs.Close();
                finished1 = true;
            }
        }

        private void DownLoad2()
        {
            finished2 = false;               //is download finished
            int readCount = READ_COUNT;		//read bytes one time,can't greater this values
            string rfile = RemotingFile;
            int read = 1;					//really bytes dowloaded ,when the download finished , the value will 0
            // Part 2 starts right after part 1. A 10-byte file split three ways gives parts of 3,
            // 3 and 4 bytes, so this worker starts at offset 3.
            long pos = SplitBytes[0];		//Reading starting position
            currentBytes2 = 0;               //Has been downloaded  bytes			

            string tmpDF = TmpDownFile;
            tmpDF = tmpDF.LastIndexOf("\\", tmpDF.Length - 1, 1) > 0 ? tmpDF : tmpDF + "\\";
            tmpDF += "2.tmp";
            if (System.IO.File.Exists(tmpDF))
            {
                System.IO.File.Delete(tmpDF);
            }
            FileStream fs = new FileStream(tmpDF, FileMode.CreateNew);
            BinaryWriter w = new BinaryWriter(fs);

            try
            {
                readCount = readCount <= SplitBytes[1] ? readCount : (int)SplitBytes[1];
                while (read > 0)
                {
                    byte[] b = server.LoadFile(rfile, pos, readCount, ref read);

                    if (read > 0)
                    {
                        w.Write(b);
                    }

                    pos += read;
                    currentBytes2 += read;
                    readCount = SplitBytes[1] - currentBytes2 > readCount ? readCount : (int)(SplitBytes[1] - currentBytes2);

                    lock (pbDownFile)
                    {
                        ChangeControl(lvUpdateList, delegate { lvUpdateList.Items[lvUpdateList.Items.Count - 1].SubItems[2].Text = (FileBytes == 0 ? 100 : (int)(currentBytes * 100 / FileBytes)).ToString() + "%"; });
                        ChangeControl(pbDownFile, delegate { pbDownFile.Value += read; });
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                w.Close();
                fs.Close();
                finished2 = true;
            }

        }

        private void DownLoad3()
        {
            finished3 = false;               //is download finished
            int readCount = READ_COUNT;		//read bytes one time,can't greater this values
            string rfile = RemotingFile;
            int read = 1;					//really bytes dowloaded ,when the download finished , the value will 0
            // Part 3 starts after parts 1 and 2. In the 3, 3, 4 split, that is offset 6, and this
            // worker reads the last 4 bytes.
            long pos = SplitBytes[0] + SplitBytes[1];		//Reading starting position
            currentBytes3 = 0;               //Has been downloaded  bytes			

            string tmpDF = TmpDownFile;
            tmpDF = tmpDF.LastIndexOf("\\", tmpDF.Length - 1, 1) > 0 ? tmpDF : tmpDF + "\\";
            tmpDF += "3.tmp";
            if (System.IO.File.Exists(tmpDF))
            {
                System.IO.File.Delete(tmpDF);
            }
            FileStream fs = new FileStream(tmpDF, FileMode.CreateNew);
            BinaryWriter w = new BinaryWriter(fs);

            try
            {
                readCount = readCount <= SplitBytes[2] ? readCount : (int)SplitBytes[2];
                while (read > 0)
                {
                    byte[] b = server.LoadFile(rfile, pos, readCount, ref read);

                    if (read > 0)
                    {
                        w.Write(b);
                    }

                    pos += read;
                    currentBytes3 += read;
                    readCount = SplitBytes[2] - currentBytes3 > readCount ? readCount : (int)(SplitBytes[2] - currentBytes3);

                    lock (pbDownFile)
                    {
                        ChangeControl(lvUpdateList, delegate { lvUpdateList.Items[lvUpdateList.Items.Count - 1].SubItems[2].Text = (FileBytes == 0 ? 100 : (int)(currentBytes * 100 / FileBytes)).ToString() + "%"; });
                        ChangeControl(pbDownFile, delegate { pbDownFile.Value += read; });
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                w.Close();
                fs.Close();
                finished3 = true;
            }

        }

        private void DownLoad4()
        {
            finished4 = false;               //is download finished
            int readCount = READ_COUNT;		//read bytes one time,can't greater this values
            string rfile = RemotingFile;
            int read = 1;					//really bytes dowloaded ,when the download finished , the value will 0
            // Part 4 starts after the first three parts. With 4 threads, a 1000003-byte file
            // splits into 250000, 250000, 250000 and 250003 bytes, so this offset is 750000 and
            // this part carries the 3 extra bytes.
            long pos = SplitBytes[0] + SplitBytes[1] + SplitBytes[2];		//Reading starting position
            currentBytes4 = 0;               //Has been downloaded  bytes			

            string tmpDF = TmpDownFile;
            tmpDF = tmpDF.LastIndexOf("\\", tmpDF.Length - 1, 1) > 0 ? tmpDF : tmpDF + "\\";
            tmpDF += "4.tmp";
            if (System.IO.File.Exists(tmpDF))
            {
                System.IO.File.Delete(tmpDF);
            }
            FileStream fs = new FileStream(tmpDF, FileMode.CreateNew);
            BinaryWriter w = new BinaryWriter(fs);

            try
            {
                readCount = readCount <= SplitBytes[3] ? readCount : (int)SplitBytes[3];
                while (read > 0)
                {
                    byte[] b = server.LoadFile(rfile, pos, readCount, ref read);

                    if (read > 0)
                    {
                        w.Write(b);
                    }

                    pos += read;
                    currentBytes4 += read;
                    readCount = SplitBytes[3] - currentBytes4 > readCount ? readCount : (int)(SplitBytes[3] - currentBytes4);

                    lock (pbDownFile)
                    {
                        ChangeControl(lvUpdateList, delegate { lvUpdateList.Items[lvUpdateList.Items.Count - 1].SubItems[2].Text = (FileBytes == 0 ? 100 : (int)(currentBytes * 100 / FileBytes)).ToString() + "%"; });
                        ChangeControl(pbDownFile, delegate { pbDownFile.Value += read; });
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                w.Close();
                fs.Close();
                finished4 = true;
            }


        }

        private void DownLoad5()
        {
            finished5 = false;               //is download finished
            int readCount = READ_COUNT;		//read bytes one time,can't greater this values
            string rfile = RemotingFile;
            int read = 1;					//really bytes dowloaded ,when the download finished , the value will 0
            // Part 5 starts after the first four. With 5 threads and 1000003 bytes, the parts are
            // 200000 four times and then 200003, so this offset is 800000.
            long pos = SplitBytes[0] + SplitBytes[1] + SplitBytes[2] + SplitBytes[3];		//Reading starting position
            currentBytes5 = 0;               //Has been downloaded  bytes			

            string tmpDF = TmpDownFile;
            tmpDF = tmpDF.LastIndexOf("\\", tmpDF.Length - 1, 1) > 0 ? tmpDF : tmpDF + "\\";
            tmpDF += "5.tmp";
            if (System.IO.File.Exists(tmpDF))
            {
                System.IO.File.Delete(tmpDF);
            }
            FileStream fs = new FileStream(tmpDF, FileMode.CreateNew);
            BinaryWriter w = new BinaryWriter(fs);

            try
            {
                readCount = readCount <= SplitBytes[4] ? readCount : (int)SplitBytes[4];
                while (read > 0)
                {
                    byte[] b = server.LoadFile(rfile, pos, readCount, ref read);

                    if (read > 0)
                    {
                        w.Write(b);
                    }

                    pos += read;
                    currentBytes5 += read;
                    readCount = SplitBytes[4] - currentBytes5 > readCount ? readCount : (int)(SplitBytes[4] - currentBytes5);

                    lock (pbDownFile)
                    {
                        ChangeControl(lvUpdateList, delegate { lvUpdateList.Items[lvUpdateList.Items.Count - 1].SubItems[2].Text = (FileBytes == 0 ? 100 : (int)(currentBytes * 100 / FileBytes)).ToString() + "%"; });
                        ChangeControl(pbDownFile, delegate { pbDownFile.Value += read; });
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                w.Close();
                fs.Close();
                finished5 = true;
            }

        }
        //控件只在创建它的界面线程上改动
        private static void ChangeControl(Control control, MethodInvoker change)
        {
            // InvokeRequired is true off the thread that created the control. Invoke then runs the
            // change on that thread and waits for it. On the UI thread, or before the control has
            // a handle, the change runs at once.
            if (control.InvokeRequired)
            {
                control.Invoke(change);
            }
            else
            {
                change();
            }
        }
        /// <summary>
        /// Inserts thousands separators into a digit string. It walks back from the last character
        /// and puts a comma before each group of three already placed, so "1234567" becomes
        /// "1,234,567" and "123" stays "123". It feeds the size column of the update list.
        /// </summary>
        private string formatString(string  str)
        {
            //格式化文件大小
            string _str = "";
            char[] c_Array = str.ToCharArray();
            int commaIndex = 0;
            for (int i = c_Array.Length; i >= 1; i--)
            {
                if (commaIndex > 0 && commaIndex % 3 == 0)
                {
                    _str = "," + _str;
                }
                _str = c_Array[i - 1] + _str;
                commaIndex++;
            }
            return _str;
        }
        /// <summary>
        /// Reads part index, counted from 1, into one array sized SplitBytes[index-1] and deletes
        /// the part file. If the file is missing, the zero-filled array of that size is returned.
        /// </summary>
        private byte[] GetTmpFile(int index)
        {
            string tmpDF = TmpDownFile;
            tmpDF = tmpDF.LastIndexOf("\\", tmpDF.Length - 1, 1) > 0 ? tmpDF : tmpDF + "\\";
            tmpDF = tmpDF + index.ToString() + ".tmp";
            int len = (int)SplitBytes[index - 1];
            byte[] b = new byte[len];
            if (System.IO.File.Exists(tmpDF))
            {

                FileStream fs = new FileStream(tmpDF, FileMode.Open, FileAccess.Read, FileShare.Read);
                BinaryReader r = new BinaryReader(fs);
                try
                {
                    // The whole part is read with one call into the array sized for it, so the
                    // part is held in memory at once.
                    r.Read(b, 0, len);
                }
                catch
                {
                    b = null;
                    throw;
                }
                finally
                {
                    r.Close();
                    fs.Close();
                    // The part file is deleted in finally, whether the read succeeded or failed.
                    System.IO.File.Delete(tmpDF);
                }
            }

            return b;
        }
        /// <summary>
        /// Streams part index into the merge writer in blocks of 1048000 bytes, then deletes the
        /// part file in finally, even if the copy failed. pos tracks how far the copy has got, and
        /// a read of 0 ends the loop. A 2500000-byte part is copied as 1048000, 1048000 and 404000
        /// bytes.
        /// </summary>
        private void GetTmpFile2(System.IO.BinaryWriter w, int index)
        {
            string tmpDF = TmpDownFile;
            tmpDF = tmpDF.LastIndexOf("\\", tmpDF.Length - 1, 1) > 0 ? tmpDF : tmpDF + "\\";
            tmpDF = tmpDF + index.ToString() + ".tmp";
            int count = 1048000;
            int read = 1;                   //really bytes writed ,when the download finished , the value will 0
            byte[] b=new byte[count];
            long pos = 0;                   //Reading starting position
            FileStream fs = new FileStream(tmpDF, FileMode.Open, FileAccess.Read, FileShare.Read);
            BinaryReader r = new BinaryReader(fs);
            if (System.IO.File.Exists(tmpDF))
            {
                try
                {
                    while (read > 0)
                    {
                        b = new byte[count];
                        fs.Seek(pos, SeekOrigin.Begin);
                        read  = r.Read(b, 0,count);
                        pos += read;
                        if (read > 0)
                        {
                            w.Write(b, 0, read);
                        }
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    fs.Close();
                    r.Close();
                    b = null;
                    System.IO.File.Delete(tmpDF);
                }
            }


        }

        /// <summary>
        /// Allocates one array per part, sized from SplitBytes, so it must run after
        /// CurrentResource is set for the file. Parts that are not used get zero-length arrays.
        /// </summary>
        private void InitBuffers()
        {
            Buffer1 = null;
            Buffer2 = null;
            Buffer3 = null;
            Buffer4 = null;
            Buffer5 = null;
            Buffer1 = new byte[SplitBytes[0]];
            Buffer2 = new byte[SplitBytes[1]];
            Buffer3 = new byte[SplitBytes[2]];
            Buffer4 = new byte[SplitBytes[3]];
            Buffer5 = new byte[SplitBytes[4]];
        }

        
        /// <summary>
        /// Splits FileBytes into up to five contiguous part lengths that always add up to the file
        /// size. Every used part except the last gets totalBytes/threadNum, and the last takes the
        /// rest. For 10 bytes: 3 threads give 3, 3, 4 and 4 threads give 2, 2, 2, 4.
        /// </summary>
        private long[] SetSplitBytes(int threadNum)
        {
            long totalBytes = FileBytes;
            long bytes1 = 0;
            long bytes2 = 0;
            long bytes3 = 0;
            long bytes4 = 0;
            long    bytes5 = 0;
            // Files under 5 bytes go into part 1 alone; otherwise 4 bytes over 5 threads would
            // give parts of 0, 0, 0, 0 and 4.
            if (totalBytes < 5)
            {
                threadNum = 1;
            }
            switch (threadNum)
            {
                case 1:
                    bytes1 = totalBytes;
                    bytes2 = 0;
                    bytes3 = 0;
                    bytes4 = 0;
                    bytes5 = 0;
                    break;
                case 2:
                    bytes1 = totalBytes / 2;
                    bytes2 = totalBytes - bytes1;
                    bytes3 = 0;
                    bytes4 = 0;
                    bytes5 = 0;
                    break;
                case 3:
                    bytes1 = totalBytes / 3;
                    bytes2 = bytes1;
                    bytes3 = totalBytes - 2 * bytes1;
                    bytes4 = 0;
                    bytes5 = 0;
                    break;
                case 4:
                    bytes1 = totalBytes / 4;
                    bytes2 = bytes1;
                    bytes3 = bytes1;
                    bytes4 = totalBytes - 3 * bytes1;
                    bytes5 = 0;
                    break;
                case 5:
                    bytes1 = totalBytes / 5;
                    bytes2 = bytes1;
                    bytes3 = bytes1;
                    bytes4 = bytes1;
                    bytes5 = totalBytes - 4 * bytes1;
                    break;
                // A ThreadNum outside 1 to 5 keeps the whole file in part 1. This matches TStart,
                // which then starts only DownLoad1.
                default:
                    bytes1 = totalBytes;
                    bytes2 = 0;
                    bytes3 = 0;
                    bytes4 = 0;
                    bytes5 = 0;
                    break;
            }
            // The array always has five entries, and parts beyond threadNum are 0, which keeps the
            // start-offset sums in DownLoad2 to DownLoad5 in range.
            long[] list = new long[5];
            list[0] = bytes1;
            list[1] = bytes2;
            list[2] = bytes3;
            list[3] = bytes4;
            list[4] = bytes5;
            return list;
        }



        //多线程
        private void TStart()
        {
            // Body of the background thread started by UpdateFile(). After the GetFiles scan and a
            // fresh hidden _DownLoad_Temp folder, it walks the top level of SourcePath. Each file
            // that passes the keep-or-replace rule is moved aside by BackUpFile, listed in
            // lvUpdateList, downloaded by ThreadNum workers and merged by CreateFile before the
            // next entry starts. Subfolders go to TStart(url, path).
            GetFiles();//取得文件个数，用以作分母
            downCount = 0; //初始化指为0
            // Shows (0/N), where N comes from allCount, the number of names GetFiles put in
            // dFiles.
            ChangeControl(lbDownCount, delegate { lbDownCount.Text = "(" + downCount.ToString() + "/" + allCount.ToString() + ")"; });
            ChangeControl(pbDownFile, delegate { pbDownFile.Value = 0; });          // value 为0
            ChangeControl(pbDownFile, delegate { pbDownFile.Maximum = fileAllBytes; });// 特别注意重大这里，这指定的进度条的最大值
            this.K = 1;
            bool needDownload = false;
            string rpath = SourcePath;
            string tpath = TargePath;
            // Clears the replaced-file log for this run.
            this.fileUpdate = "\n";

            // The top level is listed again here, because the nested GetFiles calls left
            // DirectoryList pointing at the last folder they visited.
            DirectoryList = server.GetDirectoryContents(rpath, false);
            tpath = tpath.LastIndexOf("\\", tpath.Length - 1, 1) > 0 ? tpath : tpath + "\\";
            // Starts from an empty temp folder; DeleteBackUpDirectory removes it together with its
            // contents.
            if (System.IO.Directory.Exists(TmpDownFile))
            {
                this.DeleteBackUpDirectory(TmpDownFile);
            }
            // CreateDirectory returns the folder's DirectoryInfo, so the Hidden attribute is set
            // in the same statement.
            System.IO.Directory.CreateDirectory(TmpDownFile).Attributes = System.IO.FileAttributes.Hidden;
            foreach (DictionaryEntry de in DirectoryList)
            {
                // Forces SplitBytes to be recomputed for this entry; without this reset, the
                // previous file's part lengths would be used.
                _SplitBytes = null;

                CurrentResource = (Resource)de.Value;
                if (!System.IO.Directory.Exists(tpath))
                {
                    System.IO.Directory.CreateDirectory(tpath);
                }
                if (!CurrentResource.IsFolder)
                {
                    // EntryName throws for a server name that would not stay inside tpath, and
                    // that exception propagates out of TStart.
                    string targetfile = tpath + EntryName(CurrentResource.Name);
                    try
                    {
                        // The catch guards only these Substring calls. Filename and FileType are
                        // fields; CreateFile reads Filename for its log line.
                        this.Filename = targetfile.Substring(targetfile.LastIndexOf('\\') + 1);
                        this.FileType = Filename.Substring(Filename.LastIndexOf('.') + 1);
                    }
                    catch 
                    {
                    }
                    // Excluded names are never downloaded. Otherwise a missing target, a name
                    // found in fileLists, or any type other than EXE or DLL means download, while
                    // an existing EXE or DLL not in fileLists is kept. GetFiles must apply the
                    // same rule, or allCount and the bar maximum will not match the work done
                    // here.
                    if (Filename.IndexOf("AppStart") >=0 || Filename.Trim() == "" || exceptionFileList.ToUpper().Contains(Filename.ToUpper()))
                    {
                        needDownload = false;
                    }
                    else if (!System.IO.File.Exists(targetfile) || fileLists.Contains(Filename) || (FileType.ToUpper() != "EXE" && FileType.ToUpper() != "DLL"))
                    {
                        needDownload = true;
                    }
                    else
                    {
                        needDownload = false;
                    }
                    if (needDownload)
                    {
                        // Workers read RemotingFile and CreateFile writes DescFile, so both are
                        // set before any thread starts.
                        RemotingFile = CurrentResource.Url;
                        DescFile = targetfile;

                        try
                        {
                            // The old file is deleted, after an optional backup, before the
                            // workers start, since CreateFile later opens DescFile with CreateNew.
                            this.BackUpFile(DescFile, READ_COUNT);
                        }                       
                        catch (System.Exception ex)
                        {
                            // With backup on, any backup copy of this file is removed before the
                            // error propagates. The rest of the run, including the cleanup of the
                            // backup and temp folders, is then skipped.
                            if (this.BlnBack)
                            {
                                string backupFile = System.IO.Path.Combine(System.IO.Path.Combine(this.TargePath,this.backupPath), DescFile.Substring(targePath.TrimEnd('\\').Length + 1));
                                if (System.IO.File.Exists(backupFile))
                                {
                                    System.IO.File.Delete(backupFile);
                                }
                            }
                            throw ex;
                        }
                        // The row is added before the workers start, because they update the last
                        // row of the list.
                        ChangeControl(lvUpdateList, delegate { lvUpdateList.Items.Add(new ListViewItem(new string[] { CurrentResource.Name, this.formatString(CurrentResource.Size.ToString()), "0%" })); });
                        fileCount++;
                        // All flags start false; each case below then presets the flags of the
                        // workers it does not start.
                        finished1 = finished2 = finished3 = finished4 = finished5 = false;
                        // One case per worker count, each starting DownLoad1 to DownLoadN. This
                        // must match the part lengths SetSplitBytes produced for the same
                        // ThreadNum.
                        switch (ThreadNum)
                        {
                            case 1:
                                {
                                    Thread tDown1;
                                    tDown1 = new Thread(new ThreadStart(DownLoad1));
                                    // Background threads do not keep the process alive after the
                                    // foreground threads have ended.
                                    tDown1.IsBackground = true;

                                    finished2 = true;
                                    finished3 = true;
                                    finished4 = true;
                                    finished5 = true;
                                    tDown1.Start();

                                    // Spins on this thread until finished is true, posting K to
                                    // label2 on every pass. Because Invoke waits for the UI
                                    // thread, each pass lasts one round trip to it.
                                    while (!finished)
                                    {
                                        ChangeControl(label2, delegate { this.label2.Text = K.ToString(); });
                                        this.K++;
                                    }

                                    if (finished)
                                    {

                                        // Reached after every worker's finally block, which closes
                                        // its part file before setting its flag, so all parts are
                                        // closed when they are merged.
                                        CreateFile();
                                        downCount += 1;
                                        // The (done/total) counter moves only after the merge, so
                                        // it counts finished files.
                                        ChangeControl(lbDownCount, delegate { lbDownCount.Text = "(" + downCount.ToString() + "/" + allCount.ToString() + ")"; });

                                    }
                                    break;
                                }
                            case 2:
                                {
                                    Thread tDown1;
                                    tDown1 = new Thread(new ThreadStart(DownLoad1));
                                    tDown1.IsBackground = true;
                                    Thread tDown2;
                                    tDown2 = new Thread(new ThreadStart(DownLoad2));
                                    tDown2.IsBackground = true;

                                    finished3 = true;
                                    finished4 = true;
                                    finished5 = true;
                                    tDown1.Start();
                                    tDown2.Start();
                                    while (!finished)
                                    {
                                        ChangeControl(label2, delegate { this.label2.Text = K.ToString(); });
                                        this.K++;
                                    }
                                    if (finished)
                                    {
                                        CreateFile();
                                        downCount += 1;
                                        ChangeControl(lbDownCount, delegate { lbDownCount.Text = "(" + downCount.ToString() + "/" + allCount.ToString() + ")"; });

                                    }
                                    break;
                                }
                            case 3:
                                {
                                    Thread tDown1;
                                    tDown1 = new Thread(new ThreadStart(DownLoad1));
                                    tDown1.IsBackground = true;
                                    Thread tDown2;
                                    tDown2 = new Thread(new ThreadStart(DownLoad2));
                                    tDown2.IsBackground = true;
                                    Thread tDown3;
                                    tDown3 = new Thread(new ThreadStart(DownLoad3));
                                    tDown3.IsBackground = true;

                                    finished4 = true;
                                    finished5 = true;
                                    tDown1.Start();
                                    tDown2.Start();
                                    tDown3.Start();
                                    while (!finished)
                                    {
                                        ChangeControl(label2, delegate { this.label2.Text = K.ToString(); });
                                        this.K++;
                                    }
                                    if (finished)
                                    {
                                        CreateFile();
                                        downCount += 1;
                                        ChangeControl(lbDownCount, delegate { lbDownCount.Text = "(" + downCount.ToString() + "/" + allCount.ToString() + ")"; });

                                    }
                                    break;
                                }
                            case 4:
                                {
                                    Thread tDown1;
                                    tDown1 = new Thread(new ThreadStart(DownLoad1));
                                    tDown1.IsBackground = true;
                                    Thread tDown2;
                                    tDown2 = new Thread(new ThreadStart(DownLoad2));
                                    tDown2.IsBackground = true;
                                    Thread tDown3;
                                    tDown3 = new Thread(new ThreadStart(DownLoad3));
                                    tDown3.IsBackground = true;
                                    Thread tDown4;
                                    tDown4 = new Thread(new ThreadStart(DownLoad4));
                                    tDown4.IsBackground = true;

                                    finished5 = true;
                                    tDown1.Start();
                                    tDown2.Start();
                                    tDown3.Start();
                                    tDown4.Start();
                                    while (!finished)
                                    {
                                        ChangeControl(label2, delegate { this.label2.Text = K.ToString(); });
                                        this.K++;
                                    }
                                    if (finished)
                                    {
                                        CreateFile();
                                        downCount += 1;
                                        ChangeControl(lbDownCount, delegate { lbDownCount.Text = "(" + downCount.ToString() + "/" + allCount.ToString() + ")"; });

                                    }
                                    break;
                                }
                            case 5:
                                {
                                    Thread tDown1;
                                    tDown1 = new Thread(new ThreadStart(DownLoad1));
                                    tDown1.IsBackground = true;
                                    Thread tDown2;
                                    tDown2 = new Thread(new ThreadStart(DownLoad2));
                                    tDown2.IsBackground = true;
                                    Thread tDown3;
                                    tDown3 = new Thread(new ThreadStart(DownLoad3));
                                    tDown3.IsBackground = true;
                                    Thread tDown4;
                                    tDown4 = new Thread(new ThreadStart(DownLoad4));
                                    tDown4.IsBackground = true;
                                    Thread tDown5;
                                    tDown5 = new Thread(new ThreadStart(DownLoad5));
                                    tDown5.IsBackground = true;

                                    // All five workers run, so no flag is preset.
                                    tDown1.Start();
                                    tDown2.Start();
                                    tDown3.Start();
                                    tDown4.Start();
                                    tDown5.Start();
                                    while (!finished)
                                    {
                                        ChangeControl(label2, delegate { this.label2.Text = K.ToString(); });
                                        this.K++;
                                    }

                                    if (finished)
                                    {
                                        CreateFile();
                                        downCount += 1;
                                        ChangeControl(lbDownCount, delegate { lbDownCount.Text = "(" + downCount.ToString() + "/" + allCount.ToString() + ")"; });

                                    }
                                    break;
                                }
                            // A ThreadNum outside 1 to 5 downloads with worker 1 alone, matching
                            // the one whole-file part that SetSplitBytes gives in that case.
                            default:
                                {
                                    Thread tDown1;
                                    tDown1 = new Thread(new ThreadStart(DownLoad1));
                                    tDown1.IsBackground = true;

                                    finished2 = true;
                                    finished3 = true;
                                    finished4 = true;
                                    finished5 = true;
                                    tDown1.Start();
                                    while (!finished)
                                    {
                                        ChangeControl(label2, delegate { this.label2.Text = K.ToString(); });
                                        this.K++;
                                    }
                                    if (finished)
                                    {
                                        CreateFile();
                                        downCount += 1;
                                        ChangeControl(lbDownCount, delegate { lbDownCount.Text = "(" + downCount.ToString() + "/" + allCount.ToString() + ")"; });

                                    }
                                    break;
                                }
                        }


                    }

                }
                else
                {
                    // Subfolders are handled by the recursive overload, which shares the same
                    // counters, controls and temp folder.
                    string tf = tpath + EntryName(CurrentResource.Name) + "\\";
                    this.TStart(CurrentResource.Url, tf);
                }
            }

            // 多线程结束
            this.DeleteBackUpDirectory(System.IO.Path.Combine(TargePath, backupPath));
            // Reached only when every entry succeeded. The backup folder under TargePath has just
            // been removed, and now the temp folder follows.
            if (System.IO.Directory.Exists(TmpDownFile))
            {
                this.DeleteBackUpDirectory(TmpDownFile);
            }
            
            // An exception earlier in the run skips this step, so btnFinish is enabled only after
            // a complete run.
            ChangeControl(btnFinish, delegate { btnFinish.Enabled = true; });
        }
        /// <summary>
        /// Recursive form of TStart for one remote subfolder. It applies the same rule, backup,
        /// workers and merge, but does not reset the counters, the log or the temp folder, and it
        /// returns the running fileCount.
        /// </summary>
        public int TStart(string sourePath, string targetPath)
        {
            bool needDownload = false;
            DirectoryList = server.GetDirectoryContents(sourePath, false);
            targetPath = targetPath.LastIndexOf("\\", targetPath.Length - 1, 1) > 0 ? targetPath : targetPath + "\\";
            foreach (DictionaryEntry de in DirectoryList)
            {
                // The cached split is dropped for each entry, as at the top level.
                _SplitBytes = null;

                CurrentResource = (Resource)de.Value;
                if (!System.IO.Directory.Exists(targetPath))
                {
                    System.IO.Directory.CreateDirectory(targetPath);
                }
                if (!CurrentResource.IsFolder)
                {
                    string targetfile = targetPath + EntryName(CurrentResource.Name);
                    try
                    {
                        this.Filename = targetfile.Substring(targetfile.LastIndexOf('\\') + 1);
                        this.FileType = Filename.Substring(Filename.LastIndexOf('.') + 1);
                    }
                    catch
                    {
                    }
                    // Must stay the same as the rule in TStart() and GetFiles so that the counter
                    // and the bar total match.
                    if (Filename.IndexOf("AppStart") >= 0 || Filename.Trim()==""|| exceptionFileList.ToUpper().Contains(Filename.ToUpper()))
                    {
                        needDownload = false;
                    }
                    else if (!System.IO.File.Exists(targetfile) || fileLists.Contains(Filename) || (FileType.ToUpper() != "EXE" && FileType.ToUpper() != "DLL"))
                    {
                        needDownload = true;
                    }
                    else
                    {
                        needDownload = false;
                    }
                    if (needDownload)
                    {
                        RemotingFile = CurrentResource.Url;
                        DescFile = targetfile;

                        try
                        {
                            this.BackUpFile(DescFile, READ_COUNT);
                        }                       
                        catch (System.Exception ex)
                        {
                            if (this.BlnBack)
                            {
                                string backupFile = System.IO.Path.Combine(System.IO.Path.Combine(this.TargePath, this.backupPath), DescFile.Substring(targePath.TrimEnd('\\').Length + 1));
                                if (System.IO.File.Exists(backupFile))
                                {
                                    System.IO.File.Delete(backupFile);
                                }
                            }
                            throw ex;
                        }
                        // The row goes in before the workers start, since they write into the last
                        // row.
                        ChangeControl(lvUpdateList, delegate { lvUpdateList.Items.Add(new ListViewItem(new string[] { CurrentResource.Name, this.formatString(CurrentResource.Size.ToString()), "0%" })); });
                        fileCount++;
                        finished1 = finished2 = finished3 = finished4 = finished5 = false;
                        switch (ThreadNum)
                        {
                            case 1:
                                {
                                    Thread tDown1;
                                    tDown1 = new Thread(new ThreadStart(DownLoad1));
                                    tDown1.IsBackground = true;

                                    finished2 = true;
                                    finished3 = true;
                                    finished4 = true;
                                    finished5 = true;
                                    tDown1.Start();

                                    while (!finished)
                                    {
                                        ChangeControl(label2, delegate { this.label2.Text = K.ToString(); });
                                        this.K++;
                                    }

                                    if (finished)
                                    {
                                        // CreateFile joins this file's parts into DescFile before
                                        // the loop moves to the next entry.
                                        CreateFile();
                                        downCount += 1;
                                        ChangeControl(lbDownCount, delegate { lbDownCount.Text = "(" + downCount.ToString() + "/" + allCount.ToString() + ")"; });

                                    }
                                    break;
                                }
                            case 2:
                                {
                                    Thread tDown1;
                                    tDown1 = new Thread(new ThreadStart(DownLoad1));
                                    tDown1.IsBackground = true;
                                    Thread tDown2;
                                    tDown2 = new Thread(new ThreadStart(DownLoad2));
                                    tDown2.IsBackground = true;

                                    finished3 = true;
                                    finished4 = true;
                                    finished5 = true;
                                    tDown1.Start();
                                    tDown2.Start();
                                    while (!finished)
                                    {
                                        ChangeControl(label2, delegate { this.label2.Text = K.ToString(); });
                                        this.K++;
                                    }
                                    if (finished)
                                    {
                                        CreateFile();
                                        downCount += 1;
                                        ChangeControl(lbDownCount, delegate { lbDownCount.Text = "(" + downCount.ToString() + "/" + allCount.ToString() + ")"; });

                                    }
                                    break;
                                }
                            case 3:
                                {
                                    Thread tDown1;
                                    tDown1 = new Thread(new ThreadStart(DownLoad1));
                                    tDown1.IsBackground = true;
                                    Thread tDown2;
                                    tDown2 = new Thread(new ThreadStart(DownLoad2));
                                    tDown2.IsBackground = true;
                                    Thread tDown3;
                                    tDown3 = new Thread(new ThreadStart(DownLoad3));
                                    tDown3.IsBackground = true;

                                    finished4 = true;
                                    finished5 = true;
                                    tDown1.Start();
                                    tDown2.Start();
                                    tDown3.Start();
                                    while (!finished)
                                    {
                                        ChangeControl(label2, delegate { this.label2.Text = K.ToString(); });
                                        this.K++;
                                    }
                                    if (finished)
                                    {
                                        CreateFile();
                                        downCount += 1;
                                        ChangeControl(lbDownCount, delegate { lbDownCount.Text = "(" + downCount.ToString() + "/" + allCount.ToString() + ")"; });

                                    }
                                    break;
                                }
                            case 4:
                                {
                                    Thread tDown1;
                                    tDown1 = new Thread(new ThreadStart(DownLoad1));
                                    tDown1.IsBackground = true;
                                    Thread tDown2;
                                    tDown2 = new Thread(new ThreadStart(DownLoad2));
                                    tDown2.IsBackground = true;
                                    Thread tDown3;
                                    tDown3 = new Thread(new ThreadStart(DownLoad3));
                                    tDown3.IsBackground = true;
                                    Thread tDown4;
                                    tDown4 = new Thread(new ThreadStart(DownLoad4));
                                    tDown4.IsBackground = true;

                                    finished5 = true;
                                    tDown1.Start();
                                    tDown2.Start();
                                    tDown3.Start();
                                    tDown4.Start();
                                    while (!finished)
                                    {
                                        ChangeControl(label2, delegate { this.label2.Text = K.ToString(); });
                                        this.K++;
                                    }
                                    if (finished)
                                    {
                                        CreateFile();
                                        downCount += 1;
                                        ChangeControl(lbDownCount, delegate { lbDownCount.Text = "(" + downCount.ToString() + "/" + allCount.ToString() + ")"; });

                                    }
                                    break;
                                }
                            case 5:
                                {
                                    Thread tDown1;
                                    tDown1 = new Thread(new ThreadStart(DownLoad1));
                                    tDown1.IsBackground = true;
                                    Thread tDown2;
                                    tDown2 = new Thread(new ThreadStart(DownLoad2));
                                    tDown2.IsBackground = true;
                                    Thread tDown3;
                                    tDown3 = new Thread(new ThreadStart(DownLoad3));
                                    tDown3.IsBackground = true;
                                    Thread tDown4;
                                    tDown4 = new Thread(new ThreadStart(DownLoad4));
                                    tDown4.IsBackground = true;
                                    Thread tDown5;
                                    tDown5 = new Thread(new ThreadStart(DownLoad5));
                                    tDown5.IsBackground = true;

                                    tDown1.Start();
                                    tDown2.Start();
                                    tDown3.Start();
                                    tDown4.Start();
                                    tDown5.Start();
                                    while (!finished)
                                    {
                                        ChangeControl(label2, delegate { this.label2.Text = K.ToString(); });
                                        this.K++;
                                    }

                                    if (finished)
                                    {
                                        CreateFile();
                                        downCount += 1;
                                        ChangeControl(lbDownCount, delegate { lbDownCount.Text = "(" + downCount.ToString() + "/" + allCount.ToString() + ")"; });

                                    }
                                    break;
                                }
                            default:
                                {
                                    Thread tDown1;
                                    tDown1 = new Thread(new ThreadStart(DownLoad1));
                                    tDown1.IsBackground = true;

                                    finished2 = true;
                                    finished3 = true;
                                    finished4 = true;
                                    finished5 = true;
                                    tDown1.Start();
                                    while (!finished)
                                    {
                                        ChangeControl(label2, delegate { this.label2.Text = K.ToString(); });
                                        this.K++;
                                    }
                                    if (finished)
                                    {
                                        CreateFile();
                                        downCount += 1;
                                        ChangeControl(lbDownCount, delegate { lbDownCount.Text = "(" + downCount.ToString() + "/" + allCount.ToString() + ")"; });

                                    }
                                    break;
                                }
                        }


                    }

                }
                else
                {
                    string tf = targetPath + EntryName(CurrentResource.Name) + "\\";
                    // Nested folders recurse again with the path extended by one folder name.
                    this.TStart(CurrentResource.Url, tf);
                }
            }

            // 多线程结束
            return fileCount;
        }
        //升级文件多线程
        public void UpdateFile()
        {
            // Entry point of the threaded update. Call it on the UI thread after setting
            // SourcePath, TargePath, lvUpdateList and pbDownFile, since btnStart is changed
            // directly here. It returns at once; TStart runs on a background thread and enables
            // btnFinish when it is done.
            btnStart.Enabled = false;
            this.finished1 = false;
            this.finished2 = false;
            this.finished3 = false;
            this.finished4 = false;
            this.finished5 = false;

            this.threadDown = new System.Threading.Thread(new ThreadStart(this.TStart));
            this.threadDown.IsBackground = true;
            this.threadDown.Start();
        }
        //计算文件个数
        private int allCount
        {
            get
            {
                // Counts non-empty entries: "a.dll;b.xml;" gives 2, and an empty dFiles gives 0.
                return dFiles.Split(new char[]{';'},System.StringSplitOptions.RemoveEmptyEntries).Length;
            }
        }
        //获取临时文件夹路径
        private string TmpDownFile
        {
            get
            {
                // Part files live under the target root, for example
                // "C:\App\_DownLoad_Temp\1.tmp".
                return System.IO.Path.Combine(this.TargePath, "_DownLoad_Temp");
            }
        }
        //获取文件
        private void GetFiles()
        {
            // Pre-scan for TStart. It walks the same tree with the same rules but downloads
            // nothing, collecting the names to fetch in dFiles and their sizes in fileAllBytes. It
            // also creates local folders, resets the temp folder and the fileUpdate log, and
            // leaves CurrentResource, Filename and DirectoryList at the last entry it saw, which
            // TStart then overwrites.
            fileAllBytes = 0;
            dFiles = "";
            string sourePath = SourcePath;
            string targetPath = TargePath;
            fileUpdate = "\n";

            DirectoryList = server.GetDirectoryContents(sourePath, false);
            targetPath = targetPath.LastIndexOf("\\", targetPath.Length - 1, 1) > 0 ? targetPath : targetPath + "\\";
            if (System.IO.Directory.Exists(TmpDownFile))
            {
                this.DeleteBackUpDirectory(TmpDownFile);
            }
            System.IO.Directory.CreateDirectory(TmpDownFile).Attributes = System.IO.FileAttributes.Hidden;

            foreach (DictionaryEntry de in DirectoryList)
            {
                _SplitBytes = null;

                CurrentResource = (Resource)de.Value;
                // Local folders are created during the scan, even where no file will be
                // downloaded.
                if (!System.IO.Directory.Exists(targetPath))
                {
                    System.IO.Directory.CreateDirectory(targetPath);
                }
                if (!CurrentResource.IsFolder)
                {
                    string targetfile = targetPath + EntryName(CurrentResource.Name);
                    try
                    {
                        this.Filename = targetfile.Substring(targetfile.LastIndexOf('\\') + 1);
                        this.FileType = Filename.Substring(Filename.LastIndexOf('.') + 1);
                    }
                    catch
                    {
                    }
                    // Excluded names are skipped first. Of the rest, only those the download rule
                    // selects are counted, so existing EXE and DLL files not in fileLists add
                    // nothing.
                    if (!(Filename.IndexOf("AppStart")>=0 || Filename.Trim()==""||exceptionFileList.ToUpper().Contains(Filename.ToUpper())) && (!System.IO.File.Exists(targetfile) || fileLists.Contains(Filename) || (FileType.ToUpper() != "EXE" && FileType.ToUpper() != "DLL")))
                    {
                        dFiles += Filename + ";";
                        // Each size is cast to int before it is added, and the total becomes
                        // ProgressBar.Maximum, which is also an int.
                        fileAllBytes += (int)CurrentResource.Size;
                    }

                }
                else
                {
                    string dFile1 = targetPath + EntryName(CurrentResource.Name) + "\\";
                    GetFiles(CurrentResource.Url, dFile1);
                }
            }
        }
        /// <summary>
        /// Recursive part of the pre-scan for one subfolder. It adds to dFiles and fileAllBytes
        /// without resetting them.
        /// </summary>
        private void GetFiles(string sourePath, string targetPath)
        {

            DirectoryList = server.GetDirectoryContents(sourePath, false);
            targetPath = targetPath.LastIndexOf("\\", targetPath.Length - 1, 1) > 0 ? targetPath : targetPath + "\\";
            foreach (DictionaryEntry de in DirectoryList)
            {
                _SplitBytes = null;

                CurrentResource = (Resource)de.Value;
                if (!System.IO.Directory.Exists(targetPath))
                {
                    System.IO.Directory.CreateDirectory(targetPath);
                }
                if (!CurrentResource.IsFolder)
                {
                    string targetfile = targetPath + EntryName(CurrentResource.Name);
                    try
                    {
                        this.Filename = targetfile.Substring(targetfile.LastIndexOf('\\') + 1);
                        this.FileType = Filename.Substring(Filename.LastIndexOf('.') + 1);
                    }
                    catch
                    {
                    }
                    // Same combined rule as the top level, so the names counted here are exactly
                    // the files TStart(url, path) will download.
                    if (!(Filename.IndexOf("AppStart") >= 0 || Filename.Trim() == ""|| exceptionFileList.ToUpper().Contains(Filename.ToUpper())) && (!System.IO.File.Exists(targetfile) || fileLists.Contains(Filename) || (FileType.ToUpper() != "EXE" && FileType.ToUpper() != "DLL")))
                    {
                        dFiles += Filename + ";";
                        fileAllBytes += (int)CurrentResource.Size;
                    }

                }
                else
                {
                    string dFile1 = targetPath + EntryName(CurrentResource.Name) + "\\";
                    GetFiles(CurrentResource.Url, dFile1);
                }
            }
        }
        #endregion

    }
}
