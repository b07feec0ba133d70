/*
 * Holds the name, URL, folder flag, size and last-modified time of one item, as plain get/set
 * properties over private fields with no checks.
 */
using System;

namespace SystemUpdate.Common
{
 /// <summary>
 /// Serializable lets instances pass through binary or remoting serialization, which copies every
 /// private field.
 /// </summary>
 [Serializable]
  public class Resource
    {
        private string _Name;
        private string _Url;
        private bool _IsFolder;
        /// <summary>
        /// Starts at zero, so an item whose size is never assigned reports 0.
        /// </summary>
        private long _size = 0;
        /// <summary>
        /// Defaults to DateTime.MinValue until a value is assigned.
        /// </summary>
        private DateTime _LastModified;
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
            }
        }
        public string Url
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
        public bool IsFolder
        {
            get
            {
                return _IsFolder;
            }
            set
            {
                _IsFolder = value;
            }
        }
        public long Size
        {
            get
            {
                return _size;
            }
            set
            {
                _size = value;
            }
        }

        public DateTime LastModified
        {
            get
            {
                return _LastModified;
            }
            set
            {
                _LastModified = value;
            }
        }
    }
}
