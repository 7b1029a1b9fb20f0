using UnityEngine;

namespace Valrara.Multiplayer
{
    /// <summary>What the host game hands to ValraraMaestro.OnICollectItemsForItemCollector.</summary>
    public class ValraraItemCollectorData
    {
        public Transform m_itemCollector;
    }

    /// <summary>What the host game hands to ValraraMaestro.OnSharkDamageBuilding.</summary>
    public class ValraraBiteBlockData
    {
        public Block m_block;
        public int m_damage;
        public bool m_destroy;
    }
}
