using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using SOLROREL.Network;

namespace SOLROREL.Physics
{
	//world simulator use fixed time to push forward the physics simulation
	public class WorldSimulatorBase : MonoBehaviour
	{
	//only record inputs in this interval
		public static int recordInputInterval = 5;

		public static WorldSimulatorBase WSBInstance;

		public const bool bForbidClientSimuation = false;

		public delegate void PlayerHandleInputStateCallback( InputState state );

		//2 phase simulate:
		//		1 server to client:
		//			during	FixedUpdate, server will record the input history of players
		//			then,	FixedUpdate, server will send the latest inputs to client
		//			client should merge the received input and predict moving
		//
		//		2 client to server:
		//			during  FixedUpdate, client will repeat the following process to predict the future
		//			1)	during FixedUpdate, client ask input and record it to history; adjust the self-controlled object
		//			2)	simulate world according to the movement and user input => record world state after simulation, and
		//				also send the input to server.
		//			step. server should believe client's input and merge it if possible and send the result back
		//			A.	backward - server discard undeterministic input[the input of server list and it's frameIndex is obsolete - should not happen too often]
		//			B.	forward	- server remove all obsolete input - and  clear FrameInput for world simlation
		//			C.	adjust   - server apply input on each server side game obj
		//			D.	step	- server step simulate the world to get ObjectStateInfo for each obj, and ship to client to merge

		public void BindWithWorld( float updateClockTime )
		{
			worldSimulationTime = updateClockTime;
		}

		//before simulate a frame, worldSimulator should find out which player controlled object to apply the player input
		protected Dictionary<int, ClientPlayerFrameState> playerMoveHistory =
			new Dictionary<int, ClientPlayerFrameState>();

		private Dictionary<int, CollisionObjectFrameState> coMoveHistory =
			new Dictionary<int, CollisionObjectFrameState>();

		private Dictionary<int, PlayerHandleInputStateCallback> onPlayerInput =
			new Dictionary<int, PlayerHandleInputStateCallback>();

		//indicate the last frame we merge the successed ServerResult
		private int lastMergedFrame = -1;

		//use simple interger +1 for each synced frame to the last frame of server
		public int clientGameFrameIndex { get; set; }

		private int _LocalPlayerID = -1;
		public int selfId
		{
			get { return _LocalPlayerID;  }
			set { _LocalPlayerID = value; }
		}
		public bool bRedoing { get; set; }
		private int serverFrameIndex = -1;

		protected virtual void Start()
		{
			// StateSyncBase reads this instance in its constructor, so states created before Start
			// throw.
			WSBInstance = this;
			autoSimulation = false;
			// Unity's automatic stepping is turned off so the world advances only through
			// Physics.Simulate in ExecuteOnFrame.
			UnityEngine.Physics.autoSimulation = false;
			// This clears a player's queued input and deltaFrame whenever that player connects or
			// disconnects.
			SingleNetworkManager.SNMInstance.onPlayerConnectOrDisconnect += ResetPlayerState;
			playerLayer = LayerMask.NameToLayer( "Avatar" );
		}

		protected virtual void OnDestroy()
		{
			WSBInstance = null;
			if ( SingleNetworkManager.SNMInstance != null )
			{
				SingleNetworkManager.SNMInstance.onPlayerConnectOrDisconnect -= ResetPlayerState;
			}
		}

		public delegate void OnWorldLateUpdate();

		public event OnWorldLateUpdate OnWorldLateUpdateDel;
		public event OnWorldLateUpdate OnWorldLateUpdatePass2Del;

