/*
 * Wraps the Exchange Web Services SOAP calls used to read and change a mailbox. EWSUtil builds a
 * configured ExchangeServiceBinding, and its static methods issue sync, get, delete, folder-search
 * and update requests on that binding. Every request goes through RateLimiter.General.Call, which
 * may sleep first so that bursts are spaced out according to appSettings values. UseProxy holds
 * one process-wide WebProxy that each new binding picks up; DisableProxy and CheckException swap
 * it for a direct connection, which only affects bindings created afterwards. Folder lookups chain
 * together: GetFolderByPath starts from GetRootFolderId and walks the path one name at a time
 * through GetFolder.
 */
using System;
using System.Collections.Generic;

namespace ExchPstExport.EWS
{
    using EWS;
    using Interfaces;

    /// <summary>
    /// Holds only static methods and no fields; all state lives in the binding passed in, the
    /// shared UseProxy proxy and the shared rate limiter.
    /// </summary>
    public class EWSUtil
    {
        public static void SplitUserDomain(string fullUsername, out string strDomain, out string strUsername)
        {
            char[] splitter = {'\\'};
            string[] fullUserPara = fullUsername.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
            if (fullUserPara.Length > 1)
            {
                strDomain = fullUserPara[0];
                strUsername = fullUserPara[1];
            }
            else
            {
                strDomain = Environment.UserDomainName;
                strUsername = fullUserPara[0];
            }
        }

        public static ExchangeServiceBinding GetExchangeServerBinding(string host, string user, string password, string domain, bool ssl, int port)
        {
            string head = ssl ? "https" : "http";
            string EWSDir = System.Configuration.ConfigurationManager.AppSettings["EWSDirectory"];
            if (String.IsNullOrEmpty(EWSDir))
            {
                EWSDir = "EWS";
            }
            // A zero or negative port leaves the port out of the URL, so the scheme default
            // applies (80 for http, 443 for https).
            if (port <= 0)
            {
                return GetExchangeServerBinding(string.Format("{0}://{1}/{2}/Exchange.asmx", head, host, EWSDir),
                                                user, password, domain);

            }
            else
            {
                // Format index 3 is the port and comes before index 2, the directory, in the
                // template, so the argument order differs from the order in the URL.
                return GetExchangeServerBinding(string.Format("{0}://{1}:{3}/{2}/Exchange.asmx", head, host, EWSDir, port),
                                                user, password, domain);
            }
        }
        /// <summary>
        /// Creates a binding for a full EWS URL with explicit Windows credentials. Calls made
        /// directly on the returned object are not rate limited; only the EWSUtil methods add that.
        /// </summary>
        public static ExchangeServiceBinding GetExchangeServerBinding(string exchangePath, string user, string password, string domain)
        {
            ExchangeServiceBinding esb = new ExchangeServiceBinding();
            string bypassProxy = System.Configuration.ConfigurationManager.AppSettings["EWSBypassProxy"];
            // Only the exact, case-sensitive value "true" in EWSBypassProxy switches the shared
            // proxy to a direct connection. A missing setting or any other value leaves UseProxy
            // as it is.
            if (bypassProxy != null && bypassProxy == "true")
            {
                UseProxy.DisableProxy(false);
            }
            else
            {
                esb.Proxy = new System.Net.WebProxy();
            }
            esb.Url = exchangePath;
            // The binding keeps a reference to the proxy object current at this moment. A later
            // DisableProxy puts a new object into UseProxy's field, so bindings already built are
            // not changed.
            esb.Proxy = UseProxy.Proxy;
            esb.Credentials = new System.Net.NetworkCredential(user,
                                                               password,
                                                               domain);
 
            // Gives the binding its own cookie store, so cookies the server sets are sent back on
            // later calls through this binding.
            esb.CookieContainer = new System.Net.CookieContainer();
            esb.RequestServerVersionValue = new RequestServerVersion();
            // Every request through this binding carries this version in its header, so the server
            // answers using the Exchange 2007 SP1 schema.
            esb.RequestServerVersionValue.Version = ExchangeVersionType.Exchange2007_SP1;

            // Appends a token to the default user agent string rather than replacing it.
            esb.UserAgent += " LANDETROEws";

            return esb;
        }

