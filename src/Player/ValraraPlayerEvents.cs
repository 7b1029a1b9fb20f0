/*
 * Applies item-related RPCs (pickups, net collection, drops and deaths) to the local scene, and
 * keeps a static list of dropped items keyed by their string. Names sent over the network are
 * resolved through ValraraPlankSpawner's plank registry and ValraraBlockPleacer's block registry.
 * Collected objects go back to PoolManager, and their registry entries are removed so later
 * lookups for the same name fail. Net collection takes two stages: RpcOnNetCollect gathers the
 * item names from a net's collector, then rebroadcasts each name to all peers as
 * RpcOnNetCollectCheckPlank. The sending peer does this for its own collections, and the server
 * does it for collections sent by other peers.
 */
using System.Collections.Generic;
using UnityEngine;
using Valrara.Multiplayer.Data;
using Valrara.Multiplayer.Plank;
using Valrara.Multiplayer.Player.Movment;
using Valrara.Multiplayer.Player.Pleacer;
using Valrara.Multiplayer.UI;
namespace Valrara.Multiplayer.Player
{
    public class ValraraPlayerEvents : MonoBehaviour
    {
        /// <summary>
        /// Класс для держания данных про любой выброшенный предмет.
        /// <para>m_creator - Тот кто вырбосил. Drop - Строка характеризующая выброшенный объект.
        /// m_item - Публичный доступ к <see cref="DropItem"/> если он уже создан. <br />
        /// </para>
        /// </summary>
        public class DropData
        {
            /// <summary>
            /// The player whose RpcMakeDrop created this drop.
            /// </summary>
            public NetworkPlayer m_creator;
            /// <summary>
            /// The key compared by GetDrop. On remote peers it is also the pooled object's name.
            /// </summary>
            public string m_dropStirng = string.Empty;
            /// <summary>
            /// Null when the drop object has no DropItem component.
            /// </summary>
            public DropItem m_item;


        }
        /// <summary>
        /// Each drop string appears at most once, because RpcMakeDrop returns early when GetDrop
        /// already finds it.
        /// </summary>
        internal static List<DropData> m_dropData = new List<DropData>();
        internal static ValraraPlayerEvents _valraraPlayerEvents { get; private set; }

        public NetworkView m_networkView { get; private set; }
        void Awake()
        {
            _valraraPlayerEvents = this;
            m_networkView = GetComponent<NetworkView>();
            DebugPlus.Log("ValraraPlayerEvents Ready!");
        }

