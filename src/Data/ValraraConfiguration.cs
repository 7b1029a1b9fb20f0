/*
 * Keeps the user's settings in one static instance, m_used, which Load reads from a JSON file in a
 * valrara folder under the working directory and Save writes back. m_used stays null until Load
 * runs, and Save does nothing while it is null. A missing, unreadable or unparsable file is
 * replaced by default settings that are saved at once, so the next start finds a valid file.
 */
using UnityEngine;
using System.IO;

namespace Valrara.Multiplayer.Data
{
    public class ValraraConfiguration
    {
        /// <summary>
        /// Assigned only in Load, through the private setter.
        /// </summary>
        public static ValraraConfiguration m_used { get; private set; }

        //helpers
        public string m_nickName = "Player";

        //connect
        public string m_connectText = "127.0.0.1:26656";
        public string m_connectPassword = string.Empty;

        //host
        public int m_hostText = 26656;
        public string m_hostGameName = "The valrara game";
        public string m_hostPassword = string.Empty;
        public int m_hostPlayers = 4;

        //in game
        public Color m_myColor = Color.white;

        //debug
        public bool m_clearLogs = true;
        public bool m_logPlus = false;

        public static void Load()
        {
            // The folder is created first so the write in Save has a directory to go into.
            if(Directory.Exists("valrara") == false)
            {
                Directory.CreateDirectory("valrara");
            }

            string path = "valrara//cfg.json";
            if (File.Exists(path))
            {
                try
                {
                    StreamReader reader = File.OpenText(path);
                    string dataToJson = reader.ReadToEnd();
                    reader.Close();

                    m_used = JsonUtility.FromJson<ValraraConfiguration>(dataToJson);

                    // A parse that yields no object is handled like a missing file: defaults are
                    // made and written over it.
                    if(m_used == null)
                    {
                        DebugPlus.Log("ValraraConfiguration fatal.");

                        m_used = new ValraraConfiguration();
                        Save();
                    }
                    else
                    {
                        DebugPlus.Log("Valrara configuration loaded.");
                    }

                }
                catch (System.Exception e)
                {
                    // Read or parse errors are logged with the exception and then handled the same
                    // way, so m_used is set to defaults before Save runs.
                    DebugPlus.Log("ValraraConfiguration failed.");
                    DebugPlus.LogException(e);

                    m_used = new ValraraConfiguration();
                    Save();
                }
            }
            else
            {
                DebugPlus.Log("ValraraConfiguration not exist.");

                m_used = new ValraraConfiguration();
                Save();
            }
        }

        public static void Save()
        {
            // Returns without writing while Load has not yet set m_used.
            if (m_used == null)
                return;

            if (Directory.Exists("valrara") == false)
            {
                Directory.CreateDirectory("valrara");
            }

            string path = "valrara//cfg.json";
            string dataToJson = JsonUtility.ToJson(m_used);
            StreamWriter writer;
            FileInfo t = new FileInfo(path);
            if (!t.Exists)
            {
                writer = t.CreateText();
            }
            else
            {
                // Both branches end with a fresh file from CreateText, so the new JSON replaces
                // all old content.
                t.Delete();
                writer = t.CreateText();
            }
            writer.Write(dataToJson);
            writer.Close();

            DebugPlus.Log("Valrara configuration saved.");
        }
    }
}
