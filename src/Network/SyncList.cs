/*
 * Gives each helper one slot in a shared SyncListStruct: the constructor appends a struct tagged
 * with the helper's ID, and ServerSyncDataToClient copies the working struct into that slot. With
 * a null list, no slot is created and syncing does nothing.
 */
using UnityEngine.Networking;

namespace SOLROREL.Network
{
	public interface IStructWithID
	{
		void SetID(int inID);
		int GetID();
	}

	public class SyncStructListHelper<ToSyncStruct, ToSyncListStruct> where ToSyncStruct : struct, IStructWithID
		where ToSyncListStruct : SyncListStruct<ToSyncStruct>
	{
	    protected ToSyncStruct _toSyncStruct;
		
		protected int id;
		protected bool hasAuthority;

		protected ToSyncListStruct _toSyncList;
		private int _slIdx;

		protected SyncStructListHelper(int inID, ToSyncListStruct inSyncList, bool inHasAuthority)
		{
			id = inID;
			hasAuthority = inHasAuthority;
			_toSyncList = inSyncList;
			_toSyncStruct.SetID(inID);



			if (_toSyncList != null)
			{
	            ToSyncStruct _toSyncStruct = new ToSyncStruct();
				_toSyncStruct.SetID(inID);
				_toSyncList.Add(_toSyncStruct);
				// The slot is the count after appending minus one, so the third helper on a list
				// gets slot 2; the index holds only while earlier entries stay in place.
				_slIdx = _toSyncList.Count - 1;
			}
		}
	    protected void ServerSyncDataToClient()
	    {
	        if (_toSyncList != null)
	        {
	            _toSyncList[_slIdx] = _toSyncStruct;
	        }
	    }
		public virtual void ClientSyncServerData(ToSyncStruct serverSS)
		{

		}
	}
}
