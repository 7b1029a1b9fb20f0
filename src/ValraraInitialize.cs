using UnityEngine;

namespace Valrara.Multiplayer
{
    /// <summary>
    /// The mod's start. The host game calls Initialize once its main menu is up; the maestro's
    /// GameObject is made only once, and lives on through scene loads.
    /// </summary>
    public static class ValraraInitialize
    {
        public static string m_valrara_version = "1.02c";
        public static string m_targetRaft = "1.05";

        public static void Initialize()
        {
            if (ValraraMaestro.m_maestro != null)
                return;
            new GameObject("ValraraMaestro").AddComponent<ValraraMaestro>();
        }
    }
}
