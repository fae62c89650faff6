/*
 * EWS data types of the types namespace (http://schemas.microsoft.com/exchange/services/2006/types),
 * trimmed to the elements and attributes that EWSUtil and EwsDAL read or set.
 */
using System;
using System.Xml.Serialization;

namespace ExchPstExport.EWS.EWS
{
    /// <summary>
    /// An abstract base, so one field can hold an item id of any kind. ItemIdType is the only
    /// subclass the serializer is told about.
    /// </summary>
    [XmlInclude(typeof(ItemIdType))]
    [XmlType(Namespace = Ns.Types)]
    public abstract class BaseItemIdType
    {
    }

    [XmlType(Namespace = Ns.Types)]
    public class ItemIdType : BaseItemIdType
    {
        [XmlAttribute]
        public string Id;

        /// <summary>
        /// ChangeKey identifies one version of the item. A null ChangeKey is not written.
        /// </summary>
        [XmlAttribute]
        public string ChangeKey;
    }

    /// <summary>
    /// Both includes are needed so that a folder id field can hold either a server id or a
    /// well-known folder name.
    /// </summary>
    [XmlInclude(typeof(FolderIdType))]
    [XmlInclude(typeof(DistinguishedFolderIdType))]
    [XmlType(Namespace = Ns.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = Ns.Types)]
    public class FolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public string Id;

