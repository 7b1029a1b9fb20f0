/*
 * Mirrors every connected player as a model in the local scene and keeps it in step over the
 * network. RpcMakeMyCapsule builds one ViewData and model per player, or a capsule when the model
 * asset is missing, and adds it to the shared static list m_playersView. Each FixedUpdate compares
 * the local player's position, rotation, camera rotation and movement states with its own view and
 * sends only the changes to the other peers by RPC. Every remote view is then eased toward its
 * last received values. The receiving RPCs ignore calls before the game has started or for players
 * without a view.
 */
using UnityEngine;
using Valrara.Multiplayer.Data;
using Valrara.Multiplayer.Player.Hook;
using System.Collections.Generic;

namespace Valrara.Multiplayer.Player.Movment
{
    public class ValraraMovment : MonoBehaviour
    {
        /// <summary>
        /// Looked up in Awake on the same GameObject; every outgoing RPC is sent through it.
        /// </summary>
        public NetworkView m_networkView { get; private set; } = null;

        /// <summary>
        /// view datas of players
        /// </summary>
        internal static List<ViewData> m_playersView = new List<ViewData>();
        /// <summary>
        /// One entry per player: its network identity, its scene model, and the last known
        /// position, rotations and movement states, which the local player writes before sending
        /// and the RPCs overwrite for remote players.
        /// </summary>
        public class ViewData
        {
            /// <summary>
            /// player nerwork id
            /// </summary>
            public NetworkPlayer m_networkPlayer { get; private set; }

            /// <summary>
            /// animator instance
            /// </summary>
            public Animator m_animator = null;

            /// <summary>
            /// contrlller
            /// </summary>
            public ValraraCharAnimationController m_animControll = null;

            /// <summary>
            /// transform of player model
            /// </summary>
            public Transform m_trasfrom = null;

            /// <summary>
            /// position of this player on scene
            /// </summary>
            public Vector3 m_position = Vector3.zero;

            /// <summary>
            /// roration of player body.
            /// </summary>
            public Quaternion m_rotation = Quaternion.identity;

            /// <summary>
            /// roration of camera player.
            /// </summary>
            public Quaternion m_cameraRotation = Quaternion.identity;

            /// <summary>
            /// return hand position of player, or transform position if there is no animator or hand bone.
            /// </summary>
            public Vector3 m_handPosition
            {
                // The right hand wins when both bones exist; a capsule view has no Animator, so it
                // always gets the capsule position.
                get
                {
                    if (m_animator == null)
                        return m_trasfrom.position;

                    if (m_animator.GetBoneTransform(HumanBodyBones.RightHand) != null)
                        return m_animator.GetBoneTransform(HumanBodyBones.RightHand).position;

                    if (m_animator.GetBoneTransform(HumanBodyBones.LeftHand) != null)
                        return m_animator.GetBoneTransform(HumanBodyBones.LeftHand).position;

                    return m_trasfrom.position;
                }
            }

            /// <summary>
            /// whether this data belongs to the local player
            /// </summary>
            public bool IsMine
            {
                get
                {
                    // Compares with the local Network.player, so it is true only for the view
                    // built for this machine, which is the one hidden on creation.
                    if (m_networkPlayer == Network.player)
                    {
                        return true;
                    }
                    return false;
                }
            }

            /// <summary>
            /// main states of movemnt
            /// </summary>
            public MovmentState m_movmentState = MovmentState.IDLE;
            /// <summary>
            /// Sub-state 01 carries forward or backward and sub-state 02 carries left or right, as
            /// set in FixedUpdate, so each holds IDLE or one of two values.
            /// </summary>
            public MovmentSubState m_movmentSubState01 = MovmentSubState.IDLE;
            public MovmentSubState m_movmentSubState02 = MovmentSubState.IDLE;

            internal ViewData(NetworkPlayer _player)
            {
                m_networkPlayer = _player;
            }

            public enum MovmentState
            {
                IDLE,
                SWIM,
                WALLK,
                SPRINT
            }

            public enum MovmentSubState
            {
                IDLE,
                FORWARD,
                BACKWARD,
                LEFTSIDE,
                RIGHTSIDE,
            }
        }

        private void Awake()
        {
            m_networkView = this.GetComponent<NetworkView>();

            DebugPlus.Log("ValraraMovment Ready!");
        }

        /// <summary>
        /// Linear search by NetworkPlayer; returns the first match or null, so callers check for
        /// null before use.
        /// </summary>
        public static ViewData GetViewData(NetworkPlayer _player)
        {
            foreach (var item in m_playersView)
                if (item.m_networkPlayer == _player)
                    return item;
            return null;
        }

