/*
 * Draws a server browser with Unity's immediate-mode GUI: DoGUI runs on every GUI pass and lists
 * ValraraMaestro.m_hostData with sort buttons, a name filter and a connect button on each row.
 * IMGUI keeps no widgets between passes, so every choice lives in static fields: the filter, the
 * scroll position, the chosen host, and three flags that each open a centred overlay (warning
 * about an unreachable server, failed connection, password entry). Every connect path ends in
 * DoHostConnect, which calls Network.Connect and then either marks the maestro as connecting or
 * raises the failure overlay. Clear starts the first host-list refresh.
 */
using System.Linq;
using UnityEngine;

namespace Valrara.Multiplayer.UI.Fragment
{
    public static class _uiMainBrowser
    {
        /// <summary>
        /// This class only sets it, to false on Back; nothing here reads it.
        /// </summary>
        public static bool m_doBrowser = false;

        static bool first = false;
        /// <summary>
        /// The first call sets first, starts the maestro's RefreshHostData coroutine and returns
        /// true. Every later call only rewinds the list to the top and returns false. The first
        /// call leaves the scroll alone because its initializer already makes it zero.
        /// </summary>
        public static bool Clear()
        {
            if (!first)
            {
                first = true;
                ValraraMaestro.m_maestro.StartCoroutine(ValraraMaestro.m_maestro.RefreshHostData());
                return true;
            }

            m_scrollPosition = Vector2.zero;
            return false;
        }
        /// <summary>
        /// BeginScrollView returns the moved position, and storing it here is what lets the scroll
        /// survive from one pass to the next.
        /// </summary>
        static Vector2 m_scrollPosition = Vector2.zero;
        public static bool m_hideNotPingable = false;

        /// <summary>
        /// Set by DoHostConnect on failure, together with m_theFailedConnectionMessage. The
        /// overlay's OK button clears both.
        /// </summary>
        public static bool m_afterConnectionFailedMessage = false;
        public static string m_theFailedConnectionMessage = null;
        /// <summary>
        /// Set by a Connect* button. It opens the warning overlay and does not connect by itself.
        /// </summary>
        public static bool m_imTryingToConnectToUnconnectableServer = false;
        /// <summary>
        /// The host picked by a row button. Continue and the password window read it on later
        /// passes, and both Cancel buttons set it to null.
        /// </summary>
        public static HostData m_targetConnectionData = null;
        public static bool m_enterPasswordWindow = false;
        /// <summary>
        /// Passed to Network.Connect for protected hosts. It is cleared when the password window
        /// opens and on Cancel, but not on Connect, because DoHostConnect reads it at that point.
        /// </summary>
        public static string m_passwordText = string.Empty;
        /// <summary>
        /// Matched with string.Contains against gameName, which is case-sensitive: "Base" matches
        /// "My Base" but not "my base". An empty filter shows every row.
        /// </summary>
        public static string m_filter = string.Empty;

