/*
 * Runs the multiplayer chat: a list of messages, a collapsible window at the bottom left that
 * draws them, and a text field driven by the Enter and Escape keys. Typed lines are sent by RPC to
 * all peers, and each peer's SendChatPacket turns a packet into a local entry through the
 * WriteChatMessage overloads, which fill in defaults for sender, color, style and type. The host
 * can also broadcast notices and run slash commands, while local-only notices skip the network.
 * The static helpers use the instance stored by Awake, so that component must exist before they
 * are called.
 */
using System.Collections.Generic;
using UnityEngine;

using Valrara.Multiplayer.Data;
using Valrara.Multiplayer.Player;

namespace Valrara.Multiplayer.UI
{
	public class ValraraChatWindow : MonoBehaviour
	{
		/// <summary>
		/// NOT marks a player message with a sender, SYSTEM a notice colored by its error code, and
		/// NORMAL a host notice drawn as plain text without a sender.
		/// </summary>
		public enum HostMessageType { NOT, NORMAL, SYSTEM }

		public static ValraraChatWindow m_chatWindow { get; private set; }
		public NetworkView m_networkView { get; private set; }

		private void Awake()
		{
			m_chatWindow = this;
			m_networkView = GetComponent<NetworkView>();

			DebugPlus.Log("ValraraChatWindow Ready!");
		}

		public List<ChatItem> m_items = new List<ChatItem>();

		public void ClearChat()
		{
			m_items.Clear();
		}

		/// <summary>
		/// Server only. The error flag travels as 1 or 0; receivers color SYSTEM notices red for 1
		/// and green for 0, and NORMAL ones gray.
		/// </summary>
		public static void SendHostMessage(HostMessageType m_type, bool error, string message)
		{
			if (!Network.isServer)
				return;

			m_chatWindow.m_networkView.RPC("SendChatPacket", RPCMode.All, Network.player, (int)m_type, System.Convert.ToInt32(error), message);
		}

		/// <summary>
		/// Adds a SYSTEM notice to this peer's chat only, red for errors and green otherwise, with
		/// no RPC.
		/// </summary>
		public static void SendInbuildMessage(bool error, string message)
		{
			m_chatWindow.WriteChatMessage("SYSTEM", message, error ? Color.red : Color.green, FontStyle.Italic, HostMessageType.SYSTEM);
		}

		/// <summary>
		/// Runs on every peer for each broadcast. The sender id selects the nickname, and a sender
		/// missing from the player list gets a placeholder name.
		/// </summary>
		[RPC]
		private void SendChatPacket(NetworkPlayer m_networkPlayer, int _hostMessage, int _messageType, string _message)
		{
			HostMessageType _message_host_type = (HostMessageType)_hostMessage;

			switch(_message_host_type)
			{
				case HostMessageType.NOT:

					string _sender = string.Empty;
					RealPlayer _m_player = ValraraMaestro.GetPlayer(m_networkPlayer);
					if (_m_player == null)
						_sender = "ERROR.DATA.NICKNAME";
					else
						_sender = _m_player.m_nickName;

					// The entry is flagged as the local player's own when the sender is this peer.
					WriteChatMessage(_sender, _message, Color.white, FontStyle.Normal, HostMessageType.NOT, (Network.player == m_networkPlayer));
					break;

				case HostMessageType.SYSTEM:

					Color _messageColor = Color.white;
					// Codes other than 0 and 1 leave the notice white.
					if (_messageType == 0)
						_messageColor = Color.green;
					else if (_messageType == 1)
						_messageColor = Color.red;

					WriteChatMessage("SYSTEM", _message, _messageColor, FontStyle.Bold, _message_host_type);
					break;

				default:

					// NORMAL and any other value end up here as gray italic entries.
					WriteChatMessage("SYSTEM", _message, Color.gray, FontStyle.Italic, _message_host_type);
					break;
			}

		}

		/// <summary>
		/// The shorter overloads pass defaults down the chain: SYSTEM as sender, white or gray,
		/// normal style, type NOT, and not the local player's own.
		/// </summary>
		public void WriteChatMessage(string text) { WriteChatMessage("SYSTEM", text, Color.gray); }
		public void WriteChatMessage(string sender, string text) { WriteChatMessage(sender, text, Color.white); }
		public void WriteChatMessage(string sender, string text, Color color) { WriteChatMessage(sender, text, color, FontStyle.Normal); }
		public void WriteChatMessage(string sender, string text, Color color, FontStyle style) { WriteChatMessage(sender, text, color, style, HostMessageType.NOT); }
		public void WriteChatMessage(string sender, string text, Color color, FontStyle style, HostMessageType m_type) { WriteChatMessage(sender, text, color, style, m_type, false); }

		public void WriteChatMessage(string sender, string text, Color color, FontStyle m_fontStyle, HostMessageType m_type, bool my)
		{
			ChatItem newItem = new ChatItem() { sender = sender, value = text, color = color, m_fontStyle = m_fontStyle, m_type = m_type, myMessage = my };
			m_items.Add(newItem);

			// Adding a large offset pushes the scroll position past the end, so the view shows the
			// newest entry on the next draw.
			m_chatScroll += new Vector2(10000, 10000);
		}

		public static bool m_isChatDisplaying = true;
		private Vector2 m_chatScroll = Vector3.zero;
		private string m_chatTextInput = string.Empty;

