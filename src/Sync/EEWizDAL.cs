/*
 * The export source contract that EwsDAL fills in, the folder tree it returns, and the progress
 * and pause/stop hooks a caller hands to a folder walk.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ExchPstExport.Proto.Json;

namespace ExchPstExport.Sync
{
    /// <summary>
    /// Called with the subject of the message being handled, or an empty string as a keep-alive.
    /// </summary>
    public delegate void EmailUpdateDelegate(String subject);

    public abstract class EEWizDAL
    {
        /// <summary>
        /// Set by the caller to end a walk before its next batch.
        /// </summary>
        public volatile bool stop = false;

        /// <summary>
        /// Folder the exported message files are written to.
        /// </summary>
        public String destination;

        /// <summary>
        /// Inclusive send-date range; by default every message falls inside it.
        /// </summary>
        public DateTime cutoffTimeStart = DateTime.MinValue;
        public DateTime cutoffTimeEnd = DateTime.MaxValue;

        public abstract void Init(String emailAddress);

        public abstract void UnInit();

        public abstract Tree GetFolders();

        public abstract void SaveEmails(Object folderTag, EmailUpdateDelegate updateEmailDelegate, String folderHeader, ref Status status, WaitPauseStop wps);

        public abstract void ClearEmails(Object folderTag, EmailUpdateDelegate upemailD, WaitPauseStop wps);

        public abstract void SetXOwner(String header, bool force);

        public abstract void SetOption(String option, Object value);
    }

    /// <summary>
    /// One folder of a mailbox or of the public folders, with its child folders in nodes.
    /// </summary>
    public class Tree
    {
        public String Name;
        public int Count;
        public String ID;
        public String Email;
        public EEWizDAL DAL;
        public String ID_Path;
        public String fullPath;
        public List<Tree> nodes = new List<Tree>();

        public Tree(String name, int count, String folderId, String email, EEWizDAL dal)
        {
            Name = name;
            Count = count;
            ID = folderId;
            Email = email;
            DAL = dal;
        }
    }

    /// <summary>
    /// Lets a caller hold a walk (Pause) or end it (Stop) from another thread.
    /// </summary>
    public class WaitPauseStop
    {
        public volatile bool Pause;
        public volatile bool Stop;

        public void CheckPause()
        {
            while (Pause && !Stop)
            {
                Thread.Sleep(100);
            }
        }
    }
}
