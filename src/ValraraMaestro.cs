/*
 * Runs the client and host side of a multiplayer layer built on Unity's legacy networking:
 * MasterServer for the server list, Ping for reachability, and one NetworkView that carries RPCs
 * only. Start loads configuration and asks for the host list. When resources finish loading,
 * OnResourcesLoaded attaches the network view and the feature components and subscribes to scene
 * loads. Every session start and end goes through ClearNetworkState. Joining is a chain of calls:
 * the client sends its version, the server answers with RpcVersionOK, the client sends its
 * nickname and colour in RpcWriteData, and the server broadcasts RpcWriteRealPlayer. The static
 * rosters m_serverPlayers and m_players are shared across these calls, and so are m_gameStarted
 * and the UI flags that OnGUI reads. Once the game has started, the game-event methods forward
 * local actions to the other peers as RPCs.
 */
using Valrara.Multiplayer.Data;
using Valrara.Multiplayer.Player;
using Valrara.Multiplayer.Player.Hook;
using Valrara.Multiplayer.Player.Movment;
using Valrara.Multiplayer.Player.Pleacer;
using Valrara.Multiplayer.Plank;
using Valrara.Multiplayer.Shark;
using Valrara.Multiplayer.UI;
using Fragment = Valrara.Multiplayer.UI.Fragment;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Valrara.Multiplayer
{
    /// <summary>
    /// Lives on one object that survives scene changes. Most of its state is static, so code
    /// elsewhere reads it without holding a reference to this instance.
    /// </summary>
    public class ValraraMaestro : MonoBehaviour
    {
        /// <summary>
        /// Created in OnResourcesLoaded with state synchronization switched off. Every RPC method
        /// in this class is called through it.
        /// </summary>
        public NetworkView m_networkView = null;
        public ValraraChatWindow m_chatWindow = null;
        public ValraraPingSync m_pingSync = null;
        public ValraraResourcesLoader m_resourcesLoader = null;

        /// <summary>
        /// These component references stay null until OnResourcesLoaded adds the components.
        /// </summary>
        private ValraraMovment m_valraraMovment = null;
        private ValraraBlockPleacer m_valraraBlockPleacer = null;
        private ValraraShark m_valraraShark = null;
        private ValraraHook m_valraraHook = null;
        private ValraraPlankSpawner m_valraraPlankspanwer = null;
        private ValraraPlayerEvents m_valraraPlayerEvent = null;

        public ValraraSaveMaestro m_valraraSaveMaestro = null;
        public ValraraFreeCamera m_valraraFreeCamera = null;

        /// <summary>
        /// Static, so it survives a second instance or a scene reload. It becomes true only at the
        /// end of OnResourcesLoaded, after which both Start and OnResourcesLoaded skip their setup.
        /// </summary>
        public static bool m_isInitialized = false;


        /// <summary>
        /// Game type passed to MasterServer.RequestHostList. Only hosts registered under this same
        /// string come back in the list.
        /// </summary>
        public static readonly string m_hostNamespace = "raft_valrara_mod_global";
        public static bool m_isConnectingToServer = false;
        /// <summary>
        /// Holds the first host list received from the master server. In OnMasterServerEvent a
        /// later empty poll never replaces a non-empty list here.
        /// </summary>
        public static HostData[] m_initialHostData = null;
        /// <summary>
        /// Makes the "registered on list" chat notice appear once per session.
        /// OnDisconnectedFromServer resets it.
        /// </summary>
        internal static bool isSuccesRegisterMessageSended = false;

        /// <summary>
        /// One entry per host found by RefreshHostData. PingAddressIp fills in the reachability
        /// fields later, from its own coroutine.
        /// </summary>
        public class HostPingData
        {
            public HostData m_data = null;
            /// <summary>
            /// The first address in HostData.ip that answered a ping within the timeout.
            /// </summary>
            public string m_pingableAddressIP = string.Empty;
            public bool isPinged = false;
            public bool failedtoPing = false;
            /// <summary>
            /// Round-trip time copied from Ping.time once that ping completes.
            /// </summary>
            public float time = 0f;

            public string hostName = null;
            public string gameVersion = null;
        }
        /// <summary>
        /// Emptied at the start of each refresh. GetPingData compares HostData references, so an
        /// entry only matches objects from the poll that created it.
        /// </summary>
        public static List<HostPingData> m_hostData = new List<HostPingData>();
        /// <summary>
        /// Sum of connectedPlayers over every host in the last refresh, shown in the browser
        /// window's title.
        /// </summary>
        public static int m_totalPlayer = 0;

        /// <summary>
        /// Server-side record of connections. RpcSendMyVersion adds a client only after its version
        /// matches, OnServerInitialized adds the host itself, and RpcWriteData sets the nickname.
        /// </summary>
        internal static List<ServerValraraPlayer> m_serverPlayers = new List<ServerValraraPlayer>();
        /// <summary>
        /// Player roster kept on every peer. RpcWriteRealPlayer adds to it and RpcClearRealPlayer
        /// removes from it; entries are unique per NetworkPlayer.
        /// </summary>
        internal static List<RealPlayer> m_players = new List<RealPlayer>();

        private LogsCollector m_logsCollector = null;

        /// <summary>
        /// Keeps the player loop running while the window has no focus, so network messages and
        /// coroutines keep being processed.
        /// </summary>
        private void Awake()
        {
            UnityEngine.Application.runInBackground = true;
        }
        //////////////////CLIENT
        public static ValraraMaestro m_maestro { get; private set; } = null;
        /// <summary>
        /// First-time setup: starts log collection, loads configuration, asks for the host list and
        /// adds the resources loader. The rest of initialisation waits for OnResourcesLoaded.
        /// </summary>
        private void Start()
        {
            if (!m_isInitialized)
            {
                LogsCollector.TotalAwake();
                m_logsCollector = gameObject.AddComponent<LogsCollector>();
                ValraraConfiguration.Load();
                MasterServer.ClearHostList();
                // Asks for the host list this early so that OnMasterServerEvent can store an
                // initial list before the browser is opened.
                MasterServer.RequestHostList(m_hostNamespace);
                DebugPlus.Log("Maestro Start!");
                m_resourcesLoader = gameObject.AddComponent<ValraraResourcesLoader>();
            }
            // Assigned on every instance, including one that skipped the setup above.
            m_maestro = this;
        }
        private void OnEnable()
        {
            DebugPlus.Log("OnMaestroEnabled!");
            // Keeps this object, and every component added to it, across the switch between
            // MainMenuScene and MainScene.
            DontDestroyOnLoad(this.gameObject);
            m_maestro = this;
        }
        private void OnApplicationQuit()
        {
            // Writes the configuration, including the edited host game name and colour, when the
            // application closes.
            ValraraConfiguration.Save();
        }
        /// <summary>
        /// The guard ensures the network view and the feature components are added only once. The
        /// sceneLoaded subscription is made here, so scene handling starts only after
        /// initialisation is complete.
        /// </summary>
        internal void OnResourcesLoaded()
        {
            if (!m_isInitialized)
            {
                DebugPlus.Log("ValraraMaestroInitialize.");
                SceneManager.sceneLoaded += OnSceneWasLoaded;
                m_networkView = gameObject.AddComponent<NetworkView>();
                // With no observed component and synchronization off, the view serialises no state
                // and only carries RPCs.
                m_networkView.observed = null;
                m_networkView.stateSynchronization = NetworkStateSynchronization.Off;
                m_chatWindow = gameObject.AddComponent<ValraraChatWindow>();
                m_pingSync = gameObject.AddComponent<ValraraPingSync>();
                m_valraraMovment = gameObject.AddComponent<ValraraMovment>();
                m_valraraBlockPleacer = gameObject.AddComponent<ValraraBlockPleacer>();
                m_valraraShark = gameObject.AddComponent<ValraraShark>();
                m_valraraHook = gameObject.AddComponent<ValraraHook>();
                m_valraraPlankspanwer = gameObject.AddComponent<ValraraPlankSpawner>();
                m_valraraPlayerEvent = gameObject.AddComponent<ValraraPlayerEvents>();
                m_valraraFreeCamera = gameObject.AddComponent<ValraraFreeCamera>();
                m_valraraSaveMaestro = gameObject.AddComponent<ValraraSaveMaestro>();
                DebugPlus.Log("ValraraMaestroInitialize. Done!");
                m_isInitialized = true;
                m_maestro = this;
            }
        }
        /// <summary>
        /// Hides or shows the game's standard start-menu layout. OnGUI reads that layout's
        /// activeSelf to choose between the mod window and the entry button, so a StartMenuScreen
        /// has to exist when this is called.
        /// </summary>
        public static void SetActiveValraraWindow(bool value)
        {
            GameObject.FindObjectOfType<StartMenuScreen>().standardLayout.SetActive(!value);
            m_isValraraWindowActive = value;
        }
        public static bool m_isValraraWindowActive { get; private set; } = false;
        public static bool m_debugGUI { get; private set; } = false;
        public static bool m_debugGUI_networkShark { get; private set; } = false;
        public static bool m_debugGUI_networkHook { get; private set; } = false;
        public static bool m_debugGUI_networkPlanks { get; private set; } = false;
        public static bool m_debugGUI_networkMovment { get; private set; } = false;

        public static bool m_isDisconnectedByWrongVersion { get; private set; } = false;
        public static bool m_isDisconnectedByUsedNickname { get; private set; } = false;
        public static string m_serverValraraVersion { get; private set; } = null;
        public static bool m_valraraESCMenu { get; private set; } = false;
        /// <summary>
        /// Immediate-mode GUI that runs several times per frame. The order of the checks sets the
        /// priority: the two disconnection dialogs come first and return early, then the mod window
        /// for the current scene, then the entry button, and the debug boxes last.
        /// </summary>
        private void OnGUI()
        {
            if (ValraraResourcesLoader.isLoadingResources) 
                return;

            GUI.skin.box.alignment = TextAnchor.MiddleCenter;
            Scene _activeScene = SceneManager.GetActiveScene();

            // Compares against the default Scene value, so nothing is drawn when there is no valid
            // active scene.
            if (_activeScene != default(Scene))
            {
                // Draws a 1260x700 backdrop with a 400x200 box in the middle. The text box is 200
                // - 30 - 5 = 165 tall, which leaves room for the OK row. Clearing the flag closes
                // the dialog on the next GUI pass.
                if(m_isDisconnectedByWrongVersion)
                {
                    int _width = 1260;
                    int _height = 700;
                    int _menuHeight = 30;

                    GUI.Box(new Rect(Screen.width / 2 - _width / 2, Screen.height / 2 - _height / 2, _width, _height), string.Empty);

                    _width = 400;
                    _height = 200;
                    Rect _rect = new Rect(Screen.width / 2 - _width / 2, Screen.height / 2 - _height / 2, _width, _height);
                    GUI.Box(_rect, string.Empty);
                    GUILayout.BeginArea(_rect);
                    GUILayout.Box("You have been disconnected from server by older client version. \n(Your: " + ValraraInitialize.m_valrara_version + " ) (Server: " + m_serverValraraVersion + " )", GUILayout.Height(_height - _menuHeight - 5));
                    GUILayout.FlexibleSpace();
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("OK"))
                    {
                        m_isDisconnectedByWrongVersion = false;
                        SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");
                    }
                    GUILayout.EndHorizontal();
                    GUILayout.EndArea();

                    return;
                }
                // Same layout as the version dialog. RpcIDisconnectedByNick sets this flag and OK
                // clears it.
                if(m_isDisconnectedByUsedNickname)
                {

                    int _width = 1260;
                    int _height = 700;
                    int _menuHeight = 30;

                    GUI.Box(new Rect(Screen.width / 2 - _width / 2, Screen.height / 2 - _height / 2, _width, _height), string.Empty);

                    _width = 400;
                    _height = 200;
                    Rect _rect = new Rect(Screen.width / 2 - _width / 2, Screen.height / 2 - _height / 2, _width, _height);
                    GUI.Box(_rect, string.Empty);
                    GUILayout.BeginArea(_rect);
                    GUILayout.Box("You have been disconnected from server by already used nickname.", GUILayout.Height(_height - _menuHeight - 5));
                    GUILayout.FlexibleSpace();
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("OK"))
                    {
                        m_isDisconnectedByUsedNickname = false;
                        SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");
                    }
                    GUILayout.EndHorizontal();
                    GUILayout.EndArea();

                    return;
                }

                if (m_isValraraWindowActive)
                {
                    // The mod menu is drawn only after SetActiveValraraWindow(true) has hidden the
                    // game's standard layout.
                    if (_activeScene.name == "MainMenuScene" && !GameObject.FindObjectOfType<StartMenuScreen>().standardLayout.activeSelf)
                    {
                        if (m_debugGUI) GUILayout.Box("ASNAME: " + _activeScene.name + " PERTYPE::[CL:" + Network.isClient + ", SR:" + Network.isServer + "]");
                        //GUI------->
                        int _width = 300;
                        int _height = 400;
                        // Window size follows the connection state. Connected or hosting shows the
                        // 500x500 lobby and connecting shows a 250x150 window. Otherwise the
                        // browser, connect, host or connect-type windows are checked in that
                        // order, and the default menu comes last.
                        if (Network.isClient || Network.isServer)
                        {
                            _height = 500;
                            _width = 500;
                            GUI.Window(0, new Rect(Screen.width / 2 - _width / 2, Screen.height / 2 - _height / 2, _width, _height), Fragment._uiLobbyMenu.DoGUI, "//Valrara main menu.");
                        }
                        else if (m_isConnectingToServer)
                        {
                            _width = 250;
                            _height = 150;
                            GUI.Window(0, new Rect(Screen.width / 2 - _width / 2, Screen.height / 2 - _height / 2, _width, _height), Fragment._uiLobbyConnecting.DoGUI, "//Valrara main menu.");
                        }
                        else
                        {
                            if (Fragment._uiMainBrowser.m_doBrowser == true)
                            {
                                _width = 1260;
                                _height = 700;
                                GUI.Window(0, new Rect(Screen.width / 2 - _width / 2, Screen.height / 2 - _height / 2, _width, _height), Fragment._uiMainBrowser.DoGUI, "Total players in game: " + m_totalPlayer);
                            }
                            else if (Fragment._uiMainMenu.m_connectWindow)
                            {
                                _width = 400;
                                _height = 300;
                                GUI.Window(0, new Rect(Screen.width / 2 - _width / 2, Screen.height / 2 - _height / 2, _width, _height), Fragment._uiMainMenu.DoGUI, "//Valrara main menu.");
                            }
                            else if (Fragment._uiMainMenu.m_hostWinow)
                            {
                                _width = 350;
                                _height = 550;
                                GUI.Window(0, new Rect(Screen.width / 2 - _width / 2, Screen.height / 2 - _height / 2, _width, _height), Fragment._uiMainMenu.DoGUI, "//Valrara main menu.");
                            }
                            else if (Fragment._uiMainMenu.m_connectTypeWindow)
                            {
                                _width = 300;
                                _height = 250;
                                GUI.Window(0, new Rect(Screen.width / 2 - _width / 2, Screen.height / 2 - _height / 2, _width, _height), Fragment._uiMainMenu.DoGUI, "//Valrara main menu.");
                            }
                            else
                            {
                                // The default menu keeps width 300 and gets height 300 + 50 = 350.
                                _height = _width + 50;
                                GUI.Window(0, new Rect(Screen.width / 2 - _width / 2, Screen.height / 2 - _height / 2, _width, _height), Fragment._uiMainMenu.DoGUI, "//Valrara main menu.");
                            }
                        }
                        //----Valrara----
                        if (GUI.Button(new Rect(Screen.width - 205, Screen.height - 55, 250, 30), "Valrara (" + ValraraInitialize.m_valrara_version + ")", "Label")) Application.OpenURL("https://alexrowan.example/valrara-for-raft");
                        if (GUI.Button(new Rect(Screen.width - 205, Screen.height - 25, 250, 30), "Valrara is developed by Alex Rowan.", "Label")) Application.OpenURL("https://alexrowan.example/about");
                    }
                    else if (_activeScene.name == "MainScene")
                    {
                        if (m_debugGUI)
                        {
                            // A client shows its measured ping; the host has nothing to ping and
                            // shows "Host." instead.
                            if (Network.isClient) GUILayout.Box("Ping " + ValraraPingSync.m_myPing + " ms", GUILayout.Width(100)); else GUILayout.Box("Host.");
                        }

                        // OnMainMenu toggles this flag. The panel has a save button and name field
                        // on the host and a warning on a client.
                        if (m_valraraESCMenu)
                        {
                            int _offset = 0;
                            // A 280x65 panel centred horizontally and moved 150 px below the
                            // screen's vertical centre. _offset is 0, so it adds no horizontal
                            // shift.
                            Rect _rect = new Rect(Screen.width / 2 - 280 / 2 + _offset, Screen.height / 2 - 65 / 2 + 150, 280, 65);
                            GUI.Box(_rect, string.Empty);
                            GUILayout.BeginArea(_rect);
                            int _menuHeight = 30;
                            if (Network.isServer)
                            {
                                if (GUILayout.Button("Save game", GUILayout.Height(_menuHeight)))
                                {
                                    // If a save is already running, the area is closed to keep
                                    // BeginArea and EndArea balanced, and OnGUI returns. The rest
                                    // of this GUI pass, including the saving overlay, is skipped.
                                    if (ValraraSaveMaestro.m_isSavingGame)
                                    {
                                        GUILayout.EndArea();
                                        return;
                                    }

                                    // Set before any save work begins. The full-screen "Saving the
                                    // game." overlay further down is shown from this flag.
                                    ValraraSaveMaestro.m_isSavingGame = true;
                                    SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick");

                                    // Clears each player's send flags and item list so the save
                                    // starts from empty per-player data.
                                    foreach (RealPlayer _realPlayer in m_players)
                                    {
                                        _realPlayer.m_mapIsSending = false;
                                        _realPlayer.m_sendingItemsDone = false;
                                        _realPlayer.m_staticItemsList.Clear();
                                    }
                                    // Copies the host's own inventory into its roster entry as
                                    // item id and count for every non-empty slot. This relies on
                                    // the host being in m_players, which OnServerInitialized
                                    // arranges through RpcWriteRealPlayer.
                                    RealPlayer _myRealPlayer = GetPlayer(Network.player);
                                    _myRealPlayer.m_staticItemsList.Clear();
                                    for (int i = 0; i < m_inventory.allSlots.Count; i++)
                                    {
                                        if (!m_inventory.allSlots[i].IsEmpty())
                                        {
                                            _myRealPlayer.m_staticItemsList.Add(new ValraraGameSave_PlayerInventoryItem()
                                            {
                                                m_itemID = (int)m_inventory.allSlots[i].iItem.index,
                                                m_itemCount = m_inventory.allSlots[i].amount
                                            });
                                        }
                                    }
                                    // With no clients connected, saving starts at once under the
                                    // host game name. Otherwise the other peers are sent
                                    // RpcReceiveSaveMessage through the save component's view.
                                    if (Network.connections.Length == 0)
                                    {
                                        ValraraSaveMaestro._valraraSaveMaestro.StartCoroutine(ValraraSaveMaestro._valraraSaveMaestro.SaveValraraGame(ValraraConfiguration.m_used.m_hostGameName));
                                    }
                                    else
                                    {
                                        ValraraSaveMaestro._valraraSaveMaestro.m_networkView.RPC("RpcReceiveSaveMessage", RPCMode.Others);
                                    }
                                }

                                GUILayout.BeginHorizontal();
                                // GUI.skin is shared by all GUI code, so the alignments changed
                                // here are set back to MiddleLeft before this row ends.
                                GUI.skin.textField.alignment = TextAnchor.MiddleCenter;
                                // The text typed here is the host game name, the value passed to
                                // SaveValraraGame above. Because the configuration is saved on
                                // quit, the name is kept.
                                ValraraConfiguration.m_used.m_hostGameName = GUILayout.TextField(ValraraConfiguration.m_used.m_hostGameName, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                                GUI.skin.label.alignment = TextAnchor.MiddleCenter;
                                GUILayout.Label(".demps", GUILayout.Width(60));
                                GUI.skin.textField.alignment = TextAnchor.MiddleLeft;
                                GUI.skin.label.alignment = TextAnchor.MiddleLeft;
                                GUILayout.EndHorizontal();
                            }
                            else if (Network.isClient)
                            {
                                GUI.skin.box.alignment = TextAnchor.MiddleCenter;
                                // Box alignment is switched to centred for this warning and then
                                // set back to left, which is not the value OnGUI set at its start.
                                GUILayout.Box("If you leave and host will not save game, \nyou will lose all your items!", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                                GUI.skin.box.alignment = TextAnchor.MiddleLeft;
                            }
                            GUILayout.EndArea();
                        }

                        // A full-screen box blocks the scene while the 200x150 message is shown,
                        // for as long as m_isSavingGame stays true.
                        if (ValraraSaveMaestro.m_isSavingGame)
                        {
                            int _width = Screen.width;
                            int _height = Screen.height;
                            GUI.Box(new Rect(Screen.width / 2 - _width / 2, Screen.height / 2 - _height / 2, _width, _height), string.Empty);

                            _width = 200;
                            _height = 150;
                            Rect _rect = new Rect(Screen.width / 2 - _width / 2, Screen.height / 2 - _height / 2, _width, _height);
                            GUI.Box(_rect, string.Empty);
                            GUILayout.BeginArea(_rect);
                            GUILayout.Box("Saving the game.", GUILayout.ExpandHeight(true));
                            GUILayout.EndArea();
                        }
                    }
                }
                else if (_activeScene.name == "MainMenuScene" && (GameObject.FindObjectOfType<StartMenuScreen>().standardLayout.activeSelf))
                {
                    if (GUILayout.Button("Valrara Multiplayer", GUILayout.Height(30))) { SetActiveValraraWindow(true); SingletonGeneric<SoundManager>.Singleton.PlaySound("UIClick"); }
                    //----ChangeLogWindow----
                    int _width = 300;
                    int _height = 500;
                    GUI.Window(15, new Rect(20, Screen.height / 2 - _height / 2, _width, _height), Fragment._uiMainChangelog.DoGUI, "//Valrara change log.");

                }
                // Debug boxes showing whether the start menu exists, the scene name and the
                // version strings.
                if (m_debugGUI)
                {
                    if (GameObject.FindObjectOfType<StartMenuScreen>() != null)
                    {
                        GUILayout.Box(GameObject.FindObjectOfType<StartMenuScreen>().standardLayout.activeSelf.ToString());
                    }
                    else
                    {
                        GUILayout.Box("StartMenuScreen == null.");
                    }
                    GUILayout.Box(_activeScene.name);
                    GUILayout.Box("Valrara: " + ValraraInitialize.m_valrara_version);
                    GUILayout.Box("Target: " + ValraraInitialize.m_targetRaft);
                }
            }
        }


        /// <summary>
        /// Unity's legacy networking calls this method, and the On* handlers below, by name on
        /// MonoBehaviours.
        /// </summary>
        private void OnFailedToConnectToMasterServer(NetworkConnectionError info)
        {
            DebugPlus.LogError("Could not connect to master server (Inbuild call) (" + info.ToString() + " )");
        }
        /// <summary>
        /// On HostListReceived, a non-empty stored list is replaced only by another non-empty poll.
        /// For example, a stored list of 3 hosts survives a poll of 0 hosts, and a later poll of 5
        /// hosts replaces it.
        /// </summary>
        private void OnMasterServerEvent(MasterServerEvent msEvent)
        {
            DebugPlus.LogWarning("OnMasterServerEvent (Inbuild call) (" + msEvent.ToString() + ")");

            if (msEvent == MasterServerEvent.HostListReceived)
            {
                HostData[] _hostData = MasterServer.PollHostList();
                if (m_initialHostData != null && m_initialHostData.Length != 0)
                {
                    if (_hostData.Length != 0)
                    {
                        m_initialHostData = _hostData;
                    }
                }
                else
                    m_initialHostData = _hostData;
                DebugPlus.LogWarning("HostData==" + _hostData.Length);
            }
            else if (msEvent == MasterServerEvent.RegistrationSucceeded)
            {
                // Only the host reacts to registration. isSuccesRegisterMessageSended limits the
                // chat notice to the first success.
                if (Network.isServer)
                {
                    if (isSuccesRegisterMessageSended == false)
                    {
                        isSuccesRegisterMessageSended = true;
                        ValraraChatWindow.SendInbuildMessage(false, "Your server was successfully registered on list!");
                    }
                }
            }
        }

        /// <summary>
        /// Starts a hosted session on a clean state. The host becomes the first server record, and
        /// a broadcast with RPCMode.All also runs locally, so the host enters its own m_players
        /// with isHost 1 and isNew 0, which prints no join message.
        /// </summary>
        private void OnServerInitialized()
        {
            DebugPlus.Log("OnServerInitialized (Inbuild call)");
            ClearNetworkState();

            ServerValraraPlayer _myPlayer = new ServerValraraPlayer(Network.player);
            // Falls back to a fixed marker nickname when none was entered in the menu.
            if (Fragment._uiMainMenu.m_playerNickname != null) _myPlayer.m_nickName = Fragment._uiMainMenu.m_playerNickname; else _myPlayer.m_nickName = "NICKNAME_ERROR_INIT";
            m_serverPlayers.Add(_myPlayer);

            // Loads the configured colour into the lobby fields. These fields are what the host
            // broadcasts here and what a client later sends in RpcWriteData.
            Fragment._uiLobbyMenu.m_colorR = ValraraConfiguration.m_used.m_myColor.r;
            Fragment._uiLobbyMenu.m_colorG = ValraraConfiguration.m_used.m_myColor.g;
            Fragment._uiLobbyMenu.m_colorB = ValraraConfiguration.m_used.m_myColor.b;

            m_networkView.RPC("RpcWriteRealPlayer", RPCMode.All, Network.player, _myPlayer.m_nickName, System.Convert.ToInt32(true), System.Convert.ToInt32(false), Fragment._uiLobbyMenu.m_colorR, Fragment._uiLobbyMenu.m_colorG, Fragment._uiLobbyMenu.m_colorB);

            // Pinging is turned off because the host has no server to measure against.
            ValraraPingSync.SetUpdate(false, string.Empty);
            ConnectGlobal();
        }

        /// <summary>
        /// After a clean reset the client only sends its version here; the rest of the join
        /// continues in RpcVersionOK. The ping target is the part of m_connectText before the first
        /// ':', so the text "a:b" pings "a".
        /// </summary>
        private void OnConnectedToServer()
        {
            DebugPlus.Log("OnConnectedToServer (Inbuild call)");
            ClearNetworkState();

            Fragment._uiLobbyMenu.m_colorR = ValraraConfiguration.m_used.m_myColor.r;
            Fragment._uiLobbyMenu.m_colorG = ValraraConfiguration.m_used.m_myColor.g;
            Fragment._uiLobbyMenu.m_colorB = ValraraConfiguration.m_used.m_myColor.b;


            m_networkView.RPC("RpcSendMyVersion", RPCMode.Server, Network.player, ValraraInitialize.m_valrara_version);

            ValraraPingSync.SetUpdate(true, Fragment._uiMainMenu.m_connectText.Split(':')[0]);
            ConnectGlobal();
        }
        /// <summary>
        /// Ends the connecting state. If the attempt came from the browser, which is the case when
        /// a target is set, the error is stored for the browser to show and the target is cleared.
        /// Otherwise any old browser message is removed.
        /// </summary>
        private void OnFailedToConnect(NetworkConnectionError error)
        {
            DebugPlus.Log("OnFailedToConnect (Inbuild call) (" + error.ToString() + ")");
            m_isConnectingToServer = false;

            if (Fragment._uiMainBrowser.m_targetConnectionData != null)
            {
                Fragment._uiMainBrowser.m_afterConnectionFailedMessage = true;
                Fragment._uiMainBrowser.m_theFailedConnectionMessage = error.ToString();
                Fragment._uiMainBrowser.m_imTryingToConnectToUnconnectableServer = false;
                Fragment._uiMainBrowser.m_targetConnectionData = null;
            }
            else
            {
                Fragment._uiMainBrowser.m_afterConnectionFailedMessage = false;
                Fragment._uiMainBrowser.m_theFailedConnectionMessage = null;
            }

            // TooManyConnectedPlayers gets its own text because OnPlayerDisconnected lowers
            // maxConnections once a game has started.
            if (error == NetworkConnectionError.TooManyConnectedPlayers) Fragment._uiMainMenu.m_connectHelpText = "Failed to connect to server:\nToo many connected player or game started.";
            else Fragment._uiMainMenu.m_connectHelpText = "Failed to connect to server:\n" + error.ToString();
            ValraraPingSync.SetUpdate(false, string.Empty);
        }
        /// <summary>
        /// Clears the session and frees the cursor. If the player is in the game scene, it returns
        /// to the main menu. ClearNetworkState has already set m_gameStarted to false, so
        /// OnSceneWasLoaded returns at once for that load instead of trying to disconnect again.
        /// </summary>
        private void OnDisconnectedFromServer(NetworkDisconnection info)
        {
            DebugPlus.Log("OnDisconnectedFromServer (Inbuild call) (" + info.ToString() + ")");
            ClearNetworkState();

            Helper.Helper.SetCursorVisibleAndLockState(true, CursorLockMode.None);
            if (SceneManager.GetActiveScene().name == "MainScene")
            {
                m_isValraraWindowActive = false;
                SceneManager.LoadScene("MainMenuScene");
            }
            isSuccesRegisterMessageSended = false;

            Fragment._uiMainMenu.m_connectHelpText = "Disconnected: " + info.ToString();
            ValraraPingSync.SetUpdate(false, string.Empty);
            // Removes any registration this peer made with the master server.
            // isSuccesRegisterMessageSended was reset just above, so the next hosted session shows
            // the notice again.
            MasterServer.UnregisterHost();
        }

        public static bool m_isRefreshingHostData { get; private set; } = false;
        /// <summary>
        /// Linear search by reference. It returns null once a newer refresh has emptied m_hostData,
        /// and PingAddressIp uses that to stop.
        /// </summary>
        public static HostPingData GetPingData(HostData _data)
        {
            foreach (HostPingData _selectedData in m_hostData)
            {
                if (_selectedData.m_data == _data)
                {
                    return _selectedData;
                }
            }
            return null;
        }
        /// <summary>
        /// A refresh that starts while another is running exits at once. Otherwise it clears the
        /// list and the total, asks the master server, waits 1.5 s and polls whatever has arrived.
        /// Each host comment is split on ';', so "Name;1.0" gives name "Name" and version "1.0",
        /// while "Name" alone gives version "unknown".
        /// </summary>
        public IEnumerator RefreshHostData()
        {
            if (m_isRefreshingHostData == true)
            {
                yield break;
            }
            DebugPlus.Log("Refreshing host data.");
            m_isRefreshingHostData = true;
            m_totalPlayer = 0;
            m_hostData.Clear();

            MasterServer.ClearHostList();
            MasterServer.RequestHostList(m_hostNamespace);
            yield return new WaitForSeconds(1.5f);
            {
                HostData[] _rawHostData = MasterServer.PollHostList();
                // Yielding an object that is not a yield instruction makes the coroutine wait one
                // frame before going on.
                yield return _rawHostData;
                DebugPlus.Log("Refresh HostData==" + _rawHostData.Length);
                if (_rawHostData.Length != 0)
                {
                    foreach (HostData _hostData in _rawHostData)
                    {
                        HostPingData _newHostData = new HostPingData() { m_data = _hostData };
                        string[] _splitedComment = _hostData.comment.Split(';');
                        _newHostData.hostName = _splitedComment[0];
                        if (_splitedComment.Length >= 2)
                            _newHostData.gameVersion = _splitedComment[1];
                        else
                            _newHostData.gameVersion = "unknown";
                        m_totalPlayer += _hostData.connectedPlayers;
                        m_hostData.Add(_newHostData);
                        // One ping coroutine is started per host. They run on their own and write
                        // into the entry added just above.
                        StartCoroutine(PingAddressIp(_hostData));
                    }
                }
            }
            // The flag is cleared once the pings have been started, not when they finish, so
            // another refresh can begin while pings from this one are still running.
            m_isRefreshingHostData = false;
            DebugPlus.Log("Total HostData initialized: " + m_hostData.Count);
        }
        /// <summary>
        /// Tries each address of the host in order, waiting up to 2 s for each, and the first one
        /// that completes is stored with its time. After every wait the record is looked up again
        /// because a new refresh may have removed it, and the coroutine then stops quietly. If the
        /// first address times out and the second answers, the second becomes m_pingableAddressIP.
        /// </summary>
        private IEnumerator PingAddressIp(HostData hostData)
        {
            // Looked up before any yield, right after RefreshHostData added the entry, so the
            // record still exists at this point.
            HostPingData _selectedData = GetPingData(hostData);
            _selectedData.isPinged = false;
            _selectedData.failedtoPing = false;

            for (int i = 0; i < hostData.ip.Length; i++)
            {
                DebugPlus.Log("HostDataPing[" + i + "]: " + hostData.ip[i]);
                Ping _pinger = new Ping(hostData.ip[i]);
                float _pingStart = Time.time;
                while (!_pinger.isDone && Time.time - _pingStart < 2f)
                    yield return null;

                HostPingData _selectedDataLocal = GetPingData(hostData);
                if (_selectedDataLocal == null)
                {
                    yield break;
                }

                if (_pinger.isDone)
                {
                    _selectedDataLocal.m_pingableAddressIP = hostData.ip[i];
                    _selectedDataLocal.time = _pinger.time;
                    _selectedDataLocal.isPinged = true;
                    yield break;
                }
            }
            // All addresses timed out, so the record is marked failed, provided it still exists.
            HostPingData _selectedDataLocalAgain = GetPingData(hostData);
            if (_selectedDataLocalAgain != null)
            {
                _selectedDataLocalAgain.isPinged = false;
                _selectedDataLocalAgain.failedtoPing = true;
                yield break;
            }
        }
        //////////SERVERSIDE END
        //////////CHAT
        public void ConnectGlobal()
        {
            ValraraChatWindow.SendInbuildMessage(false, "Connected to chat room.");
        }
        //////////CHAT END
        //////////PLAYER REGISTER
        private void OnPlayerConnected(NetworkPlayer player)
        {
            DebugPlus.Log("OnPlayerConnected (ImServer: " + Network.isServer + " ) (" + player.ipAddress + ":" + player.port + ")");
            if (Network.isServer == false) return;

            for (int i = 0; i < m_players.Count; i++)
            {
                if (m_players[i].m_networkPlayer != player)
                    m_networkView.RPC("RpcWriteRealPlayer", player, m_players[i].m_networkPlayer, m_players[i].m_nickName, System.Convert.ToInt32(m_players[i].m_isHost), System.Convert.ToInt32(false), m_players[i].m_color.r, m_players[i].m_color.g, m_players[i].m_color.b);
            }
        }
        /// <summary>
        /// Host only. It drops the server record and tells every peer to remove the roster entry,
        /// but only if a record existed.
        /// </summary>
        private void OnPlayerDisconnected(NetworkPlayer player)
        {
            DebugPlus.Log("OnPlayerDisconnected (ImServer: " + Network.isServer + " ) (" + player.ipAddress + ":" + player.port + ")");
            if (Network.isServer == false) return;

            ServerValraraPlayer _targetPlayer = GetServerPlayer(player);
            if (_targetPlayer != null)
            {
                m_serverPlayers.Remove(_targetPlayer);
                m_networkView.RPC("RpcClearRealPlayer", RPCMode.All, player);
            }
            if (m_gameStarted)
            {
                // After the game has started, maxConnections is set from the current connection
                // count minus one; for example, 3 connections give a limit of 2.
                Network.maxConnections = Network.connections.Length - 1;
            }
        }

        /// <summary>
        /// Disconnects and hides the mod window. Because of SetActiveValraraWindow, a
        /// StartMenuScreen must be present.
        /// </summary>
        public static void CloseConnection()
        {
            Network.Disconnect();
            SetActiveValraraWindow(false);
        }
        /// <summary>
        /// Runs at the start of every hosted or joined session and on disconnect. It empties both
        /// rosters, resets the game and connection flags, asks each feature component to clear its
        /// static data, closes the menu sub-windows, and drops any pending save and the ESC menu.
        /// </summary>
        public void ClearNetworkState()
        {
            DebugPlus.Log("> CLEAR NETWORK STATE <");

            ValraraPingSync.SetUpdate(false, string.Empty);
            ValraraChatWindow.m_chatWindow.ClearChat();
            m_serverPlayers.Clear();
            m_players.Clear();
            m_gameStarted = false;
            m_isConnectingToServer = false;
            // Set to null so that WaitForPlayer searches for the new scene's Player instead of
            // keeping a destroyed one.
            m_myPlayer = null;
            ValraraPlankSpawner._tryToClearData();
            ValraraShark._tryToClearShark();
            ValraraBlockPleacer._tryToClearPleacer();
            ValraraHook._tryToClearHook();
            ValraraMovment.__tryToDestroyAllViews();
            ValraraPlayerEvents._tryToClearDrop();

            Fragment._uiMainMenu.m_hostWinow = false;
            Fragment._uiMainMenu.m_connectWindow = false;
            Fragment._uiMainMenu.m_connectTypeWindow = false;
            Fragment._uiMainBrowser.m_doBrowser = false;
            Fragment._uiMainBrowser.m_imTryingToConnectToUnconnectableServer = false;
            Fragment._uiMainBrowser.m_targetConnectionData = null;
            Fragment._uiLobbyMenu.m_isStartingTheGame = false;

            m_targetSaveToLoad = null;
            m_valraraESCMenu = false;

            DebugPlus.Log("> END OF CLEAR NETWORK STATE <");
        }
        /////
        [RPC]
        private void RpcSendMyVersion(NetworkPlayer player, string version)
        {
            if (ValraraInitialize.m_valrara_version != version)
            {
                DebugPlus.LogWarning("Server receive wrong mod version from connection <" + version + "> (" + version + ") (current " + ValraraInitialize.m_valrara_version + " )");

                m_networkView.RPC("RpcVersionOK", player, 0, ValraraInitialize.m_valrara_version);

                Network.CloseConnection(player, true);
                ValraraChatWindow.SendHostMessage(ValraraChatWindow.HostMessageType.SYSTEM, true, "Host rejected new connection because has an incorrect version (" + version + ").");
                return;
            }

            DebugPlus.Log("New connection accepted. Version of new client == " + version + " (your: " + ValraraInitialize.m_valrara_version + " )");

            m_networkView.RPC("RpcVersionOK", player, 1, ValraraInitialize.m_valrara_version);

            ServerValraraPlayer _authoryzedPlayer = new ServerValraraPlayer(player);
            _authoryzedPlayer.authoryzed = true;
            m_serverPlayers.Add(_authoryzedPlayer);
        }
        [RPC]
        private void RpcVersionOK(int _is, string _version)
        {
            if(_is == 1)
            {
                DebugPlus.Log("Server&&Client version OK.");
                m_networkView.RPC("RpcWriteData", RPCMode.Server, Network.player, Fragment._uiMainMenu.m_playerNickname, Fragment._uiLobbyMenu.m_colorR, Fragment._uiLobbyMenu.m_colorG, Fragment._uiLobbyMenu.m_colorB);
            }
            else
            {
                DebugPlus.LogError("Got disconnected by wrong version (current: " + ValraraInitialize.m_valrara_version + " ) (server: " + _version + " )");
                m_isDisconnectedByWrongVersion = true;
                m_serverValraraVersion = _version;
            }
        }
        /// <summary>
        /// Linear search over the server records, returning the first match or null.
        /// </summary>
        public static ServerValraraPlayer GetServerPlayer(NetworkPlayer _player)
        {
            foreach (ServerValraraPlayer _serverPlayer in m_serverPlayers)
            {
                if (_serverPlayer.m_networkPlayer == _player)
                {
                    return _serverPlayer;
                }
            }
            return null;
        }
        [RPC]
        private void RpcWriteData(NetworkPlayer _player, string _nickname, float colorR, float colorG, float colorB)
        {
            ServerValraraPlayer _targetServerPlayer = GetServerPlayer(_player);
            if (_targetServerPlayer == null)
            {
                Network.CloseConnection(_player, true);
                return;
            }
            if (!_targetServerPlayer.authoryzed)
            {
                Network.CloseConnection(_player, true);
                return;
            }

            if(GetPlayer(_nickname) != null)
            {
                //INCORRECT NAME
                m_networkView.RPC("RpcIDisconnectedByNick", _player, _nickname);
                Network.CloseConnection(_player, true);
                return;
            }
            _targetServerPlayer.m_nickName = _nickname;

            // isHost is 1 only when the sender is the server's own player, and isNew 1 makes every
            // peer print the join message.
            m_networkView.RPC("RpcWriteRealPlayer", RPCMode.All, _player, _nickname, System.Convert.ToInt32((Network.player == _player) ? true : false), System.Convert.ToInt32(true), colorR, colorG, colorB);

            // A client that joins after a map name was set learns it straight away.
            if(!string.IsNullOrEmpty(m_receivedMapName))
            {
                m_networkView.RPC("RpcSendMapName", _player, m_receivedMapName);
            }

        }
        [RPC]
        private void RpcIDisconnectedByNick(string nickname)
        {
            m_isDisconnectedByUsedNickname = true;
        }

        /// <summary>
        /// Finds the roster entry for a connection, or null.
        /// </summary>
        public static RealPlayer GetPlayer(NetworkPlayer m_player)
        {
            foreach (RealPlayer _player in m_players)
            {
                if (_player.m_networkPlayer == m_player)
                {
                    return _player;
                }
            }
            return null;
        }
        /// <summary>
        /// Compares nicknames with the string == operator, which is ordinal and case-sensitive, so
        /// "Bob" and "bob" count as different names.
        /// </summary>
        public static RealPlayer GetPlayer(string m_nick)
        {
            foreach (RealPlayer _player in m_players)
            {
                if (_player.m_nickName == m_nick)
                {
                    return _player;
                }
            }
            return null;
        }

        [RPC]
        private void RpcWriteRealPlayer(NetworkPlayer _player, string _nickname, int isHost, int isNew, float colorR, float colorG, float colorB)
        {
            if (GetPlayer(_player) != null) return;
            RealPlayer _player_new = new RealPlayer(_player) { m_nickName = _nickname, m_isHost = Convert.ToBoolean(isHost), m_color = new Color(colorR, colorG, colorB) };
            m_players.Add(_player_new);
            if (Convert.ToBoolean(isNew)) { ValraraChatWindow.SendInbuildMessage(false, _nickname + " connected to server."); }
        }
        [RPC]
        private void RpcClearRealPlayer(NetworkPlayer _player)
        {
            RealPlayer _removedPlayer = GetPlayer(_player);
            if (_removedPlayer == null) return;
            m_players.Remove(_removedPlayer);

            ValraraChatWindow.SendInbuildMessage(false, _removedPlayer.m_nickName + " disconnected form server.");
            ValraraMovment.__tryToDestroyView(_player);
        }
        [RPC]
        private void RpcUpdateMyColor(NetworkPlayer _player, float colorR, float colorG, float colorB)
        {
            RealPlayer _rp = GetPlayer(_player);
            if (_rp == null) return;
            _rp.m_color = new Color(colorR, colorG, colorB);
        }

        public static bool m_startingTheGame { get; internal set; } = false;
        public static bool m_gameStarted { get; private set; } = false;
        [RPC]
        private void RpcStartGame()
        {
            if (m_gameStarted) return;
            m_startingTheGame = false;
            m_gameStarted = true;

            GameManager.CurrentGameFileName = "valraraSave.rgd";
            GameManager.IsInNewGame = true;

            SceneManager.LoadScene("MainScene");
            ValraraChatWindow.SendInbuildMessage(false, "The game started!");
        }

        ////GameMaster
        public static global::Player m_myPlayer { get; private set; } = null;
        public static PersonController m_personController { get; private set; } = null;

        public static BlockMenu _blockMenu { get; private set; }
        public static Inventory m_inventory { get; private set; } = null;
        /// <summary>
        /// Null when no inventory has been found yet; otherwise the PlayerInventory component on
        /// the same object.
        /// </summary>
        public static PlayerInventory m_playerInventory
        {
            get
            {
                if (m_inventory == null) return null;
                return m_inventory.GetComponent<PlayerInventory>();
            }
        }

        /// <summary>
        /// Both branches do nothing unless a game has started. Returning to the main menu during a
        /// game closes the connection. Loading MainScene looks up the inventory, the "_CanvasGame"
        /// canvas and its BlockMenu, and quits the application if any of them is missing or the
        /// lookup throws.
        /// </summary>
        private void OnSceneWasLoaded(Scene scene, LoadSceneMode loadType)
        {
            DebugPlus.Log("OnLevelLoaded: " + scene.name + " /w type: " + loadType.ToString());

            if (scene.name == "MainMenuScene")
            {

                if (!m_gameStarted) return;
                if (Network.isClient || Network.isServer) { CloseConnection(); }
            }
            else if (scene.name == "MainScene")
            {
                if (!m_gameStarted) return;
                DebugPlus.Log("Initializing main scene.");
                try
                {
                    m_inventory = FindObjectOfType<Inventory>();
                    if (m_inventory == null)
                    {
                        DebugPlus.LogError("Failed to get inventory.");
                        Application.Quit();
                        return;
                    }
                    GameObject _canvas = GameObject.Find("_CanvasGame");
                    if (_canvas == null)
                    {
                        DebugPlus.LogError("Failed to get canvas");
                        Application.Quit();
                        return;
                    }
                    // The true argument includes inactive children, so the block menu is found
                    // even when it is hidden.
                    BlockMenu _tempBlockMenu = _canvas.GetComponentInChildren<BlockMenu>(true);
                    if (_tempBlockMenu != null)
                    {
                        _blockMenu = _tempBlockMenu;
                    }
                    else
                    {
                        DebugPlus.LogError("Failed to get blockMenu. (OnSceneWasLoaded) (Global/Initialize)");
                        Application.Quit();
                        return;
                    }
                }
                catch (Exception exc)
                {
                    DebugPlus.LogError("Fatal to initialize valrara scene.");
                    DebugPlus.LogException(exc);
                    Application.Quit();
                    return;
                }
                DebugPlus.Log("Main scene initializations done.");

                // The player object may not exist yet in this frame, so the remaining setup waits
                // in a coroutine.
                StartCoroutine(WaitForPlayer());
            }
        }
        /// <summary>
        /// Polls once per frame until a Player is found, then looks up the PersonController, swaps
        /// the pickup component and announces this peer's capsule to everyone.
        /// </summary>
        private IEnumerator WaitForPlayer()
        {
            // This only delays one frame and does not skip anything; with m_myPlayer already set,
            // the loop below does not run.
            if (m_myPlayer != null) yield return null;
            Scene _activeScene = SceneManager.GetActiveScene();
            while (_activeScene.name == "MainScene" && m_myPlayer == null)
            {
                m_myPlayer = FindObjectOfType<global::Player>();
                yield return null;
            }

            m_personController = FindObjectOfType<PersonController>();
            if (m_personController != null)
            {
                DebugPlus.Log("PersonController OK.");
            }
            else
            {
                DebugPlus.LogError("Failed to get personController. (WaitForPlayer) (Global/Initialize)");
            }

            // Replaces the game's Pickup with ValraraPickup on the same object, copying pickupMask
            // before the original is destroyed.
            Pickup _pickupItem = FindObjectOfType<Pickup>();
            if (_pickupItem != null)
            {
                ValraraPickup _pickupValrara = _pickupItem.gameObject.AddComponent<ValraraPickup>();
                _pickupValrara.pickupMask = _pickupItem.pickupMask;
                Destroy(_pickupItem);
                DebugPlus.Log("Swap to demppickup OK.");
            }
            else
            {
                DebugPlus.LogError("Failed to swap pickup. (WaitForPlayer) (Global/Initialize)");
            }

            // If a save is waiting to be loaded, the capsule is announced in the load's completion
            // callback, so other peers see this player only after loading. Otherwise it is
            // announced at once.
            if (m_targetSaveToLoad != null)
            {
                ValraraSaveMaestro._valraraSaveMaestro.StartCoroutine(ValraraSaveMaestro._valraraSaveMaestro.LoadValraraSave(m_targetSaveToLoad, () =>
                  {
                      m_networkView.RPC("RpcMakeMyCapsule", RPCMode.All, Network.player, m_myPlayer.transform.position);
                  }));
            }
            else
            {
                m_networkView.RPC("RpcMakeMyCapsule", RPCMode.All, Network.player, m_myPlayer.transform.position);
            }
        }
        /// <summary>
        /// While a game is running and this peer is connected, Time.timeScale is forced back to 1
        /// every frame, overriding any other change to it.
        /// </summary>
        private void Update()
        {
            if (!m_gameStarted) return;

            if (!Network.isClient && !Network.isServer) { return; }

            Time.timeScale = 1.0f;
        }

        //GAME EVENT
        public void OnDropItem(PickupItem item)
        {
            if (!m_gameStarted) return;
            item.transform.name = @"_dp" + UnityEngine.Random.Range(9999, 999999).ToString();
            Vector3 _position = GameManager.singleton.player.transform.position + GameManager.singleton.player.transform.forward;
            item.transform.position = _position;
            item.transform.GetComponent<Rigidbody>().velocity = Vector3.zero;
            item.transform.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
            item.transform.GetComponent<Rigidbody>().freezeRotation = true;
            DebugPlus.Log("OnDropItem (Global) (Global) [Index: " + item.iItem.index + " ][Ammount: " + item.amount + " ][String: " + item.transform.name + "]");
            ValraraPlayerEvents._valraraPlayerEvents.m_networkView.RPC("RpcMakeDrop", RPCMode.All, Network.player, item.transform.name, (int)item.iItem.index, item.amount, _position);
        }
        public void OnNetCollect(Net _net)
        {
            if (!m_gameStarted) return;
            _net.collector.AddCollectedItemsToInventory();
        }
        /// <summary>
        /// Builds a ';'-terminated list of the collected names, so two planks give "a;b;". The list
        /// is sent to the others when there are any (a host with clients, or a client). Each
        /// collected plank is then removed from the local plank list, and a name that is not found
        /// is logged.
        /// </summary>
        public void OnICollectItemsForItemCollector(ValraraItemCollectorData data)
        {
            if (!m_gameStarted) return;

            ItemCollector itemCollector = data.m_itemCollector.GetComponent<ItemCollector>();

            DebugPlus.Log("OnICollectItemsForItemCollector (Global) (Others) [Name: " + data.m_itemCollector.parent.name + " ] (ItemsCount: " + itemCollector.pickedUpItems.Count + ")");

            string _items = string.Empty;
            for (int i = 0; i < itemCollector.pickedUpItems.Count; i++)
            {
                _items += itemCollector.pickedUpItems[i].name + ";";
            }
            if (Network.connections.Length != 0 || Network.isClient)
            {
                ValraraPlayerEvents._valraraPlayerEvents.m_networkView.RPC("RpcToCollectItemsFromNet", RPCMode.Others, Network.player, data.m_itemCollector.parent.name, _items);
            }
            for (int i = 0; i < itemCollector.pickedUpItems.Count; i++)
            {
                ValraraPlankSpawner.PlankData _plankData = ValraraPlankSpawner.GetPlankFromName(itemCollector.pickedUpItems[i].name);
                if (_plankData == null)
                {
                    DebugPlus.LogError("Failed to get plankData (OnICollectItemsForItemCollector) (" + itemCollector.pickedUpItems[i].name + ")");
                }
                else
                {
                    ValraraPlankSpawner.m_planks.Remove(_plankData);
                }
            }
        }
        /// <summary>
        /// Asks the other peers to delete the drop by its name, but only when this peer has
        /// connections.
        /// </summary>
        public void OnDropTimeOut(DropItem item)
        {
            if (!m_gameStarted) return;
            DebugPlus.Log("OnDropTimeOut (Server) (Others) [Name: " + item.name + " ]");
            if (Network.connections.Length != 0)
            {
                ValraraPlayerEvents._valraraPlayerEvents.m_networkView.RPC("RpcServerDeleteDrop", RPCMode.Others, item.transform.name);
            }
        }
        //BLOCKPLEACE
        public void OnBlockPleace(Block block)
        {
            if (!m_gameStarted) return;
            if (block == null)
            {
                DebugPlus.LogError("OnBlockPleace (block == null)");
                return;
            }
            Transform _blockTransform = block.transform;
            Vector3 _blockPosition = _blockTransform.localPosition;
            Quaternion _blockRotation = _blockTransform.localRotation;

            string _blockString = "_blck" + UnityEngine.Random.Range(9999, 9999999).ToString();
            _blockTransform.name = _blockString;

            BlockType _type = block.type;
            if (ValraraBlockPleacer.GetBlockFromType(_type) == null)
            {
                DebugPlus.LogError("Failed to get blockFromType. (OnBlockPleace) (Global)");
                ValraraChatWindow.SendInbuildMessage(true, "OnBlockPleace (InternalPacketError) (" + _type + ")");
                return;
            }

            ValraraBlockPleacer.BlockData _newBlockData = new ValraraBlockPleacer.BlockData() { blockString = _blockString, m_blockTransform = _blockTransform, m_type = _type };
            ValraraBlockPleacer.m_blockData.Add(_newBlockData);

            DebugPlus.Log("OnBlockPleace (Global) (Others) [GhostName: " + _blockTransform.name + " ][Name: " + _type.ToString() + " ][BlockString: " + _blockString + " ][Position: " + _blockPosition.ToString() + "][Rotation: " + _blockRotation.ToString() + "]");

            if (Network.connections.Length != 0 || Network.isClient)
            {
                ValraraBlockPleacer._valraraBlockPleacer.m_networkView.RPC("RpcToPleaceBlock", RPCMode.Others, Network.player, (int)_type, _blockString, _blockPosition, _blockRotation);
            }
        }
        /// <summary>
        /// Other peers find the block to destroy by the transform name given in OnBlockPleace.
        /// </summary>
        public void OnBlockDestroy(Block block)
        {
            if (!m_gameStarted) return;
            DebugPlus.Log("OnBlockDestry (Global) (Others) [Name: " + block.name + " ]");
            if (Network.connections.Length != 0 || Network.isClient)
            {
                ValraraBlockPleacer._valraraBlockPleacer.m_networkView.RPC("RpcToDestroyBlock", RPCMode.Others, Network.player, block.transform.name);
            }
        }
        /// <summary>
        /// Each null check logs and stops. Only a bite that destroys the block is sent to the
        /// others; damage alone stays local.
        /// </summary>
        public void OnSharkDamageBuilding(ValraraBiteBlockData _data)
        {
            if (!m_gameStarted) return;
            if (_data == null)
            {
                DebugPlus.LogError("OnSharkDamageBuilding <NO> _data == null.");
                return;
            }
            if (_data.m_block == null)
            {
                DebugPlus.LogError("OnSharkDamageBuilding <NO> _data.m_block == null.");
                return;
            }
            if (_data.m_block.name == null)
            {
                DebugPlus.LogError("OnSharkDamageBuilding <NO> _data.m_block.name == null.");
                return;
            }
            DebugPlus.Log("OnSharkDamageBuilding (Server) [NAME: " + _data.m_block.name + "][DAMAGE: " + _data.m_damage + "][DESTROY: " + _data.m_destroy.ToString() + " ]");
            if (_data.m_destroy)
            {
                DebugPlus.LogError("Sending destroyBlock message. (OnSharkDamageBuilding) (OnServer) (Others)");
                if (Network.connections.Length != 0 || Network.isClient)
                {
                    ValraraBlockPleacer._valraraBlockPleacer.m_networkView.RPC("RpcToDestroyBlock", RPCMode.Others, Network.player, _data.m_block.name);
                }
            }
        }

        public static bool IDied { get; private set; } = false;
        /// <summary>
        /// Resets the local character: PlayerStats.Start is run again, the controller is moved to
        /// (0, 1, 0) with no rotation, every slot is emptied and a single RadialAxe is given. If
        /// PlayerStats is missing, this peer disconnects. It depends on m_personController and
        /// m_inventory from the scene setup.
        /// </summary>
        public static void MakeDefaultCharacter()
        {
            if (!m_gameStarted) return;

            var playerStats = FindObjectOfType<PlayerStats>();
            if (playerStats == null)
            {
                DebugPlus.LogError("Failed to get playerStats. (MakeDefaultCharacter) (Global) (Global)");
                Network.Disconnect();
                return;
            }
            playerStats.Start();

            m_personController.transform.position = new Vector3(0, 1, 0);
            m_personController.transform.rotation = Quaternion.identity;

            for (int i = 0; i < m_inventory.allSlots.Count; i++)
            {
                var slot = m_inventory.allSlots[i];
                if (!slot.IsEmpty())
                {
                    m_inventory.RemoveItem(slot.iItem, slot.amount);
                }
            }
            m_inventory.AddItem(ItemIndex.RadialAxe, 1);
            DebugPlus.Log("MakeDefaultCharacter. Done!");
        }
        /// <summary>
        /// Clears IDied; it does nothing when the flag is already false.
        /// </summary>
        public static void ResetDie()
        {
            if (!IDied) return;
            IDied = false;
        }

        /// <summary>
        /// IDied blocks a nested second death while this one is handled. The death is broadcast,
        /// the character is reset, and ResetDie clears the flag again, so it is true only during
        /// this call.
        /// </summary>
        public void OnIDie(int code)
        {
            if (!m_gameStarted) return;
            if (!IDied)
            {
                IDied = true;
                DebugPlus.Log("I died. <Code: " + code + " >");
                ValraraPlayerEvents._valraraPlayerEvents.m_networkView.RPC("RpcOnPlayerDie", RPCMode.All, Network.player);
                MakeDefaultCharacter();
                ResetDie();
            }
        }
        /// <summary>
        /// Records the ESC menu state that OnGUI reads, and logs only when the value changes.
        /// </summary>
        public void OnMainMenu(bool value)
        {
            if (m_valraraESCMenu == value) return;
            DebugPlus.Log("OnMainMenu [Value: " + value.ToString() + " ]");
            m_valraraESCMenu = value;
        }

        //MAP

        public static ValraraGameSave m_targetSaveToLoad = null;
        //SAVING

        public static bool m_isMapReceived = false;
        /// <summary>
        /// The host sends this to each newly accepted client from RpcWriteData whenever it is not
        /// empty.
        /// </summary>
        public static string m_receivedMapName = string.Empty;
        [RPC]
        private void RpcSendMapName(string _name)
        {
            if(string.IsNullOrEmpty(_name))
            {
                m_isMapReceived = false;
            }
            else
            {
                m_isMapReceived = true;
            }
            m_receivedMapName = _name;
        }
        [RPC]
        private void RpcDoNewMap()
        {
            m_isMapReceived = false;
            m_receivedMapName = string.Empty;
        }
    }
}
