/*
 * Mirrors the hooks thrown by remote players and wires up the local player's hook so that its own
 * throws are broadcast. Each remote NetworkPlayer gets at most one HookData in a static list. Its
 * visual is a copy of the local hook with several gameplay components removed. RPCs show and hide
 * that copy and feed it target positions. Each frame Update draws its line from the remote hand,
 * eases it toward the last received point and drives the splash particles. Until the local
 * ValraraHookLocal exists, Update also keeps searching for the local hook. MakeHookForPlayer needs
 * both the player's ViewData and the local hook to be present, and _tryToClearHook resets all of
 * this static state.
 */
using UnityEngine;
using Valrara.Multiplayer.Player.Movment;
using System.Collections.Generic;
using Valrara.Multiplayer.Hook;
namespace Valrara.Multiplayer.Player.Hook
{
    /// <summary>
    /// Mirrors thrown hooks of remote players and, once the local hook exists, attaches the
    /// components that broadcast its state; one instance is kept in _valraraHook and receives the
    /// hook RPCs through its NetworkView.
    /// </summary>
    public class ValraraHook : MonoBehaviour
    {
        #region Network
        /// <summary>
        /// Network player hook holder
        /// </summary>
        public class HookData
        {
            /// <summary>
            /// Written only by RpcUpdateHook; in Update it starts the splash particles only while
            /// the rendered hook is still moving toward its target.
            /// </summary>
            public bool m_inWater = false;
            /// <summary>
            /// The cloned hook object for this player; _tryToClearHook destroys it.
            /// </summary>
            public GameObject m_throwable;
            public MeshRenderer m_renderer;
            public LineRenderer m_lineRenderer;
            public ParticleSystem m_particles;

            public NetworkPlayer m_networkPlayer;
            public bool m_isDisplayed { get; private set; }
            /// <summary>
            /// Throw origin received by RpcHookActive; SetDisplayed(true) puts the renderer and
            /// both line ends here.
            /// </summary>
            public Vector3 m_spawnPositon = Vector3.zero;
            /// <summary>
            /// Latest networked hook position; Update eases the renderer toward it each frame.
            /// </summary>
            public Vector3 m_realPosition = Vector3.zero;

            internal HookData()
            {
            }

            /// <summary>
            /// Called when hook is enable or disable
            /// </summary>
            /// <param name="_value">isActive</param>
            public void SetDisplayed(bool _value)
            {
                // Showing collapses the line onto the spawn point so it starts with zero length.
                // m_realPosition is not reset here, so the renderer eases from the spawn point
                // toward the last received position until a new RpcUpdateHook arrives. Hiding
                // parks everything at the world origin.
                m_isDisplayed = _value;
                if (m_isDisplayed)
                {
                    m_renderer.transform.position = m_spawnPositon;
                    m_lineRenderer.SetPosition(0, m_spawnPositon);
                    m_lineRenderer.SetPosition(1, m_spawnPositon);
                    m_throwable.SetActive(true);
                }
                else
                {
                    m_renderer.transform.position = Vector3.zero;
                    m_lineRenderer.SetPosition(0, Vector3.zero);
                    m_lineRenderer.SetPosition(1, Vector3.zero);
                    m_throwable.SetActive(false);
                }
            }
        }
        /// <summary>
        /// Static so the static lookup and creation methods can use it without an instance.
        /// MakeHookForPlayer checks GetPlayerHook before adding, so each NetworkPlayer appears at
        /// most once.
        /// </summary>
        private static List<HookData> m_allHook = new List<HookData>();
        #endregion
        #region Network Property
        /// <summary>
        /// Static instance
        /// </summary>
        internal static ValraraHook _valraraHook { get; private set; }
        /// <summary>
        /// MonoBehaviour Awake
        /// </summary>
        private void Awake()
        {
            // The last ValraraHook to run Awake becomes the instance whose NetworkView
            // ValraraHookLocal uses to send all hook RPCs.
            _valraraHook = this;
            m_networkView = GetComponent<NetworkView>();
            DebugPlus.Log("ValraraHook Ready!");
        }
        /// <summary>
        /// NetworkView component
        /// </summary>
        public NetworkView m_networkView { get; private set; }

