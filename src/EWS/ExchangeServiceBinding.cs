/*
 * The EWS SOAP 1.1 client, in the style of a wsdl-generated proxy, trimmed to the operations
 * EWSUtil and EwsDAL call. Every call carries the RequestServerVersion header and, when set,
 * the ExchangeImpersonation header.
 */
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace ExchPstExport.EWS.EWS
{
    using Interfaces;

    /// <summary>
    /// Each operation is a document/literal SOAP method with bare parameters. The one request
    /// object is therefore the whole body element, and the one response element comes back as the
    /// typed response. The endpoint is the inherited Url property, which has to be set before any
    /// call.
    /// </summary>
    [WebServiceBinding(Name = "ExchangeServiceBinding", Namespace = Ns.Messages)]
    public class ExchangeServiceBinding : SoapHttpClientProtocol, IExchangeServiceBinding
    {
        /// <summary>
        /// The SoapHeader attributes refer to this member by its name as a string, so renaming it
        /// without changing them breaks every call at run time. While it is null, no
        /// RequestServerVersion header is written.
        /// </summary>
        public RequestServerVersion RequestServerVersionValue { get; set; }

        /// <summary>
        /// Referred to by name like the version header. While it is null, no impersonation header
        /// is sent; when it is set, the calls act on the mailbox given in
        /// ConnectingSID.PrimarySmtpAddress.
        /// </summary>
        public ExchangeImpersonationType ExchangeImpersonation { get; set; }

        /// <summary>
        /// Invoke looks the method up by the name it is given, so each string passed here must
        /// equal the calling C# method's name. Bare style yields a single return value, at index 0
        /// of the returned array.
        /// </summary>
        private object Call(string name, object request)
        {
            return Invoke(name, new object[] { request })[0];
        }

        /// <summary>
        /// The SOAPAction is the messages namespace followed by "/SyncFolderItems". The body
        /// element is named by the parameter's XmlElement attribute, not by the C# parameter name.
        /// </summary>
        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapDocumentMethod(Ns.Messages + "/SyncFolderItems", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("SyncFolderItemsResponse", Namespace = Ns.Messages)]
        public SyncFolderItemsResponseType SyncFolderItems([XmlElement("SyncFolderItems", Namespace = Ns.Messages)] SyncFolderItemsType SyncFolderItems1)
        {
            return (SyncFolderItemsResponseType)Call("SyncFolderItems", SyncFolderItems1);
        }

        /// <summary>
        /// GetItem and the four methods after it repeat this same pattern. Only the operation name,
        /// the SOAPAction suffix and the request and response element names differ.
        /// </summary>
        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapDocumentMethod(Ns.Messages + "/GetItem", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("GetItemResponse", Namespace = Ns.Messages)]
        public GetItemResponseType GetItem([XmlElement("GetItem", Namespace = Ns.Messages)] GetItemType GetItem1)
        {
            return (GetItemResponseType)Call("GetItem", GetItem1);
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapDocumentMethod(Ns.Messages + "/DeleteItem", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("DeleteItemResponse", Namespace = Ns.Messages)]
        public DeleteItemResponseType DeleteItem([XmlElement("DeleteItem", Namespace = Ns.Messages)] DeleteItemType DeleteItem1)
        {
            // The messages in this response map to plain ResponseMessageType, so only the class,
            // code and text of each come back.
            return (DeleteItemResponseType)Call("DeleteItem", DeleteItem1);
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapDocumentMethod(Ns.Messages + "/FindFolder", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("FindFolderResponse", Namespace = Ns.Messages)]
        public FindFolderResponseType FindFolder([XmlElement("FindFolder", Namespace = Ns.Messages)] FindFolderType FindFolder1)
        {
            // The folders found are read from RootFolder.Folders of each
            // FindFolderResponseMessageType.
            return (FindFolderResponseType)Call("FindFolder", FindFolder1);
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapDocumentMethod(Ns.Messages + "/GetFolder", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("GetFolderResponse", Namespace = Ns.Messages)]
        public GetFolderResponseType GetFolder([XmlElement("GetFolder", Namespace = Ns.Messages)] GetFolderType GetFolder1)
        {
            return (GetFolderResponseType)Call("GetFolder", GetFolder1);
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapDocumentMethod(Ns.Messages + "/FindItem", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("FindItemResponse", Namespace = Ns.Messages)]
        public FindItemResponseType FindItem([XmlElement("FindItem", Namespace = Ns.Messages)] FindItemType FindItem1)
        {
            return (FindItemResponseType)Call("FindItem", FindItem1);
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapDocumentMethod(Ns.Messages + "/UpdateItem", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("UpdateItemResponse", Namespace = Ns.Messages)]
        public UpdateItemResponseType UpdateItem([XmlElement("UpdateItem", Namespace = Ns.Messages)] UpdateItemType UpdateItem1)
        {
            return (UpdateItemResponseType)Call("UpdateItem", UpdateItem1);
        }
    }

    /// <summary>
    /// Ns.Messages names requests, responses and response messages. Ns.Types names the shared data
    /// types and both SOAP headers.
    /// </summary>
    public static class Ns
    {
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    }

    /// <summary>
    /// AnonymousType together with XmlRoot writes the header as a RequestServerVersion element in
    /// the types namespace, with Version as an attribute.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = Ns.Types)]
    [XmlRoot(Namespace = Ns.Types, IsNullable = false)]
    public class RequestServerVersion : SoapHeader
    {
        /// <summary>
        /// Written as the member name. A Version never assigned is 0, which is Exchange2007.
        /// </summary>
        [XmlAttribute]
        public ExchangeVersionType Version;
    }

    /// <summary>
    /// XmlRoot fixes the element name, so the header is written as ExchangeImpersonation rather
    /// than after the class name.
    /// </summary>
    [XmlType(Namespace = Ns.Types)]
    [XmlRoot("ExchangeImpersonation", Namespace = Ns.Types, IsNullable = false)]
    public class ExchangeImpersonationType : SoapHeader
    {
        /// <summary>
        /// ConnectingSID carries only the primary SMTP address, so that address is the one way this
        /// type names the impersonated mailbox.
        /// </summary>
        public ConnectingSIDType ConnectingSID;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ConnectingSIDType
    {
        public string PrimarySmtpAddress;
    }

    [XmlType(Namespace = Ns.Types)]
    public enum ExchangeVersionType
    {
        Exchange2007,
        /// <summary>
        /// Written with its underscore, exactly as the member name.
        /// </summary>
        Exchange2007_SP1,
    }
}
