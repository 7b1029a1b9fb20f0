/*
 * Saves, loads and transfers the game world over Unity's legacy networking. For a save, each peer
 * that receives RpcReceiveSaveMessage sends its non-empty inventory slots to the server; once
 * every player except the host has reported done, SaveValraraGame gathers player positions, placed
 * blocks and the shark into a ValraraGameSave and writes it with BinaryFormatter. Loading reads
 * the file through a binder that admits only data-namespace types, rebuilds blocks and the local
 * player in LoadValraraSave, and keeps the data so the next save can carry over absent players.
 * SendMapDataToAllPlayers streams a save to each client piece by piece; each client rebuilds it
 * and reports ready, and the game starts once the server sees every player ready.
 */
using Valrara.Multiplayer.Data;
using Valrara.Multiplayer.Player.Movment;
using Valrara.Multiplayer.Player.Pleacer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;

namespace Valrara.Multiplayer
{
  public class ValraraSaveMaestro : MonoBehaviour
  {
    //Singelton
    public static ValraraSaveMaestro _valraraSaveMaestro { get; private set; }

    //Componets
    public NetworkView m_networkView { get; private set; }

    /// <summary>
    /// Built on a client between RpcStarToWriteSaveContent and RpcEndOfSaveContent; while it is
    /// null, RpcWriteSaveContent drops incoming pieces.
    /// </summary>
    private ValraraGameSave m_receivedSave;

    /// <summary>
    /// Needs a NetworkView on the same object; every RPC in this class is sent through it.
    /// </summary>
    private void Awake()
    {
      _valraraSaveMaestro = this;
      m_networkView = GetComponent<NetworkView>();
    }

