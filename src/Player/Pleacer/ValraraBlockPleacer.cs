/*
 * Keeps a static registry of blocks placed over the network, keyed by the string that also becomes
 * each block's GameObject name, and applies place and destroy RPCs to the local scene. Awake
 * stores the instance and its NetworkView. Update finds the game's BlockPlacer once the game has
 * started, networking is running and the local player exists. The RPC handlers and
 * GetBlockFromType depend on that placer. _tryToClearPleacer destroys every registered block,
 * empties the registry and drops the placer reference, so Update searches for it again.
 */
using System.Collections.Generic;
using UnityEngine;
using Valrara.Multiplayer.Player.Movment;
using Valrara.Multiplayer.UI;
namespace Valrara.Multiplayer.Player.Pleacer
{
    /// <summary>
    /// Компонент пола, такто за строительство и проверку факта строительства.
    /// </summary>
    public class ValraraBlockPleacer : MonoBehaviour
    {
        /// <summary>
        /// One entry per block created by RpcToPleaceBlock, linking the network string to the
        /// spawned transform and its type.
        /// </summary>
        public class BlockData
        {
            public Transform m_blockTransform;
            public string blockString;
            public BlockType m_type;
        }
        /// <summary>
        /// Static and shared: ValraraPlayerEvents resolves nets through GetBlock. Entries are added
        /// on placement and removed on destroy or clear. Duplicate strings are not rejected, and
        /// lookups return the first match.
        /// </summary>
        internal static List<BlockData> m_blockData = new List<BlockData>();
        internal static ValraraBlockPleacer _valraraBlockPleacer { get; private set; }
        /// <summary>
        /// Stays null until Update finds a BlockPlacer, and is reset to null by _tryToClearPleacer.
        /// </summary>
        public static BlockPlacer m_blockPleacer { get; internal set; }


