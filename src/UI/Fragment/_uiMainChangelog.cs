/*
 * Shows a fixed, scrollable changelog. The static constructor builds a list of string arrays, one
 * array per update, with the heading at index 0 and the listed changes after it. DoGUI walks the
 * list in insertion order, so the update added first is drawn on top. It sets label font style and
 * size on the shared GUI skin and leaves them at normal and 15 when it returns.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valrara.Multiplayer.UI.Fragment
{
    public static class _uiMainChangelog
    {
        /// <summary>
        /// Each array needs at least one element, since DoGUI always reads index 0 as the heading.
        /// </summary>
        static List<string[]> m_news;

        static Vector2 m_scrollView;

        /// <summary>
        /// Runs once, before first use, so the list is built a single time rather than on every GUI
        /// pass.
        /// </summary>
        static _uiMainChangelog()
        {
            List<string[]> _news = new List<string[]>();

            _news.Add(new string[] { "Update 8 (v1.02c) (2017.01.22) (Before release)", "Updating valrara to Raft v1.05" });
            _news.Add(new string[] { "Update 7 (v1.02b) (2017.01.22) (Before release)", "Saving and loading game.",
                "Limit of player increased to 16.", "Improvement of sorting in server browser.",
                 "Movement/Animations state update improvements.",
                "Items received at the start, removed.",
                "Infinity planks bug fixed.",
                "Net bug fixed.",
                "Building fixed.",
                "Collapsing of buildings synchronized.",
                "Player now can change his color. (Test)",
                "Now you can hide chat window.",
                "Now the server will disconnect players who use the same nickname."});

            // A heading-only entry: its array has length 1, so no change list is drawn for it.
            _news.Add(new string[] { "Update 6 (v1.02a_dev) (2017.01.21) (Before release)" });
            _news.Add(new string[] { "Update 5 (v1.01b) (2017.01.19) (Before release)",
                "Server browser added - Allow easier connect to others, if you have directly connection issues, try this!",
                "Connection test - Now you can test your connection status. How anyone can connect with you and whether you should use NAT. To test, just click 'Test connection.' button on valrara main menu window.",
                "Network&&client error fixes."});
            _news.Add(new string[] { "Update 4 (v1.01) (2017.01.17) (Before release)",
                "Disconnect from server as client fixed.",
                "Net synchronization fixed.",
                 "Plank movment improved.",
                "Player Y position fixed." });
            _news.Add(new string[] { "Update 3 (2017.01.16) (Before release)",
                "Added more player movement animations.",
                "Deatch synchronized.",
                "Improved shark (Can destroy blocks).",
                "Block destroy synchronization."});
            _news.Add(new string[] { "Update 2 (2017.01.15) (Before release)",
                "Added player movement animations.",
                "Dropping items from inventory are now synchronized.",
                "Added free camera.",
                "Probably all things to collect, are synchronized."});
            _news.Add(new string[] { "Update 1 (2017.01.14) (Before release)",
                "Added hook synchronizations.",
                "Added building synchronizations.",
                "Added player model. (Temporarily without movement animations)",
                "Added synchronization of things drifting on water.",
                "Improved chat.",
                "Added chat commands. (Only host can use)"});
            _news.Add(new string[] { "Update 0 (2017.01.13) (Before release)",
                "Host&client connection.",
                "Added movment synchronizations.",
                "Added basic chat system." });

            m_news = _news;
            m_scrollView = Vector2.zero;
        }

        public static void DoGUI(int _id)
        {
            // The returned position has to be stored, or the view would jump back to the top on
            // every pass.
            m_scrollView = GUILayout.BeginScrollView(m_scrollView);
            for (int i = 0; i < m_news.Count; i++)
            {
                GUILayout.Box(string.Empty, GUILayout.Height(10));
                // These settings go on the shared skin, so the italic 18-point heading style is
                // switched back to normal 15 right after the heading label.
                GUI.skin.label.fontStyle = FontStyle.Italic;
                GUI.skin.label.fontSize = 18;
                GUILayout.Label(m_news[i][0], GUILayout.Height(75));
                GUI.skin.label.fontStyle = FontStyle.Normal;
                GUI.skin.label.fontSize = 15;

                // The change list is drawn only when the array holds more than the heading.
                if (m_news[i].Length > 1)
                {
                    GUILayout.Label("List of changes/new things.");
                    GUI.skin.label.fontStyle = FontStyle.Normal;
                    GUI.skin.label.fontSize = 15;
                    GUILayout.Space(5);
                    // Starts at 1 to skip the heading and draws each change with a bullet prefix.
                    for (int x = 1; x < m_news[i].Length; x++)
                    {
                        GUILayout.Label("●" + m_news[i][x]);
                    }
                    GUILayout.Space(10);
                }
            }

            GUILayout.EndScrollView();
        }
    }
}
