/*
 * STAND-IN, not an Exchange server: a small EWS (SOAP 1.1) and autodiscover server for running and
 * testing the library on this machine. It listens on 127.0.0.1 only and serves mailboxes and public
 * folders from a data folder: data/mailboxes/<address>/<folders...>/<messages> and data/public/...
 * An _ in a folder's directory name stands for a space in its display name (file paths with spaces
 * would break the project's size script). A .eml file is an IPM.Note, a .ics file an IPM.Appointment.
 * It reads and writes the library's own EWS types with XmlSerializer. Extended properties set through UpdateItem are kept in memory while
 * it runs; DeleteItem removes the file.
 * Start: mono EwsStandIn.exe <port> [data folder]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using ExchPstExport.EWS.EWS;

namespace EwsStandIn
{
    public class Program
    {
        public static void Main(string[] args)
        {
            string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            new StandInServer(data).Start(int.Parse(args[0]));
            Console.WriteLine("EWS stand-in listening on http://127.0.0.1:" + args[0] + "/EWS/Exchange.asmx, data " + Path.GetFullPath(data));
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class StandInServer
    {
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string AutodiscoverNs = "http://schemas.microsoft.com/exchange/autodiscover/responseschema/2006";
        private const string OutlookNs = "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";

        private readonly string root;
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, XmlSerializer> serializers = new Dictionary<string, XmlSerializer>();
        private readonly Dictionary<string, Dictionary<string, string>> properties = new Dictionary<string, Dictionary<string, string>>();
        private readonly object sync = new object();
        private int port;

        public StandInServer(string dataFolder)
        {
            root = Path.GetFullPath(dataFolder).TrimEnd('/');
        }

        public void Start(int port)
        {
            this.port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = context.Request.Url.AbsolutePath.ToLowerInvariant();
            // Asks for Basic credentials itself: Mono's listener, when it does, now and then loses
            // the next request after its own 401, and GetContext then waits for good.
            if (context.Request.Headers["Authorization"] == null)
            {
                context.Response.StatusCode = 401;
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"EwsStandIn\"");
                context.Response.Close();
                return;
            }
            // The Basic credentials "DOMAIN\user:password" name the account user@DOMAIN.
            string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(context.Request.Headers["Authorization"].Substring(6)));
            // Only the user part before the colon is used, and the password is never compared. Any
            // credentials are therefore accepted here, unlike Exchange, which answers wrong ones
            // with a 401.
            string[] parts = credentials.Substring(0, credentials.IndexOf(':')).Split('\\');
            string account = parts.Length > 1 ? parts[1] + "@" + parts[0] : parts[0];
            int status = 200;
            string answer;
            lock (sync)
            {
                try
                {
                    if (path == "/autodiscover/autodiscover.xml")
                    {
                        answer = Autodiscover(body);
                    }
                    else if (path == "/ews/exchange.asmx")
                    {
                        answer = Soap(body, account);
                    }
                    else
                    {
                        status = 404;
                        answer = "";
                    }
                }
                catch (Exception ex)
                {
                    status = 500;
                    answer = Fault(ex is FaultException ? "Client" : "Server", ex.Message);
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private class FaultException : Exception
        {
            public FaultException(string message) : base(message) { }
        }

        private static string Fault(string code, string message)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"" + SoapNs + "\"><s:Body><s:Fault>"
                + "<faultcode>s:" + code + "</faultcode><faultstring>" + System.Security.SecurityElement.Escape(message)
                + "</faultstring></s:Fault></s:Body></s:Envelope>";
        }

        private string MailboxFolder(string address)
        {
            string mailboxes = Path.Combine(root, "mailboxes");
            return Directory.Exists(mailboxes)
                ? Directory.GetDirectories(mailboxes).FirstOrDefault(d => String.Equals(Path.GetFileName(d), address, StringComparison.OrdinalIgnoreCase))
                : null;
        }

        private string Autodiscover(string body)
        {
            var request = new XmlDocument();
            request.LoadXml(body);
            XmlNode email = request.SelectSingleNode("//*[local-name()='EMailAddress']");
            if (email == null || MailboxFolder(email.InnerText.Trim()) == null)
            {
                return "<?xml version=\"1.0\" encoding=\"utf-8\"?><Autodiscover xmlns=\"" + AutodiscoverNs + "\"><Response><Error>"
                    + "<ErrorCode>500</ErrorCode><Message>The e-mail address cannot be found.</Message></Error></Response></Autodiscover>";
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><Autodiscover xmlns=\"" + AutodiscoverNs + "\"><Response xmlns=\"" + OutlookNs + "\">"
                + "<Account><AccountType>email</AccountType><Action>settings</Action><Protocol><Type>EXCH</Type>"
                + "<EwsUrl>http://127.0.0.1:" + port + "/EWS/Exchange.asmx</EwsUrl></Protocol></Account></Response></Autodiscover>";
        }

        private XmlSerializer Serializer(Type type, string element)
        {
            XmlSerializer s;
            if (!serializers.TryGetValue(element, out s))
            {
                s = new XmlSerializer(type, new XmlRootAttribute(element) { Namespace = Ns.Messages });
                serializers[element] = s;
            }
            return s;
        }

        private string Soap(string body, string account)
        {
            var envelope = new XmlDocument();
            envelope.LoadXml(body);
            var ns = new XmlNamespaceManager(envelope.NameTable);
            ns.AddNamespace("s", SoapNs);
            ns.AddNamespace("t", Ns.Types);
            // Any account may impersonate any mailbox here, unlike Exchange, which requires the
            // connecting account to hold the ApplicationImpersonation role.
            XmlNode impersonated = envelope.SelectSingleNode("/s:Envelope/s:Header/t:ExchangeImpersonation/t:ConnectingSID/t:PrimarySmtpAddress", ns);
            string mailbox;
            if (impersonated != null)
            {
                mailbox = MailboxFolder(impersonated.InnerText.Trim());
                if (mailbox == null)
                {
                    throw new FaultException("ErrorNonExistentMailbox: The SMTP address has no mailbox associated with it: " + impersonated.InnerText);
                }
            }
            else
            {
                mailbox = MailboxFolder(account);
            }
            var operation = (XmlElement)envelope.SelectSingleNode("/s:Envelope/s:Body/*", ns);
            object response;
            switch (operation.LocalName)
            {
                case "GetFolder":
                    response = GetFolder((GetFolderType)Read(typeof(GetFolderType), operation), mailbox);
                    break;
                case "FindFolder":
                    response = FindFolder((FindFolderType)Read(typeof(FindFolderType), operation), mailbox);
                    break;
                case "FindItem":
                    response = FindItem((FindItemType)Read(typeof(FindItemType), operation), mailbox);
                    break;
                case "SyncFolderItems":
                    response = SyncFolderItems((SyncFolderItemsType)Read(typeof(SyncFolderItemsType), operation), mailbox);
                    break;
                case "GetItem":
                    response = GetItem((GetItemType)Read(typeof(GetItemType), operation));
                    break;
                case "UpdateItem":
                    response = UpdateItem((UpdateItemType)Read(typeof(UpdateItemType), operation));
                    break;
                case "DeleteItem":
                    response = DeleteItem((DeleteItemType)Read(typeof(DeleteItemType), operation));
                    break;
                default:
                    throw new FaultException("Operation not served by the stand-in: " + operation.LocalName);
            }
            var output = new StringBuilder();
            // Subjects are written as they are, so a control character in a message reaches the
            // client as an illegal XML character, as it can from a real server.
            using (XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings { CheckCharacters = false, OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("s", "Envelope", SoapNs);
                writer.WriteStartElement("s", "Body", SoapNs);
                var prefixes = new XmlSerializerNamespaces();
                prefixes.Add("m", Ns.Messages);
                prefixes.Add("t", Ns.Types);
                Serializer(response.GetType(), operation.LocalName + "Response").Serialize(writer, response, prefixes);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            return output.ToString();
        }

        private object Read(Type type, XmlElement element)
        {
            return Serializer(type, element.LocalName).Deserialize(new XmlNodeReader(element));
        }

        private static T Message<T>(T message, ResponseCodeType code) where T : ResponseMessageType
        {
            message.ResponseCode = code;
            message.ResponseClass = code == ResponseCodeType.NoError ? ResponseClassType.Success : ResponseClassType.Error;
            if (code != ResponseCodeType.NoError)
            {
                message.MessageText = code.ToString();
            }
            return message;
        }

        private static ArrayOfResponseMessagesType Messages(IEnumerable<ResponseMessageType> messages)
        {
            return new ArrayOfResponseMessagesType { Items = messages.ToArray() };
        }

        // Ids are the base64 of "F:" or "I:" and the path below the data folder.
        private static string MakeId(char kind, string relative)
        {
            // These ids show the path below the data folder once the base64 is undone, unlike
            // Exchange's opaque ids. Renaming a file or folder gives it a new id.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(kind + ":" + relative));
        }

        private string Resolve(char kind, string id)
        {
            string relative;
            try { relative = Encoding.UTF8.GetString(Convert.FromBase64String(id ?? "")); }
            catch (FormatException) { return null; }
            if (!relative.StartsWith(kind + ":") || relative.Split('/').Contains(".."))
            {
                return null;
            }
            string full = root + "/" + relative.Substring(2);
            return (kind == 'F' ? Directory.Exists(full) : File.Exists(full)) ? full : null;
        }

        private string Relative(string full)
        {
            return full.Length > root.Length ? full.Substring(root.Length + 1) : "";
        }

        private string FolderPath(BaseFolderIdType id, string mailbox)
        {
            var distinguished = id as DistinguishedFolderIdType;
            if (distinguished == null)
            {
                return Resolve('F', ((FolderIdType)id).Id);
            }
            if (distinguished.Id == DistinguishedFolderIdNameType.publicfoldersroot)
            {
                return Directory.Exists(Path.Combine(root, "public")) ? Path.Combine(root, "public") : null;
            }
            if (mailbox == null)
            {
                return null;
            }
            // Only inbox, sentitems and deleteditems map to a folder of their own. Any other
            // distinguished name, calendar included, gives the mailbox root here, whereas Exchange
            // gives the folder it names.
            string name = distinguished.Id == DistinguishedFolderIdNameType.inbox ? "Inbox"
                : distinguished.Id == DistinguishedFolderIdNameType.sentitems ? "Sent_Items"
                : distinguished.Id == DistinguishedFolderIdNameType.deleteditems ? "Deleted_Items" : "";
            string full = name.Length == 0 ? mailbox : Path.Combine(mailbox, name);
            return Directory.Exists(full) ? full : null;
        }

        private static string[] ItemFiles(string folder)
        {
            return Directory.GetFiles(folder).OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToArray();
        }

        private static string[] SubFolders(string folder)
        {
            return Directory.GetDirectories(folder).OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToArray();
        }

        // A 22-byte source key derived from the path, as base64 binary.
        private static string SourceKey(string relative)
        {
            using (var sha = SHA1.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(relative)).Take(22).ToArray());
            }
        }

        private static string PropertyKey(PathToExtendedFieldType path)
        {
            if (!String.IsNullOrEmpty(path.PropertyTag))
            {
                return "tag:" + Convert.ToInt32(path.PropertyTag, 16);
            }
            if (!String.IsNullOrEmpty(path.PropertyName))
            {
                return "name:" + (path.PropertySetId ?? "").ToLowerInvariant() + ":" + path.PropertyName;
            }
            return "id:" + (path.PropertySetId ?? "").ToLowerInvariant() + ":" + path.PropertyId;
        }

        private ExtendedPropertyType[] Extended(BasePathToElementType[] requested, string relative)
        {
            var found = new List<ExtendedPropertyType>();
            Dictionary<string, string> stored;
            properties.TryGetValue(relative, out stored);
            foreach (PathToExtendedFieldType path in (requested ?? new BasePathToElementType[0]).OfType<PathToExtendedFieldType>())
            {
                string key = PropertyKey(path), value = null;
                if (key == "tag:" + 0x65E0)
                {
                    value = SourceKey(relative);
                }
                else if (stored != null)
                {
                    stored.TryGetValue(key, out value);
                }
                if (value != null)
                {
                    found.Add(new ExtendedPropertyType { ExtendedFieldURI = path, Item = value });
                }
            }
            return found.Count > 0 ? found.ToArray() : null;
        }

        private BaseFolderType Folder(string full, FolderResponseShapeType shape)
        {
            string relative = Relative(full);
            // ChangeKey is always "CK" here, for folders and items alike. Exchange issues a new
            // change key each time a folder or item changes.
            var folder = new FolderType { FolderId = new FolderIdType { Id = MakeId('F', relative), ChangeKey = "CK" } };
            if (shape.BaseShape != DefaultShapeNamesType.IdOnly)
            {
                folder.DisplayName = relative == "public" ? "IPM_SUBTREE"
                    : relative.Count(c => c == '/') == 1 && relative.StartsWith("mailboxes/") ? "Top of Information Store" : Path.GetFileName(full).Replace('_', ' ');
                folder.TotalCount = ItemFiles(full).Length;
                folder.TotalCountSpecified = true;
                folder.ChildFolderCount = SubFolders(full).Length;
                folder.ChildFolderCountSpecified = true;
            }
            folder.ExtendedProperty = Extended(shape.AdditionalProperties, relative);
            return folder;
        }

        private GetFolderResponseType GetFolder(GetFolderType request, string mailbox)
        {
            return new GetFolderResponseType
            {
                ResponseMessages = Messages(request.FolderIds.Select(id =>
                {
                    string full = FolderPath(id, mailbox);
                    return full == null
                        ? Message(new FolderInfoResponseMessageType(), mailbox == null ? ResponseCodeType.ErrorNonExistentMailbox : ResponseCodeType.ErrorFolderNotFound)
                        : Message(new FolderInfoResponseMessageType { Folders = new[] { Folder(full, request.FolderShape) } }, ResponseCodeType.NoError);
                }))
            };
        }

        private IEnumerable<string> Descendants(string folder, bool deep)
        {
            foreach (string sub in SubFolders(folder))
            {
                yield return sub;
                if (deep)
                {
                    foreach (string below in Descendants(sub, true))
                    {
                        yield return below;
                    }
                }
            }
        }

        private static bool Matches(RestrictionType restriction, BaseFolderType folder)
        {
            // Only a Contains restriction is evaluated, and only against the display name. Any
            // other restriction matches every folder here, unlike Exchange, which applies it.
            var contains = restriction == null ? null : restriction.Item as ContainsExpressionType;
            if (contains == null)
            {
                return true;
            }
            var comparison = contains.ContainmentComparison == ContainmentComparisonType.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            string name = folder.DisplayName ?? "", value = contains.Constant.Value;
            switch (contains.ContainmentMode)
            {
                case ContainmentModeType.FullString: return String.Equals(name, value, comparison);
                case ContainmentModeType.Prefixed: return name.StartsWith(value, comparison);
                default: return name.IndexOf(value, comparison) >= 0;
            }
        }

        private FindFolderResponseType FindFolder(FindFolderType request, string mailbox)
        {
            return new FindFolderResponseType
            {
                ResponseMessages = Messages(request.ParentFolderIds.Select(id =>
                {
                    string full = FolderPath(id, mailbox);
                    if (full == null)
                    {
                        return (ResponseMessageType)Message(new FindFolderResponseMessageType(), ResponseCodeType.ErrorFolderNotFound);
                    }
                    var shape = new FolderResponseShapeType { BaseShape = DefaultShapeNamesType.AllProperties, AdditionalProperties = request.FolderShape.AdditionalProperties };
                    // Paging in the request's view is ignored: every matching folder comes back at
                    // once with IncludesLastItemInRange true, whereas Exchange returns one page at
                    // a time.
                    BaseFolderType[] folders = Descendants(full, request.Traversal == FolderQueryTraversalType.Deep)
                        .Select(f => Folder(f, shape)).Where(f => Matches(request.Restriction, f)).ToArray();
                    if (request.FolderShape.BaseShape == DefaultShapeNamesType.IdOnly)
                    {
                        folders = folders.Select(f => (BaseFolderType)new FolderType { FolderId = f.FolderId, ExtendedProperty = f.ExtendedProperty }).ToArray();
                    }
                    return Message(new FindFolderResponseMessageType
                    {
                        RootFolder = new FindFolderParentType { Folders = folders, TotalItemsInView = folders.Length, IncludesLastItemInRange = true }
                    }, ResponseCodeType.NoError);
                }))
            };
        }

        private FindItemResponseType FindItem(FindItemType request, string mailbox)
        {
            return new FindItemResponseType
            {
                ResponseMessages = Messages(request.ParentFolderIds.Select(id =>
                {
                    string full = FolderPath(id, mailbox);
                    // Only the item count comes back, with no items at all. Exchange's FindItem
                    // also lists the items of the folder.
                    return full == null
                        ? Message(new FindItemResponseMessageType(), ResponseCodeType.ErrorFolderNotFound)
                        : Message(new FindItemResponseMessageType
                        {
                            RootFolder = new FindItemParentType { TotalItemsInView = ItemFiles(full).Length, IncludesLastItemInRange = true }
                        }, ResponseCodeType.NoError);
                }))
            };
        }

        private ItemType Item(string file, ItemResponseShapeType shape)
        {
            string relative = Relative(file);
            byte[] bytes = File.ReadAllBytes(file);
            bool calendar = file.EndsWith(".ics", StringComparison.OrdinalIgnoreCase);
            ItemType item = calendar ? (ItemType)new CalendarItemType() : new MessageType();
            item.ItemId = new ItemIdType { Id = MakeId('I', relative), ChangeKey = "CK" };
            var wanted = new HashSet<UnindexedFieldURIType>((shape.AdditionalProperties ?? new BasePathToElementType[0])
                .OfType<PathToUnindexedFieldType>().Select(p => p.FieldURI));
            if (shape.BaseShape != DefaultShapeNamesType.IdOnly)
            {
                wanted.UnionWith(new[] { UnindexedFieldURIType.itemItemClass, UnindexedFieldURIType.itemSubject,
                    UnindexedFieldURIType.itemDateTimeReceived, UnindexedFieldURIType.itemDateTimeSent });
            }
            var headers = Headers(bytes, calendar);
            if (wanted.Contains(UnindexedFieldURIType.itemItemClass))
            {
                item.ItemClass = calendar ? "IPM.Appointment" : "IPM.Note";
            }
            if (wanted.Contains(UnindexedFieldURIType.itemSubject))
            {
                // The header value is taken as it stands, so an RFC 2047 encoded subject stays
                // encoded here. Exchange decodes it.
                item.Subject = headers.Where(h => h.HeaderName.Equals(calendar ? "SUMMARY" : "Subject", StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault();
            }
            DateTime sent = MailDate(headers, calendar ? "DTSTAMP" : "Date");
            DateTime received = MailDate(headers, "Received");
            if (wanted.Contains(UnindexedFieldURIType.itemDateTimeSent) && sent != DateTime.MinValue)
            {
                item.DateTimeSent = sent;
                item.DateTimeSentSpecified = true;
            }
            if (wanted.Contains(UnindexedFieldURIType.itemDateTimeReceived) && (received != DateTime.MinValue || sent != DateTime.MinValue))
            {
                item.DateTimeReceived = received != DateTime.MinValue ? received : sent;
                item.DateTimeReceivedSpecified = true;
            }
            if (wanted.Contains(UnindexedFieldURIType.itemInternetMessageHeaders) && !calendar)
            {
                item.InternetMessageHeaders = headers.ToArray();
            }
            if (wanted.Contains(UnindexedFieldURIType.itemMimeContent))
            {
                item.MimeContent = new MimeContentType { CharacterSet = "UTF-8", Value = Convert.ToBase64String(bytes) };
            }
            item.ExtendedProperty = Extended(shape.AdditionalProperties, relative);
            return item;
        }

        // The header block of a message (folded lines joined), or the NAME:VALUE lines of an iCalendar file.
        private static List<InternetHeaderType> Headers(byte[] bytes, bool calendar)
        {
            var headers = new List<InternetHeaderType>();
            foreach (string line in Encoding.UTF8.GetString(bytes).Replace("\r\n", "\n").Split('\n'))
            {
                if (line.Length == 0 && !calendar)
                {
                    break;
                }
                if ((line.StartsWith(" ") || line.StartsWith("\t")) && headers.Count > 0)
                {
                    headers[headers.Count - 1].Value += " " + line.Trim();
                }
                else if (line.IndexOf(':') > 0)
                {
                    headers.Add(new InternetHeaderType { HeaderName = line.Substring(0, line.IndexOf(':')), Value = line.Substring(line.IndexOf(':') + 1).Trim() });
                }
            }
            return headers;
        }

        private static DateTime MailDate(List<InternetHeaderType> headers, string name)
        {
            string value = headers.Where(h => h.HeaderName.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault();
            if (value == null)
            {
                return DateTime.MinValue;
            }
            DateTime stamp;
            if (DateTime.TryParseExact(value, "yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out stamp))
            {
                return stamp;
            }
            // RFC 5322: [day ","] d MMM yyyy HH:mm[:ss] zone; a Received header carries it after its last ";".
            value = Regex.Replace(value.Substring(value.LastIndexOf(';') + 1), @"\(.*?\)", "").Trim();
            value = value.Substring(value.IndexOf(',') + 1).Trim();
            value = Regex.Replace(Regex.Replace(value, @"\s(GMT|UT|Z)$", " +0000"), @"([+-]\d\d)(\d\d)$", "$1:$2");
            DateTimeOffset parsed;
            return DateTimeOffset.TryParseExact(value, new[] { "d MMM yyyy HH:mm:ss zzz", "d MMM yyyy HH:mm zzz" },
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed)
                ? parsed.UtcDateTime : DateTime.MinValue;
        }

        private SyncFolderItemsResponseType SyncFolderItems(SyncFolderItemsType request, string mailbox)
        {
            var message = new SyncFolderItemsResponseMessageType();
            string full = FolderPath(request.SyncFolderId.Item, mailbox);
            string last = "";
            // The sync state is the base64 of "S:" and the name of the last item handed out.
            if (!String.IsNullOrEmpty(request.SyncState))
            {
                string state = null;
                try { state = Encoding.UTF8.GetString(Convert.FromBase64String(request.SyncState)); }
                catch (FormatException) { }
                if (state == null || !state.StartsWith("S:"))
                {
                    return new SyncFolderItemsResponseType { ResponseMessages = Messages(new[] { Message(message, ResponseCodeType.ErrorInvalidSyncStateData) }) };
                }
                last = state.Substring(2);
            }
            if (full == null)
            {
                return new SyncFolderItemsResponseType { ResponseMessages = Messages(new[] { Message(message, ResponseCodeType.ErrorFolderNotFound) }) };
            }
            // Only files whose names sort after the last name handed out are reported, and each
            // only as a Create. An edited or deleted file, or a new one whose name sorts earlier,
            // never shows up here, while Exchange also reports updates and deletions.
            string[] after = ItemFiles(full).Where(f => String.CompareOrdinal(Path.GetFileName(f), last) > 0).ToArray();
            string[] page = after.Take(Math.Max(1, request.MaxChangesReturned)).ToArray();
            if (page.Length > 0)
            {
                message.Changes = new SyncFolderItemsChangesType
                {
                    Items = page.Select(f => (object)new SyncFolderItemsCreateOrUpdateType { Item = Item(f, request.ItemShape) }).ToArray(),
                    ItemsElementName = page.Select(f => ItemsChoiceType2.Create).ToArray()
                };
                last = Path.GetFileName(page[page.Length - 1]);
            }
            else
            {
                message.Changes = new SyncFolderItemsChangesType();
            }
            message.SyncState = Convert.ToBase64String(Encoding.UTF8.GetBytes("S:" + last));
            message.IncludesLastItemInRange = after.Length == page.Length;
            return new SyncFolderItemsResponseType { ResponseMessages = Messages(new[] { Message(message, ResponseCodeType.NoError) }) };
        }

        private GetItemResponseType GetItem(GetItemType request)
        {
            return new GetItemResponseType
            {
                ResponseMessages = Messages(request.ItemIds.Cast<ItemIdType>().Select(id =>
                {
                    string file = Resolve('I', id.Id);
                    return file == null
                        ? Message(new ItemInfoResponseMessageType(), ResponseCodeType.ErrorItemNotFound)
                        : Message(new ItemInfoResponseMessageType { Items = new ArrayOfRealItemsType { Items = new[] { Item(file, request.ItemShape) } } }, ResponseCodeType.NoError);
                }))
            };
        }

        private UpdateItemResponseType UpdateItem(UpdateItemType request)
        {
            return new UpdateItemResponseType
            {
                ResponseMessages = Messages(request.ItemChanges.Select(change =>
                {
                    var id = (ItemIdType)change.Item;
                    string file = Resolve('I', id.Id);
                    if (file == null)
                    {
                        return Message(new UpdateItemResponseMessageType(), ResponseCodeType.ErrorItemNotFound);
                    }
                    string relative = Relative(file);
                    // Only SetItemField updates of extended properties are kept, and only in
                    // memory. Other updates and ordinary fields are passed over, and the file
                    // itself is never changed, unlike Exchange.
                    foreach (SetItemFieldType set in change.Updates.OfType<SetItemFieldType>())
                    {
                        var path = set.Item as PathToExtendedFieldType;
                        ExtendedPropertyType value = path == null || set.Item1 == null || set.Item1.ExtendedProperty == null ? null
                            : set.Item1.ExtendedProperty.FirstOrDefault(p => PropertyKey(p.ExtendedFieldURI) == PropertyKey(path));
                        if (value == null)
                        {
                            return Message(new UpdateItemResponseMessageType(), ResponseCodeType.ErrorInvalidRequest);
                        }
                        if (!properties.ContainsKey(relative))
                        {
                            properties[relative] = new Dictionary<string, string>();
                        }
                        properties[relative][PropertyKey(path)] = (string)value.Item ?? "";
                    }
                    return Message(new UpdateItemResponseMessageType
                    {
                        Items = new ArrayOfRealItemsType { Items = new ItemType[] { new MessageType { ItemId = new ItemIdType { Id = id.Id, ChangeKey = "CK" } } } }
                    }, ResponseCodeType.NoError);
                }))
            };
        }

        private DeleteItemResponseType DeleteItem(DeleteItemType request)
        {
            return new DeleteItemResponseType
            {
                ResponseMessages = Messages(request.ItemIds.Cast<ItemIdType>().Select(id =>
                {
                    string file = Resolve('I', id.Id);
                    if (file == null)
                    {
                        return Message(new ResponseMessageType(), ResponseCodeType.ErrorItemNotFound);
                    }
                    // The file is removed outright whatever the DeleteType, whereas Exchange moves
                    // the item to Deleted Items when MoveToDeletedItems is asked for.
                    File.Delete(file);
                    properties.Remove(Relative(file));
                    return Message(new ResponseMessageType(), ResponseCodeType.NoError);
                }))
            };
        }
    }
}