    /// Check if the save already exists
    public static bool MapExist(string name)
    {
      if (File.Exists("valrara/save/" + name + ".demps"))
      {
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// Client-side counters for an incoming transfer, reset by RpcStarToWriteSaveContent and
    /// broadcast after each received piece.
    /// </summary>
    int m_itemsToReceive = 0;
    int m_itemsReceived = 0;

    /// <summary>
    /// On success value is the file size in bytes; for a missing file it is 0 and the result is
    /// false.
    /// </summary>
    public static bool MapBytes(string name, out long value)
    {
      string _directory = "valrara/save/" + name + ".demps";
      if (File.Exists(_directory))
      {
        FileInfo _fileInfo = new FileInfo(_directory);
        value = _fileInfo.Length;
        return true;
      }
      else
      {
        value = 0;
        return false;
      }
    }

    public static bool m_isSavingGame { get; internal set; }

    /// <summary>
    /// Sends one RpcSendMyItemData per non-empty slot with the item index and amount, then
    /// RpcOnIDoneSending last, so the done call follows every item call.
    /// </summary>
    [RPC]
    private void RpcReceiveSaveMessage()
    {
      //Send mine data
      for (int i = 0; i < ValraraMaestro.m_inventory.allSlots.Count; i++)
      {
        if (ValraraMaestro.m_inventory.allSlots[i].IsEmpty() == false)
        {
          m_networkView.RPC("RpcSendMyItemData", RPCMode.Server, Network.player, (int)ValraraMaestro.m_inventory.allSlots[i].iItem.index, ValraraMaestro.m_inventory.allSlots[i].amount);
        }
      }
      m_networkView.RPC("RpcOnIDoneSending", RPCMode.Server, Network.player);
    }
    /// <summary>
    /// Server side: appends the item to that player's m_staticItemsList, which SaveValraraGame
    /// later writes out; items from an unknown player are dropped.
    /// </summary>
    [RPC]
    private void RpcSendMyItemData(NetworkPlayer player, int itemID, int itemAmmount)
    {
      var modelPlayer = ValraraMaestro.GetPlayer(player);
      if (modelPlayer != null)
      {
        modelPlayer.m_staticItemsList.Add(new ValraraGameSave_PlayerInventoryItem()
        {
          m_itemID = itemID,
          m_itemCount = itemAmmount,
        });
      }
    }
    [RPC]
    private void RpcOnIDoneSending(NetworkPlayer player)
    {
      DebugPlus.Log("RpcOmImDoneSending player: " + player.ipAddress + ":" + player.port);
      var modelPlayer = ValraraMaestro.GetPlayer(player);
      if (modelPlayer == null)
      {
        DebugPlus.LogError("Failed to get playerData (RpcOnImDoneSending)");
        return;
      }
      modelPlayer.m_sendingItemsDone = true;

      // Only the last not-done player found is kept; it is enough to know whether anyone is still
      // pending. The host never sends items to itself, so its own flag may stay false; it is
      // passed over, so it neither blocks the save nor hides a client that is still sending.
      RealPlayer playerNotDone = null;
      RealPlayer host = ValraraMaestro.GetPlayer(Network.player);
      foreach (var item in ValraraMaestro.m_players)
      {
        if (!item.m_sendingItemsDone && item != host)
        {
          playerNotDone = item;
        }
      }

      if (playerNotDone == null)
      {
        DebugPlus.Log("Saving.");
        // Runs on the singleton so the save uses the configured host game name as its file name.
        _valraraSaveMaestro.StartCoroutine(_valraraSaveMaestro.SaveValraraGame(ValraraConfiguration.m_used.m_hostGameName));
      }
      else
      {
        DebugPlus.Log("Player " + playerNotDone.m_nickName + " is still not done with sending.");
      }
    }

    /// <summary>
    /// Writes valrara/save/&lt;name&gt;.demps. m_isSavingGame stays true for the whole run, including
    /// the one second wait.
    /// </summary>
    internal IEnumerator SaveValraraGame(string m_fileName)
    {
      m_isSavingGame = true;
      yield return new WaitForSeconds(1f);
      string _directory = "valrara/save/";

      string _path = _directory + m_fileName + ".demps";

      // Only the folder is created here; an existing file is overwritten later by WriteAllBytes.
      if (File.Exists(_path) == false)
      {
        if (Directory.Exists(_directory) == false)
        {
          Directory.CreateDirectory(_directory);
        }
      }

      ValraraGameSave m_sav = new ValraraGameSave();
      m_sav.m_tagetName = m_fileName;

      // Each networked player view becomes one saved player. If GetPlayer finds no record, reading
      // its nickname throws; that is caught and logged, and the other players are still saved.
      foreach (var item in ValraraMovment.m_playersView)
      {
        try
        {
          var _player = ValraraMaestro.GetPlayer(item.m_networkPlayer);
          // m_items refers to the player's live item list, not a copy.
          var saveItem = new ValraraGameSave_Player()
          {
            m_nickName = _player.m_nickName,
            m_position = new ValraraGameSave_Vector3(item.m_position),
            m_rotation = new ValraraGameSave_Vector3(item.m_rotation.eulerAngles),
            m_items = _player.m_staticItemsList,
          };
          m_sav.m_player.Add(saveItem);
        }
        catch (Exception ex)
        {
          DebugPlus.LogError("Failed to write player data: " + ex.Message);
          DebugPlus.LogException(ex);
        }
      }
      // Players from the last loaded save whose nickname matches no current player are copied
      // over, so absent players keep their data: if the loaded save had A and B and only A is
      // online, the new file holds A's current state and B's old one.
      if (m_loadedSaveData != null)
      {
        foreach (var item in m_loadedSaveData.m_player)
        {
          try
          {
            bool found = false;
            for (int i = 0; i < m_sav.m_player.Count; i++)
            {
              if (m_sav.m_player[i].m_nickName == item.m_nickName)
              {
                found = true;
              }
            }

            if (found == false)
            {
              var _saveItem = new ValraraGameSave_Player()
              {
                m_nickName = item.m_nickName,
                m_position = item.m_position,
                m_rotation = item.m_rotation,
                m_items = item.m_items,
              };
              m_sav.m_player.Add(_saveItem);
            }
          }
          catch (Exception ex)
          {
            DebugPlus.LogError("Failed to write oldplayer data: " + ex.Message);
            DebugPlus.LogException(ex);
          }

        }
      }

      // Blocks whose transform is gone or has an empty name are skipped. Storage blocks are
      // written as ValraraGameSave_EntityChest with an empty item list, but both kinds go into
      // m_entitys, and every block gets a fixed health of 100.
      foreach (var item in ValraraBlockPleacer.m_blockData)
      {
        try
        {
          if (item.m_blockTransform != null)
          {
            if (string.IsNullOrEmpty(item.m_blockTransform.name) == false)
            {
              if (item.m_type == BlockType.Storage_Small || item.m_type == BlockType.Storage_Medium || item.m_type == BlockType.Storage_Large)
              {
                var _data = new ValraraGameSave_EntityChest()
                {
                  entityID = (int)item.m_type,
                  entitySting = item.m_blockTransform.name,
                  health = 100,
                  m_position = new ValraraGameSave_Vector3(item.m_blockTransform.transform.localPosition),
                  m_eulerRotation = new ValraraGameSave_Vector3(item.m_blockTransform.transform.localRotation.eulerAngles),
                  m_items = new List<ValraraGameSave_PlayerInventoryItem>()
                };
                m_sav.m_entitys.Add(_data);
              }
              else
              {
                var _data = new ValraraGameSave_Entity()
                {
                  entityID = (int)item.m_type,
                  entitySting = item.m_blockTransform.name,
                  health = 100,
                  m_position = new ValraraGameSave_Vector3(item.m_blockTransform.transform.localPosition),
                  m_eulerRotation = new ValraraGameSave_Vector3(item.m_blockTransform.transform.localRotation.eulerAngles),
                };
                m_sav.m_entitys.Add(_data);
              }

            }
          }
        }
        catch (Exception ex)
        {
          DebugPlus.LogError("Failed to write block data: " + ex.Message);
          DebugPlus.LogException(ex);
        }
      }

      try
      {
        // If the shark instance is missing, this throws, is logged, and the save goes on with
        // m_shark left as it was.
        m_sav.m_shark = new ValraraGameSave_Shark()
        {
          health = 100,
          m_sharkPosition = new ValraraGameSave_Vector2(Shark.ValraraShark.m_valraraShark.m_position)
        };
      }
      catch (Exception ex)
      {
        DebugPlus.LogError("Failed to write shark data: " + ex.Message);
        DebugPlus.LogException(ex);
      }

      // Only SerializationException is caught; other errors leave m_isSavingGame set to true. The
      // save is serialized in memory first, so a failed serialize leaves an old save as it was.
      MemoryStream stream = new MemoryStream();
      try
      {
        BinaryFormatter binaryFormatter = new BinaryFormatter();
        binaryFormatter.Serialize(stream, m_sav);
        File.WriteAllBytes(_path, stream.ToArray());
        DebugPlus.Log("Make " + m_fileName + " save.");
      }
      catch (SerializationException ex)
      {
        DebugPlus.LogError("Failed to serialize valrara save. Reason: " + ex.Message);
        DebugPlus.LogException(ex);
      }
      finally
      {
        stream.Close();
      }
      m_isSavingGame = false;

      // Only the server announces the save in chat.
      if (Network.isServer)
      {
        UI.ValraraChatWindow.SendHostMessage(UI.ValraraChatWindow.HostMessageType.NORMAL, false, "Host saved the game.");
      }
    }
    public static bool m_isLoadingData { get; private set; }
    /// <summary>
    /// Null until a LoadValraraSave run finishes; SaveValraraGame reads it to carry over absent
    /// players.
    /// </summary>
    public static ValraraGameSave m_loadedSaveData { get; private set; }
    /// <summary>
    /// The file name is taken as given, with no ".demps" added, unlike MapExist and SaveValraraGame.
    /// Returns null if the file is missing or fails to deserialize; either is logged.
    /// </summary>
    public ValraraGameSave LoadValraraGameSaveData(string m_fileName)
    {
      ValraraGameSave _save = null;

      string _path = "valrara/save/" + m_fileName;

      if (File.Exists(_path))
      {
        BinaryFormatter binaryFormatter = new BinaryFormatter();
        // Every type named in the file goes through SaveDataBinder before an object is created.
        binaryFormatter.Binder = new SaveDataBinder();
        FileStream stream = File.Open(_path, FileMode.Open);
        try
        {
          _save = (ValraraGameSave)binaryFormatter.Deserialize(stream);
        }
        catch (SerializationException ex)
        {
          DebugPlus.LogError("Failed to serialize valrara save. Reason: " + ex.Message);
        }
        finally
        {
          stream.Close();
        }
      }
      else
      {
        DebugPlus.LogError("Save " + _path + " not exists.");
      }
      return _save;
    }

    /// <summary>
    /// A call made while another load runs, or with a null save, ends at once and never calls
    /// onDone.
    /// </summary>
    internal IEnumerator LoadValraraSave(ValraraGameSave m_valrara, Action onDone)
    {
      if (m_isLoadingData)
      {
        yield break;
      }

      if (m_valrara == null)
      {
        DebugPlus.LogError("Loaded valrara data corrupted.");
        yield break;
      }

      m_isLoadingData = true;
      DebugPlus.Log("LoadValraraSaveStart.");

      float time = Time.time;
      // Waits up to five seconds for a BlockPlacer to appear, then goes on whether or not one was
      // found.
      while (FindObjectOfType<BlockPlacer>() == null)
      {
        if (Time.time >= time + 5f)
        {
          break;
        }
        yield return null;
      }
      if(ValraraBlockPleacer.m_blockPleacer == null)
      {
        ValraraBlockPleacer.m_blockPleacer = FindObjectOfType<BlockPlacer>();
      }

      DebugPlus.Log("LoadValraraSaveProcess [Entitys: " + m_valrara.m_entitys.Count + " ]");
      // Each entity is created at the origin, parented to the raft, then given its saved local
      // rotation and position and finished as a placed block. It is recorded in both m_blockData
      // and the placer's list, so a later save writes it again. Ids that map to no block are
      // logged and skipped.
      foreach (var item in m_valrara.m_entitys)
      {
        var toPlaceBlock = ValraraBlockPleacer.GetBlockFromType((BlockType)item.entityID);
        if (toPlaceBlock != null)
        {
          GameObject gameObject = UnityEngine.Object.Instantiate(toPlaceBlock.prefab, Vector3.zero, Quaternion.identity);
          gameObject.transform.SetParent(GameManager.singleton.globalRaftParent);
          gameObject.transform.localRotation = Quaternion.Euler(item.m_eulerRotation.ToVector3());
          gameObject.transform.localPosition = item.m_position.ToVector3();
          gameObject.name = item.entitySting;
          Block component = gameObject.GetComponent<Block>();
          if (component.overlappingComponent != null)
          {
            component.overlappingComponent.RestoreToDefaultMaterial();
          }
          component.RefreshOverlapps();
          component.OnFinishedPlacement();
          ValraraBlockPleacer.BlockData _block = new ValraraBlockPleacer.BlockData
          {
            m_blockTransform = gameObject.transform,
            blockString = item.entitySting,
            m_type = (BlockType)item.entityID,
          };

          ValraraBlockPleacer.m_blockData.Add(_block);
          ValraraBlockPleacer.m_blockPleacer.allPlacedBlocks.Add(component);
        }
        else
        {
          DebugPlus.LogError("LoadProcess Failed to get block. (ToPleaceBlock) (" + (BlockType)item.entityID + ")");
        }
      }
      // Same placement steps for entries in m_chest; SaveValraraGame puts storage blocks into
      // m_entitys, so those are placed by the loop above.
      foreach (var item in m_valrara.m_chest)
      {
        var toPlaceBlock = ValraraBlockPleacer.GetBlockFromType((BlockType)item.entityID);
        if (toPlaceBlock != null)
        {
          GameObject gameObject = UnityEngine.Object.Instantiate(toPlaceBlock.prefab, Vector3.zero, Quaternion.identity);
          gameObject.transform.SetParent(GameManager.singleton.globalRaftParent);
          gameObject.transform.localRotation = Quaternion.Euler(item.m_eulerRotation.ToVector3());
          gameObject.transform.localPosition = item.m_position.ToVector3();
          gameObject.name = item.entitySting;
          Block component = gameObject.GetComponent<Block>();
          if (component.overlappingComponent != null)
          {
            component.overlappingComponent.RestoreToDefaultMaterial();
          }
          component.RefreshOverlapps();
          component.OnFinishedPlacement();

          ValraraBlockPleacer.BlockData _block = new ValraraBlockPleacer.BlockData
          {
            m_blockTransform = gameObject.transform,
            blockString = item.entitySting,
            m_type = (BlockType)item.entityID,
          };

          ValraraBlockPleacer.m_blockData.Add(_block);

          ValraraBlockPleacer.m_blockPleacer.allPlacedBlocks.Add(component);
        }
        else
        {
          DebugPlus.LogError("LoadProcess Failed to get block. (ToPleaceBlock) (" + (BlockType)item.entityID + ")");
        }
      }

      if (m_valrara.m_shark != null)
      {
        // The shark is restored as a world position, while blocks and the player use local space.
        Shark.ValraraShark.m_valraraShark.transform.position = m_valrara.m_shark.m_sharkPosition.ToVector3();
      }

      DebugPlus.Log("Local saved players: " + m_valrara.m_player.Count);
      // Only the first saved player is applied, to the local player. In a network transfer a
      // client receives only records matching its own nickname, so the first one is its own.
      if (m_valrara.m_player.Count >= 1)
      {
        var _saveData = m_valrara.m_player[0];
        ValraraMaestro.m_myPlayer.transform.localPosition = _saveData.m_position.ToVector3();
        ValraraMaestro.m_myPlayer.transform.localRotation = Quaternion.Euler(_saveData.m_rotation.ToVector3());

        for (int i = 0; i < _saveData.m_items.Count; i++)
        {
          // Raw shark is added only when the inventory holds none; every other item is added on
          // each load, on top of what is already held.
          if (_saveData.m_items[i].m_itemID == (int)ItemIndex.Fish_RawShark)
          {
            if (ValraraMaestro.m_inventory.GetItemCount(ItemIndex.Fish_RawShark) == 0)
            {
              ValraraMaestro.m_inventory.AddItem((ItemIndex)_saveData.m_items[i].m_itemID, _saveData.m_items[i].m_itemCount);
            }
          }
          else
          {
            ValraraMaestro.m_inventory.AddItem((ItemIndex)_saveData.m_items[i].m_itemID, _saveData.m_items[i].m_itemCount);
          }
        }
      }

      // The one-second wait comes before m_isLoadingData is cleared, so a new load is refused
      // during it as well.
      yield return new WaitForSeconds(1f);

      m_isLoadingData = false;
      // Set last so SaveValraraGame can merge offline players from this save.
      m_loadedSaveData = m_valrara;
      DebugPlus.Log("Load valrara save done.");
      if (onDone != null)
      {
        onDone.Invoke();
      }
    }

    /// <summary>
    /// Casts the untyped result; a payload of another type throws InvalidCastException.
    /// </summary>
    public T ByteArrayToObject<T>(byte[] arrayBytes)
    {
      return (T)ByteArrayToObject(arrayBytes);
    }

    /// <summary>
    /// Uses SaveDataBinder, so network payloads are limited to the same types as save files.
    /// </summary>
    public object ByteArrayToObject(byte[] arrBytes)
    {
      MemoryStream memStream = new MemoryStream();
      BinaryFormatter binForm = new BinaryFormatter();
      binForm.Binder = new SaveDataBinder();
      memStream.Write(arrBytes, 0, arrBytes.Length);
      memStream.Seek(0, SeekOrigin.Begin);
      object _object = (object)binForm.Deserialize(memStream);
      return _object;
    }
    /// <summary>
    /// Returns null for null input; no binder is needed here because binding applies only when
    /// reading.
    /// </summary>
    public byte[] ObjectToByteArray(object obj)
    {
      if (obj == null)
      {
        return null;
      }

      BinaryFormatter bf = new BinaryFormatter();
      MemoryStream ms = new MemoryStream();
      bf.Serialize(ms, obj);

      return ms.ToArray();
    }

    /// Only lets save data types through when deserializing
    private sealed class SaveDataBinder : SerializationBinder
    {
      /// <summary>
      /// The trailing dot keeps a namespace such as Valrara.Multiplayer.DataX from matching;
      /// ResolveDataType compares the namespace without it.
      /// </summary>
      private const string DataNamespace = "Valrara.Multiplayer.Data.";
      /// <summary>
      /// The start of a generic List's full name, followed by the element's assembly-qualified name
      /// and closing "]]".
      /// </summary>
      private const string ListPrefix = "System.Collections.Generic.List`1[[";

      /// <summary>
      /// Returns an allowed type or throws; it never returns null, so any other type stops
      /// deserialization. The assembly name is ignored: data types are looked up in the save data's
      /// own assembly, and list elements may also be one of three system types.
      /// </summary>
      public override Type BindToType(string assemblyName, string typeName)
      {
        Type resolved = null;
        if (typeName != null)
        {
          if (typeName.StartsWith(ListPrefix, StringComparison.Ordinal))
          {
            // For "System.Collections.Generic.List`1[[System.Int32, mscorlib]]" the rest is
            // "System.Int32, mscorlib]]", which resolves to int and gives List<int>.
            Type element = ResolveListElement(typeName.Substring(ListPrefix.Length));
            if (element != null)
            {
              resolved = typeof(List<>).MakeGenericType(element);
            }
          }
          else
          {
            resolved = ResolveDataType(typeName);
          }
        }
        if (resolved != null)
        {
          return resolved;
        }
        throw new SerializationException("Type " + typeName + " is not allowed in valrara save data.");
      }

      private static Type ResolveDataType(string typeName)
      {
        // A backtick marks a generic name and a comma an assembly-qualified one; both are refused,
        // so only plain non-generic names are looked up.
        if (!typeName.StartsWith(DataNamespace, StringComparison.Ordinal)
          || typeName.IndexOf('`') >= 0
          || typeName.IndexOf(',') >= 0)
        {
          return null;
        }
        Type type = typeof(ValraraGameSave).Assembly.GetType(typeName, false);
        // Also rejects types in sub-namespaces such as Valrara.Multiplayer.Data.Sub, which pass
        // the prefix check.
        if (type == null || type.Namespace != DataNamespace.Substring(0, DataNamespace.Length - 1))
        {
          return null;
        }
        return type;
      }

      private static Type ResolveListElement(string argument)
      {
        if (!argument.EndsWith("]]", StringComparison.Ordinal))
        {
          return null;
        }
        string inner = argument.Substring(0, argument.Length - 2);
        // Any bracket left means a nested generic argument, so only one level of List is accepted.
        if (inner.IndexOf('[') >= 0 || inner.IndexOf(']') >= 0)
        {
          return null;
        }
        int comma = inner.IndexOf(',');
        // The text before the first comma is the element's full type name; the assembly part after
        // it is dropped.
        string elementName = comma >= 0 ? inner.Substring(0, comma) : inner;
        switch (elementName)
        {
          case "System.String":
            return typeof(string);
          case "System.Int32":
            return typeof(int);
          case "System.Single":
            return typeof(float);
          default:
            return ResolveDataType(elementName);
        }
      }
    }

    /// <summary>
    /// Server side: for each player other than the local one, announces the save, then sends each
    /// entity, each chest, the shark and that player's own saved record as separate RPCs tagged 1
    /// to 4, and ends with RpcEndOfSaveContent. Players are served one after another, with a 0.01
    /// second pause after each piece.
    /// </summary>
    public IEnumerator SendMapDataToAllPlayers(ValraraGameSave m_save)
    {
      if (m_save == null)
      {
        DebugPlus.LogError("m_save == null");
        yield break;
      }

      // The announced total counts entities and chests.
      int toSend = 0;
      toSend += m_save.m_entitys.Count;
      toSend += m_save.m_chest.Count;

      DebugPlus.Log("Sending to players " + toSend + " objects.");

      for (int i = 0; i < ValraraMaestro.m_players.Count; i++)
      {
        var _player = ValraraMaestro.m_players[i];
        if (_player.m_networkPlayer != Network.player)
        {
          DebugPlus.Log("Sending to player <" + _player.m_networkPlayer.ipAddress + ":" + _player.m_networkPlayer.port + "> save data.");
          m_networkView.RPC("RpcStarToWriteSaveContent", _player.m_networkPlayer, m_save.m_tagetName, toSend);

          for (int e = 0; e < m_save.m_entitys.Count; e++)
          {
            if (m_save.m_entitys[e] != null)
            {
              byte[] array = ObjectToByteArray(m_save.m_entitys[e]);
              m_networkView.RPC("RpcWriteSaveContent", _player.m_networkPlayer, 1, array);
              yield return new WaitForSeconds(0.01f);
            }
          }
          for (int e = 0; e < m_save.m_chest.Count; e++)
          {
            if (m_save.m_chest[e] != null)
            {
              byte[] array = ObjectToByteArray(m_save.m_chest[e]);
              m_networkView.RPC("RpcWriteSaveContent", _player.m_networkPlayer, 2, array);
              yield return new WaitForSeconds(0.01f);
            }
          }
          if (m_save.m_shark != null)
          {
            byte[] array = ObjectToByteArray(m_save.m_shark);
            m_networkView.RPC("RpcWriteSaveContent", _player.m_networkPlayer, 3, array);
            yield return new WaitForSeconds(0.01f);
          }
          for (int e = 0; e < m_save.m_player.Count; e++)
          {
            // Only records whose nickname matches this player are sent, so a client never receives
            // other players' positions or items.
            if (m_save.m_player[e] != null && m_save.m_player[e].m_nickName == _player.m_nickName)
            {
              byte[] array = ObjectToByteArray(m_save.m_player[e]);
              m_networkView.RPC("RpcWriteSaveContent", _player.m_networkPlayer, 4, array);
              yield return new WaitForSeconds(0.01f);
            }
          }

          m_networkView.RPC("RpcEndOfSaveContent", _player.m_networkPlayer);
        }
      }
    }

    /// <summary>
    /// Client side: starts a fresh ValraraGameSave, discarding any partial one, and resets the
    /// progress counters.
    /// </summary>
    [RPC]
    void RpcStarToWriteSaveContent(string saveName, int totalToReceive)
    {
      m_itemsReceived = 0;
      m_itemsToReceive = totalToReceive;
      m_receivedSave = new ValraraGameSave();
      m_receivedSave.m_tagetName = saveName;
      DebugPlus.Log("RpcStartToWriteSaveContent [SaveName: " + saveName + " ] [To receive: " + totalToReceive + "]");
    }

    /// <summary>
    /// The type code picks the target: 1 entity, 2 chest, 3 shark (replacing any earlier one), 4
    /// player. Any code is counted as received, and after each piece the progress is broadcast to
    /// every other peer.
    /// </summary>
    [RPC]
    void RpcWriteSaveContent(int _type, byte[] array)
    {
      if (m_receivedSave == null)
      {
        return;
      }
      if (_type == 1)
      {
        var _entity = ByteArrayToObject<ValraraGameSave_Entity>(array);
        m_receivedSave.m_entitys.Add(_entity);
      }
      else if (_type == 2)
      {
        var _chest = ByteArrayToObject<ValraraGameSave_EntityChest>(array);
        m_receivedSave.m_chest.Add(_chest);
      }
      else if (_type == 3)
      {
        var _shark = ByteArrayToObject<ValraraGameSave_Shark>(array);
        m_receivedSave.m_shark = _shark;
      }
      else if (_type == 4)
      {
        var _player = ByteArrayToObject<ValraraGameSave_Player>(array);
        m_receivedSave.m_player.Add(_player);
      }
      m_itemsReceived++;
      m_networkView.RPC("RpcSendMyDataProgress", RPCMode.Others, Network.player, m_itemsReceived, m_itemsToReceive);
    }
    [RPC]
    void RpcEndOfSaveContent()
    {
      // Stores the assembled save in ValraraMaestro.m_targetSaveToLoad before telling the server
      // this client is ready.
      ValraraMaestro.m_targetSaveToLoad = m_receivedSave;
      m_networkView.RPC("RpcImReadyMap", RPCMode.Server, Network.player);
      DebugPlus.Log("RpcEndOfSaveContent(); [Entitys: " + m_receivedSave.m_entitys.Count + " ]");
    }
    /// <summary>
    /// Records another player's transfer progress; RPCs about unknown players are ignored.
    /// </summary>
    [RPC]
    void RpcSendMyDataProgress(NetworkPlayer player, int progress, int progressMax)
    {
      var modelPlayer = ValraraMaestro.GetPlayer(player);
      if (modelPlayer == null)
      {
        return;
      }
      modelPlayer.m_mapIsSending = true;
      modelPlayer.m_mapProgress = progress;
      modelPlayer.m_mapMaxProgress = progressMax;
    }

    /// <summary>
    /// Marks the sender ready and sets its progress to the maximum, so it reads as complete even if
    /// fewer pieces were counted.
    /// </summary>
    [RPC]
    void RpcImReadyMap(NetworkPlayer player)
    {
      DebugPlus.Log("RpcImReadyMap player:" + player.ipAddress + ":" + player.port);
      var modelPlayer = ValraraMaestro.GetPlayer(player);
      if (modelPlayer == null)
      {
        DebugPlus.LogError("Failed to get playerData (RpcImReadyMap)");
        return;
      }
      modelPlayer.m_mapIsReady = true;
      modelPlayer.m_mapIsSending = false;
      modelPlayer.m_mapProgress = modelPlayer.m_mapMaxProgress;

      if (Network.isServer)
      {
        // Only the last not-ready player found is kept; when that player is the host, it is
        // treated as ready.
        RealPlayer playerNotReady = null;
        foreach (var item in ValraraMaestro.m_players)
        {
          if (!item.m_mapIsReady)
          {
            playerNotReady = item;
          }
        }
        if (playerNotReady == ValraraMaestro.GetPlayer(Network.player))
        {
          playerNotReady = null;
        }

        if (playerNotReady == null)
        {
          DebugPlus.Log("Sending to clients map done.");
          // RpcStartGame goes to every peer, the server included.
          ValraraMaestro.m_maestro.m_networkView.RPC("RpcStartGame", RPCMode.All);
        }
        else
        {
          DebugPlus.Log("Player " + playerNotReady.m_nickName + " is still not ready.");
        }
      }
    }
  }
}