        public static void DoGUI(int _value)
        {
            // The header splits _width into a 225-wide filter field and a 225-wide Name button, so
            // each header column lines up with its 450-wide name column in the rows below.
            int _width = 450;
            int _playersWidth = 150;
            int _nat_width = 50;
            int _pass_width = 100;
            int _ping_width = 60;
            int _hostName_width = 150;
            int _version_width = 100;

            GUILayout.BeginHorizontal();
            int _height = 30;

            m_filter = GUILayout.TextField(m_filter, GUILayout.Height(_height), GUILayout.Width(_width / 2));

            if (GUILayout.Button("Name", GUILayout.Height(_height), GUILayout.Width(_width / 2)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");
                // Sorts the shared list in place, so the order lasts until another sort or until
                // the list is replaced. List.Sort is not stable, so hosts with equal names may
                // swap places.
                ValraraMaestro.m_hostData.Sort(delegate (ValraraMaestro.HostPingData i1, ValraraMaestro.HostPingData i2) {

                    return i1.m_data.gameName.CompareTo(i2.m_data.gameName);

                });
            }

            if (GUILayout.Button("Players", GUILayout.Height(_height), GUILayout.Width(_playersWidth)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");
                ValraraMaestro.m_hostData.Sort(delegate (ValraraMaestro.HostPingData i1, ValraraMaestro.HostPingData i2) {

                    // The arguments are swapped, so the order is descending: a host with 8 players
                    // comes before one with 3.
                    return i2.m_data.connectedPlayers.CompareTo(i1.m_data.connectedPlayers);

                });
            }

            if (GUILayout.Button("NAT", GUILayout.Height(_height), GUILayout.Width(_nat_width)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");

                ValraraMaestro.m_hostData.Sort(delegate (ValraraMaestro.HostPingData i1, ValraraMaestro.HostPingData i2) {
                    // bool.CompareTo puts false before true, so hosts without NAT come first. The
                    // Password button below orders hosts the same way.
                    return (i1.m_data.useNat.CompareTo(i2.m_data.useNat));
                });
            }
            if (GUILayout.Button("Password", GUILayout.Height(_height), GUILayout.Width(_pass_width)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");

                ValraraMaestro.m_hostData.Sort(delegate (ValraraMaestro.HostPingData i1, ValraraMaestro.HostPingData i2) {
                    return (i1.m_data.passwordProtected.CompareTo(i2.m_data.passwordProtected));
                });
            }
            if (GUILayout.Button("Ping", GUILayout.Height(_height), GUILayout.Width(_ping_width)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");

                ValraraMaestro.m_hostData.Sort(delegate (ValraraMaestro.HostPingData i1, ValraraMaestro.HostPingData i2) {
                    // Ascending by time, so the lowest ping is listed first.
                    return (i1.time.CompareTo(i2.time));
                });
            }

            if (GUILayout.Button("Host name", GUILayout.Height(_height), GUILayout.Width(_hostName_width)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");

                ValraraMaestro.m_hostData.Sort(delegate (ValraraMaestro.HostPingData i1, ValraraMaestro.HostPingData i2) {
                    return (i1.hostName.CompareTo(i2.hostName));
                });
            }
            if (GUILayout.Button("Version", GUILayout.Height(_height), GUILayout.Width(_version_width)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");

                ValraraMaestro.m_hostData.Sort(delegate (ValraraMaestro.HostPingData i1, ValraraMaestro.HostPingData i2) {
                    // Swapped arguments give a descending order, compared as text rather than as
                    // numbers. "v1.9" therefore sorts above "v1.10", because '9' is greater than
                    // '1'.
                    return (i2.gameVersion.CompareTo(i1.gameVersion));
                });
            }


            // Hides rows whose failedtoPing is set, and with them their Connect* buttons.
            m_hideNotPingable = GUILayout.Toggle(m_hideNotPingable, "Hide * connections.");

            GUILayout.EndHorizontal();

            m_scrollPosition = GUILayout.BeginScrollView(m_scrollPosition);
            // With no hosts, a centred box says whether a refresh is still running or the list is
            // empty.
            if (ValraraMaestro.m_hostData == null || ValraraMaestro.m_hostData.Count == 0)
            {
                GUILayout.FlexibleSpace();
                if (ValraraMaestro.m_isRefreshingHostData)
                {
                    GUILayout.Box("Refreshing servers list...", GUILayout.Height(36));
                }else
                GUILayout.Box("Sorry, but there is no servers online.", GUILayout.Height(36));
                GUILayout.FlexibleSpace();
            }else
            {
                int _h = 25;
                for (int i = 0; i < ValraraMaestro.m_hostData.Count; i++)
                {
                    // The filter and the hide toggle only skip drawing. The index still walks the
                    // whole list.
                    if (string.IsNullOrEmpty(m_filter) || ValraraMaestro.m_hostData[i].m_data.gameName.Contains(m_filter))
                    {
                        if (!(m_hideNotPingable && ValraraMaestro.m_hostData[i].failedtoPing))
                        {
                            ValraraMaestro.HostPingData _hp = ValraraMaestro.m_hostData[i];
                            HostData _hd = _hp.m_data;

                            GUILayout.BeginHorizontal();

                            GUILayout.Box(_hd.gameName, GUILayout.Height(_h), GUILayout.Width(_width));
                            GUILayout.Box(_hd.connectedPlayers + "/" + _hd.playerLimit, GUILayout.Height(_h), GUILayout.Width(_playersWidth));
                            GUILayout.Box(_hd.useNat ? "Yes" : "No", GUILayout.Height(_h), GUILayout.Width(_nat_width));
                            GUILayout.Box(_hd.passwordProtected ? "Yes" : "No", GUILayout.Height(_h), GUILayout.Width(_pass_width));
                            // Shows "..." until the ping result arrives.
                            GUILayout.Box(_hp.isPinged ? _hp.time + " ms" : "...", GUILayout.Height(_h), GUILayout.Width(_ping_width));
                            GUILayout.Box(_hp.hostName, GUILayout.Height(_h), GUILayout.Width(_hostName_width));
                            GUILayout.Box(_hp.gameVersion, GUILayout.Height(_h), GUILayout.Width(_version_width));
                            // A row has three states. A pinged host gets Connect. A host that
                            // failed its ping gets Connect*, which only raises the warning. A host
                            // still pinging gets a placeholder box and no button.
                            if (_hp.isPinged)
                            {
                                if (GUILayout.Button("Connect", GUILayout.Height(_h)))
                                {
                                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");
                                    // Stored before branching so the password window can use it on
                                    // later passes.
                                    m_targetConnectionData = _hd;
                                    if (!_hd.passwordProtected)
                                    {
                                        DoHostConnect(m_targetConnectionData);
                                    }else
                                    {
                                        m_enterPasswordWindow = true;
                                        m_passwordText = string.Empty;
                                    }
                                }
                            }else if (_hp.failedtoPing)
                            {
                                if (GUILayout.Button("Connect*", GUILayout.Height(_h)))
                                {
                                    m_imTryingToConnectToUnconnectableServer = true;
                                    m_targetConnectionData = _hd;
                                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");
                                }
                            }else
                            {
                                GUILayout.Box("Pinging...", GUILayout.Height(_h));
                            }

                            GUILayout.EndHorizontal();
                        }
                    }
                    
                }
            }
            GUILayout.EndScrollView();

            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            GUILayout.Box(string.Empty, GUILayout.Height(10));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();

            

            if (ValraraMaestro.m_isRefreshingHostData)
            {
                // This changes the shared skin, so the new alignment stays on every box drawn
                // after it, in this pass and in later ones.
                GUI.skin.box.alignment = TextAnchor.MiddleCenter;
                GUILayout.Box("Refreshing.", GUILayout.Width(100), GUILayout.Height(30));
            }else if (GUILayout.Button("Refresh", GUILayout.Width(100), GUILayout.Height(30)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");
                ValraraMaestro.m_maestro.StartCoroutine(ValraraMaestro.m_maestro.RefreshHostData());
            }

            GUILayout.FlexibleSpace();

            if (GUILayout.Button("Back", GUILayout.Width(100), GUILayout.Height(30)))
            {
                SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");
                // Only clears the flag. The other state, such as the filter and any open overlay,
                // is left as it is.
                m_doBrowser = false;
            }

            GUILayout.EndHorizontal();

            // The overlays are drawn after the main layout, so they paint over it: first a
            // 1260x700 backdrop, then a centred dialog. On a 1920x1080 screen the 400x200 rect
            // starts at (760, 440).
            if (m_imTryingToConnectToUnconnectableServer)
            {
                int w = 1260;
                int h = 700;
                int _height_2 = 30;

                GUI.Box(new Rect(Screen.width / 2 - w / 2, Screen.height / 2 - h / 2, w, h), string.Empty);
                w = 400;
                h = 200;
                Rect r = new Rect(Screen.width / 2 - w / 2, Screen.height / 2 - h / 2, w, h);
                GUI.Box(r, string.Empty);

                GUILayout.BeginArea(r);
                // Setting the font style on the shared skin keeps labels bold after this overlay
                // closes.
                GUI.skin.label.fontStyle = FontStyle.Bold;
                // The box height is 200 - 30 - 5 = 165, which leaves room for the 30-high button
                // row.
                GUILayout.Box("You are trying to connect to server who is probably unconnectable\n or have problems with it.\nIt's means that you probably will got 'failed to connect' message.", GUILayout.Height(h - _height_2 - 5));
                GUILayout.FlexibleSpace();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Continue", GUILayout.Height(_height_2)))
                {
                    m_imTryingToConnectToUnconnectableServer = false;
                    // Continue repeats the row's branching: a password-protected host opens the
                    // password window, any other host connects at once.
                    if (!m_targetConnectionData.passwordProtected)
                    {
                        DoHostConnect(m_targetConnectionData);
                    }
                    else
                    {
                        m_enterPasswordWindow = true;
                        m_passwordText = string.Empty;
                    }
                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");
                }
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Cancel", GUILayout.Height(_height_2)))
                {
                    m_imTryingToConnectToUnconnectableServer = false;
                    // Cancel drops the target so that a stale host cannot be reused, and closes a
                    // password window still open for it.
                    m_targetConnectionData = null;
                    m_enterPasswordWindow = false;
                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");
                }

                GUILayout.EndHorizontal();
                GUILayout.EndArea();
            }
            // The text comes from DoHostConnect, so it reads "Connection failed:" followed by
            // "Network connection error: " and the error's enum name.
            if (m_afterConnectionFailedMessage)
            {
                int w = 1260;
                int h = 700;
                int _height_2 = 30;

                GUI.Box(new Rect(Screen.width / 2 - w / 2, Screen.height / 2 - h / 2, w, h), string.Empty);
                w = 400;
                h = 200;
                Rect r = new Rect(Screen.width / 2 - w / 2, Screen.height / 2 - h / 2, w, h);
                GUI.Box(r, string.Empty);

                GUILayout.BeginArea(r);
                GUILayout.Box("Connection failed: \n" + m_theFailedConnectionMessage, GUILayout.Height(h - _height_2 - 5));
                GUILayout.FlexibleSpace();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("OK"))
                {
                    m_afterConnectionFailedMessage = false;
                    m_theFailedConnectionMessage = null;
                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");
                }
                GUILayout.EndHorizontal();
                GUILayout.EndArea();
            }
            // Drawn last, so it covers the other overlays if several flags are set. When Continue
            // is pressed for a protected host, this window appears on the same pass.
            if (m_enterPasswordWindow)
            {
                int w = 1260;
                int h = 700;

                GUI.Box(new Rect(Screen.width / 2 - w / 2, Screen.height / 2 - h / 2, w, h), string.Empty);
                w = 200;
                h = 100;
                Rect r = new Rect(Screen.width / 2 - w / 2, Screen.height / 2 - h / 2, w, h);
                GUI.Box(r, string.Empty);

                GUILayout.BeginArea(r);
                GUILayout.Label("Enter password:");
                m_passwordText = GUILayout.PasswordField(m_passwordText, '*');
                GUILayout.FlexibleSpace();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Connect"))
                {
                    m_enterPasswordWindow = false;
                    DoHostConnect(m_targetConnectionData);
                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");
                }
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Cancel"))
                {
                    m_enterPasswordWindow = false;
                    m_passwordText = string.Empty;
                    m_targetConnectionData = null;
                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");
                }

                GUILayout.EndHorizontal();
                GUILayout.EndArea();
            }
        }
        /// <summary>
        /// m_data must be non-null; the callers pass m_targetConnectionData, which a row button has
        /// set. Protected hosts use the overload that takes m_passwordText. NoError means only that
        /// Unity accepted the connect request, not that the connection is up. Any other result
        /// raises the failure overlay and clears the connecting flag.
        /// </summary>
        static void DoHostConnect(HostData m_data)
        {
            DebugPlus.Log("Im trying to connect by host data (ITTCUS: " + m_imTryingToConnectToUnconnectableServer + ")");
            NetworkConnectionError o = NetworkConnectionError.EmptyConnectTarget;
            if (m_data.passwordProtected)
            {
                o = Network.Connect(m_data, m_passwordText);
            }
            else {
                o = Network.Connect(m_data);
            }
            if(o == NetworkConnectionError.NoError)
            {
                ValraraMaestro.m_isConnectingToServer = true;
            }else
            {
                m_afterConnectionFailedMessage = true;
                m_theFailedConnectionMessage = "Network connection error: " + o.ToString();
                ValraraMaestro.m_isConnectingToServer = false;
            }
        }
    }
}
