/*
 * EWS requests, responses and response messages of the messages namespace
 * (http://schemas.microsoft.com/exchange/services/2006/messages), trimmed to what the library uses.
 */
using System.Xml.Serialization;

namespace ExchPstExport.EWS.EWS
{
    /// <summary>
    /// A first sync leaves SyncState null, and a null string is not written. Later calls pass the
    /// SyncState returned by the previous response.
    /// </summary>
    [XmlType(Namespace = Ns.Messages)]
    public class SyncFolderItemsType
    {
        public ItemResponseShapeType ItemShape;

        public TargetFolderIdType SyncFolderId;

        public string SyncState;

        /// <summary>
        /// An int with no Specified flag is always written, so an unset MaxChangesReturned goes out
        /// as 0.
        /// </summary>
        public int MaxChangesReturned;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class GetItemType
    {
        public ItemResponseShapeType ItemShape;

        /// <summary>
        /// Written as an ItemIds element holding ItemId children in the types namespace. Only
        /// ItemIdType is mapped, so an entry of any other BaseItemIdType subclass makes
        /// serialization throw.
        /// </summary>
        [XmlArrayItem("ItemId", typeof(ItemIdType), Namespace = Ns.Types, IsNullable = false)]
        public BaseItemIdType[] ItemIds;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class DeleteItemType
    {
        [XmlArrayItem("ItemId", typeof(ItemIdType), Namespace = Ns.Types, IsNullable = false)]
        public BaseItemIdType[] ItemIds;

        /// <summary>
        /// Always written. Left unset it is 0, which is HardDelete.
        /// </summary>
        [XmlAttribute]
        public DisposalType DeleteType;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindFolderType
    {
        public FolderResponseShapeType FolderShape;

        /// <summary>
        /// When null, no Restriction element is written and no filter is sent.
        /// </summary>
        public RestrictionType Restriction;

        /// <summary>
        /// The runtime type of each entry picks its element name: a DistinguishedFolderIdType is
        /// written as DistinguishedFolderId, and a FolderIdType as FolderId.
        /// </summary>
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("FolderId", typeof(FolderIdType), Namespace = Ns.Types, IsNullable = false)]
        public BaseFolderIdType[] ParentFolderIds;

        /// <summary>
        /// Left unset it is Shallow, the first member.
        /// </summary>
        [XmlAttribute]
        public FolderQueryTraversalType Traversal;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class GetFolderType
    {
        public FolderResponseShapeType FolderShape;

        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("FolderId", typeof(FolderIdType), Namespace = Ns.Types, IsNullable = false)]
        public BaseFolderIdType[] FolderIds;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindItemType
    {
        public ItemResponseShapeType ItemShape;

        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("FolderId", typeof(FolderIdType), Namespace = Ns.Types, IsNullable = false)]
        public BaseFolderIdType[] ParentFolderIds;

        /// <summary>
        /// Shallow is the only member, so every FindItem request is shallow.
        /// </summary>
        [XmlAttribute]
        public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class UpdateItemType
    {
        [XmlArrayItem("ItemChange", Namespace = Ns.Types, IsNullable = false)]
        public ItemChangeType[] ItemChanges;

        /// <summary>
        /// Always written. Left unset it is NeverOverwrite.
        /// </summary>
        [XmlAttribute]
        public ConflictResolutionType ConflictResolution;

        [XmlAttribute]
        public MessageDispositionType MessageDisposition;

        /// <summary>
        /// MessageDisposition is written only while this flag is true.
        /// </summary>
        [XmlIgnore]
        public bool MessageDispositionSpecified;
    }

    /// <summary>
    /// These includes let the serializer read and write the derived response messages wherever a
    /// ResponseMessageType is declared.
    /// </summary>
    [XmlInclude(typeof(SyncFolderItemsResponseMessageType))]
    [XmlInclude(typeof(ItemInfoResponseMessageType))]
    [XmlInclude(typeof(FindFolderResponseMessageType))]
    [XmlInclude(typeof(FolderInfoResponseMessageType))]
    [XmlInclude(typeof(FindItemResponseMessageType))]
    [XmlType(Namespace = Ns.Messages)]
    public class ResponseMessageType
    {
        public string MessageText;

        /// <summary>
        /// A response code whose name is not a member of ResponseCodeType makes deserialization of
        /// the whole response throw.
        /// </summary>
        public ResponseCodeType ResponseCode;

        [XmlAttribute]
        public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class SyncFolderItemsResponseMessageType : ResponseMessageType
    {
        /// <summary>
        /// Passed back as SyncFolderItemsType.SyncState on the next call, so that call returns only
        /// changes made after this one.
        /// </summary>
        public string SyncState;

        /// <summary>
        /// False means more changes remain beyond MaxChangesReturned, and another call with the new
        /// SyncState is needed.
        /// </summary>
        public bool IncludesLastItemInRange;

        public SyncFolderItemsChangesType Changes;
    }

    [XmlInclude(typeof(UpdateItemResponseMessageType))]
    [XmlType(Namespace = Ns.Messages)]
    public class ItemInfoResponseMessageType : ResponseMessageType
    {
        public ArrayOfRealItemsType Items;
    }

    /// <summary>
    /// Derives from ItemInfoResponseMessageType so the updated items come back in the same Items
    /// field.
    /// </summary>
    [XmlType(Namespace = Ns.Messages)]
    public class UpdateItemResponseMessageType : ItemInfoResponseMessageType
    {
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindFolderResponseMessageType : ResponseMessageType
    {
        public FindFolderParentType RootFolder;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FolderInfoResponseMessageType : ResponseMessageType
    {
        /// <summary>
        /// The element name picks the folder class; a CalendarFolder element, for example, is read
        /// as a CalendarFolderType.
        /// </summary>
        [XmlArrayItem("CalendarFolder", typeof(CalendarFolderType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("ContactsFolder", typeof(ContactsFolderType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("Folder", typeof(FolderType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("SearchFolder", typeof(SearchFolderType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("TasksFolder", typeof(TasksFolderType), Namespace = Ns.Types, IsNullable = false)]
        public BaseFolderType[] Folders;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        /// <summary>
        /// Only the paging attributes are mapped here, so the items a FindItem lists are not read
        /// from this message.
        /// </summary>
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// The element name of each message picks its class. A GetFolderResponseMessage, for
        /// example, is read as FolderInfoResponseMessageType, while a DeleteItemResponseMessage is
        /// read as a plain ResponseMessageType with only its text, code and class.
        /// </summary>
        [XmlElement("DeleteItemResponseMessage", typeof(ResponseMessageType))]
        [XmlElement("FindFolderResponseMessage", typeof(FindFolderResponseMessageType))]
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        [XmlElement("GetFolderResponseMessage", typeof(FolderInfoResponseMessageType))]
        [XmlElement("GetItemResponseMessage", typeof(ItemInfoResponseMessageType))]
        [XmlElement("SyncFolderItemsResponseMessage", typeof(SyncFolderItemsResponseMessageType))]
        [XmlElement("UpdateItemResponseMessage", typeof(UpdateItemResponseMessageType))]
        public ResponseMessageType[] Items;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class BaseResponseMessageType
    {
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    /// <summary>
    /// These empty subclasses give each operation its own return type; all of them read the same
    /// ResponseMessages content.
    /// </summary>
    [XmlType(Namespace = Ns.Messages)]
    public class SyncFolderItemsResponseType : BaseResponseMessageType
    {
    }

    [XmlType(Namespace = Ns.Messages)]
    public class GetItemResponseType : BaseResponseMessageType
    {
    }

    [XmlType(Namespace = Ns.Messages)]
    public class DeleteItemResponseType : BaseResponseMessageType
    {
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindFolderResponseType : BaseResponseMessageType
    {
    }

    [XmlType(Namespace = Ns.Messages)]
    public class GetFolderResponseType : BaseResponseMessageType
    {
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindItemResponseType : BaseResponseMessageType
    {
    }

    [XmlType(Namespace = Ns.Messages)]
    public class UpdateItemResponseType : BaseResponseMessageType
    {
    }
}