		private void FixedUpdate()
		{
			// This overwrites whatever BindWithWorld stored, so a bound value lasts only until the
			// first fixed step.
			worldSimulationTime = Time.fixedDeltaTime;

			// With the default interval of 5 the counter runs 1, 2, ..., 6, then resets and runs 1
			// again. ReadyToTakeInput is true only while it reads 6, so input is taken on one
			// fixed step in six.
			if ( currentRecordInputInterval > recordInputInterval )
			{
				currentRecordInputInterval = 0;
			}
			currentRecordInputInterval++;

			//step simulate must before callback, for the following case: received player input and received server result should be executed directly, if the new complete world state has been calculated, all states will be removed
			if ( !bPause )
			{
				StepSimulate();
			}
			if ( OnWorldLateUpdateDel != null )
			{
				OnWorldLateUpdateDel();
			}

			if ( OnWorldLateUpdatePass2Del != null )
			{
				OnWorldLateUpdatePass2Del();
			}
		}

		public ClientPlayerFrameState AddCollisionObject( Rigidbody rb )
		{
			if ( !RegisterGameEntity( rb ) )
			{
				return null; // already exist
			}

			var handleInputStateComp = rb.GetComponent<IInputStateHandler>();
			if ( handleInputStateComp != null )
			{
				return RegisterPlayer( rb, handleInputStateComp.HandleByInputState );
			}
			return null;
		}

		public void UnregisterCollisionObject( int netID )
		{
			int simulationID = GetSimualtorIDByNetID( netID );
			UnregisterGameEntity( simulationID );
			UnregisterPlayer( simulationID );
		}

		public bool ReadyToTakeInput()
		{
			return currentRecordInputInterval > recordInputInterval;
		}

		public int GetSimualtorIDByNetID( int netID )
		{
			return netID;
		}

		private int GetSimulatorIDByRigidBody( Rigidbody brb )
		{
			int netID = 0;
			// A body without IWorldStepSimulator gets id 0, so only the first such body can be
			// registered.
			IWorldStepSimulator wsc = brb.GetComponent<IWorldStepSimulator>();
			if ( wsc != null )
			{
				netID = wsc.GetID();
			}
			else
			{
				Debug.Log( "invalid world simualtor go config!" );
			}

			return GetSimualtorIDByNetID( netID );
		}

		public bool RegisterGameEntity( Rigidbody brb )
		{
			int netID = GetSimulatorIDByRigidBody( brb );
			if ( coMoveHistory.ContainsKey( netID ) )
			{
				return false;
			}

			CollisionObjectFrameState coState = new CollisionObjectFrameState( brb );
			coMoveHistory.Add( netID, coState );

			if ( bNeedLog )
			{
				var goName = brb == null ? "null" : brb.gameObject.name;
				var p = brb.position;
				string str = string.Format( "RegisterGameEntity, id={0}, name={1},pos={2}", netID, goName, p );

				Log( str );
			}

			return true;
		}

		public Rigidbody UnregisterGameEntity( int id )
		{
			Rigidbody ret = null;
			if ( coMoveHistory.ContainsKey( id ) )
			{
				ret = coMoveHistory[id].rigidBody;
				coMoveHistory.Remove( id );
			}
			return ret;
		}

		public void RegisterPreWorldStep( int id, CollisionObjectFrameState.PreWorldStepDel del )
		{
			if ( coMoveHistory.ContainsKey( id ) )
			{
				coMoveHistory[id].PreWorldStep += del;
			}
		}

		public void UnRegisterPreWorldStep( int id, CollisionObjectFrameState.PreWorldStepDel del )
		{
			if ( coMoveHistory.ContainsKey( id ) )
			{
				coMoveHistory[id].PreWorldStep -= del;
			}
		}

		void ResetPlayerState( int playerID )
		{
			ClientPlayerFrameState state = null;
			if ( playerMoveHistory.TryGetValue( playerID, out state ) )
			{
				state.deltaFrame = 0;
				state.inputs.Clear();
			}
		}

		public ClientPlayerFrameState RegisterPlayer( Rigidbody brb, PlayerHandleInputStateCallback inPICB )
		{
			// The entity must already be registered. Otherwise the indexer below throws, and
			// registering the same id twice throws on Add.
			var netID = GetSimulatorIDByRigidBody( brb );
			if ( coMoveHistory.ContainsKey( netID ) )
			{
				CollisionObjectFrameState coState = coMoveHistory[netID];
				playerMoveHistory.Add( netID, new ClientPlayerFrameState( coState ) );
				onPlayerInput.Add( netID, inPICB );
			}

			return playerMoveHistory[netID];
		}

