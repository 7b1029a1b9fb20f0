/*
 * Per-connection player record: network identity, host flag, nickname, map transfer progress,
 * static inventory items and display color, held in public fields that other code reads and sets
 * directly.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Valrara.Multiplayer.Data
{
    public class RealPlayer
    {
        public NetworkPlayer m_networkPlayer { get; private set; }
        /// <summary>
        /// Read through the wrapped NetworkPlayer on every access, so it is always that
        /// connection's guid.
        /// </summary>
        public string ID { get { return m_networkPlayer.guid; } }
        public bool m_isHost = false;
        public string m_nickName = string.Empty;

        public int m_mapProgress = 0;
        public int m_mapMaxProgress = 0;
        public bool m_mapIsReady = false;
        public bool m_mapIsSending = false;

        public List<ValraraGameSave_PlayerInventoryItem> m_staticItemsList = new List<ValraraGameSave_PlayerInventoryItem>();
        public bool m_sendingItemsDone = false;

        public Color m_color = Color.white;

        internal RealPlayer(NetworkPlayer _player)
        {
            m_networkPlayer = _player;
        }
        
        
    }
}
