/*
 * The part of the EWS binding that EwsDAL and EWSUtil.SyncFolderItemsWithChange call.
 * ExchangeServiceBinding implements it.
 */
namespace ExchPstExport.EWS.Interfaces
{
    using EWS;

    public interface IExchangeServiceBinding : System.IDisposable
    {
        ExchangeImpersonationType ExchangeImpersonation { get; set; }

        SyncFolderItemsResponseType SyncFolderItems(SyncFolderItemsType SyncFolderItems1);

        FindItemResponseType FindItem(FindItemType FindItem1);

        GetItemResponseType GetItem(GetItemType GetItem1);
    }
}
