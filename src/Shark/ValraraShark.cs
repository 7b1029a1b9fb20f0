using UnityEngine;



namespace Valrara.Multiplayer.Shark
{
    public class ValraraShark : MonoBehaviour
    {
        public NetworkView m_networkView { get; private set; }

        private void Awake()
        {
            m_networkView = GetComponent<NetworkView>();
            DebugPlus.Log("ValraraShark Ready!");
        }
        /// <summary>
        /// Static, so one shark is shared by all ValraraShark instances. Clear it between games so the
        /// next Update looks the shark up again.
        /// </summary>
        public static global::Shark m_theShark { get; private set; }
        public static ValraraSharkLocal m_valraraShark { get; private set; }
        public static void _tryToClearShark()
        {
            m_valraraShark = null;
            m_theShark = null;
        }

        private void Update()
        {
            if (!ValraraMaestro.m_gameStarted) return;
            if (!Network.isClient && !Network.isServer) return;
            
            if (ValraraMaestro.m_myPlayer == null) return;

            // On the host, the transform is the authority. m_position and m_rotation remember the
            // last values sent, so an RPC goes out only on change, and only when at least one
            // client is connected.
            if (m_valraraShark != null)
            {
                if (Network.isServer)
                {
                    if (m_valraraShark == null) return;

                    if (m_valraraShark.transform.position != m_valraraShark.m_position)
                    {
                        m_valraraShark.m_position = m_valraraShark.transform.position;
                        // RPCMode.Others together with the connection check means a host with no
                        // clients sends nothing, even though it still records the new position.
                        if (Network.connections.Length != 0) m_networkView.RPC("RpcSendSharkPosition", RPCMode.Others, m_valraraShark.transform.position);
                    }

                    if (m_valraraShark.transform.rotation != m_valraraShark.m_rotation)
                    {
                        m_valraraShark.m_rotation = m_valraraShark.transform.rotation;
                        if (Network.connections.Length != 0) m_networkView.RPC("RpcSendSharkRotation", RPCMode.Others, m_valraraShark.transform.rotation);
                    }
                }
            }
            else
            {
                // FindObjectOfType runs every frame until a shark appears. Once one is found,
                // ValraraSharkLocal is attached so that its fields can hold the networked state.
                m_theShark = FindObjectOfType<global::Shark>();
                if (m_theShark != null)
                {
                    m_valraraShark = m_theShark.transform.gameObject.AddComponent<ValraraSharkLocal>();

                    if (m_valraraShark != null)
                    {
                        DebugPlus.Log("ValraraShark OK.");
                        // Starts from the shark's own state until the host sends newer.
                        m_valraraShark.m_position = m_theShark.transform.position;
                        m_valraraShark.m_rotation = m_theShark.transform.rotation;

                        if (Network.isClient)
                        {
                            DebugPlus.Log("Destroy client shark (Client/Local/Initialize)");
                            // On a client, only the Shark component is destroyed, not its
                            // GameObject. The object stays in the scene and is driven by
                            // ValraraSharkLocal from host RPCs rather than by local behaviour.
                            Destroy(m_theShark);
                        }
                    }
                    else DebugPlus.Log("ValraraShark NO.");
                }
            }
        }

        /// <summary>
        /// Both RPCs only store the target values; ValraraSharkLocal moves the transform toward them.
        /// Calls that arrive before the game starts or before the shark is found are dropped, not
        /// queued.
        /// </summary>
        [RPC]
        private void RpcSendSharkRotation(Quaternion _rotation)
        {
            if (!ValraraMaestro.m_gameStarted) return;

            if (m_valraraShark == null) return;
            m_valraraShark.m_rotation = _rotation;
        }
        [RPC]
        private void RpcSendSharkPosition(Vector3 _position)
        {
            if (!ValraraMaestro.m_gameStarted) return;

            if (m_valraraShark == null) return;
            m_valraraShark.m_position = _position;
        }

        // For debug and check only connection and getting data.
        // ------------------------------------------------------------- //

        private void OnGUI()
        {
            if (!ValraraMaestro.m_debugGUI_networkShark) return;

            GUILayout.BeginArea(new Rect(0f, 100f, 300f, 300f));
            GUILayout.Box("SHARK:");
            if (m_valraraShark != null)
            {
                GUILayout.Box("LOCAL: " + m_valraraShark.transform.position.ToString());
                GUILayout.Box("REAL: " + m_valraraShark.m_position.ToString());
            }
            else GUILayout.Box("THERE IS NO SHARK.");
            GUILayout.EndArea();
        }
    }

    public class ValraraSharkLocal : MonoBehaviour
    {
        public Vector3 m_position;
        public Quaternion m_rotation;

        /// <summary>
        /// Only clients interpolate. On the host, m_position is written from the transform, so
        /// moving the transform here would fight the authority.
        /// </summary>
        private void Update()
        {
            if (Network.isClient)
            {
                // The factor is deltaTime × 20, e.g. 0.016 × 20 ≈ 0.32 of the remaining distance
                // per frame at 60 fps. Below about 20 fps the factor reaches 1 and clamps, so the
                // shark snaps straight to the target.
                float _lerpSpeed = 20;
                transform.position = Vector3.Lerp(transform.position, m_position, (Time.deltaTime * _lerpSpeed));
                transform.rotation = Quaternion.Slerp(transform.rotation, m_rotation, (Time.deltaTime * _lerpSpeed));
            }
        }
    }
}
