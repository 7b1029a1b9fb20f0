/*
 * Server-side record of a connection with an authorization flag and nickname, plus a static check
 * that reports whether a text contains any entry of the word list.
 */
using UnityEngine;

namespace Valrara.Multiplayer.Data
{
    public class ServerValraraPlayer
    {
        public NetworkPlayer m_networkPlayer;
        public bool authoryzed = false;
        public string m_nickName = string.Empty;


public static readonly string[] banned = {
            "Fuck",
            "Suck",
            "Cock",
            "Coock",
            "Porno",
            "Vodka",
            "Jebać",
            "Kurwa",
            "Zjeb",
            "JD",
            "Wpierdol",
            "Spierdolony",
            "Pojebany",
            "Szmata"
        };

        /// <summary>
        /// Case-insensitive substring test: both sides are lowercased, so an entry inside a longer
        /// word also matches, and a null text throws.
        /// </summary>
        public static bool HaveBaned(string text)
        {
            for(int I = 0; I < banned.Length; I++)
            {
                if (text.ToLower().Contains(banned[I].ToLower()))
                    return true;
            }

            return false;
        }

        internal ServerValraraPlayer(NetworkPlayer networkPlayer)
        {
            m_networkPlayer = networkPlayer;
        }
    }
}
