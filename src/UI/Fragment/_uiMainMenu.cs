/*
 * Static IMGUI main menu for hosting, joining and testing a multiplayer session. DoGUI must run on
 * every GUI pass; the boolean window flags decide which screen it draws, and each button only
 * flips a flag, so the new screen appears on the next pass. The nickname, address and port are
 * properties that read and write ValraraConfiguration.m_used directly. Hosting calls
 * Network.InitializeServer and then MasterServer.RegisterHost. Connecting parses "host:port" and
 * calls Network.Connect. The connection test polls Network.TestConnection on each pass until
 * doneTesting is set, and keeps its results in private static fields.
 */
using Valrara.Multiplayer.Data;
using System;

using UnityEngine;

namespace Valrara.Multiplayer.UI.Fragment
{
    public static class _uiMainMenu
    {
        /// <summary>
        /// While true, DoGUI skips the main and connect-type screens and draws only _hostWindow.
        /// "Back" in that window clears it.
        /// </summary>
        public static bool m_hostWinow = false;
        public static bool m_connectTypeWindow = false;
        public static bool m_connectWindow = false;
        /// <summary>
        /// Set once at static initialisation: NAT starts enabled when the machine has no public
        /// address. The host window's toggle can change it afterwards.
        /// </summary>
        public static bool m_useHostNat = !Network.HavePublicAddress();

        /// <summary>
        /// These three properties hold no state of their own. They read and write
        /// ValraraConfiguration.m_used, so whatever is typed here goes straight into the active
        /// configuration.
        /// </summary>
        public static string m_playerNickname { get { return ValraraConfiguration.m_used.m_nickName; } set { ValraraConfiguration.m_used.m_nickName = value; } }
        public static string m_connectText { get { return ValraraConfiguration.m_used.m_connectText; } set { ValraraConfiguration.m_used.m_connectText = value; } }
        public static int m_hostText { get { return ValraraConfiguration.m_used.m_hostText; } set { ValraraConfiguration.m_used.m_hostText = value; } }

        /// <summary>
        /// These are shown in a box at the top of the connect or host window when not empty.
        /// _restartToStandardState clears both before either window opens, so an old error does not
        /// carry over.
        /// </summary>
        public static string m_connectHelpText = string.Empty;
        public static string m_hostHelpText = string.Empty;

        /// <summary>
        /// m_wrongNickname caches the last IsWrongNickname result. m_enterNickname is set when Host
        /// or Connect is pressed with an empty nickname. When both are true, only the "Enter the
        /// nickname." message is drawn.
        /// </summary>
        public static bool m_wrongNickname = false;
        public static bool m_enterNickname = false;

        /// <summary>
        /// Rejects a null or empty nickname, one containing ';' and one longer than 20 characters;
        /// for example a 20-character name passes and a 21-character one fails. The result is also
        /// stored in m_wrongNickname, so the warning stays on screen until the next check.
        /// </summary>
        public static bool IsWrongNickname()
        {
            if (string.IsNullOrEmpty(m_playerNickname))
                m_wrongNickname = true;
            else if (m_playerNickname.Contains(";"))
                m_wrongNickname = true;
            else if (m_playerNickname.Length > 20)
                m_wrongNickname = true;
            else
                m_wrongNickname = false;
            return m_wrongNickname;
        }

        /// <summary>
        /// Resets the connect screen's error text and ValraraMaestro's connecting flag.
        /// _connectWindow calls it just before setting that flag back to true.
        /// </summary>
        internal static void _connectingInfoToDefault()
        {
            m_connectHelpText = string.Empty;
            ValraraMaestro.m_isConnectingToServer = false;
        }
        /// <summary>
        /// Clears both windows' messages when moving from the main screen to the host or
        /// connect-type screen.
        /// </summary>
        private static void _restartToStandardState()
        {
            m_connectHelpText = string.Empty;
            m_hostHelpText = string.Empty;
        }