		public void UnregisterPlayer( int id )
		{
			if ( playerMoveHistory.ContainsKey( id ) )
			{
				playerMoveHistory.Remove( id );
			}
			if ( onPlayerInput.ContainsKey( id ) )
			{
				onPlayerInput.Remove( id );
			}
		}

		public float GetSimulationTime()
		{
			return worldSimulationTime;
		}

		public bool bRewinding
		{
			get { return bServerAdjustFrame; }
		}

		private void RewindToFrame( int frameIndex )
		{
			// The flag is raised only around the state reset, so bRewinding reads true only while
			// SetMoveStateByFrameIndex runs.
			bServerAdjustFrame = true;
			foreach ( var wss in coMoveHistory.Values )
			{
				wss.SetMoveStateByFrameIndex( frameIndex, worldSimulationTime, bServerAdjustFrame );
			}
			bServerAdjustFrame = false;
		}

		private void RedoingFromFrame( int frameIndex )
		{
			// If the frame's nominal time, frameIndex * fixedDeltaTime, still lies ahead of
			// Unity's fixed clock, object states are rewound but no frames are replayed.
			bool bAhead = Time.fixedTime < frameIndex * Time.fixedDeltaTime;

			int worldStateGameIndex = clientGameFrameIndex;

			RewindToFrame( frameIndex );
			foreach ( var item in coMoveHistory )
			{
				item.Value.DiscardMoveHistoryBeforeFrame( frameIndex - CollisionObjectFrameState.validateFrameIndexInterval );
			}

			if ( bAhead )
			{
				clientGameFrameIndex = worldStateGameIndex;
			}
			else
			{
				int localPlayerFrame = clientGameFrameIndex;

				bRedoing = true;
				//this simulations the player has played
				for ( clientGameFrameIndex = frameIndex + 1; clientGameFrameIndex < localPlayerFrame; )
				{
					StepSimulate();
					foreach ( var coFState in coMoveHistory.Values )
					{
						if ( coFState.bTaggedAsRedo )
						{
							coFState.OnRedoStepSimulate( clientGameFrameIndex );
						}
					}
				}
			}

			bRedoing = false;
		}

		void DiscardInputHistoryBeforeFrame( int netId, int frameIndex )
		{
			if ( playerMoveHistory.ContainsKey( netId ) )
			{
				//used to generate possible needed input
				frameIndex -= 2 * recordInputInterval;
				StateSyncBase.RemoveStatesBeforeFrame( playerMoveHistory[netId].inputs, frameIndex, true );
			}
		}

		void DiscardCachedForceBeforeFrame( int frameIndex )
		{
			foreach ( var coFState in coMoveHistory.Values )
			{
				coFState.RemoveCachedForceBefore( frameIndex );
			}
		}

		//clear the received input if it is already deterministic - only for server mode
		void ServerDiscardObsoleteInputHistory( int netId )
		{
			if ( playerMoveHistory.ContainsKey( netId ) )
			{
				// Only the newest input is kept. For example, four queued inputs lose the first
				// three.
				int removeCount = playerMoveHistory[netId].inputs.Count - 1;
				if ( removeCount > 0 )
				{
					playerMoveHistory[netId].inputs.RemoveRange( 0, removeCount );
				}
			}
		}

		int GetServerResultFrameIndex( Dictionary<int, ObjectStateInfo> inServerResult )
		{
			int newServerFrameIndex = -1;
			if ( inServerResult != null )
			{
				foreach ( var result in cachedServerStates )
				{
					newServerFrameIndex = result.Value.PhysicsState.clientIndex;
					break;
				}
			}
			return newServerFrameIndex;
		}
		bool ShouldMergeServerResult( Dictionary<int, ObjectStateInfo> inServerResult )
		{
			int newServerFrameIndex = GetServerResultFrameIndex( inServerResult );
			// A result is merged only when the client has already simulated past it. For example,
			// server frame 40 is merged at client frame 45 but is held while the client is still
			// at 40.
			return newServerFrameIndex > 0 && clientGameFrameIndex > newServerFrameIndex;
		}

