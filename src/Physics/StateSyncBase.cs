/*
 * Holds records stamped with a client frame index, taken from the shared simulator's current frame
 * at construction, and static helpers that trim a list of such records by frame or look up the
 * record for a given frame. The helpers expect lists ordered by ascending clientIndex.
 */
using System.Collections.Generic;
using UnityEngine;
using SOLROREL;
using UnityEngine.Networking;
using SOLROREL.Physics;

namespace SOLROREL.Physics
{
	public class StateSyncBase
	{
		public int clientIndex;	//pair with serverIndex
		public int serverIndex; //pair with clientIndex

		public StateSyncBase()
		{
			// WSBInstance must already be set, or construction throws.
			clientIndex = WorldSimulatorBase.WSBInstance.clientGameFrameIndex;
		}

		static public void RemoveStatesAfterFrame<T>( List<T> states, int frameIndex ) where T : StateSyncBase
		{
			// Walks backward so RemoveAt never shifts an unvisited element.
			for ( int i = ( states.Count - 1 ); i >= 0; i-- )
			{
				if ( states[i].clientIndex > frameIndex )
				{
					states.RemoveAt( i );
				}
			}
		}

		static public void RemoveStatesBeforeFrame<T>( List<T> states, int frameIndex, bool bNeedKeepOne = false ) where T : StateSyncBase
		{
			int keepOne = 0;
			if ( bNeedKeepOne )
			{
				keepOne = 1;
			}
			// With bNeedKeepOne, index 0 is never tested; frames 3,5,8 trimmed before 6 leave 3,8.
			for ( int i = ( states.Count - 1 ); i >= keepOne; i-- )
			{
				if ( states[i].clientIndex < frameIndex )
				{
					states.RemoveAt( i );
				}
			}
		}

		/// <summary>
		/// Scans newest first: exact match sets only from; frames 4,8 at 6 give from=4 and, with
		/// interpolation, to=8; if the newest is older, from is it unless
		/// bAcceptPreviousStateAsCurrent is false.
		/// </summary>
		static public void GetStateByFrameIndex<T>( List<T> states, int frameIndex, out T from, out T to, bool bNeedInterpolation, bool bAcceptPreviousStateAsCurrent = true ) where T : StateSyncBase
		{
			from = default( T );
			to = default( T );

			for ( int i = ( states.Count - 1 ); i >= 0; i-- )
			{
				if ( states[i].clientIndex == frameIndex )
				{
					@from = states[i];
					break;
				}
				else if ( i > 0 && states[i].clientIndex > frameIndex && states[i - 1].clientIndex < frameIndex )
				{
					@from = states[i - 1];
					if ( !bNeedInterpolation )
					{
						break;
					}
					@to = states[i];
					break;
				}
				if ( states[i].clientIndex < frameIndex )
				{
					if ( !bAcceptPreviousStateAsCurrent )
					{
						break;
					}
					@from = states[i];
					break;
				}
			}
		}

		public virtual void Deserialize( NetworkReader reader )
		{
			clientIndex = reader.ReadInt32();
		}

		public virtual void Serialize( NetworkWriter writer )
		{
			writer.Write( clientIndex );
		}
	};

	public class InputState : StateSyncBase
	{
	}
}
