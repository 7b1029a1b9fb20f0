/*
 * Keeps a networked registry of floating planks so that every peer shows the same planks in
 * roughly the same places. ValraraPlankSpawnerInstance takes the place of the scene's
 * PlankSpawner, spawns only on the server and broadcasts RpcSendToMakePlank. Each peer turns that
 * message into a pooled object named "_ofp" plus the plank string and records it as PlankData in
 * m_planks. Server position updates find planks by the raw string, while collect and drag messages
 * find them by object name. Each frame the server sends moved positions and clients ease toward
 * them; a dragged plank follows its dragger's reports instead.
 */
using UnityEngine;
using System.Collections.Generic;
using Valrara.Helper;

namespace Valrara.Multiplayer.Plank
{
    public class ValraraPlankSpawner : UnityEngine.MonoBehaviour
    {
        #region PlankData class.
        /// <summary>
        /// Per-plank state held in m_planks; positions travel as 2D x and z, and the height is
        /// supplied when they are turned back into 3D.
        /// </summary>
        public class PlankData
        {
            public string                   m_plankString               = string.Empty;
            public ItemIndex                m_plankItemIndex            = ItemIndex.None;
            public Transform                m_plankTransform            = null;
            /// <summary>
            /// Last x and z from the server; on clients it is the easing target while the plank is
            /// not dragged.
            /// </summary>
            public Vector2                  m_lastServerPosition        = Vector3.zero;

            // For client dragger.
            public bool m_isDragged = false;
            public NetworkPlayer m_dragger = new NetworkPlayer();
            public Vector2 m_dragPosition = Vector3.zero;
            /// <summary>
            /// Drag target at height 0, so a dragged plank on a non-dragging peer eases toward y =
            /// 0.
            /// </summary>
            public Vector3 m_newDragPosition { get { return new Vector3(m_dragPosition.x, 0, m_dragPosition.y); } }

            /// <summary>
            /// Server x and z with the current height kept, so easing never changes y; it reads
            /// m_plankTransform and needs it non-null.
            /// </summary>
            public Vector3   m_newLastServerPosition { get { return new Vector3(m_lastServerPosition.x, m_plankTransform.position.y, m_lastServerPosition.y); } }

            internal PlankData()
            {
            }
        }
        #endregion PlankData class.

        /// <summary>
        /// Static registry reached from the other classes; each entry is keyed by m_plankString and
        /// by its object's name.
        /// </summary>
        internal static List<PlankData>             m_planks                    = new List<PlankData>();
        /// <summary>
        /// Set once Update has replaced the scene's PlankSpawner; newly made planks are parented
        /// under its transform.
        /// </summary>
        public static ValraraPlankSpawnerInstance      m_valraraPlankSpawner { get; private set; }
        
        internal static     ValraraPlankSpawner        _valraraPlankSpawner { get; private set; }
        public              NetworkView             m_networkView { get; private set; }
        void                Awake()
        {
            // The static handle lets other classes send this object's RPCs without searching for
            // it.
            _valraraPlankSpawner = this;
            m_networkView = (NetworkView)GetComponent<NetworkView>();
            DebugPlus.Log("ValraraPlankSpawner Ready!");
        }

