/*
 * Exports messages from a mailbox or the public folder tree over Exchange Web Services to
 * individual files, and tags each exported message with a marker value in a spare extended
 * property. Init finds the server URL, either configured or by autodiscovery, builds the service
 * binding, and adds impersonation when the target mailbox differs from the connecting account.
 * GetFolders then walks the folder hierarchy into a Tree whose nodes are handed this object.
 * SaveEmails pages through one folder with a sync state, filters items by send date, marker and
 * class, downloads their MIME content in batches and writes each message to a file prefixed with
 * header lines. After a failure it drops to single-item batches and rewinds the sync state so one
 * bad message can be isolated, and ClearEmails walks a folder the same way to blank the markers.
 * SetOption calls must come before Init, because Init reads the credentials, server URL and public
 * folder flag they set.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using DirectorySearch;
using ExchPstExport.EWS.EWS;
using ExchPstExport.EWS.Interfaces;
using ExchPstExport.Proto.Json;
using ExchPstExport.Sync;

namespace ExchPstExport.EWS
{
    /**
     * Full reference
     * http://msdn.microsoft.com/en-us/library/aa563010.aspx
     * 
     * PropertyDefinitions
     * http://msdn.microsoft.com/en-us/library/aa493279.aspx
     * 
     */

    public class EwsDAL : EEWizDAL
    {
        /// <summary>
        /// Marker value written into a free extended property of each exported message. Both the
        /// already-processed check and ClearEmails compare against it case-insensitively.
        /// </summary>
        private const String MSEXC_ITEM_PROCESSED_FLAG = "255DAA0D-B0AF-4640-AEBB-4039B07E5F3B";

        /// <summary>
        /// Property set GUIDs passed to EWS as-is: the nine numeric ids below live in the first
        /// set, and the named extensionattribute8 property lives in the second.
        /// </summary>
        private const String PROP_MAPI = "00062004-0000-0000-C000-000000000046";
        private const String PROP_PUBLICSTRINGS = "00020329-0000-0000-C000-000000000046";
        /// <summary>
        /// appSettings keys that override the batch sizes below. When a key is absent or blank, the
        /// constants are used.
        /// </summary>
        private const String EWS_NUM_ITEMS_KEY = "EWSNumItems";
        private const String EWS_NUM_ITEMS_MAX_KEY = "EWSNumItemsMax";
        private const String IPM_NOTE = "IPM.Note";
        /// <summary>
        /// Default number of items per sync call in SaveEmails. The larger value is used by
        /// ClearEmails and after a sync call that returns no item lists.
        /// </summary>
        private const int EWS_NUM_ITEMS = 5;
        private const int EWS_NUM_ITEMS_MAX = 50;

        private ExchPstExport.EWS.Interfaces.IExchangeServiceBinding exBinding;

        private String usernamedomain;
        private String password;
        private String userguid;
        private String serverUrl;
        private bool publicFolderMode = false;

        /// <summary>
        /// Numeric ids in the PROP_MAPI set that are requested as string properties and used as
        /// candidate slots for the marker. The first entry is the fallback slot when no free one
        /// was found.
        /// </summary>
        private int[] extendedAttributes = new int[] { 32847, 32848, 32849, 32850, 32851, 32854, 32855, 32856, 32857 };

        /// <summary>
        /// When true, IsAlreadyProcessed reports nothing as processed, so marked messages are
        /// exported again.
        /// </summary>
        private bool processMarkItems = false;

        private String emailAddress = String.Empty;


        /// <summary>
        /// Turned off by the "markitems" option. When false, exported messages are not tagged.
        /// </summary>
        private bool markItems = true;
        /// <summary>
        /// Maps the EWS ids of the inbox, sent items and deleted items folders to fixed path
        /// segments built from userguid. GetFoldersInternal rebuilds it before every walk.
        /// </summary>
        private Dictionary<String, String> defaultFoldersID;

        /// <summary>
        /// Line written at the top of every exported file when it is not blank. SetXOwner sets it.
        /// </summary>
        private String xheader_owner = String.Empty;


        private IEWSUtil _ewsUtilities;
        /// <summary>
        /// Creates the default EWSUtilAdapter on first use unless the injecting constructor
        /// supplied one.
        /// </summary>
        private IEWSUtil EWSUtilities
        {
            get
            {
                if (_ewsUtilities == null)
                {
                    _ewsUtilities = new ExchPstExport.EWS.Helpers.EWSUtilAdapter();
                }

                return _ewsUtilities;
            }
        }

        public EwsDAL() { }

        /// <summary>
        /// Lets callers supply both collaborators. Init still replaces the binding with a new one
        /// from GetExchangeServerBinding.
        /// </summary>
        public EwsDAL(IEWSUtil ewsUtilities, IExchangeServiceBinding exchangebinding)
        {
            this._ewsUtilities = ewsUtilities;
            this.exBinding = exchangebinding;
        }

        /// <summary>
        /// Expects the "user/dom" and "password" options to be set already. In public folder mode
        /// the given address is replaced by one built from the connecting user, so the argument
        /// matters only for mailbox exports.
        /// </summary>
        public override void Init(String emailAddress)
        {
            Utilities.debug("Init EWS");
            this.emailAddress = emailAddress;

            String user, domain;
            // Splits the combined "user/dom" option into its user and domain parts for
            // autodiscovery and binding creation.
            EWSUtilities.SplitUserDomain(usernamedomain, out domain, out user);

            if (publicFolderMode)
            {
                this.emailAddress = AutoDiscoveryUtil.UserToEmail(user, domain);
            }

            String sUrl, uaddress;
            // Without a configured URL, autodiscovery is attempted twice before the method gives
            // up. An empty result from both attempts aborts Init with an exception.
            if (String.IsNullOrEmpty(serverUrl))
            {
                AutoDiscoveryUtil adiscUtils = new AutoDiscoveryUtil("autodiscovery");
                sUrl = adiscUtils.DoAutoDiscovery(user, password, domain, this.emailAddress);
                if (String.IsNullOrEmpty(sUrl))
                {
                    sUrl = adiscUtils.DoAutoDiscovery(user, password, domain, this.emailAddress);
                }

                if (String.IsNullOrEmpty(sUrl))
                {
                    throw new Exception("Failed to Authenticate");
                }

                // uaddress is the connecting account's own address, used below to decide whether
                // impersonation is needed.
                uaddress = AutoDiscoveryUtil.UserToEmail(user, domain);
            }
            else
            {
                // With an explicit server URL, uaddress is the bare user part. A full email
                // address therefore never matches it, and impersonation is set up; for example,
                // user "svc" exporting "bob@corp" impersonates bob@corp.
                uaddress = user;
                sUrl = serverUrl;
            }


            exBinding = EWSUtilities.GetExchangeServerBinding(sUrl, user, password, domain);

            // A mailbox export impersonates the target when it differs from the connecting account
            // (case-insensitive compare). Public folders are read as the connecting account
            // itself.
            if (!publicFolderMode)
            {
                if (!String.Equals(this.emailAddress, uaddress, StringComparison.InvariantCultureIgnoreCase))
                {
                    exBinding.ExchangeImpersonation = new ExchangeImpersonationType();
                    exBinding.ExchangeImpersonation.ConnectingSID = new ConnectingSIDType();
                    exBinding.ExchangeImpersonation.ConnectingSID.PrimarySmtpAddress = this.emailAddress;
                }
            }
            else
            {
                // With publicFolderMode set, SetXOwner stores the null header, so public folder
                // exports carry no owner line. In mailbox mode the owner line is left to whatever
                // the caller passes to SetXOwner.
                this.SetXOwner(null, false);
            }


            Utilities.debug("Init EWS...OK");
        }

        /// <summary>
        /// Disposes the binding and ignores any error. A second call finds the field null and only
        /// logs.
        /// </summary>
        public override void UnInit()
        {
            try
            {
                if (exBinding != null)
                {
                    exBinding.Dispose();
                    exBinding = null;
                }
            }
            catch { }
            Utilities.debug("UnInit EWS ... OK");
        }

        /// <summary>
        /// Counts a folder's items with an id-only shallow FindItem and reads TotalItemsInView.
        /// Used by GetFol when the folder listing did not include a total count.
        /// </summary>
        public int GetFolderItemsCount(String folderId)
        {
            FindItemType findRequest = new FindItemType();
            findRequest.ItemShape = new ItemResponseShapeType();
            findRequest.ItemShape.BaseShape = DefaultShapeNamesType.IdOnly;

            FolderIdType fid = new FolderIdType();


            fid.Id = folderId;
            findRequest.ParentFolderIds = new BaseFolderIdType[] { fid };

            findRequest.Traversal = ItemQueryTraversalType.Shallow;

            FindItemResponseMessageType findResponse = RateLimiter.General.Call<FindItemResponseType>(() => exBinding.FindItem(findRequest)).ResponseMessages.Items[0] as FindItemResponseMessageType;

            // A non-success response code raises an exception carrying the server's message text.
            // A response without a root folder yields -1.
            if (findResponse.ResponseCode != ResponseCodeType.NoError)
            {
                throw new Exception(findResponse.MessageText);
            }

            if (findResponse != null && findResponse.RootFolder != null)
            {
                return findResponse.RootFolder.TotalItemsInView;
            }
            return -1;
        }

        /// <summary>
        /// Renders bytes as uppercase two-digit hex with no separators. For example, {0x0A, 0xFF}
        /// gives "0AFF"; the builder capacity is only an initial size.
        /// </summary>
        private static String HrArrayToString(Byte[] bytes)
        {
            StringBuilder result = new StringBuilder(11 * 4);
            foreach (Byte value in bytes)
            {
                result.Append(value.ToString("X2"));
            }

            return result.ToString();
        }

        /// <summary>
        /// Recursively turns the child folders of folderID into Tree nodes under parentFol, giving
        /// each node an ID_Path of hex property values and a fullPath of escaped display names,
        /// both joined with "|".
        /// </summary>
        private void GetFol(String folderID, Tree parentFol)
        {
            BaseFolderType[] folders = EWSUtilities.FindAllFolder(exBinding, folderID);
            if (folders == null)
            {
                Utilities.error("FindAllFolder failed");
                throw new ArgumentException("Find Folders Failed");
            }

            foreach (BaseFolderType folder in folders)
            {
                String folLongId = String.Empty;
                // Each folder has its own try, so one bad folder is logged and left out of the
                // tree without stopping its siblings. A folder returned with no extended
                // properties also ends up here. A ThreadAbortException caught below is raised
                // again by the runtime at the end of its catch block.
                try
                {
                    foreach (ExtendedPropertyType ext in folder.ExtendedProperty)
                    {
                        String prop = ext.ExtendedFieldURI.PropertyTag.ToLowerInvariant();

                        // The value of tag 0x65e0 arrives as base64 binary and is stored as hex.
                        // If it cannot be decoded, a random GUID is used instead, so that folder's
                        // segment changes from run to run. If the tag is missing, the segment is
                        // empty.
                        if (prop == "0x65e0")
                        {
                            try
                            {
                                folLongId = ext.Item.ToString();
                                folLongId = HrArrayToString(Convert.FromBase64String(folLongId));
                            }
                            catch (Exception)
                            {
                                Utilities.error("Failed to get SourceKey");
                                folLongId = Guid.NewGuid().ToString();
                            }
                        }
                        else
                        {
                            Utilities.debug(ext.ExtendedFieldURI.PropertyTag + " " + ext.Item.ToString());
                        }
                    }

                    // The inbox, sent items and deleted items folders take their fixed
                    // userguid-based segment instead of the property value.
                    if (defaultFoldersID.ContainsKey(folder.FolderId.Id))
                    {
                        folLongId = defaultFoldersID[folder.FolderId.Id];
                    }

                    // TotalCount is used only when the server marked it as specified. Otherwise
                    // the folder costs an extra FindItem call.
                    int count = folder.TotalCount;

                    if (!folder.TotalCountSpecified)
                    {
                        count = GetFolderItemsCount(folder.FolderId.Id);
                    }

                    Utilities.debug(folder.DisplayName + " " + count);
                    Tree newFol = new Tree(folder.DisplayName, count, folder.FolderId.Id, this.emailAddress, this);
                    newFol.ID = folder.FolderId.Id;

                    // The root passed in by GetFoldersInternal has no ID_Path, so its direct
                    // children start the chain without a leading separator.
                    if (String.IsNullOrEmpty(parentFol.ID_Path))
                    {
                        newFol.ID_Path = folLongId;
                    }
                    else
                    {
                        newFol.ID_Path = parentFol.ID_Path + "|" + folLongId;
                    }

                    // Backslashes are doubled before pipes are escaped, so the backslash added for
                    // a pipe is not doubled again. For example, "a|b\c" becomes "a\|b\\c", keeping
                    // "|" usable as the path separator.
                    String fixedName = newFol.Name;
                    if (fixedName.Contains("\\"))
                    {
                        fixedName = fixedName.Replace("\\", "\\\\");
                    }

                    if (fixedName.Contains("|"))
                    {
                        fixedName = fixedName.Replace("|", "\\|");
                    }

                    if (String.IsNullOrEmpty(parentFol.fullPath))
                    {
                        newFol.fullPath = fixedName;
                    }
                    else
                    {
                        newFol.fullPath = parentFol.fullPath + "|" + fixedName;
                    }

                    // A failure inside a subfolder is only logged. This folder is still added with
                    // whatever children were collected before the failure.
                    if (folder.ChildFolderCount > 0)
                    {
                        Utilities.debug("GetFolder: " + folder.DisplayName);
                        try
                        {
                            GetFol(folder.FolderId.Id, newFol);
                        }
                        catch (Exception)
                        {
                            Utilities.error("Failed GetFolder " + folder.DisplayName);
                        }
                    }

                    parentFol.nodes.Add(newFol);
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception ex)
                {
                    Utilities.warning("Failed RootFolder (skipping): " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Picks the mailbox root or the public folders root, fills defaultFoldersID, and then
        /// fills a synthetic root node named "[address]" with count 0 from GetFol.
        /// </summary>
        private Tree GetFoldersInternal()
        {
            String FolderID = null;

            if (publicFolderMode)
            {
                FolderID = EWSUtilities.GetRootFolderId(exBinding, DistinguishedFolderIdNameType.publicfoldersroot);
            }
            else
            {
                FolderID = EWSUtilities.GetRootFolderId(exBinding);
            }


            Utilities.debug("GetFolders:" + FolderID);

            // If one of the three default folder lookups throws, the error is only logged and the
            // map may stay empty, in which case those folders fall back to their property-based
            // segment.
            defaultFoldersID = new Dictionary<string, string>();

            try
            {
                string inId = EWSUtilities.GetRootFolderId(exBinding, DistinguishedFolderIdNameType.inbox);
                string sentId = EWSUtilities.GetRootFolderId(exBinding, DistinguishedFolderIdNameType.sentitems);
                string delId = EWSUtilities.GetRootFolderId(exBinding, DistinguishedFolderIdNameType.deleteditems);

                // The userguid option should be set before GetFolders, since it forms these
                // segments.
                defaultFoldersID.Add(inId, "I_" + userguid);
                defaultFoldersID.Add(sentId, "S_" + userguid);
                defaultFoldersID.Add(delId, "D_" + userguid);

            }
            catch (Exception ex)
            {
                Utilities.warning("Error: " + ex.ToString());
            }

            Tree ret_value = new Tree("[" + this.emailAddress + "]", 0, FolderID, this.emailAddress, this);
            GetFol(FolderID, ret_value);


            Utilities.debug("GetFolders...OK");
            return ret_value;
        }

        /// <summary>
        /// A SOAP fault is reported as an impersonation failure. A WebException is first handed to
        /// UseProxy.CheckException and the whole walk is retried once; a second WebException from
        /// that retry propagates to the caller.
        /// </summary>
        public override Tree GetFolders()
        {
            try
            {
                return GetFoldersInternal();
            }
            catch (System.Web.Services.Protocols.SoapException s)
            {
                Utilities.error(s.ToString());
                throw new Exception("EWS Impersonation Failed");
            }
            catch (WebException w)
            {
                UseProxy.CheckException(w);
                Utilities.warning("Failed to Get Folders ... Trying Again Without Proxy");
                try
                {
                    return GetFoldersInternal();
                }
                catch (System.Web.Services.Protocols.SoapException s)
                {
                    Utilities.error(s.ToString());
                    throw new Exception("EWS Impersonation Failed");
                }
            }
        }

        /// <summary>
        /// Walks the folder named by folderTag from an empty sync state, so existing items come
        /// back as created items, and overwrites every extended property that holds the marker with
        /// an empty string. Only created items are examined.
        /// </summary>
        public override void ClearEmails(Object folderTag, EmailUpdateDelegate upemailD, WaitPauseStop wps)
        {
            Utilities.debug("Clear Emails Flag..");

            FolderIdType fid = new FolderIdType();
            fid.Id = (String)folderTag;

            ItemResponseShapeType itemResponseShapeType = new ItemResponseShapeType();
            itemResponseShapeType.BaseShape = DefaultShapeNamesType.IdOnly;

            //Extended Props
            PathToExtendedFieldType[] markHeaders = new PathToExtendedFieldType[extendedAttributes.Length];

            for (int i = 0; i < extendedAttributes.Length; i++)
            {
                markHeaders[i] = new PathToExtendedFieldType();
                markHeaders[i].PropertySetId = PROP_MAPI;
                markHeaders[i].PropertyId = extendedAttributes[i];
                markHeaders[i].PropertyIdSpecified = true;
                markHeaders[i].PropertyType = MapiPropertyTypeType.String;

            }

            // The shape requests the named extensionattribute8 property at index 0, followed by
            // the nine numeric slots, so that each returned property reports which slot carries
            // the marker.
            PathToExtendedFieldType markHeaderStdMessage = new PathToExtendedFieldType();
            markHeaderStdMessage.PropertySetId = PROP_PUBLICSTRINGS;
            markHeaderStdMessage.PropertyName = "http://schemas.microsoft.com/exchange/extensionattribute8";
            markHeaderStdMessage.PropertyType = MapiPropertyTypeType.String;


            itemResponseShapeType.AdditionalProperties = new BasePathToElementType[markHeaders.Length + 1];
            itemResponseShapeType.AdditionalProperties[0] = markHeaderStdMessage;
            for (int i = 1; i < itemResponseShapeType.AdditionalProperties.Length; i++)
            {
                itemResponseShapeType.AdditionalProperties[i] = markHeaders[i - 1];
            }

            // Clearing always uses the larger batch size. The configuration keys are read only by
            // SaveEmails.
            int numItems = EWS_NUM_ITEMS_MAX;
            //reset
            List<ItemType> createdItems = null;
            List<ItemType> updatedItems = null;
            List<ItemIdType> deletedItems = null;
            //sync state
            String SyncState = String.Empty;

            // Stops when the sync reports the last page, or earlier when the stop flag or the
            // WaitPauseStop object asks for it. CheckPause runs before the stop check, so a pause
            // blocks here.
            bool lastItem = false;
            while (!lastItem)
            {
                if (stop)
                {
                    break;
                }
                wps.CheckPause();
                if (wps.Stop)
                {
                    break;
                }

                lastItem = EWSUtilities.SyncFolderItemsWithChange(exBinding, fid, ref SyncState, itemResponseShapeType, out createdItems, out updatedItems, out deletedItems, numItems);

                if (createdItems != null || updatedItems != null)
                {
                    if (createdItems != null && createdItems.Count > 0)
                    {
                        foreach (ItemType item in createdItems)
                        {
                            try
                            {
                                foreach (ExtendedPropertyType ext in item.ExtendedProperty)
                                {
                                    // The PropertyId of the matching property identifies which
                                    // slot to blank. Failures are logged per item, and the walk
                                    // goes on.
                                    if (ext.Item != null && String.Equals((String)ext.Item, MSEXC_ITEM_PROCESSED_FLAG, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        if (ext.ExtendedFieldURI == null)
                                        {
                                            Utilities.warning("Failed to Clear Item Flag");
                                        }
                                        else
                                        {
                                            int propId = ext.ExtendedFieldURI.PropertyId;

                                            if (!EWSUtilities.UpdateItem(exBinding, item.ItemId, PROP_MAPI, propId, String.Empty))
                                            {
                                                Utilities.error("Failed to Clear Marked Item");
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Utilities.error("Failed to Clear Item Flag " + ex.ToString());
                            }
                        }
                    }
                }
            }
            Utilities.debug("Clear Emails Flag..OK");
        }

        /// <summary>
        /// Builds the item shape used while syncing in SaveEmails. Indexes 0 to 5 hold the standard
        /// fields, led by the subject when includeSubject is true, and indexes 6 to 14 hold the
        /// nine marker slots. Without the subject the standard fields move down by one and index 5
        /// is not assigned.
        /// </summary>
        public ItemResponseShapeType GetItemResponseShapeType(bool includeSubject)
        {
            ItemResponseShapeType itemResponseShapeType = new ItemResponseShapeType();
            itemResponseShapeType.BaseShape = DefaultShapeNamesType.IdOnly;
            //

            PathToUnindexedFieldType itemId = new PathToUnindexedFieldType();
            itemId.FieldURI = UnindexedFieldURIType.itemItemId;

            PathToUnindexedFieldType dateTimeReceived = new PathToUnindexedFieldType();
            dateTimeReceived.FieldURI = UnindexedFieldURIType.itemDateTimeReceived;

            PathToUnindexedFieldType dateTimeSent = new PathToUnindexedFieldType();
            dateTimeSent.FieldURI = UnindexedFieldURIType.itemDateTimeSent;

            PathToUnindexedFieldType type = new PathToUnindexedFieldType();
            type.FieldURI = UnindexedFieldURIType.itemItemClass;
            //
            PathToExtendedFieldType[] markHeaders = new PathToExtendedFieldType[extendedAttributes.Length];

            for (int i = 0; i < extendedAttributes.Length; i++)
            {
                markHeaders[i] = new PathToExtendedFieldType();
                markHeaders[i].PropertySetId = PROP_MAPI;
                markHeaders[i].PropertyId = extendedAttributes[i];
                markHeaders[i].PropertyIdSpecified = true;
                markHeaders[i].PropertyType = MapiPropertyTypeType.String;

            }
            PathToExtendedFieldType markHeaderStdMessage = new PathToExtendedFieldType();
            markHeaderStdMessage.PropertySetId = PROP_PUBLICSTRINGS;
            markHeaderStdMessage.PropertyName = "http://schemas.microsoft.com/exchange/extensionattribute8";
            markHeaderStdMessage.PropertyType = MapiPropertyTypeType.String;

            //

            itemResponseShapeType.AdditionalProperties = new BasePathToElementType[markHeaders.Length + 6];

            if (includeSubject)
            {
                PathToUnindexedFieldType subject = new PathToUnindexedFieldType();
                subject.FieldURI = UnindexedFieldURIType.itemSubject;
                itemResponseShapeType.AdditionalProperties[0] = subject;
                itemResponseShapeType.AdditionalProperties[1] = dateTimeReceived;
                itemResponseShapeType.AdditionalProperties[2] = dateTimeSent;
                itemResponseShapeType.AdditionalProperties[3] = markHeaderStdMessage;
                itemResponseShapeType.AdditionalProperties[4] = type;
                itemResponseShapeType.AdditionalProperties[5] = itemId;
            }
            else
            {
                itemResponseShapeType.AdditionalProperties[0] = dateTimeReceived;
                itemResponseShapeType.AdditionalProperties[1] = dateTimeSent;
                itemResponseShapeType.AdditionalProperties[2] = markHeaderStdMessage;
                itemResponseShapeType.AdditionalProperties[3] = type;
                itemResponseShapeType.AdditionalProperties[4] = itemId;
            }
            for (int i = 6; i < itemResponseShapeType.AdditionalProperties.Length; i++)
            {
                itemResponseShapeType.AdditionalProperties[i] = markHeaders[i - 6];
            }



            return itemResponseShapeType;
        }

        /// <summary>
        /// Exports every qualifying message of the folder named by folderTag into destination and
        /// advances status for each item that is seen. Per iteration it syncs a batch, filters it,
        /// downloads MIME for the survivors and writes the files. individualMode, noSubjectMode,
        /// numItemsWrk and SyncState carry state between iterations and are changed by the helpers
        /// through ref parameters.
        /// </summary>
        public override void SaveEmails(Object folderTag, EmailUpdateDelegate updateEmailDelegate, String folderHeader, ref Status status, WaitPauseStop wps)
        {
            int numItems = EWS_NUM_ITEMS;
            // The two configured sizes are read again on every call, so changes to appSettings
            // take effect per folder.
            if (System.Configuration.ConfigurationManager.AppSettings[EWS_NUM_ITEMS_KEY] != null)
            {
                var config = System.Configuration.ConfigurationManager.AppSettings[EWS_NUM_ITEMS_KEY];

                if (!String.IsNullOrWhiteSpace(config))
                {
                    if (!int.TryParse(config, out numItems)) numItems = EWS_NUM_ITEMS;
                }
            }

            int numItemsMax = EWS_NUM_ITEMS_MAX;
            if (System.Configuration.ConfigurationManager.AppSettings[EWS_NUM_ITEMS_MAX_KEY] != null)
            {
                var config = System.Configuration.ConfigurationManager.AppSettings[EWS_NUM_ITEMS_MAX_KEY];

                if (!String.IsNullOrWhiteSpace(config))
                {
                    if (!int.TryParse(config, out numItemsMax)) numItemsMax = EWS_NUM_ITEMS_MAX;
                }
            }

            FolderIdType fid = new FolderIdType();
            fid.Id = folderTag as String;

            // Subjects are requested at first. HandleNoSubject swaps in the subject-free shape
            // after a sync call fails, and that shape stays in use for the rest of this folder.
            ItemResponseShapeType itemResponseShapeType = GetItemResponseShapeType(true);
            //reset
            List<ItemType> createdItems = null;
            List<ItemType> updatedItems = null;
            List<ItemIdType> deletedItems = null;
            //sync state
            String SyncState = String.Empty;
            String prevSyncState = String.Empty;

            // individualMode forces one-item batches until a single-item failure turns it off.
            // noSubjectMode forces one subject-free item for the next sync call only.
            bool individualMode = false;
            bool noSubjectMode = false;
            int numItemsWrk = numItems;
            DateTime folderStartTime = DateTime.Now;
            bool lastItem = false;

            status.FolderProgress = 0;

            while (!lastItem)
            {
                numItemsWrk = this.HandleIndividualMode(individualMode, numItemsWrk);
                // When both modes are active, the later handler runs last, but both set the batch
                // size to 1.
                numItemsWrk = this.HandleNoSubject(ref itemResponseShapeType, noSubjectMode, numItemsWrk);

                if (this.IsStop(wps))
                {
                    break;
                }

                // The state from before this sync is kept so that a failed download or an
                // out-of-memory write can rewind to it and fetch the same items again.
                prevSyncState = SyncState;

                //Backing up SyncState if rollback is required
                Utilities.debug("Backed up SyncState");

                // On a sync exception this returns false and leaves SyncState unchanged, so the
                // next iteration retries the same page in no-subject mode.
                lastItem = this.SyncFolderItemsWithChange(numItems, fid, itemResponseShapeType, ref createdItems, ref updatedItems, ref deletedItems, ref SyncState, ref noSubjectMode, ref numItemsWrk);

                folderStartTime = this.UpdateUIIfRequired(updateEmailDelegate, folderStartTime);

                // When the sync returns neither list, the next call asks for the larger batch
                // size. A batch with content resets the size back to numItems.
                if (createdItems == null && updatedItems == null)
                {
                    numItemsWrk = numItemsMax;
                    Utilities.debug($"Created items and updated items both set to null. Set num items to {numItemsWrk} to speed up.");
                    continue;
                }

                numItemsWrk = numItems;

                List<ItemIdType> itemIds = new List<ItemIdType>();
                Dictionary<String, ExchangeItemData> itemData = new Dictionary<String, ExchangeItemData>();
                Dictionary<String, int> itemFreePropID = new Dictionary<String, int>();

                Utilities.debug("Processing... " + lastItem.ToString());
                // Fills the three collections only with created items that pass the date, marker
                // and class filters. Skipped items are counted in status inside that call.
                this.GetItemsToBeProcessed(updateEmailDelegate, status, createdItems, itemIds, itemData, itemFreePropID);

                if (itemIds.Count <= 0)
                {
                    continue;
                }

                // When the download fails, DownloadItem has already either rewound SyncState and
                // switched to individual mode, or counted a lone item as failed, so the loop
                // simply continues.
                GetItemResponseType response = DownloadItem(status, numItems, prevSyncState, ref SyncState, ref individualMode, ref numItemsWrk, ref lastItem, itemIds, itemData);
                
                if (response == null)
                {
                    // download failed.
                    continue;
                }

                Utilities.debug("GetItems..OK");

                try
                {
                    // Write errors inside ProcessItem are caught there. Only an
                    // OutOfMemoryException from decoding or writing reaches this handler.
                    ValidateAndProcessItems(updateEmailDelegate, folderHeader, status, itemData, itemFreePropID, response);
                }
                catch (OutOfMemoryException ex)
                {
                    Utilities.error("Failed to save email: " + ex.ToString());

                    // A single item that still runs out of memory is counted as failed. Its sync
                    // state is not rewound, so the export moves past it with normal batches; for
                    // example, a 5-item batch fails, is rewound and retried one item at a time,
                    // and the item that fails alone is counted and passed over.
                    if (individualMode && itemIds.Count == 1)
                    {
                        numItemsWrk = numItems;
                        Utilities.debug($"Resetting safe mode and numitems {numItemsWrk}.");
                        individualMode = false;
                        status.Failed += (uint)itemIds.Count;
                        status.Total += (uint)itemIds.Count;
                        status.FolderProgress += 1;
                    }
                    else
                    {
                        // Items of this batch that were already written are synced again after the
                        // rewind. Whether they are exported again depends on whether they were
                        // marked.
                        Utilities.debug("warning: Error detected, enabling safe mode and rollbacking.");
                        individualMode = true;
                        lastItem = false;
                        SyncState = prevSyncState;                        
                    }
                  
                }
            }
        }

        /// <summary>
        /// Writes each successfully returned item to a file. Response messages with an error code
        /// are passed over without touching the status counters, while items without MIME content
        /// are logged as failures.
        /// </summary>
        void ValidateAndProcessItems(EmailUpdateDelegate updateEmailDelegate, String folderHeader, Status status, Dictionary<String, ExchangeItemData> itemData, Dictionary<String, int> itemFreePropID, GetItemResponseType response)
        {
            int nbItem = 0;
            // One GUID per batch, plus a running counter, gives each file in the batch a distinct
            // name.
            String key = Guid.NewGuid().ToString();
            foreach (ItemInfoResponseMessageType itemInfoResponse in response.ResponseMessages.Items)
            {
                if (itemInfoResponse.ResponseCode != ResponseCodeType.NoError)
                {
                    continue;
                }

                ItemType item = itemInfoResponse.Items.Items[0];
                if (item.MimeContent == null)
                {
                    Utilities.error("Null MimeContent");
                    Utilities.SkipFailLog("FAIL", "No MIME", String.Empty);
                    continue;
                }

                // Base64 decoding builds the full message in memory, which is where a large
                // message can raise the OutOfMemoryException handled in SaveEmails.
                String emailFileName = Path.Combine(destination, Utilities.GetFileName(key, ++nbItem));
                byte[] bytes = Convert.FromBase64String(item.MimeContent.Value);

                // The item id from the GetItem response is looked up in the data collected during
                // filtering. That lookup supplies the subject for progress reporting.
                ExchangeItemData exchangeData = itemData[item.ItemId.Id];
                updateEmailDelegate(exchangeData.Subject);
                this.ProcessItem(folderHeader, status, itemFreePropID, item, emailFileName, bytes, exchangeData);                
                bytes = null;
            }

        }

        /// <summary>
        /// Writes the optional owner line and the optional folder header line, then the raw MIME
        /// bytes, into a new file, and counts the item as processed. The marker is set only after a
        /// successful write.
        /// </summary>
        void ProcessItem(String folderHeader, Status status, Dictionary<String, int> itemFreePropID, ItemType item, String emailFileName, byte[] bytes, ExchangeItemData exchangeData)
        {
            Utilities.debug("Processing: " + exchangeData.Subject);

            // FileMode.CreateNew throws if the file already exists. This call sits outside the try
            // below, so such a failure is not counted there.
            FileStream fs = new FileStream(emailFileName, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            try
            {
                StreamWriter sw = new StreamWriter(fs);
                // The header lines go through a StreamWriter, which adds no byte order mark when
                // built on a stream. The flush pushes them to the file before the MIME bytes are
                // written directly to the same stream.
                if (!String.IsNullOrWhiteSpace(xheader_owner))
                {
                    sw.WriteLine(xheader_owner);
                }

                if (!String.IsNullOrWhiteSpace(folderHeader))
                {
                    sw.WriteLine(folderHeader);
                }

                sw.Flush();

                fs.Write(bytes, 0, bytes.Length);
                fs.Close();
                fs.Dispose();
                status.Processed++;
                status.Total++;

                status.FolderProgress++;

                MarkItemIfRequired(itemFreePropID, item);
            }
            catch
            {
                // A failed write counts the item as failed, and the partial file is deleted so
                // that no truncated message is left in destination.
                status.Failed++;
                status.Total++;
                status.FolderProgress++;
                fs.Close();
                fs.Dispose();
                File.Delete(emailFileName);
            }

        }

        /// <summary>
        /// Writes the marker into the slot IsAlreadyProcessed found for this item. Errors are
        /// logged and do not affect the export counters.
        /// </summary>
        void MarkItemIfRequired(Dictionary<String, int> itemFreePropID, ItemType item)
        {
            try
            {
                //Mark emails
                if (!markItems)
                {
                    return;
                }   

                // A slot id of 0 means no free slot was seen, either because processMarkItems
                // skipped the scan or because every returned slot was filled. In that case the
                // first slot in extendedAttributes is overwritten.
                int free = itemFreePropID[item.ItemId.Id];
                if (free <= 0)
                {
                    free = extendedAttributes[0];
                }

                Utilities.debug("Marking " + free);
                if (!EWSUtilities.UpdateItem(exBinding, item.ItemId, PROP_MAPI, free, EwsDAL.MSEXC_ITEM_PROCESSED_FLAG))
                {
                    Utilities.error("Failed to Mark Item");
                }
                
            }
            catch (Exception ex)
            {
                Utilities.error("Failed to Mark Item " + ex.ToString());
            }
        }

        /// <summary>
        /// Requests only the MIME content for the filtered ids in one GetItem call. On failure it
        /// adjusts the retry state through its ref parameters and returns null.
        /// </summary>
        GetItemResponseType DownloadItem(Status status, int numItems, String prevSyncState, ref String SyncState, ref bool individualMode, ref int numItemsWrk, ref bool lastItem, List<ItemIdType> itemIds, Dictionary<String, ExchangeItemData> itemData)
        {

            Utilities.debug("Processing Total Items : " + itemIds.Count);

            GetItemType request = new GetItemType();
            PathToUnindexedFieldType property = new PathToUnindexedFieldType();
            property.FieldURI = UnindexedFieldURIType.itemMimeContent;

            request.ItemShape = new ItemResponseShapeType();
            request.ItemShape.BaseShape = DefaultShapeNamesType.IdOnly;
            request.ItemShape.AdditionalProperties = new BasePathToElementType[] { property };
            request.ItemIds = itemIds.ToArray();

            try
            {
                //Avoid 502 errors
                return RateLimiter.General.Call<GetItemResponseType>(() => exBinding.GetItem(request));
            }
            catch (Exception ex)
            {
                Utilities.error("Failed to download items " + ex.ToString());
                Utilities.SkipFailLog("FAIL", "Failed to Download Item", ex.ToString());

                // A lone item that fails to download is counted as failed and logged with its
                // data. The sync state stays advanced, so the item is passed over, and batches
                // return to normal size.
                if (individualMode && itemIds.Count == 1)
                {
                    numItemsWrk = numItems;
                    Utilities.debug($"Resetting safe mode and numitems {numItemsWrk}.");
                    individualMode = false;
                    status.Failed += (uint)itemIds.Count;
                    status.Total += (uint)itemIds.Count;
                    status.FolderProgress += 1;

                    foreach (var kvp in itemData)
                    {
                        Utilities.SkipFailLog("FAIL", "Failed to DownloadItem" + ex.Message, kvp.Value);
                    }
                    
                }
                else
                {
                    // In a larger batch the failing item is not yet known. The state is rewound,
                    // and the batch is fetched again one item at a time.
                    Utilities.debug("warning: Error detected, enabling safe mode and rollbacking.");
                    individualMode = true;
                    lastItem = false;
                    SyncState = prevSyncState;
                }
                return null;
            }
        }

        /// <summary>
        /// Applies the filters in order (send date range, marker, item class) to created items
        /// only. Every item that is rejected is counted as skipped, and every item that is accepted
        /// is added to all three collections under its item id.
        /// </summary>
        void GetItemsToBeProcessed(EmailUpdateDelegate updateEmailDelegate, Status status, List<ItemType> createdItems, List<ItemIdType> itemIds, Dictionary<String, ExchangeItemData> itemData, Dictionary<String, int> itemFreePropID)
        {
            if (createdItems == null || createdItems.Count <= 0)
            {
                return;
            }

            foreach (ItemType item in createdItems)
            {
                ExchangeItemData exchangeData = CreateExchangeItemData(status, item);

                Utilities.debug("Subject: " + exchangeData.Subject);

                if (!this.IsSentTimeWithinCutOffTimeRange(updateEmailDelegate, status, exchangeData, item))
                {                    
                    continue;
                }

                int freePropertyID = 0;

                try
                {
                    // If reading the marker fails, the item is still exported, and its slot id is
                    // reset to 0.
                    if (IsAlreadyProcessed(exchangeData, item, ref freePropertyID))
                    {
                        SkipItem(status, exchangeData, "AlreadyProcessed");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Utilities.warning("Failed to Check if Item is Marked " + ex.ToString());
                    freePropertyID = 0;
                }

                // The match is a substring test, so subclasses such as "IPM.Note.X" also pass.
                // Calendar items, contacts and other classes are skipped.
                if (item.ItemClass.IndexOf(IPM_NOTE, StringComparison.InvariantCultureIgnoreCase) < 0)
                {
                    SkipItem(status, exchangeData, "NotIPM.Note");
                    continue;
                }

                // Dictionary.Add throws if the same item id appears twice in one batch.
                itemIds.Add(item.ItemId);
                itemData.Add(item.ItemId.Id, exchangeData);
                itemFreePropID.Add(item.ItemId.Id, freePropertyID);
            }
        }

        /// <summary>
        /// Counts one skipped item and logs the reason together with the item's data.
        /// </summary>
        void SkipItem(Status status, ExchangeItemData data, String message)
        {
            status.Skipped++;
            status.Total++;
            status.FolderProgress++;
            Utilities.SkipFailLog("SKIP", message, data);
        }

        /// <summary>
        /// Snapshot of item and export details used in skip and fail logs. Subject is null when the
        /// sync ran in no-subject mode.
        /// </summary>
        ExchangeItemData CreateExchangeItemData(Status status, ItemType item)
        {
            return new ExchangeItemData()
            {
                ID = item.ItemId.Id,
                ExportID = status.Id,
                Type = item.ItemClass,
                Subject = item.Subject,
                DateTimeExported = status.DateTimeExported,
                DateTimeSent = item.DateTimeSent,
                ItemOwner = status.MailboxProvider,
                ParentFolderName = status.FolderName
            };
        }

        /// <summary>
        /// Returns true when any returned slot holds the marker. Otherwise it records in
        /// freePropertyID the PropertyId of the first slot that is missing a value or holds only
        /// whitespace, which MarkItemIfRequired then uses.
        /// </summary>
        bool IsAlreadyProcessed(ExchangeItemData exchangeData, ItemType item, ref int freePropertyID)
        {
            // With processMarkItems set, or when no extended properties came back, nothing counts
            // as processed and freePropertyID stays 0.
            if (processMarkItems || item.ExtendedProperty == null)
            {
                return false;
            }

            foreach (ExtendedPropertyType ext in item.ExtendedProperty)
            {
                Utilities.debug("Property: " + ext.ExtendedFieldURI.PropertyId);
                if (ext.Item != null)
                {
                    String prop = ext.Item as String;


                    // The check against 0 keeps the first empty slot found and ignores later ones.
                    if (String.IsNullOrWhiteSpace(prop))
                    {
                        if (freePropertyID == 0)
                        {
                            freePropertyID = ext.ExtendedFieldURI.PropertyId;
                        }
                    }

                    else if (String.Equals(prop, MSEXC_ITEM_PROCESSED_FLAG, StringComparison.InvariantCultureIgnoreCase))
                    {
                        Utilities.debug("Already Processed " + exchangeData.Subject);
                        return true;
                    }
                }
                else
                {
                    if (freePropertyID == 0)
                    {
                        freePropertyID = ext.ExtendedFieldURI.PropertyId;
                        Utilities.debug("Free Property: " + freePropertyID);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The bounds are inclusive: a message sent exactly at cutoffTimeStart or cutoffTimeEnd is
        /// exported. Messages outside them are counted as skipped and reported to the progress
        /// delegate.
        /// </summary>
        bool IsSentTimeWithinCutOffTimeRange(EmailUpdateDelegate updateEmailDelegate, Status status, ExchangeItemData exchangeData, ItemType item)
        {
            if (item.DateTimeSent < cutoffTimeStart || item.DateTimeSent > cutoffTimeEnd)
            {
                status.Skipped++;
                status.Total++;
                status.FolderProgress++;
                updateEmailDelegate(exchangeData.Subject);
                Utilities.SkipFailLog("SKIP", "OutOfDateRange", exchangeData);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs one sync call with the current batch size. A successful call clears no-subject mode
        /// and restores numItems; an InvalidOperationException switches no-subject mode on and
        /// reports that more items remain.
        /// </summary>
        bool SyncFolderItemsWithChange(int numItems, FolderIdType folderIdType, ItemResponseShapeType itemResponseShapeType, ref List<ItemType> createdItems, ref List<ItemType> updatedItems, ref List<ItemIdType> deletedItems, ref String SyncState, ref bool noSubjectMode, ref int numItemsWrk)
        {
            try
            {
                bool lastItem = EWSUtilities.SyncFolderItemsWithChange(exBinding, folderIdType, ref SyncState, itemResponseShapeType, out createdItems, out updatedItems, out deletedItems, numItemsWrk);


                if (noSubjectMode == true)
                {
                    noSubjectMode = false;
                    numItemsWrk = numItems;
                    Utilities.debug("Processing items in normal batches");
                }

                Utilities.debug("SyncFolderItemsWithChange was successful");
                return lastItem;
            }
            catch (InvalidOperationException ex)
            {
                Utilities.debug($"Error: Failed to get a response. A possible cause could be an illegal XML character in the subject line. Processing emails of this folder without subject.{ex.ToString()}");
                noSubjectMode = true;
                return false;
            }
        }

        /// <summary>
        /// Fires the progress delegate with an empty subject, based on the time since the last
        /// refresh, and returns the new reference time when it fires. Otherwise it returns the old
        /// time unchanged.
        /// </summary>
        DateTime UpdateUIIfRequired(EmailUpdateDelegate upemailD, DateTime folderStartTime)
        {
            if ((DateTime.Now - folderStartTime).TotalSeconds > 1)
            {
                upemailD(String.Empty);
                folderStartTime = DateTime.Now;
            }

            return folderStartTime;
        }
        /// <summary>
        /// Forces a batch size of 1 while individual mode is on. Otherwise it returns the current
        /// size unchanged.
        /// </summary>
        int HandleIndividualMode(bool individualMode, int numItemsWrk)
        {
            if (individualMode)
            {
                numItemsWrk = 1;
                Utilities.debug("Individual Mode detected, processing individual items...");
            }
            return numItemsWrk;
        }

        /// <summary>
        /// Replaces the caller's shape with the subject-free one and forces a single item. The
        /// replaced shape is not restored when the mode is cleared.
        /// </summary>
        int HandleNoSubject(ref ItemResponseShapeType itemResponseShapeType, bool noSubjectMode, int numItemsWrk)
        {
            if (noSubjectMode)
            {
                itemResponseShapeType = GetItemResponseShapeType(false);
                numItemsWrk = 1;
                Utilities.debug("No Subject Mode detected, processing without subject and individually...");
            }
            return numItemsWrk;
        }

        /// <summary>
        /// The stop flag is checked first. CheckPause may block until the pause ends, and then the
        /// WaitPauseStop stop request is read.
        /// </summary>
        bool IsStop(WaitPauseStop wps)
        {
            if (stop)
            {
                Utilities.debug("Stop enabled");
                return true;
            }
            wps.CheckPause();
            if (wps.Stop)
            {
                Utilities.debug("WPS Stop enabled");
                return true;
            }

            return false;
        }


        /// <summary>
        /// In public folder mode, or when force is set, the given header is stored as-is, including
        /// null. Otherwise the header is always built from the mailbox address, and the argument is
        /// ignored.
        /// </summary>
        public override void SetXOwner(String header, bool force)
        {
            if (publicFolderMode | force)
            {
                xheader_owner = header;
            }
            else
            {
                xheader_owner = "X-Owner: " + this.emailAddress;
            }
        }

        /// <summary>
        /// Option names are matched case-insensitively. The three mode options ignore value and can
        /// only switch their mode one way, while the string options cast value and throw if it is
        /// not a string.
        /// </summary>
        public override void SetOption(String option, Object value)
        {
            if (String.Equals(option, "publicfolders", StringComparison.InvariantCultureIgnoreCase))
            {
                publicFolderMode = true;
            }
            else if (String.Equals(option, "markitems", StringComparison.InvariantCultureIgnoreCase))
            {
                // The "markitems" option turns marking off.
                markItems = false;
            }
            else if (String.Equals(option, "processmarkitems", StringComparison.InvariantCultureIgnoreCase))
            {
                processMarkItems = true;
            }
            else if (String.Equals(option, "user/dom", StringComparison.InvariantCultureIgnoreCase))
            {
                usernamedomain = (String)value;
            }
            else if (String.Equals(option, "password", StringComparison.InvariantCultureIgnoreCase))
            {
                password = (String)value;
            }
            else if (String.Equals(option, "userguid", StringComparison.InvariantCultureIgnoreCase))
            {
                userguid = (String)value;
            }
            else if (String.Equals(option, "serverUrl", StringComparison.InvariantCultureIgnoreCase))
            {
                serverUrl = (String)value;
            }
            else
            {
                Utilities.debug("Not Handled: " + option);
            }
        }

        public static EEWizDAL GetDal()
        {
            return new EwsDAL();
        }

        /// <summary>
        /// Accepts a server certificate only when the TLS policy check reported no errors.
        /// </summary>
        static bool CheckCert(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        public static bool Inititialise()
        {
            // The callback is registered process-wide on ServicePointManager, and every call adds
            // it again.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += CheckCert;
            return true;
        }
    }
}
