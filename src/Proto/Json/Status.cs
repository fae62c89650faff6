/*
 * Export records: the running counts of one folder export and the data logged for a skipped or
 * failed message.
 */
using System;

namespace ExchPstExport.Proto.Json
{
    public class Status
    {
        public String Id;
        public DateTime DateTimeExported;
        public String MailboxProvider;
        public String FolderName;
        public uint Processed;
        public uint Failed;
        public uint Skipped;
        public uint Total;
        public uint FolderProgress;
    }

    public class ExchangeItemData
    {
        public String ID;
        public String ExportID;
        public String Type;
        public String Subject;
        public DateTime DateTimeExported;
        public DateTime DateTimeSent;
        public String ItemOwner;
        public String ParentFolderName;

        public override String ToString()
        {
            return String.Format("{0} [{1}] \"{2}\" sent {3:u} in {4} of {5}", ID, Type, Subject, DateTimeSent, ParentFolderName, ItemOwner);
        }
    }
}
