/*
 * Draws the connecting screen: a box naming the target server, taken from the browser's chosen
 * entry when the browser is active and from the main menu's connect text otherwise, plus a Cancel
 * button that resets the connecting state and disconnects.
 */
using UnityEngine;

namespace Valrara.Multiplayer.UI.Fragment
{
	public static class _uiLobbyConnecting
	{
		public static void DoGUI(int _id)
		{			
			if(_uiMainBrowser.m_doBrowser)
			{
				if(_uiMainBrowser.m_targetConnectionData != null)
					GUILayout.Box("Connecting to server: " + _uiMainBrowser.m_targetConnectionData.gameName, GUILayout.Height(45));
				else
					GUILayout.Box("Connecting...", GUILayout.Height(45));
			}else
				GUILayout.Box("Connecting to server: " + _uiMainMenu.m_connectText, GUILayout.Height(45));


			GUILayout.FlexibleSpace();
			if (GUILayout.Button("Cancel", GUILayout.Height(35)))
			{
				_uiMainMenu._connectingInfoToDefault();
				SoundManager.Singleton.PlaySound("UIClick");
				Network.Disconnect();
			}
		}
	}
}
