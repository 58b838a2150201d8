/*
 * Two data holders: a cursor over a directory's virtual files with an exact-match flag and
 * position, and a notification pairing a type with a URL.
 */
using System;
using System.Collections.Generic;
using Common;

namespace OblaRo
{
    internal class ENUM_INFO
    {
        public VirtualFile vfile;
        public Boolean ExactMatch;
        public int Index;
        public List<VirtualFile> DirectoryList;
        public string DirectoryId;

        /// <summary>
        /// Starts at index zero with an empty list, so items can be added at once.
        /// </summary>
        public ENUM_INFO()
        {
            Index = 0;
            vfile = null;
            ExactMatch = false;
            DirectoryList = new List<VirtualFile>();
        }

    }

    internal class UserNotification
    {
        public NotificationType NotificationType { get; set; }
        public string Url { get; set; }
    }
}