        /// <summary>
        /// If neither the host nor the connect window is open, either the connect-type screen or
        /// the main/test screen is drawn. Otherwise the host window takes priority over the connect
        /// window when both flags are set.
        /// </summary>
        public static void DoGUI(int _value)
        {
            if (!m_hostWinow && !m_connectWindow)
            {
                // Connect-type screen, reached from "Connect" on the main screen.
                if (m_connectTypeWindow)
                {
                    if (GUILayout.Button("Direct", GUILayout.Height(35)))
                    {
                        m_connectWindow = true;
                        SoundManager.Singleton.PlaySound("UIClick", 1, 1);
                    }
                    if (GUILayout.Button("Browser", GUILayout.Height(35)))
                    {
                        // Opening the browser leaves m_connectTypeWindow set, and the browser's
                        // list is cleared before it is shown.
                        _uiMainBrowser.m_doBrowser = true;
                        _uiMainBrowser.Clear();
                        SoundManager.Singleton.PlaySound("UIClick", 1, 1);
                    }
                    GUILayout.FlexibleSpace();
                    if (GUILayout.Button("Back", GUILayout.Height(35)))
                    {
                        m_connectTypeWindow = false;
                        SoundManager.Singleton.PlaySound("UIClick", 1, 1);
                    }
                }
                else
                {
                    if (!m_testConnection)
                    {
                        // Main window.
                        GUILayout.Label("Nickname: ");
                        // The text field writes through to the active configuration on every pass,
                        // not only when a button is pressed.
                        m_playerNickname = GUILayout.TextField(m_playerNickname);
                        if (m_enterNickname)
                        {
                            GUI.skin.box.fontStyle = FontStyle.Bold;
                            GUILayout.Box("Enter the nickname.", GUILayout.Height(30f));
                        }
                        else if (m_wrongNickname)
                        {
                            GUI.skin.box.fontStyle = FontStyle.Bold;
                            GUILayout.Box("Your nickname is invalid.", GUILayout.Height(30f));
                        }
                        // The banned-word check runs on every pass, so this message can appear
                        // alongside the empty or invalid nickname message.
                        if (ServerValraraPlayer.HaveBaned(m_playerNickname))
                        {
                            GUI.skin.box.fontStyle = FontStyle.Bold;
                            GUILayout.Box("Your nickname contains banned word.", GUILayout.Height(30f));
                        }

                        GUILayout.Space(10);
                        if (GUILayout.Button("Host", GUILayout.Height(45)))
                        {
                            // Returning here ends DoGUI for this pass before any flag changes, so
                            // pressing Host with a banned name does nothing beyond the message
                            // already shown.
                            if (ServerValraraPlayer.HaveBaned(m_playerNickname))
                                return; //  BANED!

                            // When the nickname is empty, m_enterNickname is set and
                            // IsWrongNickname is not called, so m_wrongNickname keeps its previous
                            // value.
                            m_enterNickname = false;
                            if (string.IsNullOrEmpty(m_playerNickname))
                                m_enterNickname = true;
                            else if (!IsWrongNickname())
                            {
                                m_hostWinow = true;
                                _restartToStandardState();
                                SoundManager.Singleton.PlaySound("UIClick", 1, 1);
                            }
                        }
                        if (GUILayout.Button("Connect", GUILayout.Height(45)))
                        {
                            if (ServerValraraPlayer.HaveBaned(m_playerNickname))
                                return; //  BANED!

                            m_enterNickname = false;
                            if (string.IsNullOrEmpty(m_playerNickname))
                                m_enterNickname = true;
                            else if (!IsWrongNickname())
                            {
                                m_connectTypeWindow = true;
                                _restartToStandardState();
                                SoundManager.Singleton.PlaySound("UIClick", 1, 1);
                            }
                        }
                        GUILayout.FlexibleSpace();
                        // The test screen appears from the next pass on. Its fields keep whatever
                        // state the last Restart or TestConnection left them in.
                        if (GUILayout.Button("Test connection.", GUILayout.Height(30)))
                            m_testConnection = true;
                        if (GUILayout.Button("Back", GUILayout.Height(35)))
                        {
                            // Leaves the multiplayer menu through ValraraMaestro instead of
                            // changing any flag here.
                            ValraraMaestro.SetActiveValraraWindow(false);
                            SoundManager.Singleton.PlaySound("UIClick", 1, 1);
                        }
                    }
                    else   // Test connection.
                    {
                        // Test connection window.
                        if (!doneTesting) TestConnection(); else
                        {
                            // Reached once TestConnection has set doneTesting; useNat from the
                            // final test result picks the NAT advice.
                            if (useNat) shouldEnableNatMessage = "When starting a server the NAT feature should be enabled!";
                            else shouldEnableNatMessage = "NAT not needed.";
                            testStatus = "Done testing!";
                        }
                        GUILayout.Label("Current Status: \n" + testStatus);
                        GUILayout.Label("Test result: \n" + testMessage);
                        GUILayout.Label("NAT status: \n" + shouldEnableNatMessage);
                        GUILayout.FlexibleSpace();
                        if (GUILayout.Button("Back"))
                        {
                            // Restart resets every test field, so the next visit to the test
                            // screen polls again from the start.
                            Restart();
                            m_testConnection = false;
                        }
                    }
                }
            }
            // Both window methods are followed by return, so at most one of them is drawn per
            // pass.
            if (m_hostWinow)
            { _hostWindow(); return; }
            if (m_connectWindow)
            { _connectWindow(); return; }
        }

