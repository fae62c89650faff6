/*
 * Hands each IEWSUtil call to the EWSUtil static of the same name.
 */
using System.Collections.Generic;

namespace ExchPstExport.EWS.Helpers
{
    using EWS;
    using Interfaces;

    /// <summary>
    /// Every method except SplitUserDomain, GetExchangeServerBinding and SyncFolderItemsWithChange
    /// casts the binding to ExchangeServiceBinding before handing it on. Those casts throw
    /// InvalidCastException for any other IExchangeServiceBinding implementation, while a null
    /// binding passes the cast as null.
    /// </summary>
    public class EWSUtilAdapter : IEWSUtil
    {
        public void SplitUserDomain(string fullUsername, out string strDomain, out string strUsername)
        {
            EWSUtil.SplitUserDomain(fullUsername, out strDomain, out strUsername);
        }

        public IExchangeServiceBinding GetExchangeServerBinding(string exchangePath, string user, string password, string domain)
        {
            return EWSUtil.GetExchangeServerBinding(exchangePath, user, password, domain);
        }

        public BaseFolderType[] FindAllFolder(IExchangeServiceBinding exBinding, string strParentFolderId)
        {
            // The binding given here should come from GetExchangeServerBinding on this adapter,
            // because the cast only succeeds for an ExchangeServiceBinding.
            return EWSUtil.FindAllFolder((ExchangeServiceBinding)exBinding, strParentFolderId);
        }

        public string GetRootFolderId(IExchangeServiceBinding esb)
        {
            return EWSUtil.GetRootFolderId((ExchangeServiceBinding)esb);
        }

        public string GetRootFolderId(IExchangeServiceBinding esb, DistinguishedFolderIdNameType folderType)
        {
            return EWSUtil.GetRootFolderId((ExchangeServiceBinding)esb, folderType);
        }

        public bool SyncFolderItemsWithChange(IExchangeServiceBinding binding, BaseFolderIdType syncFolderId, ref string syncState,
            ItemResponseShapeType responseShape, out List<ItemType> createdItems, out List<ItemType> updatedItems,
            out List<ItemIdType> deletedItems, int numItems)
        {
            // This is the one binding call that needs no cast, since the interface is handed on as
            // it is. syncState is passed by ref, so whatever EWSUtil leaves in it reaches the
            // caller for the next batch.
            return EWSUtil.SyncFolderItemsWithChange(binding, syncFolderId, ref syncState, responseShape,
                out createdItems, out updatedItems, out deletedItems, numItems);
        }

        public bool UpdateItem(IExchangeServiceBinding exBinding, ItemIdType itemID, string PROP_GUID, int property, string value_str)
        {
            return EWSUtil.UpdateItem((ExchangeServiceBinding)exBinding, itemID, PROP_GUID, property, value_str);
        }
    }
}