		/// <summary>
		/// The current frame is executed before the index advances. Merging is skipped while
		/// redoing because a merge can start a redo, and the redo calls back into this method.
		/// </summary>
		void StepSimulate()
		{
			ExecuteOnFrame( clientGameFrameIndex );
			clientGameFrameIndex++;
			if ( !bRedoing )
			{
				if ( ShouldMergeServerResult( cachedServerStates ) )
				{
					lastMergedFrame = GetServerResultFrameIndex( cachedServerStates );

					InternalMergeServerResult( cachedServerStates );

					cachedServerStates = null;
				}
			}
			if ( !bRedoing )
			{
				if ( bNeedDebugGUI )
				{
					debugString = string.Format( "<color=#00FF00FF>{0} {1} {2} {3}</color>", clientGameFrameIndex, lastMergedFrame, ackGoodMerge, ackBadMerge );
				}
			}
		}

		public bool bNeedDebugGUI = false;

		string debugString;
		void OnGUI()
		{
			if ( bNeedDebugGUI )
			{
				GUIStyle styleDebug = new GUIStyle();
				styleDebug.wordWrap = true;
				styleDebug.richText = true;
				GUI.Label( new Rect( Screen.width/2 - 200, Screen.height/2 + 150, 500, 60 ), debugString, styleDebug );
			}

		}

		protected virtual void ConditionalSendPlayerInput( NetworkConnection conn, int targetFrameIndex, int playerDeltaFrameCount, Dictionary<int, InputState> playerInputMap, BulletPhysicsState debugState )
		{
			//client virtual function
		}

		const int toClientSyncPhysicsDataInterval = 10;

		BulletPhysicsState RecordPhysicsState( bool bServer )
		{
			BulletPhysicsState lastState = null;
			foreach ( CollisionObjectFrameState coMoveState in coMoveHistory.Values )
			{
				coMoveState.OnClientSimulatePhysics( false );
				// This returns the state of whichever object is enumerated last.
				lastState = coMoveState.GetLastState();
			}

			return lastState;
		}

		private void ConditionalSendOtherPlayerInputTo( int targetPlayerNetID, NetworkConnection conn, int playerDeltaFrameCount )
		{
			Dictionary<int, InputState> playerInputMap = new Dictionary<int, InputState>();
			foreach ( var kv in playerMoveHistory )
			{
				if ( kv.Value.inputs.Count > 0 && kv.Key != targetPlayerNetID )
				{
					playerInputMap[kv.Key] = kv.Value.inputs[kv.Value.inputs.Count - 1];
				}
			}

			//update server frame
			if ( playerInputMap.Count > 0 )
			{
				ConditionalSendPlayerInput( conn, -1, playerDeltaFrameCount, playerInputMap, null );
			}
		}