        //Sync messages in a folder by folderID
        
        public static bool SyncFolderItemsWithChange(IExchangeServiceBinding binding, BaseFolderIdType syncFolderId,
            ref string syncState, ItemResponseShapeType responseShape, out List<ItemType> createdItems, 
            out List<ItemType> updatedItems, out List<ItemIdType> deletedItems, int numItems)
        {
            // Runs one SyncFolderItems round. A null syncState is left out of the request, which
            // asks the server for all items from the start; on success, syncState holds the state
            // to pass on the next round. The return value is IncludesLastItemInRange, so callers
            // loop until it is true, and each round brings at most numItems changes.
            SyncFolderItemsType request = new SyncFolderItemsType();
            request.ItemShape = responseShape;

            request.MaxChangesReturned = numItems;

            request.SyncFolderId = new TargetFolderIdType();
            request.SyncFolderId.Item = syncFolderId;
            request.SyncState = syncState;
            // The out lists start as null and are only created when the first change of their kind
            // arrives, so a caller must null-check each one even after a successful call.
            createdItems = null;
            updatedItems = null;
            deletedItems = null;
            SyncFolderItemsResponseMessageType responseMessage;
            try
            {
                SyncFolderItemsResponseType response = RateLimiter.General.Call(() => { return binding.SyncFolderItems(request); });
                // Missing or empty response structures are reported as an ArgumentException naming
                // the missing part, not as a server error.
                if (response == null)
                {
                    throw new ArgumentException("response");
                }
                if (response.ResponseMessages == null)
                {
                    throw new ArgumentException("response.ResponseMessages");
                }
                if (response.ResponseMessages.Items == null)
                {
                    throw new ArgumentException("response.ResponseMessages.Items");
                }
                if (response.ResponseMessages.Items.GetLength(0) < 1)
                {
                    throw new ArgumentException("response.ResponseMessages.Items[0]");
                }
                responseMessage = response.ResponseMessages.Items[0] as SyncFolderItemsResponseMessageType;
            }
            catch (System.InvalidOperationException)
            {
                throw;
            }
            if (responseMessage == null)
            {
                throw new ArgumentException("responseMessage");
            }
            // Any server error code becomes a plain Exception carrying the code's name, and
            // syncState is left unchanged.
            if (responseMessage.ResponseCode != ResponseCodeType.NoError)
            {
                throw new Exception("SyncFolderItems failed with response code: " + responseMessage.ResponseCode.ToString());
            }
            // With no changes, the method returns true (fully synced) without copying a new
            // syncState back.
            if (responseMessage.Changes.Items == null)
            {
                return true;
            }
            for (int i = 0; i < responseMessage.Changes.Items.Length; i++)
            {
                // ItemsElementName runs parallel to Items and tells which kind of change the entry
                // at the same index is; entries of any other kind are skipped.
                ItemsChoiceType2 changeType = responseMessage.Changes.ItemsElementName[i];
                switch (changeType)
                {
                    case ItemsChoiceType2.Create:
                        if (createdItems == null)
                        {
                            createdItems = new List<ItemType>();
                        }
                        SyncFolderItemsCreateOrUpdateType createType = responseMessage.Changes.Items[i] as SyncFolderItemsCreateOrUpdateType;
                        if (createType == null)
                        {
                            throw new ArgumentException("create");
                        }
                        createdItems.Add(createType.Item);
                        break;
                    case ItemsChoiceType2.Update:
                        if (updatedItems == null)
                        {
                            updatedItems = new List<ItemType>();
                        }
                        SyncFolderItemsCreateOrUpdateType updateType = responseMessage.Changes.Items[i] as SyncFolderItemsCreateOrUpdateType;
                        if (updateType == null)
                        {
                            throw new ArgumentException("update");
                        }
                        updatedItems.Add(updateType.Item);
                        break;
                    case ItemsChoiceType2.Delete:
                        if (deletedItems == null)
                        {
                            deletedItems = new List<ItemIdType>();
                        }
                        SyncFolderItemsDeleteType deleteType = responseMessage.Changes.Items[i] as SyncFolderItemsDeleteType;
                        if (deleteType == null)
                        {
                            throw new ArgumentException("delete");
                        }
                        deletedItems.Add(deleteType.ItemId);
                        break;
                    default:
                        break;
                }
            }
            // The new state is stored only after every change has been collected, so an exception
            // thrown in the loop leaves the caller's previous state in place and the round can be
            // repeated.
            syncState = responseMessage.SyncState;

            return responseMessage.IncludesLastItemInRange;
        }

