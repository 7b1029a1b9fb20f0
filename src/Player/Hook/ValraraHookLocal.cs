/*
 * Runs on the local hook object and reports its state to the other peers through ValraraHook's
 * NetworkView. A throw, forwarded here by the throw event, sends the start position. Returning the
 * hook to the hand sends a hide. While the hook is out, a position and water flag are sent
 * whenever it moves, and on every frame it is in water.
 */
using UnityEngine;

namespace Valrara.Multiplayer.Player.Hook
{
    public class ValraraHookLocal : MonoBehaviour
    {
        public global::Hook _target;

        /// <summary>
        /// Called when local player throw the hook !
        /// </summary>
        internal void OnThrow()
        {
            // Sends only when there is someone to receive: a server with at least one connection,
            // or a client.
            if ((Network.connections.Length > 0) || Network.isClient)
            {
                ValraraHook._valraraHook.m_networkView.RPC("RpcHookActive", RPCMode.Others, Network.player, transform.position);
            }
        }

        /// <summary>
        /// Because this starts true, only changes into the hand send RpcHookHide; leaving the hand
        /// is reported by OnThrow.
        /// </summary>
        private bool _inHands = true;
        private Vector3 _lastPosition = Vector3.zero;
        private bool _inWater;
        /// <summary>
        /// Update
        /// </summary>
        private void Update()
        {
            if (_inHands != _target.throwable.InHand)
            {
                _inHands = _target.throwable.InHand;
                if (_inHands)
                {
                    if ((Network.connections.Length > 0) || Network.isClient)
                    {
                        ValraraHook._valraraHook.m_networkView.RPC("RpcHookHide", RPCMode.Others, Network.player);
                    }
                }
            }

            if (!_inHands)
            {
                bool _updateRequired = false;

                if (_lastPosition != _target.throwable.throwableObject.position) _updateRequired = true;
                // The assignment stores the water flag. Any frame in water forces a send, even
                // when the hook has not moved.
                if ((_inWater = _target.throwable.InWater) != false) _updateRequired = true;

                if (!_updateRequired) return;

                _lastPosition = _target.throwable.throwableObject.position;
                _inWater = _target.throwable.InWater;

                if ((Network.connections.Length > 0) || Network.isClient)
                {
                    ValraraHook._valraraHook.m_networkView.RPC("RpcUpdateHook", RPCMode.Others, Network.player, _target.throwable.throwableObject.position, System.Convert.ToInt32(_target.throwable.InWater));
                }
            }
        }
    }
}