        /// <summary>
        /// Returns null and logs while the placer has not been found yet. RpcToPleaceBlock treats
        /// that null as a failed lookup.
        /// </summary>
        public static Block GetBlockFromType(BlockType type)
        {
            if (m_blockPleacer == null) { DebugPlus.LogError("BlockPleacer fatal <null>."); return null; }
            return m_blockPleacer.GetBlockFromType(type);
        }
        public NetworkView m_networkView { get; private set; }
        void Awake()
        {
            _valraraBlockPleacer = this;
            m_networkView = GetComponent<NetworkView>();
            DebugPlus.Log("ValraraBlockPleacer Ready!");
        }
        /// <summary>
        /// The search repeats every frame while the placer is null, so a BlockPlacer that appears
        /// later is still picked up.
        /// </summary>
        void Update()
        {
            if (!ValraraMaestro.m_gameStarted) { return; }
            if (!Network.isClient && !Network.isServer) return;
            if (ValraraMaestro.m_myPlayer == null) return;
            if (m_blockPleacer == null)
                m_blockPleacer = FindObjectOfType<BlockPlacer>();
        }
        /// <summary>
        /// Получить данные о блоке.
        /// </summary>
        /// <param name="blockString"></param>
        /// <returns></returns>
        public static BlockData GetBlock(string blockString)
        {
            // Linear scan with ordinal string equality. It returns null for an unknown string or
            // an empty registry.
            foreach (BlockData _item in m_blockData)
                if (_item.blockString == blockString)
                    return _item;
            return null;
        }
        /// <summary>
        /// Внутренний вызов функции на очистку blockData и m_blockPleacer
        /// </summary>
        public static void _tryToClearPleacer()
        {
            // Entries whose GameObject was already destroyed compare equal to null in Unity and
            // are skipped.
            foreach (BlockData _item in m_blockData)
                if (_item.m_blockTransform != null)
                    Destroy(_item.m_blockTransform.gameObject);
            m_blockData.Clear();
            m_blockPleacer = null;
        }
        /// <summary>
        /// Разместить блок. (Он создается другим и отсылается всем.)
        /// </summary>
        /// <param name="_player">NetworkPlayer</param>
        /// <param name="ID"><see cref="BlockType"/></param>
        /// <param name="blockString">String name of raft</param>
        /// <param name="_blockPosition">Локальная позиция блока.</param>
        /// <param name="rotation">Rotation of Block</param>
        [RPC]
        void RpcToPleaceBlock(NetworkPlayer _player, int ID, string blockString, Vector3 _blockPosition, Quaternion rotation)
        {
            if (!ValraraMaestro.m_gameStarted) { return; }
            BlockType _type = (BlockType)ID;
            Block _block = GetBlockFromType(_type);

            if (_block != null)
            {
                // The block is instantiated at the origin and then parented. Local rotation and
                // position are set after SetParent, so the received values take effect relative to
                // globalRaftParent.
                GameObject _raft = Object.Instantiate(_block.prefab, Vector3.zero, Quaternion.identity);
                _raft.transform.SetParent(GameManager.singleton.globalRaftParent);
                _raft.transform.localRotation = rotation;
                _raft.transform.localPosition = _blockPosition;
                // Naming the object with blockString makes its scene name match the registry key.
                _raft.name = blockString;
                Block _raftComponent = _raft.GetComponent<Block>();

                if (_raftComponent.overlappingComponent != null)
                {
                    _raftComponent.overlappingComponent.RestoreToDefaultMaterial();
                }
                _raftComponent.RefreshOverlapps();
                _raftComponent.OnFinishedPlacement();
                // Registering the string lets a later RpcToDestroyBlock, or a net lookup in
                // ValraraPlayerEvents, find this block by name.
                BlockData _blockData = new BlockData()
                {
                    m_blockTransform = _raft.transform,
                    blockString = blockString,
                    m_type = _type
                };
                m_blockData.Add(_blockData);
                // The block is tracked both here and in the placer's allPlacedBlocks.
                // RpcToDestroyBlock undoes both through RemoveBlock and m_blockData.Remove.
                m_blockPleacer.allPlacedBlocks.Add(_raftComponent);
                // Plays the placing animation on the avatar of the player who sent the RPC.
                ValraraMovment.GetViewData(_player).m_animator.SetTrigger("pleace");
                SingletonGeneric<SoundManager>.Singleton.PlaySound("PlaceObject", 0.8f, 1.2f);
            }
            else
            {
                // An unknown type is reported both in chat and in the log, and nothing is spawned.
                ValraraChatWindow.SendInbuildMessage(true, "ValraraPleaceBlock ReceivePacket Error (" + _type + ")");
                DebugPlus.LogError("Failed to get block.(ToPleaceBlock) (" + _type + ")");
            }

        }
        /// <summary>
        /// Разрушить блок.
        /// </summary>
        /// <param name="_player"></param>
        /// <param name="blockString"></param>
        [RPC]
        void RpcToDestroyBlock(NetworkPlayer _player, string blockString)
        {
            if (!ValraraMaestro.m_gameStarted) { return; }
            DebugPlus.Log("RpcRoDestroyBlock [String: " + blockString + " ]");

            Block raftComponent;

            // Blocks with these seven fixed names are looked up in the scene by name instead of in
            // m_blockData. They are removed from the placer and the handler returns early.
            if (blockString == "Foundation (6)" || blockString == "Foundation (5)" || blockString == "Foundation (4)" || blockString == "Foundation (3)" || blockString == "Foundation (2)" || blockString == "Foundation (1)" || blockString == "Foundation (0)")
            {
                raftComponent = GameObject.Find(blockString).GetComponent<Block>();
                m_blockPleacer.RemoveBlock(raftComponent);
                ValraraMovment.GetViewData(_player).m_animator.SetTrigger("pleace");
                DebugPlus.Log("ToDestroyBlock (EndOfPacket) Default building destroyed <" + blockString + ">");
                return;
            }
            
            // Any other name must be in the registry. If it is missing, nothing is removed, but
            // the animation and the log still run.
            BlockData _blockData = GetBlock(blockString);
            if (_blockData == null) { DebugPlus.LogError("Failed to get blockData (ToDestroyBlock) (" + blockString + ") (Destroy failed)"); }
            else
            {
                raftComponent = _blockData.m_blockTransform.GetComponent<Block>();

                m_blockPleacer.RemoveBlock(raftComponent);
                // Removing the entry after RemoveBlock makes a later GetBlock for the same string
                // return null.
                m_blockData.Remove(_blockData);
            }
            ValraraMovment.GetViewData(_player).m_animator.SetTrigger("pleace");
            DebugPlus.Log("ToDestroyBlock (EndOfPacket) Player building destroyed <" + blockString + ">");
        }
        [RPC]
        void RpcToDamageBlock(NetworkPlayer _player, string blockString, int _ammount)
        {
            if (!ValraraMaestro.m_gameStarted) { return; }
            DebugPlus.Log("RpcToDamageBlock " + blockString);
        }

    }
}