		private void ConditionalSendServerPhysicsStateResultToClient( int netId, int playerDeltaFrameCount, BulletPhysicsState debugState )
		{
			var p = NetworkServer.FindLocalObject( new NetworkInstanceId( ( uint ) netId ) );
			if ( p != null )
			{
				var ni = p.GetComponent<NetworkIdentity>();
				if ( ni != null && ni.connectionToClient != null && ni.connectionToClient.isConnected && ni.connectionToClient.isReady )
				{
					ConditionalSendOtherPlayerInputTo( netId, ni.connectionToClient, playerDeltaFrameCount );

					CollisionObjectStateMsg msg = new CollisionObjectStateMsg();

					// The result is stamped in the player's own frame numbering: server frame 200
					// with deltaFrame 3 is sent as frame 203.
					int playerGameFrameCount = clientGameFrameIndex + playerDeltaFrameCount;

					foreach ( var coStatePair in coMoveHistory )
					{
						//this coId is local player, don't send it back unless it needs a force sync
						if ( coStatePair.Key != netId || coStatePair.Value.bServerNeedForceSync )
						{
							ObjectStateInfo objState;
							bool bServerControlled = playerMoveHistory.ContainsKey( coStatePair.Key );
							coStatePair.Value.GenerateObjectStateInfo( !bServerControlled, netId, coStatePair.Key, playerGameFrameCount, out objState );
							msg.coStates.Add( coStatePair.Key, objState );
						}
					}

					ni.connectionToClient.SendUnreliable( CollisionObjectStateMsg.MsgId, msg );

					if ( bNeedLog )
					{
						Log( string.Format( "@@@, 2.server receive player input.clientIndex={0}, WorldGameFrameIndex={1}, result={2}", playerGameFrameCount, clientGameFrameIndex, debugState.ToString() ) );
					}
				}
			}

			// Client moves are cleared and input is trimmed even when the player's object was not
			// found or its connection was not ready.
			foreach ( var coState in coMoveHistory.Values )
			{
				coState.ClearClientMoves();
			}
			ServerDiscardObsoleteInputHistory( netId );
		}

		void ExecuteOnFrame( int targetFrameIndex )
		{
			//update player input
			InputState input = null;
			// The first argument is true only for objects that have no player input registered.
			foreach ( var moveState in playerMoveHistory )
			{
				input = moveState.Value.GetInputStateByFrameIndex( targetFrameIndex );
				if ( input != null )
				{
					if ( !onPlayerInput.ContainsKey( moveState.Key ) )
					{
						Debug.LogError( "don't has input delegate for id:" + moveState.Key );
					}
					onPlayerInput[moveState.Key]( input );
				}
			}

			foreach ( var coFState in coMoveHistory.Values )
			{
				coFState.ApplyCachedForce( targetFrameIndex );
			}

			var iter = coMoveHistory.GetEnumerator();
			while ( iter.MoveNext() )
			{
				var coFState = iter.Current.Value;
				coFState.RunPreWorldStep();
			}

			if ( !UnityEngine.Physics.autoSimulation )
			{
				UnityEngine.Physics.Simulate( worldSimulationTime );
			}

			foreach ( var coFState in coMoveHistory.Values )
			{
				coFState.ApplyCachedForce( targetFrameIndex );
			}

			foreach ( var coFState in coMoveHistory.Values )
			{
				// While redoing, only objects tagged for redo record their step.
				if ( !bRedoing || coFState.bTaggedAsRedo )
				{
					coFState.OnWorldStepSimulate( targetFrameIndex );
				}
			}

			if ( NetworkClient.active )
			{
				//client side record state for incoming user command
				//record world state for server to validate
				BulletPhysicsState result = RecordPhysicsState( false );
				if ( bRedoing && bNeedLog )
				{
					Debug.LogWarning( "***redoing: " + result.ToString() );
				}
			}

			if ( NetworkServer.active )
			{
				//server side generate simulation, and sync with client
				foreach ( var moveState in playerMoveHistory )
				{
					// The server sends a player its result only on steps where that player's state
					// reports true for the sync interval of 10.
					if ( moveState.Value.OnWorldSimulatorStepSimulate( toClientSyncPhysicsDataInterval ) )
					{
						ConditionalSendServerPhysicsStateResultToClient( moveState.Key, moveState.Value.deltaFrame, RecordPhysicsState( true ) );
					}
				}
			}

			ConditionalClearForce();
		}

		void ConditionalClearForce()
		{
			foreach ( var coFState in coMoveHistory.Values )
			{
				coFState.ClearForceInfos( ClearFlag.EndOfFrame );
				coFState.ClearForceInfos( ClearFlag.Once );
				coFState.ClearExecuted();
			}
		}

		public void MergeServerResult( Dictionary<int, ObjectStateInfo> serverStates )
		{
			cachedServerStates = serverStates;
		}

