using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Valrara.Multiplayer.Data;

namespace Valrara.Multiplayer
{
    /// <summary>
    /// Collects Unity's log into valrara/logs.txt. TotalAwake listens from the very start and keeps
    /// the lines until the configuration is loaded; Start then knows whether to begin the file
    /// afresh (m_clearLogs) and whether to write each message's stack trace too (m_logPlus).
    /// </summary>
    public class LogsCollector : MonoBehaviour
    {
        private const string m_path = "valrara//logs.txt";
        private static bool m_listening = false;
        private static List<string> m_pending = new List<string>();
        private static bool m_writing = false;

        public static void TotalAwake()
        {
            if (m_listening) return;
            m_listening = true;
            Application.logMessageReceived += OnLog;
        }

        private static void OnLog(string condition, string stackTrace, LogType type)
        {
            string line = "[" + type + "] " + condition;
            if (ValraraConfiguration.m_used != null && ValraraConfiguration.m_used.m_logPlus)
                line += "\n" + stackTrace;
            if (!m_writing) { m_pending.Add(line); return; }
            File.AppendAllText(m_path, line + "\n");
        }

        private void Start()
        {
            if (m_writing) return;
            Directory.CreateDirectory("valrara");
            if (ValraraConfiguration.m_used == null || ValraraConfiguration.m_used.m_clearLogs || !File.Exists(m_path))
                File.WriteAllText(m_path, string.Empty);
            File.AppendAllLines(m_path, m_pending);
            m_pending.Clear();
            m_writing = true;
        }
    }
}