        /// <summary>
        /// Player hook
        /// </summary>
        public static global::Hook m_myHook { get; private set; }
        /// <summary>
        /// Player hook controller
        /// </summary>
        public static ValraraHookLocal m_valraraHook { get; private set; }
        /// <summary>
        /// Hook ItemCollector
        /// </summary>
        public static ValraraItemCollector _valraraItemCollector { get; private set; }

        /// <summary>
        /// Update
        /// </summary>
        private void Update()
        {
            // Nothing happens offline, or before the local player exists, because the hand
            // positions and the local hook come from that player's setup.
            if (!Network.isClient && !Network.isServer) return;
            if (ValraraMaestro.m_myPlayer == null) return;

            // Used as the Slerp step: at 60 fps t = 0.0167 × 20 ≈ 0.33, so a third of the
            // remaining gap is closed each frame. Below 20 fps t reaches 1 and the hook snaps to
            // its target.
            float _bounceSpeed = 20;
            for (int i = 0; i < m_allHook.Count; i++)
            {
                // A missing ViewData skips only that player's hook for this frame.
                ValraraMovment.ViewData _viewData = ValraraMovment.GetViewData(m_allHook[i].m_networkPlayer);
                // A missing view (a player who left) skips only that player's hook.
                if (_viewData == null) continue;
                // The rope runs from the remote player's hand to where the hook is drawn, not to
                // its networked position.
                m_allHook[i].m_lineRenderer.SetPosition(0, _viewData.m_handPosition);
                m_allHook[i].m_lineRenderer.SetPosition(1, m_allHook[i].m_renderer.gameObject.transform.position);

                // The hook must be in water and still more than 0.01 units from its target. Once
                // it settles, the else branch stops the splash even if it is still in water.
                if ((m_allHook[i].m_inWater) && Vector3.Distance(m_allHook[i].m_renderer.transform.position, m_allHook[i].m_realPosition) > 0.01f)
                {
                    if (!m_allHook[i].m_particles.isPlaying)
                    {
                        // Looping is switched on when the particles start and off when they stop,
                        // so a stopped system does not keep repeating.
                        m_allHook[i].m_particles.loop = true;
                        m_allHook[i].m_particles.Play();
                    }
                }
                else
                {
                    if (m_allHook[i].m_particles.isPlaying)
                    {
                        m_allHook[i].m_particles.Stop();
                        m_allHook[i].m_particles.loop = false;
                    }
                }

                m_allHook[i].m_renderer.gameObject.transform.position = Vector3.Slerp(m_allHook[i].m_renderer.gameObject.transform.position, m_allHook[i].m_realPosition, Time.deltaTime * _bounceSpeed);
                // The particles follow the eased renderer, so the splash moves with the visible
                // hook.
                m_allHook[i].m_particles.transform.position = m_allHook[i].m_renderer.transform.position;
            }

            //Fetch and start only if it change!
            if (m_valraraHook != null) return;

            // This runs every frame until the local hook is wired, because the check above ends
            // Update once m_valraraHook is set. "DEF-ItemHoldR" is looked up by name in the scene.
            GameObject go = GameObject.Find("DEF-ItemHoldR");
            if (go == null) return;

            // The true argument includes inactive children, so the hook is found even while its
            // object is disabled.
            m_myHook = go.GetComponentInChildren<global::Hook>(true);
            if (m_myHook != null)
            {
                m_valraraHook = m_myHook.transform.gameObject.AddComponent<ValraraHookLocal>();
                m_valraraHook._target = m_myHook;
                // From here on every local throw calls OnThrow, which sends RpcHookActive to the
                // other peers.
                m_valraraHook._target.throwable.SubscribeToThrowEvent(m_valraraHook.OnThrow);

                // The game's ItemCollector is swapped for ValraraItemCollector, copying its pickup
                // particles first and pointing the hook at the new collector before the old one is
                // destroyed.
                ItemCollector _ic = m_valraraHook.transform.FindChild("HookObject").GetComponent<ItemCollector>();
                _valraraItemCollector = _ic.gameObject.AddComponent<ValraraItemCollector>();
                _valraraItemCollector.pickupParticles = _ic.pickupParticles;

                m_myHook.hookObject = _valraraItemCollector;
                Object.Destroy(_ic);
            }
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Get the hook data of a player
        /// </summary>
        /// <param name="_player"></param>
        public static HookData GetPlayerHook(NetworkPlayer _player)
        {
            // Linear search by NetworkPlayer equality; returns null when the player has no hook
            // yet.
            foreach (var _hook in m_allHook)
            {
                if (_hook.m_networkPlayer == _player)
                    return _hook;
            }
            return null;
        }
        /// <summary>
        /// Try to clear Hook data
        /// </summary>
        internal static void _tryToClearHook()
        {
            // Clearing these makes the next Update search for the local hook again and attach a
            // fresh ValraraHookLocal.
            m_myHook = null;
            m_valraraHook = null;

            for (int i = 0; i < m_allHook.Count; i++)
            {
                // Skips clones that Unity has already destroyed before the list is emptied.
                if (m_allHook[i].m_throwable != null)
                    Destroy(m_allHook[i].m_throwable.gameObject);
            }

            m_allHook.Clear();
        }
        #endregion

        #region NetworkPlayer
        /// <summary>
        /// Create the EXACT _target pivot on the Network _player to follow along !
        /// </summary>
        /// <param name="_player">To make hook</param>
        public static void MakeHookForPlayer(NetworkPlayer _player)
        {
            DebugPlus.Log("Make hook for player <" + _player.guid + ">");
            // A second call for the same player only logs, so no duplicate clone is made.
            if (GetPlayerHook(_player) == null)
            {
                HookData _data = new HookData()
                {
                    m_networkPlayer = _player,
                    m_spawnPositon = Vector3.zero,
                    m_realPosition = Vector3.zero
                };
                // Without ViewData nothing is stored, so a later call for the same player can try
                // again.
                ValraraMovment.ViewData _viewData = ValraraMovment.GetViewData(_player);
                if (_viewData != null)
                {
                    // A player's capsule can come before this peer's Update has found its own hook.
                    GameObject _hand = m_myHook == null ? GameObject.Find("DEF-ItemHoldR") : null;
                    if (_hand != null) m_myHook = _hand.GetComponentInChildren<global::Hook>(true);
                    if(m_myHook == null)
                    {
                        DebugPlus.LogError("m_myHook == null");
                        return;
                    }
                    if(m_myHook.gameObject == null)
                    {
                        DebugPlus.LogError("m_myHook.gameObject == null");
                        return;
                    }

                    // The remote hook is a copy of the local hook object, placed at the origin and
                    // activated. Components removed below stay until the end of the frame, because
                    // Destroy is deferred.
                    _data.m_throwable = Instantiate(m_myHook.gameObject, Vector3.zero, Quaternion.identity) as GameObject;
                    _data.m_throwable.SetActive(true);


                    // Removing Hook, ValraraHook, Throwable, ChargeMeter and the ItemCollector
                    // keeps the copy from acting as a second local hook, RPC receiver or pickup
                    // collector.
                    global::Hook _hook = _data.m_throwable.GetComponent<global::Hook>();
                    if (_hook != null) Destroy(_hook);

                    ValraraHook _demHook = _data.m_throwable.GetComponent<ValraraHook>();
                    if (_demHook != null) Destroy(_demHook);

                    Throwable _throwable = _data.m_throwable.GetComponent<Throwable>();
                    if (_throwable != null) Destroy(_throwable);

                    ChargeMeter _meter = _data.m_throwable.GetComponent<ChargeMeter>();
                    if (_meter != null) Destroy(_meter);
                    
                    ItemCollector _ic = _data.m_throwable.transform.FindChild("HookObject").GetComponent<ItemCollector>();
                    if(_ic != null) Destroy(_ic);
                
                    // Each early return from here on leaves the player without a HookData in
                    // m_allHook.
                    _data.m_renderer = _data.m_throwable.transform.FindChild("HookObject").GetComponent<MeshRenderer>();
                    if (_data.m_renderer == null)
                    {
                        DebugPlus.LogError("_data.m_renderer == null");
                        return;
                    }
                    _data.m_renderer.enabled = true;

                    _data.m_lineRenderer = _data.m_throwable.GetComponent<LineRenderer>();
                    if (_data.m_lineRenderer == null) DebugPlus.LogError("_data.m_lineRenderer == null");
                    _data.m_lineRenderer.enabled = true;

                    _data.m_particles = _data.m_throwable.transform.FindChild("Particles_Hook_Splash").GetComponent<ParticleSystem>();
                    if (_data.m_particles == null)
                    {
                        DebugPlus.LogError("_data.m_particles == null");
                        return;
                    }
                    _data.m_particles.gameObject.SetActive(true);
                    // The splash is reset to world rotation zero, whatever orientation it had on
                    // the source hook.
                    _data.m_particles.transform.eulerAngles = Vector3.zero;
                    _data.m_particles.Play();

                    DebugPlus.Log("Hook created at [" + Vector3.zero.ToString() + "] for <" + _player.guid + ">");

                    // New hooks start hidden and parked at the origin until RpcHookActive shows
                    // them.
                    _data.SetDisplayed(false);
                    m_allHook.Add(_data);
                }
                else
                {
                    DebugPlus.LogError("_viewData == null. <isClient: " + Network.isClient.ToString() + " >");
                }
            }
            else
            {
                DebugPlus.Log("Hook for player <" + _player.guid + "> already exist.");
            }
        }

        /// <summary>
        /// RPC called when the player throw the hook
        /// </summary>
        /// <param name="_player"></param>
        /// <param name="position"></param>
        [RPC]
        void RpcHookActive(NetworkPlayer _player, Vector3 position)
        {
            // Hook RPCs that arrive before the game has started are dropped.
            if (!ValraraMaestro.m_gameStarted) return;

            HookData _hook = GetPlayerHook(_player);
            if (_hook != null)
            {
                // This must be set before SetDisplayed, which reads it to place the renderer and
                // the line.
                _hook.m_spawnPositon = position; 
                _hook.SetDisplayed(true);
                // Plays the remote player's throw animation.
                ValraraMovment.GetViewData(_player).m_animator.SetTrigger("hook");
            }
            else
            {
                DebugPlus.LogError("Failed to active hook <_hookData == null> for player <" + _player.guid + ">");
            }
        }
        /// <summary>
        /// RPC called when the player grap the hook in hands
        /// </summary>
        /// <param name="_player"></param>
        [RPC]
        void RpcHookHide(NetworkPlayer _player)
        {
            if (!ValraraMaestro.m_gameStarted) return;

            HookData _hook = GetPlayerHook(_player);
            if (_hook == null) return;
            _hook.SetDisplayed(false);

            // Plays the remote player's "drop" animation when the hook returns to their hand.
            ValraraMovment.GetViewData(_player).m_animator.SetTrigger("drop");
        }
        /// <summary>
        /// RPC updtate hook position
        /// </summary>
        /// <param name="_point"></param>
        [RPC]
        void RpcUpdateHook(NetworkPlayer _player, Vector3 _point, int _inWater)
        {
            if (!ValraraMaestro.m_gameStarted) return;

            HookData _hook = GetPlayerHook(_player);
            if (_hook == null) return;
            _hook.m_realPosition = _point;
            // The flag travels as an int; any nonzero value becomes true.
            _hook.m_inWater = System.Convert.ToBoolean(_inWater);
        }
        #endregion

        /// <summary>
        /// On Gui render
        /// </summary>
        private void OnGUI()
        {
            // The debug panel is drawn only while ValraraMaestro's network hook debug flag is set.
            if (!ValraraMaestro.m_debugGUI_networkHook) return;

            GUILayout.BeginArea(new Rect(0, 300, 300, 300));
            GUILayout.Box("NetworkHooks:");
            if (m_myHook == null) GUILayout.Box("MY HOOK == NULL");
            else GUILayout.Box("MY HOOK != NULL");
            if (m_valraraHook == null) GUILayout.Box("VALRARA HOOK == NULL");
            else GUILayout.Box("VALRARA HOOK != NULL");
            for (int i = 0; i < m_allHook.Count; i++)
            {
                GUILayout.Box(
                    "#" + i + ": " +
                    "[POSITION: " + m_allHook[i].m_realPosition.ToString() + " ] " +
                    "[RENDERER: " + m_allHook[i].m_renderer.transform.position.ToString() + " ] " +
                    "\n" +
                    "[PARTICLE: " + m_allHook[i].m_particles.transform.position.ToString() + "] " +
                    "[PARTICLE_PLAY: " + m_allHook[i].m_particles.isPlaying.ToString() + " ] " +
                    "\n" +
                    "[IN_WATER: " + m_allHook[i].m_inWater.ToString() + " ]");
            }
            GUILayout.EndArea();
        }
    }
}
