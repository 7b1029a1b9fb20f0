/*
 * Draws the lobby window as one of four exclusive modes, checked in order on each GUI pass: the
 * color picker, the network connection test, the host's save picker, and otherwise the main lobby
 * view. Each earlier mode returns before the later ones are drawn. Static fields hold each mode's
 * flag and state across frames, and buttons in the main view switch those flags on. The main view
 * lets the host pick a save from the valrara/save folder, start the game and open the connection
 * test, and it lists the players with their color, host mark and ping.
 */
using System.IO;
using System.Collections.Generic;

using UnityEngine;

using Valrara.Multiplayer.Data;

namespace Valrara.Multiplayer.UI.Fragment
{
	public static class _uiLobbyMenu
	{
		#region Space for "select a save"
		/// <summary>
		/// Scroll offsets live in static fields because this GUI code runs every frame and must
		/// keep the user's position between calls.
		/// </summary>
		private static Vector2 m_lobbyPlayerListScroll = Vector2.zero;

		/// <summary>
		/// The save picker replaces the main view only when this is true and the local peer is the
		/// server; m_saves holds the save file names it shows, without the folder prefix.
		/// </summary>
		public static bool m_hostSellectingSave = false;
		private static Vector2 m_hostSellectingSaveScroll = Vector2.zero;
		public static List<string> m_saves = new List<string>();
		#endregion

		/// <summary>
		/// Waiting before changes on demmand
		/// </summary>
		public static bool m_isStartingTheGame = false;

		/// <summary>
		/// Working color components edited by the picker's sliders, each in 0..1. They start white
		/// and keep their last slider values after Cancel, so reopening the picker shows those
		/// values.
		/// </summary>
		internal static float m_colorR = Color.white.r;
		internal static float m_colorG = Color.white.g;
		internal static float m_colorB = Color.white.b;
		public static bool m_isChangingColor = false;

		#region Connection Test

		/// <summary>
		/// Connection test state, polled once per GUI pass while the test view is open and reset by
		/// Restart when the view is left.
		/// </summary>
		private static string testStatus = "Testing network connection capabilities.";
		private static string testMessage = "Test in progress";
		private static string shouldEnableNatMessage = "";
		private static bool doneTesting = false;
		private static bool probingPublicIP = false;
		/// <summary>
		/// Read only inside the blocked-port message; Restart reloads it from the main menu's host
		/// port.
		/// </summary>
		private static int serverPort = 9999;
		private static ConnectionTesterStatus connectionTestResult = ConnectionTesterStatus.Undetermined;
		private static bool useNat = false;
		/// <summary>
		/// Deadline in Time.time seconds for the NAT punchthrough probe on a blocked public IP.
		/// </summary>
		private static float timer = 0;

		public static bool m_testConnection = false;
		/// <summary>
		/// Returns each test field to its starting value, so reopening the test view runs the whole
		/// test again from the beginning.
		/// </summary>
		private static void Restart()
		{
			testStatus = "Testing network connection capabilities.";
			testMessage = "Test in progress";
			shouldEnableNatMessage = "";
			doneTesting = false;
			probingPublicIP = false;
			serverPort = _uiMainMenu.m_hostText;
			connectionTestResult = ConnectionTesterStatus.Undetermined;
			useNat = false;
			timer = 0;
		}