        /// <summary>
        /// When isDropped is 0, the name is looked up as a plank in ValraraPlankSpawner, and index
        /// selects the pool it returns to. Any other value means a drop from m_dropData, which
        /// always returns to pool index 25, the same index RpcMakeDrop takes it from, and index is
        /// ignored.
        /// </summary>
        [RPC]
        void RpcOnIPickup(NetworkPlayer _player, string name, int isDropped, int index)
        {
            DebugPlus.Log("OnIPickup (ReceivePacket) [Player: " + _player.guid + "][Name: " + name + "][IsDropped: " + isDropped + "]");
            if (isDropped == 0)
            {
                ValraraPlankSpawner.PlankData _plankData = ValraraPlankSpawner.GetPlankFromName(name);
                if (_plankData == null) { DebugPlus.Log("Failed to get plankData (OnIPickup) (" + name + ")"); return; }
                ValraraMovment.GetViewData(_player).m_animator.SetTrigger("pickup");
                // The object goes back to the pool and its entry is removed. A repeated RPC for
                // the same name stops at the null check above.
                PoolManager.singleton.ReturnToPool((ItemIndex)index, _plankData.m_plankTransform.gameObject);
                ValraraPlankSpawner.m_planks.Remove(_plankData);
                DebugPlus.Log("OnIPickup (EndOfPacket) Plank " + name + " was removed");
            }
            else
            {
                DropData _dropData = GetDrop(name);
                if (_dropData == null) { DebugPlus.Log("Failed to get dropData (OnIPickup) (" + name + ")"); return; }
                ValraraMovment.GetViewData(_player).m_animator.SetTrigger("pickup");
                PoolManager.singleton.ReturnToPool((ItemIndex)25, _dropData.m_item.transform.gameObject);
                m_dropData.Remove(_dropData);
                DebugPlus.Log("OnIPickup (EndOfPacket) Drop " + name + " was removed.");
            }
        }
        #region NetCollect (RUSSIAN)
        /// <summary>
        ///     (Событие) Взять предметы на удочку.
        ///     
        ///     Действия:
        ///     - Получить информацию о удочке <see cref="ValraraBlockPleacer.BlockData"/>.
        ///     - Очистить собранные удочкой предметы.
        ///     - Разослать адиннаковый пакет всем иначе рассинхрон.
        /// </summary>
        [RPC]
        void RpcOnNetCollect(NetworkPlayer _player, string _netName)
        {
            // Nothing happens unless ValraraMaestro knows the sending player.
            if (ValraraMaestro.GetPlayer(_player) == null) { DebugPlus.LogError("Failed to get reaPlayerData (RpcOnNetCollect)"); return; }
            // m_planksNames is filled whenever the net is found. m_serverNames is filled only on
            // the server when the sender is another peer, and only the broadcasts below read these
            // lists.
            List<string> m_planksNames = new List<string>();
            List<string> m_serverNames = new List<string>();
            DebugPlus.Log("RpcOnNetCollect Process.");
            ValraraBlockPleacer.BlockData _blockData = ValraraBlockPleacer.GetBlock(_netName);
            if (_blockData != null)
            {
                Net _net = _blockData.m_blockTransform.GetComponent<Net>();
                if (_net != null)
                {
                    ValraraMovment.ViewData _viewData = ValraraMovment.GetViewData(_player);
                    if (_viewData != null)
                        _viewData.m_animator.SetTrigger("pickup");
                    else DebugPlus.LogError("Failed to get viewData (RpcOnNetCollect)");
                    // The names are copied before ClearCollectedItems is called, because the
                    // broadcast below needs them afterwards.
                    for (int i = 0; i < _net.collector.pickedUpItems.Count; i++)
                        m_planksNames.Add(_net.collector.pickedUpItems[i].name);
                    if (Network.isServer)
                        if (Network.player != _player)
                            for (int i = 0; i < _net.collector.pickedUpItems.Count; i++)
                                m_serverNames.Add(_net.collector.pickedUpItems[i].name);
                    _net.collector.ClearCollectedItems();
                    DebugPlus.Log("netSucces. (ListOfPlanks: " + m_planksNames.Count + " Current: " + _net.collector.pickedUpItems.Count + " )");
                    
                }
                else { DebugPlus.LogError("Failed to get _net (RpcOnNetCollect)"); }
            }
            else { DebugPlus.LogError("Failed to get _blockData (RpcOnNetCollect)"); }
            
            /*
                Если это пакет разослать от создателя дерева то срабает это условие.
            */
            if (Network.player == _player)
            {
                DebugPlus.Log("Rpc maker are sending to check <" + m_planksNames.Count + "> planks to other players.");
                for (int i = 0; i < m_planksNames.Count; i++)
                    m_networkView.RPC("RpcOnNetCollectCheckPlank", RPCMode.All, m_planksNames[i]);
            }
            /*
                Если это пакет разослать от сервера всем кроме создателя дерева.
            */
            if (Network.isServer)
                if (Network.player != _player)
                {
                    DebugPlus.Log("Server are sending to check <" + m_planksNames.Count + "> planks to other players.");
                    for (int i = 0; i < m_serverNames.Count; i++)
                        m_networkView.RPC("RpcOnNetCollectCheckPlank", RPCMode.All, m_serverNames[i]);
                }
            
            DebugPlus.Log("End of RpcOnNetCollect.");
        }
        [RPC]
        void RpcOnNetCollectCheckPlank(string m_plankName)
        {
            // GetPlank is used here, not GetPlankFromName as in the other handlers.
            ValraraPlankSpawner.PlankData _plankData = ValraraPlankSpawner.GetPlank(m_plankName);
            if (_plankData != null)
            {
                // Only an active plank is pooled and unregistered. A null or inactive transform
                // leaves the registry entry in place.
                if (_plankData.m_plankTransform != null && _plankData.m_plankTransform.gameObject.activeSelf)
                {
                    PoolManager.singleton.ReturnToPool(_plankData.m_plankItemIndex, _plankData.m_plankTransform.gameObject);
                    ValraraPlankSpawner.m_planks.Remove(_plankData);
                }
                else DebugPlus.LogWarning("plankTransform == null or m_plankTraform.activeSelf == false (RpcOnNetCollectCheckPlank)");
            }
            else DebugPlus.LogWarning("Failed to get plankData (RpcOnNetCollectCheckPlank)");
        }
        #endregion
        /// <summary>
        /// Запустить событие на уничтожение коллекций предметов.
        /// </summary>
        [RPC]
        void RpcToCollectItemsFromNet(NetworkPlayer _player, string _blockName, string _names)
        {
            // Clears a net's collected items by two strategies. First it empties the collector on
            // the named block's "_netObjectCollider" child. If that does not leave the collector
            // empty, it falls back to the semicolon-separated _names list.
            DebugPlus.Log("ToCollectItemsFromNet [Block: " + _blockName + " ]");
            bool _clearByName = false;
            ValraraBlockPleacer.BlockData _blockData = ValraraBlockPleacer.GetBlock(_blockName);
            if (_blockData == null) { DebugPlus.LogError("Failed to find _blockData <collector> (RpcToCollectItemsFromNet)."); }
            else
            {
                ItemCollector _targetCollector = _blockData.m_blockTransform.FindChild("_netObjectCollider").GetComponent<ItemCollector>();
                if (_targetCollector != null) DebugPlus.Log("OnICollectItemsForItemCollector (CollectorItemsCount: " + _targetCollector.pickedUpItems.Count + ")"); else DebugPlus.LogError("OnICollectItemsForItemCollector _targetCollector == null.");
                if (_targetCollector != null && _targetCollector.pickedUpItems.Count != 0)
                {
                    ValraraMovment.GetViewData(_player).m_animator.SetTrigger("pickup");
                    // The loop runs backwards because RemoveAt shifts later items. With 3 items, i
                    // runs 2, 1, 0 and every index stays valid.
                    for (int i = _targetCollector.pickedUpItems.Count - 1; i >= 0; i--)
                    {
                        if (!string.IsNullOrEmpty(_targetCollector.pickedUpItems[i].name))
                        {
                            ValraraPlankSpawner.PlankData _plankData = ValraraPlankSpawner.GetPlankFromName(_targetCollector.pickedUpItems[i].name);
                            if (_plankData == null) DebugPlus.LogError("Failed to get plankData (RpcToCollectItemsFromNet) (" + _targetCollector.pickedUpItems[i].name + ")");
                            else ValraraPlankSpawner.m_planks.Remove(_plankData);
                        }
                        else DebugPlus.LogError("_targetCollector.pickedUpItems[i].name == null or empty.");
                        // The item is pooled and removed from the collector even when its name was
                        // empty or no plank entry was found.
                        PoolManager.singleton.ReturnToPool(_targetCollector.pickedUpItems[i].iItem.index, _targetCollector.pickedUpItems[i].gameObject);
                        _targetCollector.pickedUpItems.RemoveAt(i);
                    }
                    DebugPlus.Log("Clear collected items success (" + _blockName + ") (Left: " + _targetCollector.pickedUpItems.Count + " ).");
                    // The name fallback is skipped only when the collector was found non-empty and
                    // ended empty. A missing block or an empty collector falls through to it.
                    if (_targetCollector.pickedUpItems.Count == 0) { _clearByName = true; }
                }
                else DebugPlus.LogError("Collector null or empty. (" + _blockName + ")");
            }
            if (!_clearByName)
            {
                // A trailing ';' or an empty _names yields empty entries, which the IsNullOrEmpty
                // check skips. For example, "a;b;" splits into "a", "b" and "".
                string[] _pickedUpItems = _names.Split(';');
                int _numoToClear = 0;
                DebugPlus.Log("Clearing ItemCollector by names ( Names: " + _pickedUpItems.Length + " )");
                if (_pickedUpItems.Length != 0)
                {
                    ValraraMovment.GetViewData(_player).m_animator.SetTrigger("pickup");
                        for (int i = 0; i < _pickedUpItems.Length; i++)
                            if (!string.IsNullOrEmpty(_pickedUpItems[i]))
                            {
                                ValraraPlankSpawner.PlankData _plankData = ValraraPlankSpawner.GetPlankFromName(_pickedUpItems[i]);
                                if (_plankData == null) { DebugPlus.LogError("Failed to get plankData (ByNames) (ToCollectItemsFromNet) (" + _pickedUpItems[i] + ")"); }
                                else
                                {
                                    ValraraPlankSpawner.m_planks.Remove(_plankData);
                                    PickupItem _pickUp = _plankData.m_plankTransform.GetComponent<PickupItem>();
                                    // The collector is looked up again for every name, from the
                                    // plank's parent transform.
                                    ItemCollector _targetCollector = null;
                                    if (_pickUp != null)
                                    {
                                        if (_targetCollector == null)
                                            _targetCollector = _plankData.m_plankTransform.parent.GetComponent<ItemCollector>();
                                        if (_targetCollector != null)
                                        {
                                            if (_targetCollector.pickedUpItems.Contains(_pickUp))
                                            {
                                                _targetCollector.pickedUpItems.Remove(_pickUp);
                                                // Counts only the items actually removed from a
                                                // collector list. The log below compares this count
                                                // with all split entries, including empty ones.
                                                _numoToClear++;
                                            }
                                        }
                                        else DebugPlus.LogError("Item collector (ByName) _targetCollector == null");
                                    }
                                    else DebugPlus.LogError("Item collector (ByName) _pickUp == null");
                                    // The plank is pooled even when it was not in any collector
                                    // list, because its registry entry is already gone.
                                    PoolManager.singleton.ReturnToPool(_plankData.m_plankItemIndex, _plankData.m_plankTransform.gameObject);
                                }
                            }
                }
                DebugPlus.Log("Items removed by names (" + _numoToClear + " of " + _pickedUpItems.Length + ")");
            }
            else DebugPlus.Log("Clearing by names not needed.");
            
            DebugPlus.Log("End of ToCollectItemsFromNet Packet.");
        }