        private static void _hostWindow()
        {
            if (!string.IsNullOrEmpty(m_hostHelpText))
            {
                GUILayout.Box(m_hostHelpText);
                GUILayout.Space(15);
            }
            else GUILayout.Space(5);
            GUILayout.Label("Game name: ");
            // Game name and password are written straight into the active configuration as they
            // are typed.
            ValraraConfiguration.m_used.m_hostGameName = GUILayout.TextField(ValraraConfiguration.m_used.m_hostGameName);
            GUILayout.Space(3);
            GUILayout.Label("Password: (Leave empty if you not want.)");
            ValraraConfiguration.m_used.m_hostPassword = GUILayout.TextField(ValraraConfiguration.m_used.m_hostPassword);
            GUILayout.Space(3);
            GUILayout.Label("Port: ");
            // The field shows m_hostText, and its text is parsed back into the configuration on
            // every pass. Text that is not a number makes TryParse store 0, for example "abc"
            // becomes 0. The Host button then replaces any value below 1 with 26656.
            int.TryParse(GUILayout.TextField(m_hostText.ToString()), out ValraraConfiguration.m_used.m_hostText);
            GUILayout.Space(3);
            m_useHostNat = GUILayout.Toggle(m_useHostNat, "Use NAT.");
            GUILayout.Label("(For hamachi connection it should be\n always enabled.)");
            GUILayout.Space(3);
            GUILayout.Label("Max players: " + ValraraConfiguration.m_used.m_hostPlayers);
            // The slider gives 2 to 16 and the value is rounded; for example 7.6 is stored as 8.
            ValraraConfiguration.m_used.m_hostPlayers = Mathf.RoundToInt(GUILayout.HorizontalSlider(ValraraConfiguration.m_used.m_hostPlayers, 2f, 16f));
            if (GUILayout.Button("Host", GUILayout.Height(40)))
            {
                // The game name is checked against the same banned-word list as the nickname
                // before any server is started.
                if (ServerValraraPlayer.HaveBaned(ValraraConfiguration.m_used.m_hostGameName))
                {
                    m_hostHelpText = "Your game name contains banned word.";
                    return;//  BANED!
                }

                // Fallback port when the stored value is zero or negative.
                if (m_hostText < 1) m_hostText = 26656;
                // This starting value is replaced by the InitializeServer result in both branches
                // below.
                NetworkConnectionError _networkError = NetworkConnectionError.ConnectionFailed;
                if (string.IsNullOrEmpty(ValraraConfiguration.m_used.m_hostPassword))
                {
                    // A password from an earlier server is cleared, so this one is open.
                    Network.incomingPassword = string.Empty;
                    _networkError = Network.InitializeServer(ValraraConfiguration.m_used.m_hostPlayers, m_hostText, m_useHostNat);
                }
                else
                {
                    _networkError = Network.InitializeServer(ValraraConfiguration.m_used.m_hostPlayers, m_hostText, m_useHostNat);
                    // The password is assigned only after InitializeServer has returned, even when
                    // that call failed.
                    Network.incomingPassword = ValraraConfiguration.m_used.m_hostPassword;
                }
                // Only a successful start is announced to the master server under
                // ValraraMaestro.m_hostNamespace. The comment field is the nickname, ';' and the
                // version, and IsWrongNickname's ban on ';' keeps it at exactly those two fields.
                // The sent-message flag is reset first so the registration result can be reported
                // again.
                if (_networkError == NetworkConnectionError.NoError)
                {
                    ValraraMaestro.isSuccesRegisterMessageSended = false;
                    MasterServer.RegisterHost(ValraraMaestro.m_hostNamespace, ValraraConfiguration.m_used.m_hostGameName, m_playerNickname + ";" + ValraraInitialize.m_valrara_version);
                }
                else
                    m_hostHelpText = "Network host error: " + _networkError.ToString();
                SoundManager.Singleton.PlaySound("UIClick", 1, 1);
            }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Back", GUILayout.Height(35)))
            {
                m_hostWinow = false;
                SoundManager.Singleton.PlaySound("UIClick", 1, 1);
            }
        }