		//return true if state change
		bool InternalMergeServerResult( Dictionary<int, ObjectStateInfo> serverStates )
		{
			ackMerge++;

			//adjust client frame state, discard all obsolete input
			//find min inconsistance frame index
			int rewindFrameIndex = -1;
			foreach ( var objKeyValue in serverStates )
			{
				//merge server forced move
				int netId = objKeyValue.Key;
				// The loop overwrites this on every entry, so the frame used for trimming input
				// below comes from the last entry enumerated.
				serverFrameIndex = objKeyValue.Value.PhysicsState.clientIndex;

				if ( coMoveHistory.ContainsKey( netId ) )
				{
					int curInconsitantFrameIndex = -1;
					coMoveHistory[netId].MergeServerResult( netId, objKeyValue.Value, ref curInconsitantFrameIndex, true, playerMoveHistory.ContainsKey( netId ) );
					if ( curInconsitantFrameIndex != -1 )
					{
						if ( rewindFrameIndex == -1 || curInconsitantFrameIndex < rewindFrameIndex )
						{
							rewindFrameIndex = curInconsitantFrameIndex;
						}
					}
				}
			}

			foreach ( var moveStatePair in playerMoveHistory )
			{
				DiscardInputHistoryBeforeFrame( moveStatePair.Key, serverFrameIndex );
			}

			//adjust client frame state, if merge state is not best, simulate from serverFrameIndex
			bool bMistake = false;
			if ( rewindFrameIndex != -1 )
			{
				ackBadMerge++;
				// Non-redo objects are saved before the rewind. OnWorldRewind runs after the
				// replay, and cached forces are dropped only after the replay has used them.
				foreach ( var wsFState in coMoveHistory.Values )
				{
					if ( !wsFState.bTaggedAsRedo )
					{
						wsFState.PushMoveState();
					}
				}

				//adjust move queue
				RedoingFromFrame( rewindFrameIndex );

				foreach ( var wsFState in coMoveHistory.Values )
				{
					wsFState.OnWorldRewind();
				}

				DiscardCachedForceBeforeFrame( rewindFrameIndex );

				bMistake = true;
			}
			else
			{
				ackGoodMerge++;
				bMistake = false;
			}

			// Returns true only when a rewind and replay happened.
			return bMistake;
		}
		private Dictionary<int, ObjectStateInfo> cachedServerStates = null;

		int ackGoodMerge = 0;
		int ackBadMerge = 0;
		int ackMerge = 0;

		public static int maxNeighbours = 16;
		private const string playerTag = "Player";

		private static int playerLayer = -1;

		/// <summary>
		/// This single static buffer is allocated once. Hits beyond maxNeighbours are dropped, and
		/// changing maxNeighbours after the first query has no effect.
		/// </summary>
		private static Collider[] neighbours;

		private static void ConditionalAllocNeighbours()
		{
			if ( neighbours == null )
			{
				neighbours = new Collider[maxNeighbours];
			}
		}

		public static Collider FindOverlapWithPlayer( BoxCollider selfCollider, Vector3 testPos )
		{
			if ( selfCollider == null )
			{
				return null;
			}

			ConditionalAllocNeighbours();
			// The axis-aligned world bounds of the collider are used, so its rotation is ignored.
			int hitCount = UnityEngine.Physics.OverlapBoxNonAlloc( testPos, selfCollider.bounds.extents, neighbours );
			for ( int i = 0; i < hitCount; i++ )
			{
				Collider other = neighbours[i];

				if ( other.gameObject == selfCollider.gameObject )
				{
					continue;
				}

				if ( other.tag == playerTag )
				{
					return other;
				}
			}

			return null;
		}

		private bool ShouldBelievenPhysicsStateFromClient( Rigidbody linkedBody, BulletPhysicsState bps )
		{
			return FindOverlapWithPlayer( linkedBody.GetComponent<BoxCollider>(), bps.position ) == null;
		}

