using System;
using UnityEngine;

namespace Valrara.Multiplayer
{
    /// <summary>
    /// The mod's logger. Everything goes through UnityEngine.Debug, so LogsCollector sees it too.
    /// </summary>
    public static class DebugPlus
    {
        public static void Log(string message) { Debug.Log("[Valrara] " + message); }
        public static void LogWarning(string message) { Debug.LogWarning("[Valrara] " + message); }
        public static void LogError(string message) { Debug.LogError("[Valrara] " + message); }
        public static void LogException(Exception exception) { Debug.LogException(exception); }
    }
}