        // Test connection.
        // ------------------------------------------------------- //
        private static string testStatus = "Testing network connection capabilities.";
        /// <summary>
        /// The test fields are shared by TestConnection, which advances them, Restart, which resets
        /// them, and DoGUI, which displays them.
        /// </summary>
        private static string testMessage = "Test in progress";
        private static string shouldEnableNatMessage = "";
        private static bool doneTesting = false;
        private static bool probingPublicIP = false;
        /// <summary>
        /// Used only in the blocked-port message. It stays 9999 until Restart copies m_hostText
        /// into it.
        /// </summary>
        private static int serverPort = 9999;
        private static ConnectionTesterStatus connectionTestResult = ConnectionTesterStatus.Undetermined;
        private static bool useNat = false;
        /// <summary>
        /// Holds a Time.time deadline ten seconds after the NAT probe starts.
        /// </summary>
        private static float timer = 0.0F;

        public static bool m_testClientConnection { get; private set; }
        public static bool m_testConnection = false;
        /// <summary>
        /// Direct-connect window, opened from "Direct" on the connect-type screen.
        /// </summary>
        private static void _connectWindow()
        {
            if (!string.IsNullOrEmpty(m_connectHelpText))
            {
                GUILayout.Box(m_connectHelpText);
                GUILayout.Space(15);
            }
            else GUILayout.Space(5);
            GUILayout.Label("IP Address: ");
            m_connectText = GUILayout.TextField(m_connectText);
            GUILayout.Space(3);
            GUILayout.Label("Password: ");
            ValraraConfiguration.m_used.m_connectPassword = GUILayout.PasswordField(ValraraConfiguration.m_used.m_connectPassword, '*');
            GUILayout.Space(3);
            if (GUILayout.Button("Connect", GUILayout.Height(40)))
            {
                // Exactly one ':' with a numeric port is required; "myhost:26656" gives host
                // "myhost" and port 26656. A missing port, a non-numeric port or extra colons all
                // give "Wrong ipaddres given."
                string[] _ipSplit = m_connectText.Split(':');
                int _port;
                if (_ipSplit.Length == 2 && int.TryParse(_ipSplit[1], out _port))
                {
                    // NoError only means the attempt was started, because Network.Connect reports
                    // the result later through Unity's network callbacks.
                    // ValraraMaestro.m_isConnectingToServer marks the pending attempt.
                    NetworkConnectionError _connectionError = Network.Connect(_ipSplit[0], _port, ValraraConfiguration.m_used.m_connectPassword);
                    if (_connectionError == NetworkConnectionError.NoError)
                    {
                        // _connectingInfoToDefault also clears the connecting flag, so the flag
                        // must be set after this call and not before.
                        _connectingInfoToDefault();
                        ValraraMaestro.m_isConnectingToServer = true;
                    }
                    else
                    {
                        m_connectHelpText = "Network connection error: " + _connectionError.ToString();
                        ValraraMaestro.m_isConnectingToServer = false;
                    }
                }
                else m_connectHelpText = "Wrong ipaddres given.";

                SoundManager.Singleton.PlaySound("UIClick", 1, 1);
            }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Back", GUILayout.Height(35)))
            {
                m_connectWindow = false;
                SoundManager.Singleton.PlaySound("UIClick", 1, 1);
            }
        }