        /// <summary>
        /// Fetches full items for the ids of the given items in one GetItem call, using the default
        /// shape plus internet headers, received time and four extended MAPI properties. Only
        /// ItemId.Id is copied, so change keys are not sent. Returns null when the server sends no
        /// response messages; otherwise returns a dictionary keyed by item id that holds only items
        /// whose response was NoError, so failed ids are simply absent.
        /// </summary>
        public static Dictionary<string, ItemType> GetItem(ExchangeServiceBinding exBinding, List<ItemType> items)
        {
            GetItemType git = new GetItemType();
            git.ItemShape = new ItemResponseShapeType();
            git.ItemShape.BaseShape = DefaultShapeNamesType.Default;
            PathToUnindexedFieldType sourcepath = new PathToUnindexedFieldType();
            sourcepath.FieldURI = UnindexedFieldURIType.itemInternetMessageHeaders;
            PathToUnindexedFieldType emailreceivedTime = new PathToUnindexedFieldType();
            emailreceivedTime.FieldURI = UnindexedFieldURIType.itemDateTimeReceived;
            PathToExtendedFieldType ptReadReceiptRequested = new PathToExtendedFieldType();
            ptReadReceiptRequested.PropertyTag = "0x0E69"; // PidTagReadReceiptRequested
            ptReadReceiptRequested.PropertyType = MapiPropertyTypeType.Boolean;
            PathToExtendedFieldType ptSourceKey = new PathToExtendedFieldType();
            ptSourceKey.PropertyTag = "0x65E0"; 
            ptSourceKey.PropertyType = MapiPropertyTypeType.Binary;
            PathToExtendedFieldType ptOriginatorEmailAddress = new PathToExtendedFieldType();
            ptOriginatorEmailAddress.PropertyTag = "0x1035"; // PidTagOriginatorEmailAddress
            ptOriginatorEmailAddress.PropertyType = MapiPropertyTypeType.String;
            PathToExtendedFieldType ptSenderName = new PathToExtendedFieldType();
            ptSenderName.PropertyTag = "0x0C1F"; // PidTagSenderName
            ptSenderName.PropertyType = MapiPropertyTypeType.String;
            // Extended properties are requested by tag and type, and the server returns them in
            // each item's ExtendedProperty array when they are set on that item.
            BasePathToElementType[] pathelement = new BasePathToElementType[] {
                ptOriginatorEmailAddress,
                ptSourceKey,
                 ptSenderName, 
                 ptReadReceiptRequested, 
                 sourcepath,
                 emailreceivedTime
            };
            git.ItemShape.AdditionalProperties = pathelement;
            // The id array is sized from items.Count and filled in list order; an item with a null
            // ItemId throws here.
            git.ItemIds = new BaseItemIdType[items.Count];
            int i = 0;
            foreach (ItemType item in items)
            {
                ItemIdType dItem = new ItemIdType();
                dItem.Id = item.ItemId.Id;
                git.ItemIds[i] = dItem;
                i++;
            }
            GetItemResponseType giResponse = RateLimiter.General.Call(() => { return exBinding.GetItem(git); });
            if (giResponse.ResponseMessages.Items.Length == 0)
            {
                return null;
            }

            Dictionary<string, ItemType> dict = new Dictionary<string, ItemType>();
            // One ResponseMessage for each Item in request
            foreach (ItemInfoResponseMessageType itemInfo in giResponse.ResponseMessages.Items)
            {
                if (itemInfo.ResponseCode == ResponseCodeType.NoError)
                {
                    ItemType retItem = itemInfo.Items.Items[0] as ItemType;
                    // Dictionary.Add throws ArgumentException if the same id comes back twice, for
                    // example when the input list repeats an item.
                    dict.Add(retItem.ItemId.Id, retItem);
                }
            }
            return dict;
        }
        /// <summary>
        /// Does the same lookup as GetItem, but requests only the one extra binary property and
        /// sends the caller's ItemIdType objects as they are, change keys included. Returns null on
        /// an empty response; otherwise returns a dictionary keyed by id with failed items left
        /// out.
        /// </summary>
        public static Dictionary<string, ItemType> GetItemMinimal(ExchangeServiceBinding exBinding, List<ItemIdType> items)
        {
            GetItemType git = new GetItemType();
            git.ItemShape = new ItemResponseShapeType();
            git.ItemShape.BaseShape = DefaultShapeNamesType.Default;
            PathToExtendedFieldType ptSourceKey = new PathToExtendedFieldType();
            ptSourceKey.PropertyTag = "0x65E0";
            ptSourceKey.PropertyType = MapiPropertyTypeType.Binary;
            BasePathToElementType[] pathelement = new BasePathToElementType[] {
                ptSourceKey
            };
            git.ItemShape.AdditionalProperties = pathelement;
            git.ItemIds = items.ToArray();
            GetItemResponseType giResponse = RateLimiter.General.Call(() => { return exBinding.GetItem(git); });
            if (giResponse.ResponseMessages.Items.Length == 0)
            {
                return null;
            }

            Dictionary<string, ItemType> dict = new Dictionary<string, ItemType>();
            // One ResponseMessage for each Item in request
            foreach (ItemInfoResponseMessageType itemInfo in giResponse.ResponseMessages.Items)
            {
                if (itemInfo.ResponseCode == ResponseCodeType.NoError)
                {
                    ItemType retItem = itemInfo.Items.Items[0] as ItemType;
                    dict.Add(retItem.ItemId.Id, retItem);
                }
            }
            return dict;
        }
        /// <summary>
        /// Fetches each item's MIME content and decodes it to text, using IdOnly so that nothing
        /// but the MIME blob adds to the response. The list follows response order but drops failed
        /// items and items without MIME content. With three ids where the second fails, the list
        /// has two entries and positions no longer match itemIds.
        /// </summary>
        public static List<string> GetMimeText(ExchangeServiceBinding binding, ItemIdType[] itemIds)
        {
            GetItemType request = new GetItemType();

            PathToUnindexedFieldType mimeContent = new PathToUnindexedFieldType();
            mimeContent.FieldURI = UnindexedFieldURIType.itemMimeContent;

            request.ItemShape = new ItemResponseShapeType();
            request.ItemShape.BaseShape = DefaultShapeNamesType.IdOnly;
            request.ItemShape.AdditionalProperties = new BasePathToElementType[] { mimeContent };
            request.ItemIds = itemIds;

            GetItemResponseType response = RateLimiter.General.Call(() => { return binding.GetItem(request); });

            List<string> retList = new List<string>();
            foreach (ItemInfoResponseMessageType itemInfo in response.ResponseMessages.Items)
            {
                if (itemInfo.ResponseCode == ResponseCodeType.NoError)
                {
                    ItemType retItem = itemInfo.Items.Items[0] as ItemType;

                    if (retItem.MimeContent != null)
                    {
                        // MimeContent arrives base64-encoded; it is decoded to bytes and those
                        // bytes are read as UTF-8, so 8-bit parts in another charset turn into
                        // replacement characters.
                        byte[] mimeContentArray = Convert.FromBase64String(retItem.MimeContent.Value);
                        retList.Add(System.Text.Encoding.UTF8.GetString(mimeContentArray));
                    }
                }
            }
            return retList;
        }