        /// <summary>
        /// trying to destroy view while disconnected
        /// </summary>
        /// <param name="_player"></param>
        public static void __tryToDestroyView(NetworkPlayer _player)
        {
            // A player without a view is ignored, so a second call or an unknown player does
            // nothing.
            ViewData view = GetViewData(_player);
            if (view == null)
                return;
            // The model is destroyed first, then the entry is dropped; Unity carries out Destroy
            // at the end of the frame.
            Destroy(view.m_trasfrom.gameObject);
            m_playersView.Remove(view);
        }

        /// <summary>
        /// trying to destorye all views from locla host.
        /// </summary>
        public static void __tryToDestroyAllViews()
        {
            // Walks backward so RemoveAt does not shift entries not yet visited; with 3 views it
            // removes index 2, then 1, then 0.
            for (int I = m_playersView.Count - 1; I >= 0; I--)
            {
                ViewData view = m_playersView[I];

                // A model already destroyed elsewhere compares equal to null under Unity's object
                // rules, so only its list entry is removed.
                if (view.m_trasfrom != null)
                    Destroy(view.m_trasfrom.gameObject);

                //i wanna destory all from local memory
                m_playersView.RemoveAt(I);
            }
        }

        //server tail send this RPC to all connected player
        //so they can create view locally.
        [RPC]
        private void RpcMakeMyCapsule(NetworkPlayer _player, Vector3 start)
        {
            //work only if game started.
            if(ValraraMaestro.m_gameStarted == false)
            {
                return;
            }

            // A repeated call for a player that already has a view returns here, so each player
            // gets one model.
            ViewData view = GetViewData(_player);
            if (view != null)
                return;

            // The color comes from the player's RealPlayer record, so that record must exist
            // before this RPC arrives; without it the application quits.
            RealPlayer player = ValraraMaestro.GetPlayer(_player);
            if (player == null)
            {
                Debug.LogError("Fatal to get realplayer.");
                Application.Quit();

                return;
            }

            view = new ViewData(_player);                                                       //create a view
            var asset = ValraraResourcesLoader.getAsset("m_playerModel");                          //load player model
            if (asset != null)                                                                  //is asset?..
            {
                // Created at the start position, then scaled to 0.7 and given an animation
                // controller that holds a back reference to this view.
                GameObject gobject = (GameObject)Instantiate(asset, start, Quaternion.identity);//instantiate it
                view.m_trasfrom = gobject.transform;
                view.m_animator = gobject.GetComponent<Animator>();
                view.m_animator.SetBool("move", false);
                view.m_animControll = gobject.AddComponent<ValraraCharAnimationController>();
                view.m_trasfrom.localScale = new Vector3(0.7f, 0.7f, 0.7f);
                view.m_animControll.m_myViewData = view;
                // The local player's own model is deactivated on this machine but stays in the
                // list.
                if (view.IsMine == true)                                                        //no show self
                    gobject.SetActive(false);
            }
            else
            {
                // Without the model asset a primitive capsule is used; it gets no Animator, so
                // m_animator stays null and m_handPosition returns the capsule position.
                view.m_trasfrom = GameObject.CreatePrimitive(PrimitiveType.Capsule).transform;  //create a capsule
                view.m_trasfrom.GetComponent<CapsuleCollider>().enabled = false;                //disable physics
                if (view.IsMine == true)                                                        //no show self
                    view.m_trasfrom.GetComponent<MeshRenderer>().enabled = false;
            }

            // The true argument includes inactive children, which matters because the local
            // player's model may have been deactivated above.
            Renderer[] renderes = view.m_trasfrom.GetComponentsInChildren<Renderer>(true);
            if (renderes.Length == 0)
            {
                DebugPlus.LogError("Failed to find any enderer on player model.");
            }
            else
            {
                foreach(var r in renderes)
                {
                    // Reading r.material and r.materials gives per-renderer material instances in
                    // Unity, so the color does not spread to other objects sharing the asset's
                    // materials.
                    r.material.color = player.m_color;
                    foreach (var mat in r.materials)
                        mat.color = player.m_color;
                }
            }
            
            view.m_trasfrom.position = start;                                                   //set start pos
            // Parenting comes after placing at the world start position; later updates write
            // localPosition, so received positions are applied relative to this parent.
            view.m_trasfrom.parent = GameManager.singleton.globalRaftParent;                    //parent is global raft
            m_playersView.Add(view);                                                            //add to view list


            //make hook
            ValraraHook.MakeHookForPlayer(_player);
        }

