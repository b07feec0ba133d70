/*
 * Declares the calls a client makes on an update server: comparing its version against the
 * server's, listing server versions and directory contents, and reading files either in byte
 * chunks or as a stream.
 */
using System;
using System.Collections.Generic;

namespace SystemUpdate.Common
{
    public  interface IUpdateServer
    {
        bool CheckForUpdate(System.String clientVersion, ref  System.String updateUrl, ref  System.String serverVersion,  string pudgk);
        bool CheckForUpdate(System.String clientVersion, ref  System.String updateUrl, ref  System.String serverVersion, string pudgk,string AssemName);
        System.Data.DataTable GetServerVersions(string pudgk);
        /// <summary>
        /// The caller supplies the start offset and the requested count, and rCount is passed by
        /// reference so the implementation can report a byte count back.
        /// </summary>
        byte[] LoadFile(string filename, long index, int count, ref int rCount);
       System.IO.Stream LoadFile(System.String filename, ref System.Int64 index);
     
        System.Collections.SortedList GetDirectoryContents(System.String url, bool deep);
 
    }
}