        /// <summary>
        /// Removes the items permanently with HardDelete, so they do not go to Deleted Items.
        /// Per-item results are not passed back; only an exception from the call itself reaches the
        /// caller.
        /// </summary>
        public static void DeleteItems(ExchangeServiceBinding binding, ItemIdType[] itemIds)
        {
            DeleteItemType dit = new DeleteItemType();
            dit.ItemIds = itemIds;
            dit.DeleteType = DisposalType.HardDelete;

            RateLimiter.General.Call(() => { return binding.DeleteItem(dit); });
        }

        /// <summary>
        /// Resolves a slash-separated path such as "/Inbox/Projects" starting at the mailbox's
        /// message-folder root. The leading slash is removed, giving ["Inbox","Projects"], and each
        /// name is then looked up beneath the folder found for the previous one. Returns null for
        /// an empty path, or as soon as any name is not found.
        /// </summary>
        public static BaseFolderType GetFolderByPath(ExchangeServiceBinding esb, string szFolderPath)
        {
            if (String.IsNullOrEmpty(szFolderPath))
                return null;
            // Only one leading slash is removed, so "//Inbox" splits into an empty first name
            // followed by "Inbox".
            if (szFolderPath.IndexOf("/") != -1)
            {
                if (szFolderPath.Substring(0, 1).CompareTo("/") == 0)
                {
                    szFolderPath = szFolderPath.Substring(1);
                }
            }
            string[] folderNames = szFolderPath.Split('/');
            string szParentFolderId = null;
            BaseFolderType retFolder = null;
            for (int i = 0; i < folderNames.GetLength(0); i++)
            {
                // The root id is fetched once, for the first segment; after that, the parent is
                // the folder just found.
                if (szParentFolderId == null)
                {
                    szParentFolderId = GetRootFolderId(esb);
                }

                // GetFolder searches with shallow traversal, so a segment matches only a direct
                // child of the parent.
                retFolder = GetFolder(esb, szParentFolderId, folderNames[i]);
                if (retFolder == null)
                    return null;

                szParentFolderId = retFolder.FolderId.Id;
            }
            return retFolder;
        }