        private void FixedUpdate()
        {
            //work only if game started.
            if (ValraraMaestro.m_gameStarted == false)
            {
                return;
            }


            if (!Network.isServer && !Network.isClient)                                         //is client or server connected
            {
                return;
            }

            //update this player position to map.
            ViewData my_view = GetViewData(Network.player);        
            // Sending pauses while the free camera is on or the local player or its view is
            // missing, but the remote views below are still smoothed.
            if (my_view != null && ValraraMaestro.m_myPlayer != null && ValraraFreeCamera.m_doFreeCamera == false)
            {
                Vector3 my_pos = ValraraMaestro.m_myPlayer.transform.localPosition;
                // The height is shifted down by 0.75 before comparing and sending; a local y of
                // 2.0 is sent as 1.25.
                my_pos.y -= 0.75f;

                // Moves of 0.05 or less are not sent; since m_position keeps the last sent value,
                // slow drift is sent once it adds up past the threshold.
                if(Vector3.Distance(my_pos, my_view.m_position) > 0.05f)
                {
                    my_view.m_position = my_pos;
                    m_networkView.RPC("RpcWritePlayerPosition", RPCMode.Others, Network.player, my_view.m_position);
                }

                // Unity's Quaternion comparison allows a tiny tolerance, so almost equal rotations
                // are not sent again.
                if (ValraraMaestro.m_myPlayer.transform.rotation != my_view.m_rotation)
                {
                    my_view.m_rotation = ValraraMaestro.m_myPlayer.transform.rotation;
                    m_networkView.RPC("RpcWritePlayerRoration", RPCMode.Others, Network.player, my_view.m_rotation);
                }

                if (Camera.main.transform.localRotation != my_view.m_cameraRotation)
                {
                    my_view.m_cameraRotation = Camera.main.transform.localRotation;
                    m_networkView.RPC("RpcWritePlayerCameraRoration", RPCMode.Others, Network.player, Camera.main.transform.localRotation);
                }


                ViewData.MovmentState state = ViewData.MovmentState.IDLE;
                ViewData.MovmentSubState substate01 = ViewData.MovmentSubState.IDLE;
                ViewData.MovmentSubState substate02 = ViewData.MovmentSubState.IDLE;

                //update movment state
                PersonController c = ValraraMaestro.m_personController;
                // Later checks win: water gives SWIM even while moving, otherwise sprinting gives
                // SPRINT, and plain movement gives WALLK.
                if (c.moving == true)
                    state = ViewData.MovmentState.WALLK;
                if (c.inWater == true)
                    state = ViewData.MovmentState.SWIM;
                else if (c.sprinting)
                    state = ViewData.MovmentState.SPRINT;


                // The raw input axes pick the direction with a 0.1 dead zone; Vertical 0.5 and
                // Horizontal -0.05 give FORWARD and IDLE.
                Vector3 moveAxis = new Vector3(Input.GetAxis("Horizontal"), 0, Input.GetAxis("Vertical"));
                if (moveAxis.z > 0.1f)
                    substate01 = ViewData.MovmentSubState.FORWARD;
                else if (moveAxis.z < -0.1f)
                    substate01 = ViewData.MovmentSubState.BACKWARD;
                if (moveAxis.x < -0.1f)
                    substate02 = ViewData.MovmentSubState.LEFTSIDE;
                else if (moveAxis.x > 0.1f)
                    substate02 = ViewData.MovmentSubState.RIGHTSIDE;


                // Each state is sent only when it differs from the value stored in the view, and
                // it goes as its int value, so the enum order must match on every peer.
                if (my_view.m_movmentState != state)
                {
                    my_view.m_movmentState = state;
                    m_networkView.RPC("RpcWritePlayerSetMoveState", RPCMode.Others, Network.player, (int)my_view.m_movmentState);
                }

                if (my_view.m_movmentSubState01 != substate01)
                {
                    my_view.m_movmentSubState01 = substate01;
                    m_networkView.RPC("RpcWritePlayerSetMoveSubState01", RPCMode.Others, Network.player, (int)my_view.m_movmentSubState01);
                }

                if (my_view.m_movmentSubState02 != substate02)
                {
                    my_view.m_movmentSubState02 = substate02;
                    m_networkView.RPC("RpcWritePlayerSetMoveSubState02", RPCMode.Others, Network.player, (int)my_view.m_movmentSubState02);
                }
            }

            //update all views
            float slerpSpeed = 15;
            // Every view except the local one eases toward its received target; with a factor of
            // deltaTime times 15, a 0.02 s step covers 30% of the remaining gap.
            for (int i = 0; i < m_playersView.Count; i++)
            {
                ViewData view = m_playersView[i];
                if (view.m_networkPlayer == Network.player)
                    continue;
                // Vector3.Slerp interpolates angle and length around the parent's origin, so the
                // path curves around that origin rather than going in a straight line.
                view.m_trasfrom.localPosition = Vector3.Slerp(view.m_trasfrom.localPosition, view.m_position, Time.deltaTime * slerpSpeed);
                view.m_trasfrom.rotation = Quaternion.Slerp(view.m_trasfrom.rotation, view.m_rotation, Time.deltaTime * slerpSpeed);
            }
        }