        /// <summary>
        /// Получить данные о выброшенной модели.
        /// </summary>
        public static DropData GetDrop(string dropString)
        {
            // Linear scan by exact string. It returns null when nothing matches.
            foreach (DropData _item in m_dropData)
                if (_item.m_dropStirng == dropString)
                    return _item;
            return null;
        }

        /// <summary>
        /// Внутренний вызов функции на очистку выброшеных предметов.
        /// </summary>
        internal static void _tryToClearDrop()
        {
            // Drops are destroyed here rather than returned to the pool, and then the list is
            // emptied.
            foreach (DropData _drop in m_dropData)
                if (_drop.m_item != null)
                    Destroy(_drop.m_item.transform.gameObject);
            m_dropData.Clear();
        }

        /// <summary>
        /// Сделать выброс предмета.
        /// </summary>
        [RPC]
        void RpcMakeDrop(NetworkPlayer _player, string _dropString, int index, int ammount, Vector3 position)
        {
            // A repeated RPC for an existing drop string is ignored, which keeps m_dropData unique
            // per string.
            if (GetDrop(_dropString) != null) { return; }
            DropData _dropData = new DropData() { m_creator = _player, m_dropStirng = _dropString };

            // On other peers the drop is built from a pooled object. On the sending peer, the
            // object already exists under the drop string's name and only needs registering.
            if (Network.player != _player)
            {
                ValraraMovment.GetViewData(_player).m_animator.SetTrigger("drop");
                GameObject _dropItem = PoolManager.singleton.GetObjectFromPool((ItemIndex)25);
                SingletonGeneric<SoundManager>.Singleton.PlaySound("DropItem", 0.8f, 1.2f);
                if (_dropItem != null)
                {
                    PickupItem _pickUpItem = _dropItem.GetComponent<PickupItem>();

                    if (_pickUpItem != null)
                    {
                        // Naming the object with the drop string keeps its scene name equal to the
                        // registry key.
                        _pickUpItem.transform.name = _dropString;
                        _pickUpItem.transform.SetParent(GameManager.singleton.globalRaftParent);
                        _pickUpItem.transform.position = position;
                        IItem _iItem = Inventory.GetItemOfType((ItemIndex)index);
                        _pickUpItem.iItem = _iItem;
                        _pickUpItem.amount = ammount;
                        _pickUpItem.isDropped = true;

                        Rigidbody _rigidbody = _pickUpItem.GetComponent<Rigidbody>();
                        if (_rigidbody != null)
                        {
                            _rigidbody.velocity = Vector3.zero;
                            // Velocity is zeroed, X and Z position are frozen and rotation is
                            // locked, so the item can only move vertically.
                            _rigidbody.constraints = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
                            _rigidbody.freezeRotation = true;
                        }
                        DropItem _dropItemScript = _pickUpItem.transform.GetComponent<DropItem>();
                        if (_dropItemScript != null) _dropItemScript.ResetItem();
                        _dropData.m_item = _dropItemScript;
                        // The drop is registered only after a PickupItem was found. Without one,
                        // no entry is added and the handler falls through without logging.
                        m_dropData.Add(_dropData);
                        DebugPlus.Log("MakeDrop (EndOfPacket) [Player: " + _player.guid + " ][String: " + _dropString + " ][Index: " + (ItemIndex)index + " ][Ammount: " + ammount + " ][Poition: " + position.ToString() + "]");
                        return;
                    }
                }
                else DebugPlus.LogError("Fatal to get object froom pool (DropItem) (MakeDrop)");
            }
            else
            {
                // GameObject.Find returns only active objects, so an inactive local drop is
                // reported as missing.
                GameObject _dropItem = GameObject.Find(_dropString);
                if (_dropItem != null)
                {
                    _dropData.m_item = _dropItem.GetComponent<DropItem>();
                    m_dropData.Add(_dropData);
                    DebugPlus.Log("MakeDrop (EndOfPacket) (Local) [Player: " + _player.guid + " ][String: " + _dropString + " ][Index: " + (ItemIndex)index + " ][Ammount: " + ammount + " ][Position: " + position.ToString() + "]");
                }
                else DebugPlus.LogError("Failed to get dropGameObject (MakeDrop)");
            }
        }