        /// <summary>
        /// Does nothing until a network session is running and the local player exists. The first
        /// branch keeps trying to swap the spawner, so plank syncing only starts on a later frame,
        /// after the swap has succeeded.
        /// </summary>
        void Update()
        {
            if (!Network.isClient && !Network.isServer)
                return;

            if (ValraraMaestro.m_myPlayer == null)
                return;

            #region plankSpawner Manager.
            if (m_valraraPlankSpawner == null)
            {
                PlankSpawner _plankSpawner = GameObject.Find("Spawner").GetComponent<PlankSpawner>();
                if (_plankSpawner != null)
                {
                    DebugPlus.Log("PlankSpawner swap.");

                    // Copies every spawn setting from the original before destroying it, so the
                    // replacement drifts and spawns with the same values while spawning becomes
                    // server-only.
                    m_valraraPlankSpawner = (ValraraPlankSpawnerInstance)_plankSpawner.transform.gameObject.AddComponent<ValraraPlankSpawnerInstance>();
                    m_valraraPlankSpawner.dropper = _plankSpawner.dropper;
                    m_valraraPlankSpawner.floatSpeed = _plankSpawner.floatSpeed;
                    m_valraraPlankSpawner.spawnIntervalSec = _plankSpawner.spawnIntervalSec;
                    m_valraraPlankSpawner.spawnMaxAmount = _plankSpawner.spawnMaxAmount;
                    m_valraraPlankSpawner.spawnMinAmount = _plankSpawner.spawnMinAmount;
                    m_valraraPlankSpawner.spawnWidth = _plankSpawner.spawnWidth;
                    m_valraraPlankSpawner.spawnZ = _plankSpawner.spawnZ;

                    Destroy(_plankSpawner);

                    if (m_valraraPlankSpawner != null)
                        DebugPlus.Log("Plankspawner swap done.");
                    else
                    {
                        DebugPlus.LogError("Failed to swap plankspawner.");

                    }

                }
            }
            #endregion planSpawner Manager.
            else
            {
                #region plankManager.
                for (int i = 0; i < m_planks.Count; i++)
                {
                    PlankData _plank = m_planks[i];
                    if (_plank != null)
                    {
                        if (_plank.m_plankTransform != null)
                        {
                            if (!_plank.m_isDragged)
                            {
                                // The server sends a position only after the plank has moved more
                                // than 0.1 units in x and z since the last send: from (0, 0),
                                // (0.05, 0.05) is about 0.071 and sends nothing, while (0.1, 0.05)
                                // is about 0.112 and sends. With no connections nothing is sent,
                                // but the stored position still advances.
                                if (Network.isServer)
                                {
                                    Vector2 hoy = new Vector2(_plank.m_plankTransform.position.x, _plank.m_plankTransform.position.z);
                                    if (Vector2.Distance(_plank.m_lastServerPosition, hoy) > 0.1f)
                                    {
                                        _plank.m_lastServerPosition = hoy;
                                        if (Network.connections.Length > 0)
                                        {
                                            m_networkView.RPC("RpcSetPlankPosition", RPCMode.Others,
                                                                _plank.m_plankString,
                                                                hoy.x, hoy.y
                                                              );
                                        }
                                    }
                                }
                                else if (Network.isClient)
                                {
                                    // Clients ease toward the server position; at smoothDeltaTime
                                    // 1/60 the factor is 5 × 1/60, about 0.083 per frame.
                                    _plank.m_plankTransform.position = Vector3.Slerp(_plank.m_plankTransform.position, _plank.m_newLastServerPosition, Time.smoothDeltaTime * 5f);
                                }
                            }
                            else
                            {
                                // The dragging peer moves the plank itself through its collector,
                                // so only the other peers ease it toward the reported drag
                                // position.
                                if (_plank.m_dragger != Network.player)
                                {
                                    // client
                                    _plank.m_plankTransform.position = Vector3.Slerp(_plank.m_plankTransform.position, _plank.m_newDragPosition, Time.smoothDeltaTime * 5f);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (_plank == null)
                        {
                            m_planks.RemoveAt(i);
                        }
                    }
                }
                #endregion plankManager.
            }


        }

        /// <summary>
        /// Lookup by the raw plank string, as sent in spawn and server position messages; returns
        /// the first match or null.
        /// </summary>
        public static PlankData GetPlank(string plankString)
        {
            foreach (var item in m_planks)
            {
                if (item.m_plankString == plankString)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Lookup by object name, which is "_ofp" plus the plank string, as used by the collector
        /// and pickup code.
        /// </summary>
        public static PlankData GetPlankFromName(string plankName)
        {
            foreach (var item in m_planks)
            {
                if (item.m_plankTransform.name == plankName)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Walks backward so that RemoveAt does not shift entries still to be visited; it destroys
        /// each plank's object and empties the registry.
        /// </summary>
        internal static void _tryToClearData()
        {
            for (int i = m_planks.Count - 1; i >= 0; i--)
            {
                if (m_planks[i].m_plankTransform != null)
                    Destroy(m_planks[i].m_plankTransform.gameObject);

                m_planks.RemoveAt(i);
            }
        }
        
        #region RPC
        /// <summary>
        /// Runs on every peer, the server included. A duplicate string or a None index is rejected,
        /// and the plank is only registered when the pool supplies an object.
        /// </summary>
        [RPC]
        void RpcSendToMakePlank(string plankString, int plankItemID, Vector3 position, Quaternion rotation)
        {
            if (!ValraraMaestro.m_gameStarted)
                return;

            if (GetPlank(plankString) != null)
            {
                DebugPlus.LogError("Failed to make plank. (Already registered ("+plankString+" /w "+ ((ItemIndex)plankItemID)+" ) ) (SendToMakePlank)");
                return;
            }


            PlankData _plank = new PlankData();
            _plank.m_plankString = plankString;
            _plank.m_plankItemIndex = (ItemIndex)plankItemID;
            _plank.m_lastServerPosition = new Vector2(position.x, position.z);

            if (_plank.m_plankItemIndex == ItemIndex.None)
            {
                DebugPlus.LogError("Wrong plank index (None from " + plankItemID + ") (SendToMakePlank)");
                return;
            }

            GameObject _objectFromPool = PoolManager.singleton.GetObjectFromPool(_plank.m_plankItemIndex);
            if (_objectFromPool != null)
            {
                // The "_ofp" name is what lets GetPlankFromName find the plank later. Parenting it
                // under the spawner instance makes that instance's Update drift it with the other
                // children, so the instance must already exist on this peer.
                _objectFromPool.name = "_ofp" + plankString;
                _objectFromPool.transform.position = position;
                _objectFromPool.transform.rotation = rotation;
                _objectFromPool.transform.SetParent(m_valraraPlankSpawner.transform);
                _plank.m_plankTransform = _objectFromPool.transform;

                Collider _c = _objectFromPool.GetComponent<Collider>();
                if (_c != null)
                {
                    // The collector disables colliders on the items it takes, so a reused pooled
                    // object needs its collider turned back on.
                    _c.enabled = true;
                }
                else
                    DebugPlus.LogError("Failed to ger collider from objectFromPool.");

                m_planks.Add(_plank);

                DebugPlus.Log("SendToMakePlank (EndOfPacket) [INDEX: " + _plank.m_plankItemIndex + " ] [POSITION: " + _plank.m_lastServerPosition.ToString() + " ]");
            }
            else
                DebugPlus.LogError("Fatal to get objectFoomPool (SendToMakePlank) (" + _plank.m_plankItemIndex + ")");
        }

        /// <summary>
        /// Receives the server positions by raw plank string; it only stores the target, and Update
        /// does the easing.
        /// </summary>
        [RPC]
        void RpcSetPlankPosition(string plankString, float x, float z)
        {
            if (!ValraraMaestro.m_gameStarted)
                return;

            PlankData _plank = GetPlank(plankString);
            if (_plank == null)
                return;

            _plank.m_lastServerPosition = new Vector2(x, z);
        }
        
        /// <summary>
        /// The caller passes the object's name, so lookup is by name. The object is pooled under
        /// the index passed in, and the entry is removed from the registry.
        /// </summary>
        [RPC]
        void RpcCollectPlank(string plankString, int index)
        {
            if (!ValraraMaestro.m_gameStarted)
                return;

            PlankData _plank = GetPlankFromName(plankString);
            if (_plank == null)
                return;

            if (_plank.m_plankTransform != null)
            {
                PoolManager.singleton.ReturnToPool((ItemIndex)index, _plank.m_plankTransform.gameObject);
            }

            DebugPlus.Log("RpcCollectPlank [INDEX: " + _plank.m_plankItemIndex + " ]");
            m_planks.Remove(_plank);
        }
        
        /// <summary>
        /// Received by every peer, the sender included; once m_isDragged is set, the server stops
        /// sending positions for this plank.
        /// </summary>
        [RPC]
        void RpcTagPlankAsDragged(string plankString, NetworkPlayer _player, float x, float z)
        {
            if (!ValraraMaestro.m_gameStarted)
                return;

            PlankData _plank = GetPlankFromName(plankString);
            if (_plank == null)
                return;

            _plank.m_isDragged = true;
            _plank.m_dragger = _player;
            _plank.m_dragPosition = new Vector2(x, z);

            DebugPlus.Log("Plank tagged as dragged <" + plankString + "> <player: " + _player.guid + " >");
        }

        /// <summary>
        /// Updates only the drag target; Update on the non-dragging peers eases the plank toward
        /// it.
        /// </summary>
        [RPC]
        void RpcDragPlank(string plankString, float x, float z)
        {
            if (!ValraraMaestro.m_gameStarted)
                return;

            PlankData _plank = GetPlankFromName(plankString);
            if (_plank == null)
                return;

            _plank.m_dragPosition = new Vector2(x, z);
        }
        #endregion RPC

        #region debug
        // [debug]
        void OnGUI()
        {
            // Debug list of every registry entry, shown only when the debug flag is set. Each row
            // has its own try block, so a failing entry shows its exception message and the
            // remaining rows still draw.
            if (!ValraraMaestro.m_debugGUI_networkPlanks)
                return;

            GUILayout.BeginArea(new Rect(300, 0, 800, 800));
            GUILayout.Box($"NETWORK_PLANK LIST: ");
            try
            {
                for (int i = 0; i < m_planks.Count; i++)
                {
                    try
                    {
                        PlankData _plank = m_planks[i];
                        string processString = string.Empty;
                        if (_plank != null)
                        {
                            if (_plank.m_plankTransform == null)
                            {
                                processString = 
                                    "#" + i +
                                    ": [STRING: " + _plank.m_plankString +
                                    " ] [INDEX: " + _plank.m_plankItemIndex +
                                    "] [LAST_POS: " + _plank.m_lastServerPosition +
                                    " ] [REAL_POS: NULL ] ";
                            }
                            else
                            {
                                processString =
                                    "#" + i +
                                    ": [STRING: " + _plank.m_plankString +
                                    " ] [INDEX: " + _plank.m_plankItemIndex +
                                    "] [LAST_POS: " + _plank.m_lastServerPosition +
                                    " ] [REAL_POS: " + _plank.m_plankTransform.position +
                                    " ] ";
                            }
                        }
                        else
                            processString = "[" + i + "] _plank == null";

                        GUILayout.Box(processString);
                    }
                    catch (System.Exception _e)
                    {
                        GUILayout.Box($"{_e.Message}");
                    }
                }

                GUILayout.EndArea();
            }
            catch (System.Exception _e)
            {
                GUILayout.Box($"Big");
                GUILayout.Box($"{_e.Message}");
            }
        }
        #endregion debug

    }

    #region plank spawner instance. [ValraraPlankSpawnerInstance]
    /// <summary>
    /// Replacement for the scene's PlankSpawner: every peer drifts its children, but only the
    /// server spawns.
    /// </summary>
    public class ValraraPlankSpawnerInstance : PlankSpawner
    {
        public override void SpawnItems()
        {
            // Clients never spawn locally; planks reach them only through RpcSendToMakePlank.
            if (Network.isClient)
                return;

            MySpawnItems();
        }
        void MySpawnItems()
        {
            if (Network.isClient)
                return;

            if (Network.isServer)
            {
                // One random offset per batch, with x within plus or minus spawnWidth at spawnZ.
                // Each plank then gets an integer jitter of -3 to 2 in x and z and a height of
                // -0.45. With the integer Range the count runs from spawnMinAmount to
                // spawnMaxAmount minus one, so 2 and 5 give 2, 3 or 4 planks.
                Vector3 _offset = new Vector3(UnityEngine.Random.Range(-spawnWidth, spawnWidth), 0f, spawnZ);
                int _toSpawn = UnityEngine.Random.Range(spawnMinAmount, spawnMaxAmount);
                for (int i = 0; i < _toSpawn; i++)
                {
                    ItemIndex _toSpawnIndex = dropper.GetItemToSpawn();
                    if (_toSpawnIndex != ItemIndex.None)
                    {
                        Vector3 _position = _offset + new Vector3(UnityEngine.Random.Range(-3, 3), -0.45f, UnityEngine.Random.Range(-3, 3));
                        Quaternion _r = Quaternion.Euler(UnityEngine.Random.Range(-5, 5), UnityEngine.Random.Range(0, 360), UnityEngine.Random.Range(-5, 5));
                        // Random ids from 9999 to 999998 are redrawn until none is registered, so
                        // each live plank string is unique on the server.
                        string _plankString = UnityEngine.Random.Range(9999, 999999).ToString();
                        while (ValraraPlankSpawner.GetPlank(_plankString) != null)
                            _plankString = UnityEngine.Random.Range(9999, 999999).ToString();
                        int _iIndex = ((int)_toSpawnIndex);
                        // Sent to all so that the server builds its own copy through the same RPC
                        // as the clients.
                        ValraraPlankSpawner._valraraPlankSpawner.m_networkView.RPC("RpcSendToMakePlank", RPCMode.All, 
                                                                            _plankString,   
                                                                            _iIndex,
                                                                            _position, 
                                                                            _r
                                                                            );
                    }
                }
            }
        }

        /// <summary>
        /// Drift runs on every peer before the client check and moves each child toward -Z by
        /// floatSpeed per second, e.g. 0.02 units at floatSpeed 1 in a 0.02 s frame. Subtracting
        /// the interval keeps the overshoot: with interval 5 and timer 5.03, the next count starts
        /// at 0.03.
        /// </summary>
        void Update()
        {
            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).position -= Vector3.forward * floatSpeed * Time.deltaTime;
            }
            if (Network.isClient)
                return;

            spawnTimer += Time.deltaTime;
            if (spawnTimer >= spawnIntervalSec)
            {
                spawnTimer -= spawnIntervalSec;
                MySpawnItems();
            }
        }
    }
    #endregion plank spawner instance. [ValraraPlankSpawnerInstance]
}