        [XmlAttribute]
        public string ChangeKey;
    }

    [XmlType(Namespace = Ns.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        /// <summary>
        /// Written as the member name, for example msgfolderroot. An Id never assigned is 0, which
        /// is inbox.
        /// </summary>
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id;
    }

    [XmlType(Namespace = Ns.Types)]
    public enum DistinguishedFolderIdNameType
    {
        inbox,
        deleteditems,
        sentitems,
        msgfolderroot,
        publicfoldersroot,
    }

    /// <summary>
    /// The runtime type of Item picks the element written, DistinguishedFolderId or FolderId.
    /// </summary>
    [XmlType(Namespace = Ns.Types)]
    public class TargetFolderIdType
    {
        [XmlElement("DistinguishedFolderId", typeof(DistinguishedFolderIdType))]
        [XmlElement("FolderId", typeof(FolderIdType))]
        public BaseFolderIdType Item;
    }

    /// <summary>
    /// Both path kinds share this base so that shapes, restrictions and updates can hold either
    /// one. Each field's XmlElement or XmlArrayItem attributes map the class to FieldURI or
    /// ExtendedFieldURI.
    /// </summary>
    [XmlInclude(typeof(PathToUnindexedFieldType))]
    [XmlInclude(typeof(PathToExtendedFieldType))]
    [XmlType(Namespace = Ns.Types)]
    public abstract class BasePathToElementType
    {
    }

    [XmlType(Namespace = Ns.Types)]
    public class PathToUnindexedFieldType : BasePathToElementType
    {
        /// <summary>
        /// Written through the XmlEnum names below, so itemSubject goes out as "item:Subject".
        /// </summary>
        [XmlAttribute]
        public UnindexedFieldURIType FieldURI;
    }

    [XmlType(Namespace = Ns.Types)]
    public class PathToExtendedFieldType : BasePathToElementType
    {
        /// <summary>
        /// An extended property is named by PropertyTag alone, or by a property set together with a
        /// PropertyName or PropertyId. Strings left null are not written.
        /// </summary>
        [XmlAttribute]
        public string PropertySetId;

        [XmlAttribute]
        public string PropertyTag;

        [XmlAttribute]
        public string PropertyName;

        [XmlAttribute]
        public int PropertyId;

        /// <summary>
        /// PropertyId is written only while this flag is true, which lets a real 0 be told apart
        /// from an unset id.
        /// </summary>
        [XmlIgnore]
        public bool PropertyIdSpecified;

        /// <summary>
        /// Always written. Left unset it is Binary.
        /// </summary>
        [XmlAttribute]
        public MapiPropertyTypeType PropertyType;
    }

    [XmlType(Namespace = Ns.Types)]
    public enum UnindexedFieldURIType
    {
        /// <summary>
        /// XmlEnum holds the text EWS expects on the wire; the C# member names never appear in the
        /// XML.
        /// </summary>
        [XmlEnum("folder:DisplayName")]
        folderDisplayName,
        [XmlEnum("item:ItemId")]
        itemItemId,
        [XmlEnum("item:MimeContent")]
        itemMimeContent,
        [XmlEnum("item:ItemClass")]
        itemItemClass,
        [XmlEnum("item:Subject")]
        itemSubject,
        [XmlEnum("item:DateTimeReceived")]
        itemDateTimeReceived,
        [XmlEnum("item:InternetMessageHeaders")]
        itemInternetMessageHeaders,
        [XmlEnum("item:DateTimeSent")]
        itemDateTimeSent,
    }

    [XmlType(Namespace = Ns.Types)]
    public enum MapiPropertyTypeType
    {
        Binary,
        Boolean,
        String,
    }

    [XmlType(Namespace = Ns.Types)]
    public enum DefaultShapeNamesType
    {
        /// <summary>
        /// IdOnly is 0, so it is the shape of any BaseShape never set.
        /// </summary>
        IdOnly,
        Default,
        AllProperties,
    }

    [XmlType(Namespace = Ns.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;

        /// <summary>
        /// Each entry's class picks its element: PathToUnindexedFieldType is written as FieldURI,
        /// and PathToExtendedFieldType as ExtendedFieldURI.
        /// </summary>
        [XmlArrayItem("ExtendedFieldURI", typeof(PathToExtendedFieldType), IsNullable = false)]
        [XmlArrayItem("FieldURI", typeof(PathToUnindexedFieldType), IsNullable = false)]
        public BasePathToElementType[] AdditionalProperties;
    }

    [XmlType(Namespace = Ns.Types)]
    public class FolderResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;

        [XmlArrayItem("ExtendedFieldURI", typeof(PathToExtendedFieldType), IsNullable = false)]
        [XmlArrayItem("FieldURI", typeof(PathToUnindexedFieldType), IsNullable = false)]
        public BasePathToElementType[] AdditionalProperties;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ExtendedPropertyType
    {
        public PathToExtendedFieldType ExtendedFieldURI;

        /// <summary>
        /// Only strings are mapped to Value, so putting a value of any other type in Item makes
        /// serialization throw.
        /// </summary>
        [XmlElement("Value", typeof(string))]
        public object Item;
    }

    [XmlType(Namespace = Ns.Types)]
    public class MimeContentType
    {
        [XmlAttribute]
        public string CharacterSet;

        /// <summary>
        /// EWS sends the MIME content as base64 text, and it is kept undecoded in Value.
        /// CharacterSet gives the charset of that content when the server sends one.
        /// </summary>
        [XmlText]
        public string Value;
    }

    [XmlType(Namespace = Ns.Types)]
    public class InternetHeaderType
    {
        [XmlAttribute]
        public string HeaderName;

        /// <summary>
        /// The header value is the element text, and its name is the attribute.
        /// </summary>
        [XmlText]
        public string Value;
    }

    /// <summary>
    /// The include lets the serializer handle a MessageType wherever an ItemType is declared.
    /// </summary>
    [XmlInclude(typeof(MessageType))]
    [XmlType(Namespace = Ns.Types)]
    public class ItemType
    {
        public MimeContentType MimeContent;

        public ItemIdType ItemId;

        public string ItemClass;

        public string Subject;

        /// <summary>
        /// A DateTime cannot be null, so DateTimeReceivedSpecified tells whether the element was
        /// present. When it is false, DateTimeReceived holds DateTime.MinValue, and the field is
        /// not written either.
        /// </summary>
        public DateTime DateTimeReceived;

        [XmlIgnore]
        public bool DateTimeReceivedSpecified;

        [XmlArrayItem("InternetMessageHeader", IsNullable = false)]
        public InternetHeaderType[] InternetMessageHeaders;

        /// <summary>
        /// Follows the same rule as DateTimeReceived, through DateTimeSentSpecified.
        /// </summary>
        public DateTime DateTimeSent;

        [XmlIgnore]
        public bool DateTimeSentSpecified;

        /// <summary>
        /// Repeated ExtendedProperty elements with no wrapper element. The field is null when the
        /// item has none.
        /// </summary>
        [XmlElement("ExtendedProperty")]
        public ExtendedPropertyType[] ExtendedProperty;
    }

    [XmlType(Namespace = Ns.Types)]
    public class MessageType : ItemType
    {
    }

    [XmlType(Namespace = Ns.Types)]
    public class CalendarItemType : ItemType
    {
    }

    [XmlType(Namespace = Ns.Types)]
    public class ContactItemType : ItemType
    {
    }

    [XmlType(Namespace = Ns.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Element names pick the class: Message gives MessageType, and Item gives the base
        /// ItemType.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        [XmlElement("Contact", typeof(ContactItemType))]
        [XmlElement("Item", typeof(ItemType))]
        [XmlElement("Message", typeof(MessageType))]
        public ItemType[] Items;
    }

    [XmlInclude(typeof(FolderType))]
    [XmlType(Namespace = Ns.Types)]
    public abstract class BaseFolderType
    {
        public FolderIdType FolderId;

        public string DisplayName;

        public int TotalCount;

        /// <summary>
        /// TotalCount carries a real count only while this flag is true; otherwise it is 0 by
        /// default.
        /// </summary>
        [XmlIgnore]
        public bool TotalCountSpecified;

        [XmlElement("ExtendedProperty")]
        public ExtendedPropertyType[] ExtendedProperty;

        public int ChildFolderCount;

        /// <summary>
        /// Follows the same rule for ChildFolderCount.
        /// </summary>
        [XmlIgnore]
        public bool ChildFolderCountSpecified;
    }

    [XmlType(Namespace = Ns.Types)]
    public class FolderType : BaseFolderType
    {
    }

    [XmlType(Namespace = Ns.Types)]
    public class CalendarFolderType : BaseFolderType
    {
    }

    [XmlType(Namespace = Ns.Types)]
    public class ContactsFolderType : BaseFolderType
    {
    }

    [XmlType(Namespace = Ns.Types)]
    public class TasksFolderType : BaseFolderType
    {
    }

    [XmlType(Namespace = Ns.Types)]
    public class SearchFolderType : BaseFolderType
    {
    }

    [XmlType(Namespace = Ns.Types)]
    public class FindFolderParentType
    {
        [XmlArrayItem("CalendarFolder", typeof(CalendarFolderType), IsNullable = false)]
        [XmlArrayItem("ContactsFolder", typeof(ContactsFolderType), IsNullable = false)]
        [XmlArrayItem("Folder", typeof(FolderType), IsNullable = false)]
        [XmlArrayItem("SearchFolder", typeof(SearchFolderType), IsNullable = false)]
        [XmlArrayItem("TasksFolder", typeof(TasksFolderType), IsNullable = false)]
        public BaseFolderType[] Folders;

        /// <summary>
        /// The number of matching folders. IncludesLastItemInRange is false when more folders
        /// remain past this page.
        /// </summary>
        [XmlAttribute]
        public int TotalItemsInView;

        [XmlAttribute]
        public bool IncludesLastItemInRange;
    }

    [XmlType(Namespace = Ns.Types)]
    public class FindItemParentType
    {
        [XmlAttribute]
        public int TotalItemsInView;

        [XmlAttribute]
        public bool IncludesLastItemInRange;
    }

    [XmlType(Namespace = Ns.Types)]
    public enum FolderQueryTraversalType
    {
        /// <summary>
        /// Shallow searches only the direct children of the parent folder, while Deep searches
        /// every descendant.
        /// </summary>
        Shallow,
        Deep,
    }

    [XmlType(Namespace = Ns.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow,
    }

    [XmlType(Namespace = Ns.Types)]
    public class ConstantValueType
    {
        [XmlAttribute]
        public string Value;
    }

    [XmlInclude(typeof(ContainsExpressionType))]
    [XmlType(Namespace = Ns.Types)]
    public abstract class SearchExpressionType
    {
    }

    [XmlType(Namespace = Ns.Types)]
    public class ContainsExpressionType : SearchExpressionType
    {
        [XmlElement("ExtendedFieldURI", typeof(PathToExtendedFieldType))]
        [XmlElement("FieldURI", typeof(PathToUnindexedFieldType))]
        public BasePathToElementType Item;

        public ConstantValueType Constant;

        [XmlAttribute]
        public ContainmentModeType ContainmentMode;

        /// <summary>
        /// ContainmentMode is written only while this flag is true.
        /// </summary>
        [XmlIgnore]
        public bool ContainmentModeSpecified;

        [XmlAttribute]
        public ContainmentComparisonType ContainmentComparison;

        /// <summary>
        /// ContainmentComparison is written only while this flag is true.
        /// </summary>
        [XmlIgnore]
        public bool ContainmentComparisonSpecified;
    }

    [XmlType(Namespace = Ns.Types)]
    public enum ContainmentModeType
    {
        FullString,
        Prefixed,
        Substring,
    }

    [XmlType(Namespace = Ns.Types)]
    public enum ContainmentComparisonType
    {
        Exact,
        IgnoreCase,
    }

    [XmlType(Namespace = Ns.Types)]
    public class RestrictionType
    {
        /// <summary>
        /// Contains is the only expression mapped, so a restriction here can hold a single Contains
        /// test and nothing more.
        /// </summary>
        [XmlElement("Contains", typeof(ContainsExpressionType))]
        public SearchExpressionType Item;
    }

    [XmlType(Namespace = Ns.Types)]
    public class SyncFolderItemsCreateOrUpdateType
    {
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        [XmlElement("Contact", typeof(ContactItemType))]
        [XmlElement("Item", typeof(ItemType))]
        [XmlElement("Message", typeof(MessageType))]
        public ItemType Item;
    }

    [XmlType(Namespace = Ns.Types)]
    public class SyncFolderItemsDeleteType
    {
        public ItemIdType ItemId;
    }

    [XmlType(Namespace = Ns.Types)]
    public class SyncFolderItemsChangesType
    {
        /// <summary>
        /// Create and Update map to the same class, so the class alone cannot tell them apart.
        /// ItemsElementName records, at the same index, which element each entry came from or is
        /// written as.
        /// </summary>
        [XmlElement("Create", typeof(SyncFolderItemsCreateOrUpdateType))]
        [XmlElement("Delete", typeof(SyncFolderItemsDeleteType))]
        [XmlElement("Update", typeof(SyncFolderItemsCreateOrUpdateType))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;

        /// <summary>
        /// XmlIgnore keeps the choice array itself out of the XML. It is filled on reading and must
        /// hold one entry per item before writing.
        /// </summary>
        [XmlElement("ItemsElementName")]
        [XmlIgnore]
        public ItemsChoiceType2[] ItemsElementName;
    }

    [XmlType(Namespace = Ns.Types, IncludeInSchema = false)]
    public enum ItemsChoiceType2
    {
        /// <summary>
        /// Member names must equal the element names in the XmlElement attributes, or the choice
        /// cannot be matched.
        /// </summary>
        Create,
        Delete,
        Update,
    }

    [XmlInclude(typeof(SetItemFieldType))]
    [XmlType(Namespace = Ns.Types)]
    public abstract class ItemChangeDescriptionType
    {
        /// <summary>
        /// Path of the field being set.
        /// </summary>
        [XmlElement("ExtendedFieldURI", typeof(PathToExtendedFieldType))]
        [XmlElement("FieldURI", typeof(PathToUnindexedFieldType))]
        public BasePathToElementType Item;
    }

    [XmlType(Namespace = Ns.Types)]
    public class SetItemFieldType : ItemChangeDescriptionType
    {
        /// <summary>
        /// An item whose matching field holds the new value.
        /// </summary>
        [XmlElement("Item", typeof(ItemType))]
        [XmlElement("Message", typeof(MessageType))]
        public ItemType Item1;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ItemChangeType
    {
        [XmlElement("ItemId", typeof(ItemIdType))]
        public BaseItemIdType Item;

        /// <summary>
        /// SetItemField is the only change kind mapped, so updates can set fields but not delete or
        /// append them.
        /// </summary>
        [XmlArrayItem("SetItemField", typeof(SetItemFieldType), IsNullable = false)]
        public ItemChangeDescriptionType[] Updates;
    }

    [XmlType(Namespace = Ns.Types)]
    public enum ConflictResolutionType
    {
        /// <summary>
        /// NeverOverwrite is 0, the value of any ConflictResolution never assigned.
        /// </summary>
        NeverOverwrite,
        AutoResolve,
        AlwaysOverwrite,
    }

    [XmlType(Namespace = Ns.Types)]
    public enum MessageDispositionType
    {
        SaveOnly,
        SendOnly,
        SendAndSaveCopy,
    }

    [XmlType(Namespace = Ns.Types)]
    public enum DisposalType
    {
        /// <summary>
        /// HardDelete is 0, so a DeleteType never assigned deletes items permanently instead of
        /// moving them.
        /// </summary>
        HardDelete,
        SoftDelete,
        MoveToDeletedItems,
    }

    [XmlType(Namespace = Ns.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error,
    }

    [XmlType(Namespace = Ns.Types)]
    public enum ResponseCodeType
    {
        /// <summary>
        /// NoError goes with ResponseClass Success. Any other code comes with a Warning or Error
        /// class and explanatory MessageText.
        /// </summary>
        NoError,
        ErrorInternalServerError,
        ErrorInvalidSyncStateData,
        ErrorItemNotFound,
        ErrorFolderNotFound,
        ErrorInvalidIdMalformed,
        ErrorNonExistentMailbox,
        ErrorInvalidRequest,
    }
}
