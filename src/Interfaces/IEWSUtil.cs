/*
 * The EWSUtil calls that EwsDAL makes, so that they can be handed in. EWSUtilAdapter implements it.
 */
using System.Collections.Generic;

namespace ExchPstExport.EWS.Interfaces
{
    using EWS;

    public interface IEWSUtil
    {
        void SplitUserDomain(string fullUsername, out string strDomain, out string strUsername);

        IExchangeServiceBinding GetExchangeServerBinding(string exchangePath, string user, string password, string domain);

        /// <summary>
        /// Implementations that cast the binding, as EWSUtilAdapter does, need it to be the
        /// concrete binding that GetExchangeServerBinding returned.
        /// </summary>
        BaseFolderType[] FindAllFolder(IExchangeServiceBinding exBinding, string strParentFolderId);

        string GetRootFolderId(IExchangeServiceBinding esb);

        string GetRootFolderId(IExchangeServiceBinding esb, DistinguishedFolderIdNameType folderType);

        /// <summary>
        /// syncState goes in and comes back by ref, so the caller feeds each call the state left by
        /// the one before. The created, updated and deleted items of that batch come back in three
        /// separate lists.
        /// </summary>
        bool SyncFolderItemsWithChange(IExchangeServiceBinding binding, BaseFolderIdType syncFolderId, ref string syncState,
            ItemResponseShapeType responseShape, out List<ItemType> createdItems, out List<ItemType> updatedItems,
            out List<ItemIdType> deletedItems, int numItems);

        bool UpdateItem(IExchangeServiceBinding exBinding, ItemIdType itemID, string PROP_GUID, int property, string value_str);
    }
}