		#region Test Connection
		/// <summary>
		/// Polls Network.TestConnection once and maps its status to a message. doneTesting becomes
		/// true only for final outcomes, so Undetermined, PublicIPNoServerStarted and unlisted
		/// statuses leave polling running on the next pass.
		/// </summary>
		private static void TestConnection()
		{
			// Start/Poll the connection test, report the results in a label and
			// react to the results accordingly
			connectionTestResult = Network.TestConnection();
			switch (connectionTestResult)
			{
				case ConnectionTesterStatus.Error:
					testMessage = "Problem determining NAT capabilities";
					doneTesting = true;
					break;

				case ConnectionTesterStatus.Undetermined:
					testMessage = "Undetermined NAT capabilities";
					doneTesting = false;
					break;

				case ConnectionTesterStatus.PublicIPIsConnectable:
					testMessage = "Directly connectable public IP address.";
					useNat = false;
					doneTesting = true;
					break;

				// This case is a bit special as we now need to check if we can
				// circumvent the blocking by using NAT punchthrough
				case ConnectionTesterStatus.PublicIPPortBlocked:
					testMessage = "Non-connectable public IP address (port " +
						serverPort + " blocked), running a server is impossible.";
					useNat = false;
					// If no NAT punchthrough test has been performed on this public
					// IP, force a test
					if (!probingPublicIP)
					{
						// On the first blocked result a NAT test is started with ten seconds
						// allowed; for example, at Time.time 42 the deadline becomes 52.
						connectionTestResult = Network.TestConnectionNAT();
						probingPublicIP = true;
						testStatus = "Testing if blocked public IP can be circumvented";
						timer = Time.time + 10;
					}
					// NAT punchthrough test was performed but we still get blocked
					else if (Time.time > timer)
					{
						// Still blocked after the deadline: probing stops, NAT is reported as
						// needed and the test ends.
						probingPublicIP = false;        // reset
						useNat = true;
						doneTesting = true;
					}
					break;

				// doneTesting is not set here, so the view keeps polling and this message stays
				// until the status changes.
				case ConnectionTesterStatus.PublicIPNoServerStarted:
					testMessage = "Public IP address but server not initialized, " +
						"it must be started to check server accessibility. Restart " +
						"connection test when ready.";
					break;

				case ConnectionTesterStatus.LimitedNATPunchthroughPortRestricted:
					testMessage = "Limited NAT punchthrough capabilities. Cannot " +
						"connect to all types of NAT servers. Running a server " +
						"is ill advised as not everyone can connect.";
					useNat = true;
					doneTesting = true;
					break;

				case ConnectionTesterStatus.LimitedNATPunchthroughSymmetric:
					testMessage = "Limited NAT punchthrough capabilities. Cannot " +
						"connect to all types of NAT servers. Running a server " +
						"is ill advised as not everyone can connect.";
					useNat = true;
					doneTesting = true;
					break;

				case ConnectionTesterStatus.NATpunchthroughAddressRestrictedCone:
				case ConnectionTesterStatus.NATpunchthroughFullCone:
					testMessage = "NAT punchthrough capable. Can connect to all " +
						"servers and receive connections from all clients. Enabling " +
						"NAT punchthrough functionality.";
					useNat = true;
					doneTesting = true;
					break;

				// Unlisted statuses also leave doneTesting unchanged, so polling continues.
				default:
					testMessage = "Error in test routine, got " + connectionTestResult;
					break;
			}
		}
		#endregion

		#endregion