        [RPC]
        private void RpcWritePlayerSetMoveState(NetworkPlayer _player, int _value)
        {
            //work only if game started.
            if (ValraraMaestro.m_gameStarted == false)
            {
                return;
            }
                        
            // Updates for a player whose view is not yet built are dropped, not queued.
            ViewData view = GetViewData(_player);
            if (view == null)
                return;

            // Cast back from the int sent by FixedUpdate.
            view.m_movmentState = (ViewData.MovmentState)_value;
        }

        [RPC]
        private void RpcWritePlayerSetMoveSubState01(NetworkPlayer _player, int _value)
        {
            //work only if game started.
            if (ValraraMaestro.m_gameStarted == false)
            {
                return;
            }

            ViewData view = GetViewData(_player);
            if (view == null)
                return;

            view.m_movmentSubState01 = (ViewData.MovmentSubState)_value;
        }

        [RPC]
        private void RpcWritePlayerSetMoveSubState02(NetworkPlayer _player, int _value)
        {
            //work only if game started.
            if (ValraraMaestro.m_gameStarted == false)
            {
                return;
            }
            
            ViewData view = GetViewData(_player);
            if (view == null)
                return;

            view.m_movmentSubState02 = (ViewData.MovmentSubState)_value;
        }

        [RPC]
        private void RpcWritePlayerPosition(NetworkPlayer _player, Vector3 position)
        {
            //work only if game started.
            if (ValraraMaestro.m_gameStarted == false)
            {
                return;
            }            
            ViewData view = GetViewData(_player);
            if (view == null)
                return;
            
            //kierunkowość pozycji
            Vector3 moveVec = (position - view.m_position) * 3;
            // The previous target is replaced only after the tripled difference is taken; moving
            // from (0,0,0) to (0.1,0,0) gives (0.3,0,0).
            view.m_position = position;
            // TransformDirection turns that vector by the model's rotation before its components
            // are tested.
            Vector3 finalVector = view.m_trasfrom.transform.TransformDirection(moveVec);
            // Positive x sets vely to 1, otherwise negative y sets it to -1; a vector meeting
            // neither test leaves vely as it was, and each write happens only when vely is not
            // already on that side.
            if(finalVector.x > 0.1f)
            {
                if (view.m_animControll.m_animator.GetFloat("vely") < 0.1f)
                    view.m_animControll.m_animator.SetFloat("vely", 1);
            }
            else if(finalVector.y < -0.1f)
            {
                if (view.m_animControll.m_animator.GetFloat("vely") > -0.1f)
                    view.m_animControll.m_animator.SetFloat("vely", -1);
            }
        }

        [RPC]
        private void RpcWritePlayerRoration(NetworkPlayer _player, Quaternion rotation)
        {
            //work only if game started.
            if (ValraraMaestro.m_gameStarted == false)
            {
                return;
            }

            ViewData view = GetViewData(_player);
            if (view == null)
                return;

            // Only the target is stored; the model turns toward it in FixedUpdate.
            view.m_rotation = rotation;
        }

        [RPC]
        private void RpcWritePlayerCameraRoration(NetworkPlayer _player, Quaternion rotation)
        {
            //work only if game started.
            if (ValraraMaestro.m_gameStarted == false)
            {
                return;
            }

            ViewData view = GetViewData(_player);
            if (view == null)
                return;

            view.m_cameraRotation = rotation;
        }

        private void OnGUI()
        {
            // Draws a debug list of every view when the flag on ValraraMaestro is set, reading the
            // same static list that the network code updates.
            if(ValraraMaestro.m_debugGUI_networkMovment == false)
            {
                return;
            }

            GUILayout.BeginArea(new Rect(300, 300, 600, 400));
            GUILayout.Box("NERWORK_VIEW:");
            for (int I = 0; I < m_playersView.Count; I++)
            {
                ViewData view = m_playersView[I];
                // LOCAL is the model's world position while REAL is the target applied as
                // localPosition, so the two differ by the parent's offset as well as by smoothing
                // lag.
                GUILayout.Box("#" + I + 
                    ": [ADRR: " + view.m_networkPlayer.ipAddress + ":" + view.m_networkPlayer.port +     
                    " ] [IsMine: " + m_playersView[I].IsMine +
                    " ] [LOCAL: " + view.m_trasfrom.position +
                    " ] [REAL: " + view.m_position +
                    " ] [STATE1: " + view.m_movmentState +
                    "] [STATE2: " + view.m_movmentSubState01 +
                    "][STATE3: " + view.m_movmentSubState02 + "] ");
            }
            GUILayout.EndArea();
        }
    }
}