        /// <summary>
        /// Returns the test to its first state and takes the port for the messages from the current
        /// host port.
        /// </summary>
        private static void Restart()
        {
            testStatus = "Testing network connection capabilities.";
            testMessage = "Test in progress";
            shouldEnableNatMessage = "";
            doneTesting = false;
            probingPublicIP = false;
            serverPort = m_hostText;
            connectionTestResult = ConnectionTesterStatus.Undetermined;
            useNat = false;
            timer = 0;
        }
        /// <summary>
        /// Called on every pass until doneTesting is set. Network.TestConnection is polled each
        /// time and returns Undetermined until Unity has a result.
        /// </summary>
        private static void TestConnection()
        {
            // Start/Poll the connection test, report the results in a label and react to the results accordingly
            connectionTestResult = Network.TestConnection();
            // Report test results
            switch (connectionTestResult)
            {
                // An error ends the test, and useNat keeps its earlier value.
                case ConnectionTesterStatus.Error:
                    testMessage = "Problem determining NAT capabilities";
                    doneTesting = true;
                    break;

                // Keeps polling on the next pass.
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
                    // The first blocked result starts a NAT probe and sets a deadline ten seconds
                    // ahead, and later passes poll TestConnection again. If the port is still
                    // blocked after the deadline, the test ends with NAT advised; for example a
                    // probe started at 50 s ends on the first blocked result after 60 s.
                    testMessage = "Non-connectable public IP address (port " + serverPort +
                        " blocked), running a server is impossible.";
                    useNat = false;
                // If no NAT punchthrough test has been performed on this public IP, force a test
                    if (!probingPublicIP)
                    {
                        connectionTestResult = Network.TestConnectionNAT();
                        probingPublicIP = true;
                        testStatus = "Testing if blocked public IP can be circumvented";
                        timer = Time.time + 10;
                    }
                //  NAT punchthrough test was performed but we still get blocked
                    else if (Time.time > timer)
                    {
                        probingPublicIP = false;    // reset
                        useNat = true;
                        doneTesting = true;
                    }
                    break;

                // doneTesting is not set, so polling continues and this message stays until the
                // result changes.
                case ConnectionTesterStatus.PublicIPNoServerStarted:
                    testMessage = "Public IP address but server not initialized, it must be started to check server accessibility. Go to Host -> Host -> Test server connection.";
                    break;

                // Restricted and symmetric NAT both end the test with NAT enabled and a warning
                // about hosting.
                case ConnectionTesterStatus.LimitedNATPunchthroughPortRestricted:
                    testMessage =
                        "Limited NAT punchthrough capabilities. Cannot connect to all types of NAT servers. " +
                            "Running a server is ill advised as not everyone can connect.";
                    useNat = true;
                    doneTesting = true;
                    break;

                case ConnectionTesterStatus.LimitedNATPunchthroughSymmetric:
                    testMessage =
                        "Limited NAT punchthrough capabilities. Cannot connect to all types of NAT servers." +
                        " Running a server is ill advised as not everyone can connect.";
                    useNat = true;
                    doneTesting = true;
                    break;

                // Both cone NAT types end the test with NAT enabled.
                case ConnectionTesterStatus.NATpunchthroughAddressRestrictedCone:
                case ConnectionTesterStatus.NATpunchthroughFullCone:
                    testMessage = "NAT punchthrough capable. Can connect to all servers and receive connections from all clients. Enabling NAT punchthrough functionality.";
                    useNat = true;
                    doneTesting = true;
                    break;

                // An unlisted status leaves doneTesting unchanged, so polling continues.
                default:
                    testMessage = "Error in test routine, got " + connectionTestResult;
                    break;
            }
        }
    }
}