		public static void DoGUI(int _value)
		{
			if(m_isChangingColor)
			{
				// Each component is labelled with two decimals, for example 0.5 as 0.50.
				GUILayout.Label("R: " + string.Format("{0:0.00}", m_colorR));
				m_colorR = GUILayout.HorizontalSlider(m_colorR, 0f, 1f);
				GUILayout.Label("G: " + string.Format("{0:0.00}", m_colorG));
				m_colorG = GUILayout.HorizontalSlider(m_colorG, 0f, 1f);
				GUILayout.Label("B: " + string.Format("{0:0.00}", m_colorB));
				m_colorB = GUILayout.HorizontalSlider(m_colorB, 0f, 1f);

				GUILayout.Space(10);

				// The preview tints and enlarges a box through the shared GUI color and skin, then
				// restores them (font size 0 means the font's default), so widgets drawn later
				// look normal.
				GUI.color = new Color(m_colorR, m_colorG, m_colorB);
				GUI.skin.box.fontSize = 30;
				GUI.skin.box.fontStyle = FontStyle.Bold;
				GUILayout.Box("Your color", GUILayout.Height(80));
				GUI.skin.box.fontSize = 0;
				GUI.skin.box.fontStyle = FontStyle.Normal;
				GUI.color = Color.white;

				GUILayout.FlexibleSpace();
				GUILayout.Box(string.Empty, GUILayout.Height(10));

				GUILayout.BeginHorizontal();
				if (GUILayout.Button("Accept", GUILayout.Height(30)))
				{
					SoundManager.Singleton.PlaySound("UIClick");
					m_isChangingColor = false;
					// Sends the chosen color to every peer, itself included, tagged with this
					// player's id, and stores it in the configuration in use.
					ValraraMaestro.m_maestro.m_networkView.RPC("RpcUpdateMyColor", RPCMode.All, Network.player, m_colorR, m_colorG, m_colorB);
					ValraraConfiguration.m_used.m_myColor = new Color(m_colorR, m_colorG, m_colorB);
				}

				// Cancel only closes the picker; the slider values are left as they are.
				if (GUILayout.Button("Cancel", GUILayout.Height(30)))
				{
					SoundManager.Singleton.PlaySound("UIClick");
					m_isChangingColor = false;
				}

				GUILayout.EndHorizontal();

				return;
			}

			if(m_testConnection)
			{
				// Until the test is done it is polled once per pass; after that, the NAT advice
				// and final status come from useNat.
				if (!doneTesting)
					TestConnection();
				else
				{
					if (useNat)
						shouldEnableNatMessage = "When starting a server the NAT feature should be enabled!";
					else
						shouldEnableNatMessage = "NAT not needed.";

					testStatus = "Done testing!";
				}
					
				GUILayout.Label("Current Status: \n" + testStatus);
				GUILayout.Label("Test result : \n" + testMessage);
				GUILayout.Label("NAT Status: \n" + shouldEnableNatMessage);

				GUILayout.FlexibleSpace();
				if (GUILayout.Button("Back", GUILayout.Height(30)))
				{
					SoundManager.Singleton.PlaySound("UIClick");
					// Leaving the view resets the test so the next visit starts over.
					m_testConnection = false;
					Restart();
				}

				return;
			}

			// The picker is host only; on a client the flag has no effect and drawing falls
			// through to the main view.
			if (Network.isServer && m_hostSellectingSave)
			{
				GUILayout.BeginHorizontal();
				if (GUILayout.Button("Back", GUILayout.Height(30)))
				{
					SoundManager.Singleton.PlaySound("UIClick");
					m_hostSellectingSave = false;
				}

				if (GUILayout.Button("New", GUILayout.Height(30), GUILayout.Width(200)))
				{
					SoundManager.Singleton.PlaySound("UIClick");
					m_hostSellectingSave = false;

					// With no save chosen, New only closes the picker. The horizontal group is
					// ended before returning so the layout groups stay balanced.
					if (string.IsNullOrEmpty(ValraraMaestro.m_receivedMapName))
					{
						GUILayout.EndHorizontal();
						return;
					}

					// Otherwise every peer is told to drop the chosen save and use a new map.
					ValraraSaveMaestro._valraraSaveMaestro.m_networkView.RPC("RpcDoNewMap", RPCMode.All);
				}
				GUILayout.EndHorizontal();

				m_hostSellectingSaveScroll = GUILayout.BeginScrollView(m_hostSellectingSaveScroll);
				for (int i = 0; i < m_saves.Count; i++)
				{
					GUILayout.BeginHorizontal();

					GUILayout.Label(m_saves[i], GUILayout.Height(30));

					// The save already chosen is marked (Loaded). Choosing it again closes the
					// open groups and returns, leaving the picker open.
					if(GUILayout.Button("Select" + (ValraraMaestro.m_receivedMapName == m_saves[i] ? " (Loaded)" : string.Empty), GUILayout.Height(30), GUILayout.Width(100)))
					{
						SoundManager.Singleton.PlaySound("UIClick");
						if (ValraraMaestro.m_receivedMapName == m_saves[i])
						{
							GUILayout.EndHorizontal();
							GUILayout.EndScrollView();
							return;
						}

						// A save is broadcast to all peers as the chosen one, and the picker
						// closed, only if its file still exists on disk.
						if (new FileInfo("valrara/save/" + m_saves[i]).Exists)
						{
							ValraraMaestro.m_maestro.m_networkView.RPC("RpcSendMapName", RPCMode.All, m_saves[i]);

							m_hostSellectingSave = false;
						}else
						{
							DebugPlus.LogError("Save valrara/save" + m_saves[i]);
						}
					}

					if(GUILayout.Button("Delete", GUILayout.Height(30), GUILayout.Width(100)))
					{
						SoundManager.Singleton.PlaySound("UIClick");
						// Deleting the chosen save first switches every peer to a new map.
						if (ValraraMaestro.m_receivedMapName == m_saves[i])
						{
							ValraraSaveMaestro._valraraSaveMaestro.m_networkView.RPC("RpcDoNewMap", RPCMode.All);
						}

						File.Delete("valrara/save/" + m_saves[i]);
						// The list is then rebuilt from the folder, keeping names that end in
						// .demps with the folder prefix cut; for example, valrara/save/a.demps
						// becomes a.demps.
						m_saves.Clear();
						string[] _files = Directory.GetFiles("valrara/save/");
						for (int i2 = 0; i2 < _files.Length; i2++)
						{
							if (_files[i2].EndsWith(".demps"))
							{
								m_saves.Add(_files[i2].Remove(0, "valrara/save/".Length));
							}
						}
					}

					GUILayout.EndHorizontal();
				}
				GUILayout.EndScrollView();

				return;
			}

			GUILayout.BeginHorizontal();
			if (Network.isServer)
			{
				// Host rows give fixed widths to their left-hand widgets because host-only
				// controls share the row; on a client one widget fills the row.
				GUILayout.Box("You are host using port " + _uiMainMenu.m_hostText + ".", GUILayout.Height(30), GUILayout.Width(300));
				GUILayout.Space(5);
			}

			if(GUILayout.Button("Change color", GUILayout.Height(30), GUILayout.ExpandWidth(true)))
			{
				m_isChangingColor = true;
			}			
			GUILayout.EndHorizontal();

			GUILayout.BeginHorizontal();
			if (string.IsNullOrEmpty(ValraraMaestro.m_receivedMapName))
			{
				if (Network.isServer)
					GUILayout.Box("Save to load is not selected.", GUILayout.Height(30), GUILayout.Width(300));
				else
					GUILayout.Box("Save to load is not selected.", GUILayout.Height(30));
			}else
			{
				if (Network.isServer)
					GUILayout.Box("Save: " + ValraraMaestro.m_receivedMapName, GUILayout.Height(30), GUILayout.Width(300));
				else
					GUILayout.Box("Save: " + ValraraMaestro.m_receivedMapName, GUILayout.Height(30));
			}

			// Save selection is offered only to the host and only while m_isStartingTheGame is
			// false. Pressing it fills m_saves from the folder in the same way as after a delete.
			if (Network.isServer && !m_isStartingTheGame)
			{
				if(GUILayout.Button("Select save", GUILayout.Height(30), GUILayout.ExpandWidth(true)))
				{
					m_hostSellectingSave = true;

					m_saves.Clear();
					string[] _files = Directory.GetFiles("valrara/save/");
					for (int i = 0; i < _files.Length; i++)
					{
						if (_files[i].EndsWith(".demps"))
						{
							m_saves.Add(_files[i].Remove(0, "valrara/save/".Length));
						}
					}
				}
			}
			GUILayout.EndHorizontal();

			GUILayout.BeginHorizontal();
			if (Network.isServer)
			{
				if (GUILayout.Button("Disconnect", GUILayout.Height(30), GUILayout.Width(148)))
				{
					SoundManager.Singleton.PlaySound("UIClick");
					ValraraMaestro.CloseConnection();
				}
			}else if (GUILayout.Button("Disconnect", GUILayout.Height(30)))
			{
				SoundManager.Singleton.PlaySound("UIClick");
				ValraraMaestro.CloseConnection();
			}

			if (Network.isServer)
			{
				// Start game is drawn as a plain box, not a button, while a start is pending or
				// the game is running.
				if (m_isStartingTheGame)
					GUILayout.Box("Start game", GUILayout.Height(30), GUILayout.Width(148));
				else
				{
					if (ValraraMaestro.m_gameStarted || ValraraMaestro.m_startingTheGame)
						GUILayout.Box("Start game", GUILayout.Height(30), GUILayout.Width(148));
					else if (GUILayout.Button("Start game", GUILayout.Height(30), GUILayout.Width(148)))
					{
						SoundManager.Singleton.PlaySound("UIClick");
						if (ValraraMaestro.m_startingTheGame)
							return;
						// Marks the start so the button turns into a box on the next pass, and
						// caps connections at the current count so no new player can join.
						ValraraMaestro.m_startingTheGame = true;
						Network.maxConnections = Network.connections.Length;

						if (!string.IsNullOrEmpty(ValraraMaestro.m_receivedMapName))
						{
							// A chosen save is loaded first. If loading yields null, the host sees
							// a local error and the start flag is cleared so the host can try
							// again.
							ValraraGameSave _load_data = ValraraSaveMaestro._valraraSaveMaestro.LoadValraraGameSaveData(ValraraMaestro.m_receivedMapName);
							if (_load_data == null)
							{
								UI.ValraraChatWindow.SendInbuildMessage(true, "Internal save error.");
								ValraraMaestro.m_startingTheGame = false;
							}else
							{
								ValraraMaestro.m_targetSaveToLoad = _load_data;

								// When other peers are connected, a coroutine sends them the save
								// data; with none connected, the game starts at once.
								if (Network.connections.Length != 0)
									ValraraSaveMaestro._valraraSaveMaestro.StartCoroutine(ValraraSaveMaestro._valraraSaveMaestro.SendMapDataToAllPlayers(_load_data));
								else
									ValraraMaestro.m_maestro.m_networkView.RPC("RpcStartGame", RPCMode.All);
							}
						}else
							ValraraMaestro.m_maestro.m_networkView.RPC("RpcStartGame", RPCMode.All);
					}

					// Only opens the test view; the test itself begins on the next pass through
					// DoGUI.
					if(GUILayout.Button("Test server connection.", GUILayout.Height(30)))
					{
						m_testConnection = true;
					}
				}
			}
				
			GUILayout.EndHorizontal();

			GUILayout.Space(6);
			GUILayout.Box("Players in lobby: ");
			GUILayout.Space(5);

			m_lobbyPlayerListScroll = GUILayout.BeginScrollView(m_lobbyPlayerListScroll);

			for (int i = 0; i < ValraraMaestro.m_players.Count; i++)
			{
				// Each player line shows map transfer progress such as [ 3 of 10 ] while the map
				// is being sent, and a host mark. Other players also show their average ping, for
				// example 45 ms, while the player's own entry, matched by guid, shows [You]
				// instead.
				string _isSending = ValraraMaestro.m_players[i].m_mapIsSending ? "[ " + ValraraMaestro.m_players[i].m_mapProgress + " of " + ValraraMaestro.m_players[i].m_mapMaxProgress + " ]" : string.Empty;
				string _isHost = ValraraMaestro.m_players[i].m_isHost ? " [Host] " : " ";
				string _isMyPlayer = Network.player.guid == ValraraMaestro.m_players[i].ID ? "[You] " : " ";
				string _isMyPlayerPing = _isMyPlayer != "[You] " ? Network.GetAveragePing(ValraraMaestro.m_players[i].m_networkPlayer) + " ms" : string.Empty;

				// Each line is tinted with that player's color, and the color is reset afterwards
				// for later widgets.
				GUI.color = ValraraMaestro.m_players[i].m_color;
				GUILayout.Box(_isSending + " " + ValraraMaestro.m_players[i].m_nickName + " " + _isHost + _isMyPlayer + _isMyPlayerPing);
				GUI.color = Color.white;
			}

			GUILayout.EndScrollView();
		}
	}
}