        /// <summary>
        /// Получить запрос на отправку всем сообщения про удаление выброссаного предмета.
        /// <para>Запуск только на серваке.</para>
        /// </summary>
        [RPC]
        void RpcServerDeleteDrop(string _dropString)
        {
            // Returns the drop to pool index 25 and forgets it. An unknown string logs an error
            // and changes nothing.
            DropData _dropData = GetDrop(_dropString);
            if (_dropData == null) { DebugPlus.LogError("Failed to get dropData. (ServerDeleteDrop)"); return; }
            PoolManager.singleton.ReturnToPool((ItemIndex)25, _dropData.m_item.transform.gameObject);
            m_dropData.Remove(_dropData);
            DebugPlus.Log("ServerDeleteDrop (EndOfPacket) [STRING: " + _dropString + " ]");
        }

        [RPC]
        void RpcOnPlayerDie(NetworkPlayer _player)
        {
            // The dead player's nickname comes from ValraraMaestro and is posted as a chat
            // message. An unknown player only logs an error.
            RealPlayer _realPlayer = ValraraMaestro.GetPlayer(_player);
            if (_realPlayer != null)
                ValraraChatWindow.SendInbuildMessage(false, _realPlayer.m_nickName + " died.");
            else DebugPlus.LogError("Failed to get realPlayer. (OnPlayerDieEvent)");
        }
    }
}