		public void HandleInputFromClientToServer( int netid, BulletPhysicsState bps, InputState inputState )
		{

			var simulatorID = WSBInstance.GetSimualtorIDByNetID( netid );
			// The player must be registered; the dictionary indexer throws on an unknown id.
			var linkedBody = playerMoveHistory[simulatorID].linkedRigidBody.rigidBody;

			bool believePhysicsState = false;

			var targetPlayer = playerMoveHistory[simulatorID];
			// An object under server authority never has the client's state accepted and is always
			// force-synced. Otherwise the client state is accepted only when its reported position
			// overlaps no collider tagged "Player".
			if ( targetPlayer.bServerTakeAuthority )
			{
				believePhysicsState = false;
				targetPlayer.linkedRigidBody.bServerNeedForceSync = true;
			}
			else
			{
				//check overlap, no overlap, believe; otherwise, not believe it
				believePhysicsState = ShouldBelievenPhysicsStateFromClient( linkedBody, bps );
				//and necessary recover
				targetPlayer.linkedRigidBody.bServerNeedForceSync = !believePhysicsState;
			}

			if ( believePhysicsState )
			{
				// An accepted state is applied to the server body only when it is more than four
				// tolerances away. The input is recorded either way.
				if ( ( bps.position - linkedBody.position ).magnitude > 4 * BulletPhysicsState.otherPlayerTolerance )
				{
					bps.Recover( linkedBody, true );
				}
			}

			playerMoveHistory[simulatorID].OnClientHandledInput( inputState );
		}

		public void HandleByInputState( int netid, InputState state, bool force = false )
		{
			var simulatorID = WSBInstance.GetSimualtorIDByNetID( netid );
			// Without force, input is accepted only on the steps that ReadyToTakeInput allows. Ids
			// with no player entry are ignored.
			if ( ReadyToTakeInput() || force )
			{
				if ( !playerMoveHistory.ContainsKey( simulatorID ) )
				{
					return;
				}

				if ( force )
				{
					if ( NetworkServer.active || bReceivingNetworkInput )
					{
					}
					else
					{
						Debug.LogError( "force can only be true in server mode" );
					}
				}
				else
				{
					if ( !SingleNetworkManager.SNMInstance.bSingleMode && !NetworkClient.active )
					{
						Debug.LogError( "non-force can only be true in client mode" );
					}
					if ( NetworkClient.active )
					{
						//we can bubble up selfId
						Dictionary<int, InputState> inputMap = new Dictionary<int, InputState>();
						// The outgoing map is keyed by selfId, not by the simulator id being
						// handled.
						inputMap[selfId] = state;
						ConditionalSendPlayerInput( NetworkClient.allClients[0].connection, clientGameFrameIndex/*target frame*/, 0 /*deltaPlayerFrame*/, inputMap, null );
					}
				}

				//should always record input
				playerMoveHistory[simulatorID].OnClientHandledInput( state );
			}
		}

		public void OnClientDisconnect( int netId )
		{
			UnregisterCollisionObject( netId );
			// selfId reads -1 after any disconnect handled here.
			_LocalPlayerID = -1;
		}

		public void CacheForce( int id, Vector3 force, ForceFlag fType = ForceFlag.Impluse, ExecuteFlag eType = ExecuteFlag.RunLocal, ClearFlag cType = ClearFlag.EndOfFrame )
		{
			if ( bRedoing )
			{
				// RunLocal is cleared from forces cached during a replay. All other flags are
				// kept.
				eType = eType & ~ExecuteFlag.RunLocal;
			}
			if ( coMoveHistory.ContainsKey( id ) )
			{
				coMoveHistory[id].CacheForce( force, fType, eType, cType );
			}
		}

		public bool autoSimulation = false;
		private bool bServerAdjustFrame = false;

		bool bPause = false;

		float worldSimulationTime; // bullet's time
		//if use (Time.Time - lastFixedUpdateTime) as delta time, there is always problem with time movement during sync

		int currentRecordInputInterval = 0;
		public bool bReceivingNetworkInput = false;
		protected bool bNeedLog
		{
			get
			{
				return onLog != null;
			}
		}
		protected Action<string> onLog;
		protected void Log( string str )
		{
			if ( onLog != null )
			{
				onLog( str );
			}
		}
	}
}