        /// <summary>
        /// Finds one folder under a parent id whose display name equals szFolderName, ignoring
        /// case. FullString containment mode makes the Contains restriction an exact whole-name
        /// match rather than a substring test. The search is shallow, and when several folders match,
        /// the first one returned is used. Returns null when the binding or name is null, when the
        /// response is not Success, or when nothing matches.
        /// </summary>
        public static BaseFolderType GetFolder(ExchangeServiceBinding esb, string szParentFolderId, string szFolderName)
        {
            if (esb == null || szFolderName == null)
            {
                return null;
            }
            FolderIdType[] parentFolderIds = new FolderIdType[1];
            parentFolderIds[0] = new FolderIdType();
            parentFolderIds[0].Id = szParentFolderId;

            FolderResponseShapeType folderShape = new FolderResponseShapeType();
            folderShape.BaseShape = DefaultShapeNamesType.AllProperties;

            PathToUnindexedFieldType displayName = new PathToUnindexedFieldType();
            displayName.FieldURI = UnindexedFieldURIType.folderDisplayName;
            ConstantValueType consFolderName = new ConstantValueType();
            consFolderName.Value = szFolderName;

            ContainsExpressionType containsExpression = new ContainsExpressionType();
            containsExpression.Constant = consFolderName;
            containsExpression.Item = displayName;
            containsExpression.ContainmentComparison = ContainmentComparisonType.IgnoreCase;
            containsExpression.ContainmentComparisonSpecified = true;
            containsExpression.ContainmentMode = ContainmentModeType.FullString;
            containsExpression.ContainmentModeSpecified = true;

            RestrictionType restriction = new RestrictionType();
            restriction.Item = containsExpression;

            FindFolderType findFolderRequest = new FindFolderType();
            findFolderRequest.Traversal = FolderQueryTraversalType.Shallow;
            findFolderRequest.ParentFolderIds = parentFolderIds;
            findFolderRequest.FolderShape = folderShape;
            findFolderRequest.Restriction = restriction;

            FindFolderResponseType findFolderResponse = RateLimiter.General.Call(() => { return esb.FindFolder(findFolderRequest); });
            ResponseMessageType[] rmta = findFolderResponse.ResponseMessages.Items;

            // Only the first response message is examined, since the request carries a single
            // parent id.
            if (rmta[0].ResponseClass == ResponseClassType.Success)
            {
                BaseFolderType[] fta = ((FindFolderResponseMessageType)rmta[0]).RootFolder.Folders;
                if (fta.GetLength(0) > 0)
                {
                    return fta[0];
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Returns the id of msgfolderroot, the top of the mailbox's message-folder hierarchy,
        /// through the general overload.
        /// </summary>
        public static string GetRootFolderId(ExchangeServiceBinding esb)
        {
            return GetRootFolderId(esb, DistinguishedFolderIdNameType.msgfolderroot);
        }

        /// <summary>
        /// Fetches one distinguished folder and returns only its Id string, without the change key.
        /// Returns null for a null binding or a non-Success response.
        /// </summary>
        public static string GetRootFolderId(ExchangeServiceBinding esb, DistinguishedFolderIdNameType folderType)
        {
            if (esb == null)
            {
                return null;
            }
            DistinguishedFolderIdType[] folderIds = new DistinguishedFolderIdType[1];
            folderIds[0] = new DistinguishedFolderIdType();
            folderIds[0].Id = folderType;

            FolderResponseShapeType folderShape = new FolderResponseShapeType();
            folderShape.BaseShape = DefaultShapeNamesType.AllProperties;

            GetFolderType gftRoot = new GetFolderType();
            gftRoot.FolderIds = folderIds;
            gftRoot.FolderShape = folderShape;

            GetFolderResponseType response = RateLimiter.General.Call(() => { return esb.GetFolder(gftRoot); });

            ResponseMessageType responseGftRoot = response.ResponseMessages.Items[0]; //for get root folder id
            if (((FolderInfoResponseMessageType)responseGftRoot).ResponseClass == ResponseClassType.Success)
            {
                return ((FolderInfoResponseMessageType)responseGftRoot).Folders[0].FolderId.Id;
            }
            return null;
        }

        /// <summary>
        /// Lists the immediate child folders of a parent id (shallow traversal), with all
        /// properties plus one extra binary extended property. Returns the server's array, or null
        /// if the response class is not Success.
        /// </summary>
        public static BaseFolderType[] FindAllFolder(ExchangeServiceBinding exBinding, string strParentFolderId)
        {
            FolderIdType[] folderId = new FolderIdType[1];
            folderId[0] = new FolderIdType();
            folderId[0].Id = strParentFolderId;

            #region Included in all request
            PathToExtendedFieldType ptSourceKey = new PathToExtendedFieldType();
            ptSourceKey.PropertyTag = "0x65E0";
            ptSourceKey.PropertyType = MapiPropertyTypeType.Binary;

            FolderResponseShapeType folderShape = new FolderResponseShapeType();
            folderShape.BaseShape = DefaultShapeNamesType.AllProperties;
            folderShape.AdditionalProperties = new BasePathToElementType[] { ptSourceKey };
            #endregion

            FindFolderType fft = new FindFolderType();
            fft.Traversal = FolderQueryTraversalType.Shallow;
            fft.ParentFolderIds = folderId;
            fft.FolderShape = folderShape;

            FindFolderResponseType response = RateLimiter.General.Call(() => { return exBinding.FindFolder(fft); });
            ResponseMessageType[] rmta = response.ResponseMessages.Items;
            if (rmta[0].ResponseClass == ResponseClassType.Success)
            {
                return ((FindFolderResponseMessageType)rmta[0]).RootFolder.Folders;
            }
            return null;
        }
        /// <summary>
        /// Sets one named string extended property on an item, identified by the property-set GUID
        /// PROP_GUID and the numeric id property. AlwaysOverwrite applies the change without
        /// checking a change key, and SaveOnly saves the item without sending anything. Returns
        /// true only when the first response is NoError.
        /// </summary>
        public static bool UpdateItem(ExchangeServiceBinding exBinding, ItemIdType itemID, string PROP_GUID, int property, string value_str)
        {
            UpdateItemType uit = new UpdateItemType();
            uit.ConflictResolution = ConflictResolutionType.AlwaysOverwrite;
            uit.MessageDisposition = MessageDispositionType.SaveOnly;
            uit.MessageDispositionSpecified = true;

            uit.ItemChanges = new ItemChangeType[1];
            ItemChangeType itc = new ItemChangeType();
            itc.Item = itemID;
            itc.Updates = new ItemChangeDescriptionType[1];

            SetItemFieldType sit = new SetItemFieldType();
            PathToExtendedFieldType pptTemp = new PathToExtendedFieldType();
            pptTemp.PropertyId = property;
            pptTemp.PropertySetId = PROP_GUID;
            pptTemp.PropertyIdSpecified = true;
            pptTemp.PropertyType = MapiPropertyTypeType.String;

            ExtendedPropertyType propItem = new ExtendedPropertyType();
            propItem.ExtendedFieldURI = pptTemp;
            propItem.Item = value_str;

            MessageType msgTemp = new MessageType();
            msgTemp.ExtendedProperty = new ExtendedPropertyType[1];
            msgTemp.ExtendedProperty[0] = propItem;

            // SetItemField needs both the path of the field to set and an item object carrying the
            // new value under that same path; the MessageType here serves only as that carrier.
            sit.Item = pptTemp;
            sit.Item1 = msgTemp;
            itc.Updates[0] = sit;
            uit.ItemChanges[0] = itc;
            UpdateItemResponseType response = RateLimiter.General.Call(() => { return exBinding.UpdateItem(uit); });
            if (response.ResponseMessages.Items[0].ResponseCode == ResponseCodeType.NoError)
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Holds the one WebProxy that GetExchangeServerBinding gives every new binding. The field is a
    /// plain static with no locking, and a change only reaches bindings created after it.
    /// </summary>
    public static class UseProxy
    {

        /// <summary>
        /// Starts from the system default proxy settings, read when the class is first used.
        /// </summary>
        private static System.Net.WebProxy wp = System.Net.WebProxy.GetDefaultProxy();

        public static System.Net.WebProxy Proxy
        {
            get
            {
                return wp;

            }


        }

        /// <summary>
        /// Passing true restores the system default proxy. Passing false logs a warning and
        /// installs a WebProxy with no address, so requests through it go straight to the server.
        /// </summary>
        public static void DisableProxy(bool useproxy)
        {
            if (useproxy)
            {
                wp = System.Net.WebProxy.GetDefaultProxy();

            }
            else
            {
                Utilities.warning("Proxy is DISABLED");
                wp = new System.Net.WebProxy((string)null);

            }
        }
        /// <summary>
        /// Inspects a failed request and, for some protocol errors, switches to a direct connection
        /// for bindings built later. With an HTTP response, status 502, 504, 407 or 401 disables
        /// the proxy, while other status codes are only logged. A protocol error without an HTTP
        /// response also disables it. Any non-protocol status, such as a timeout, leaves the proxy
        /// unchanged.
        /// </summary>
        public static void CheckException(System.Net.WebException we)
        {
            if (we.Status == System.Net.WebExceptionStatus.ProtocolError)
            {
                if (we.Response != null && we.Response is System.Net.HttpWebResponse)
                {
                    System.Net.HttpWebResponse hr = (System.Net.HttpWebResponse)we.Response;
                    Utilities.warning("Http StatusCode: " + hr.StatusCode);
                    if (hr.StatusCode == System.Net.HttpStatusCode.BadGateway ||
                        hr.StatusCode == System.Net.HttpStatusCode.GatewayTimeout
                        ||
                        hr.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired)//tar 303677 to prevent loop
                    {
                        DisableProxy(false);

                    }
                    else if (hr.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        DisableProxy(false);

                    }

                }
                else
                {
                    Utilities.warning("Protocol Error");
                    DisableProxy(false);
                }

            }

        }
    }

    /// <summary>
    ///  Rate limiter to reduce EWS call flow.
    /// </summary>
    class RateLimiter
    {
        #region private field
        /// <summary>
        /// These hold the window length, pause and idle gap in milliseconds. The constructor always
        /// goes through Reset, so these initial values are replaced before any use.
        /// </summary>
        private int _duration = 10000;
        private int _sleepingPeriod = 3000;
        private int _restPeriod = 1000;
        /// <summary>
        /// Local call time is counted based on local machine time  
        /// </summary>
        private DateTime _lastCallTime = DateTime.Now;
        /// <summary>
        /// Local call time is based on local machine time  
        /// </summary>
        private DateTime _lastWindowTime = DateTime.Now;
        /// <summary>
        /// One lock guards both timestamps and the three periods across threads.
        /// </summary>
        private object _lock = new object();
        #endregion

        /// <summary>
        /// The process-wide instance that every EWSUtil call goes through, configured once in the
        /// static constructor.
        /// </summary>
        public static readonly RateLimiter General;

        /// <summary>
        /// Reads the three appSettings; a missing or unparsable value parses to 0. Burst time and
        /// threshold below 1 become Int32.MaxValue and the rest period becomes 0. With these
        /// defaults there is one window of about 24.8 days, so calls are effectively not throttled.
        /// </summary>
        private static void LoadFromConfiguration(out int EWSMaxBurstTime, out int EWSRestPeriod, out int EWSCallThresold)
        {
            var appSettings = System.Configuration.ConfigurationManager.AppSettings;
            Int32.TryParse(appSettings["EWSMaxBurstTime"], out EWSMaxBurstTime);
            if (EWSMaxBurstTime < 1)
            {
                EWSMaxBurstTime = Int32.MaxValue;
            }
            Int32.TryParse(appSettings["EWSRestPeriod"], out EWSRestPeriod);
            if (EWSRestPeriod < 1)
            {
                EWSRestPeriod = 0;
            }
            Int32.TryParse(appSettings["EWSCallThresold"], out EWSCallThresold);
            if (EWSCallThresold < 1)
            {
                EWSCallThresold = Int32.MaxValue;
            }
        }

        static RateLimiter()
        {
            Int32 EWSMaxBurstTime, EWSRestPeriod, EWSCallThresold;
            LoadFromConfiguration(out EWSMaxBurstTime, out EWSRestPeriod, out EWSCallThresold);
            // The argument order maps EWSMaxBurstTime to the window length, EWSRestPeriod to the
            // pause, and EWSCallThresold to the idle gap that starts a new window.
            General = new RateLimiter(EWSMaxBurstTime, EWSRestPeriod, EWSCallThresold);
        }
        #region constructor

        public RateLimiter(int duration, int sleepingPeriod, int restPeriod)
        {
            Reset(duration, sleepingPeriod, restPeriod);
        }
        #endregion

        /// <summary>
        /// Replaces the periods and starts a fresh window at the current time, under the lock, so a
        /// concurrent CheckAndWait sees either all old or all new values.
        /// </summary>
        public void Reset(int duration, int sleepingPeriod, int restPeriod)
        {
            lock (_lock)
            {
                _duration = duration;
                _sleepingPeriod = sleepingPeriod;
                _restPeriod = restPeriod;
                _lastCallTime = DateTime.Now;
                _lastWindowTime = DateTime.Now;
            }
        }
        /// <summary>
        /// Tracks a burst window. A gap longer than _restPeriod since the previous call starts a
        /// new window, and once the current window is older than _duration, the caller sleeps
        /// _sleepingPeriod and a new window begins. Example with 10000, 3000 and 1000: calls every
        /// 500 ms keep one window open and the first call after 10 s waits 3 s, while a 2 s pause
        /// between calls restarts the window with no wait.
        /// </summary>
        private void CheckAndWait()
        {
            lock (_lock)
            {
                // rest enough to start a new window
                if (DateTime.Now > _lastCallTime.AddMilliseconds(_restPeriod))
                {
                    _lastWindowTime = DateTime.Now;
                }
                // reach window limit to rest (sleep) SleepingPeriod
                if (DateTime.Now > _lastWindowTime.AddMilliseconds(_duration))
                {
                    // The sleep happens while holding the lock, so other threads calling in at the
                    // same time wait behind it as well.
                    System.Threading.Thread.Sleep(_sleepingPeriod);
                    _lastWindowTime = DateTime.Now;
                }
                // Records the start of this call, not its end, so a request lasting longer than
                // _restPeriod lets the next call start a new window.
                _lastCallTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Applies the wait, then runs the request outside the lock, so requests on different
        /// threads may overlap; exceptions from apicall pass straight to the caller.
        /// </summary>
        public T Call<T>(Func<T> apicall)
        {
            CheckAndWait();
            return apicall.Invoke();
        }

    }
}