		private void OnGUI()
		{
			// Nothing is drawn unless this peer is a client or server, and nothing while the free
			// camera is on.
			if (!(Network.isClient || Network.isServer))
				return;

			// If user is in free camera don't show chat.
			if (ValraraFreeCamera.m_doFreeCamera)
				return;

			int _w = 350;
			int _h = 220;

			if(m_isChatDisplaying)
			{
				// When expanded, a 20-pixel tab on the left collapses the chat, and the window
				// sits beside it 20 pixels above the bottom edge.
				if(GUI.Button(new Rect(0, Screen.height - (_h + 20), 20, _h), "<"))
					m_isChatDisplaying = false;

				GUI.Window(50, new Rect(20, Screen.height - (_h + 20), _w, _h), ChatGUIWindow, "//Chat as " + UI.Fragment._uiMainMenu.m_playerNickname);
				
				// Keys are handled after the window is drawn: Enter in the focused field sends,
				// Escape clears and unfocuses, and Enter anywhere else focuses the field.
				if(Event.current.isKey && GUI.GetNameOfFocusedControl() == "ChatTextField")
				{					
					if (Event.current.keyCode == KeyCode.Return) // SEND CHAT
					{
						_doChat();
						return;
					}
					else if (Event.current.keyCode == KeyCode.Escape) // DEFOCUS AND CLEAR CHAT
					{
						GUI.FocusControl(string.Empty);
						m_chatTextInput = string.Empty;
						return;
					}
				}else if(Event.current.isKey && GUI.GetNameOfFocusedControl() != "ChatTextField")
				{
					if(Event.current.keyCode == KeyCode.Return)
					{
						GUI.FocusControl("ChatTextField");
						return;
					}
				}
			}else
			{
				// When collapsed, only a tab a third of the height is left, 73 pixels for 220 by
				// integer division.
				if (GUI.Button(new Rect(0, Screen.height - (_h / 3 + 20), 20, _h / 3), ">"))
					m_isChatDisplaying = true;
			}

		}

		private void ChatGUIWindow(int _id)
		{
			GUI.contentColor = Color.white;
			m_chatScroll = GUILayout.BeginScrollView(m_chatScroll);
			
			for (int i = 0; i < m_items.Count; i++)
			{
				GUI.contentColor = m_items[i].color;
				GUI.skin.label.fontStyle = m_items[i].m_fontStyle;

				// NORMAL entries show only their text; the others show the sender in brackets.
				if (m_items[i].m_type == HostMessageType.NORMAL)
					GUILayout.Label(m_items[i].value, GUILayout.ExpandWidth(false), GUILayout.ExpandHeight(false));
				else
				{
					string _s = m_items[i].myMessage ? "(You) " : string.Empty;
					// Only the newest entry keeps the (You) prefix; earlier ones drop it.
					if (i < m_items.Count - 1)
						_s = string.Empty;
					GUILayout.Label(_s + "[" + m_items[i].sender + "]: " + m_items[i].value, GUILayout.ExpandWidth(false), GUILayout.ExpandHeight(false));
				}
			}

			// Color and label style are reset because later widgets share them.
			GUI.contentColor = Color.white;
			GUI.skin.label.fontStyle = FontStyle.Normal;
			GUILayout.EndScrollView();

			GUILayout.BeginHorizontal();
			// The name applies to the next text field, so focus can be tested and set by name.
			GUI.SetNextControlName("ChatTextField");

			if(GUI.GetNameOfFocusedControl() == "ChatTextField")
			{
				m_chatTextInput = GUILayout.TextField(m_chatTextInput);
				if (GUILayout.Button("Send", GUILayout.Width(50)))
					_doChat();
			}
			else
				GUILayout.TextField("Press 'Enter' to chat.");

			GUILayout.EndHorizontal();
		}

		/// <summary>
		/// Empty input is ignored. On the host a leading slash runs a local command instead of a
		/// broadcast, and the field is cleared in both cases.
		/// </summary>
		private void _doChat()
		{
			if (m_chatTextInput.Length == 0)
				return;

			if (Network.isServer && m_chatTextInput.StartsWith("/"))
			{
				_doCommand(m_chatTextInput);
				m_chatTextInput = string.Empty;
				return;
			}

			m_networkView.RPC("SendChatPacket", RPCMode.All, Network.player, (int)HostMessageType.NOT, 0, m_chatTextInput);
			m_chatTextInput = string.Empty;
		}

		private void _doCommand(string _string)
		{
			// Handles /give <item> [amount]. The item must parse and lie in 0..31, and a missing
			// or non-numeric amount becomes 1; for example, /give 5 3 adds three of item 5 and
			// /give 5 x adds one. Other commands do nothing.
			string[] _strings_array = _string.Split(' ');
			int _i_value = -1;

			if(_strings_array[0] == "/give")
			{
				if(_strings_array.Length < 2)
				{
					WriteChatMessage("SYSTEM", "This command needs one more argument.", Color.red, FontStyle.Italic);
					return;
				}

				if (!int.TryParse(_strings_array[1], out _i_value))
					_i_value = -1;

				if(_i_value >= 0 && _i_value <= 31)
				{
					int _amount = 1;
					if (_strings_array.Length > 2 && !int.TryParse(_strings_array[2], out _amount))
						_amount = 1;

					ItemIndex index = (ItemIndex)_i_value;

					ValraraMaestro.m_inventory.AddItem(index, _amount);
					// The gift is announced to all peers as a NORMAL notice.
					SendHostMessage(HostMessageType.NORMAL, false, string.Format("Host gives {0} {1} to his equipment.", _amount, index.ToString()));
				}else
					WriteChatMessage("SYSTEM", "Item not exist.", Color.red, FontStyle.Italic);
			}
		}

		/// <summary>
		/// One chat entry as drawn by ChatGUIWindow; myMessage marks the local player's own lines.
		/// </summary>
		public class ChatItem
		{
			public string value = string.Empty;
			public string sender = string.Empty;
			public Color color = Color.white;
			public HostMessageType m_type;
			public FontStyle m_fontStyle;
			public bool myMessage;
		}
	}
}
