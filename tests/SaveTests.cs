/*
 * Tests of the mod's save files: building them, choosing one in the lobby, loading it into every
 * player's world and writing the world back. WriteSave serialises a ValraraGameSave with the save
 * maestro into valrara/save in the working folder Mod.Start made current, and
 * LoadValraraGameSaveData reads saves back. A Peer's "scene" and "inventory" listings show what a
 * client rebuilt. Saves must only be used after Mod.Start, since the maestro instance exists only
 * once the mod is running.
 */
using System;
using Object = UnityEngine.Object;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
using UnityEngine.SceneManagement;
using Valrara.Multiplayer;
using Valrara.Multiplayer.Data;
using Xunit;

namespace Valrara.Tests
{
    public class SaveTests
    {
        private static ValraraSaveMaestro Saves { get { return ValraraSaveMaestro._valraraSaveMaestro; } }

        /// <summary>A save with a wall, a chest, players Bob and Carl, and the shark or none.</summary>
        private static void WriteSave(string name, bool shark = true)
        {
            // The entity strings "_blck111" and "_blck222" become GameObject names, which the load
            // test looks up with GameObject.Find.
            ValraraGameSave save = new ValraraGameSave() { m_tagetName = name };
            // Leaving the shark out lets the missing-shark test check that saving keeps it out.
            if (shark) save.m_shark = new ValraraGameSave_Shark() { m_sharkPosition = new ValraraGameSave_Vector2(4, -1), health = 100 };
            save.m_entitys.Add(new ValraraGameSave_Entity() { entityID = (int)BlockType.Wall, entitySting = "_blck111", m_position = new ValraraGameSave_Vector3(2, 0, 0), m_eulerRotation = new ValraraGameSave_Vector3(0, 90, 0) });
            save.m_entitys.Add(new ValraraGameSave_EntityChest() { entityID = (int)BlockType.Storage_Small, entitySting = "_blck222", m_position = new ValraraGameSave_Vector3(3, 0, 1), m_eulerRotation = new ValraraGameSave_Vector3(0, 0, 0), m_items = new List<ValraraGameSave_PlayerInventoryItem>() });
            foreach (string nick in new[] { "Bob", "Carl" })
                save.m_player.Add(new ValraraGameSave_Player() { m_nickName = nick, m_position = new ValraraGameSave_Vector3(-1, 1, 2), m_rotation = new ValraraGameSave_Vector3(0, 0, 0),
                    m_items = new List<ValraraGameSave_PlayerInventoryItem>() { new ValraraGameSave_PlayerInventoryItem() { m_itemID = (int)ItemIndex.Rope, m_itemCount = 4 } } });
            // The relative path lands in the test's own working folder, so each test starts with
            // no saves.
            Directory.CreateDirectory("valrara/save");
            // The .demps extension is the name the lobby's save list shows.
            File.WriteAllBytes("valrara/save/" + name + ".demps", Saves.ObjectToByteArray(save));
        }

        [Fact]
        public void HostSavesTheWorldWithEveryClientsInventory()
        {
            if (Mod.Isolate(this, nameof(HostSavesTheWorldWithEveryClientsInventory))) return;
            Mod.Start();
            using Peer bob = Mod.HostWithBob();
            Mod.Do("click Start game");
            Mod.Until(() => Object.FindObjectsOfType<Animator>().Any(a => a.name == "m_playerModel(Clone)"));
            bob.Lists("m_playerModel(Clone)");
            // Escape closes the chat before the placing commands. The count of 3 from /give is
            // checked below as Alice's Nail count.
            Mod.Do("key Return", "field 0 /give 5 3", "key Return", "key Escape", "place Wall 2 0 0", "place Storage_Small 3 0 1");
            bob.Do("esc on");
            // Only the warning's first line is matched, because the peer's listing is read line by
            // line.
            bob.Shows("If you leave and host will not save game, \nyou will lose all your items!".Split('\n')[0]);

            Mod.Do("esc on", "field 0 world1", "click Save game");
            Mod.Until(() => Mod.Shows("[label] Host saved the game."));
            bob.Shows("Host saved the game.");
            ValraraGameSave save = Saves.LoadValraraGameSaveData("world1.demps");
            // Bob's inventory is in the host's save, so the host gathers client inventories when
            // saving.
            Assert.Equal(new[] { "Alice", "Bob" }, save.m_player.Select(p => p.m_nickName).OrderBy(n => n));
            Assert.Equal(3, save.m_player.Single(p => p.m_nickName == "Alice").m_items.Single(i => i.m_itemID == (int)ItemIndex.Nail).m_itemCount);
            // The two entities are the wall and the chest placed above.
            Assert.Equal(2, save.m_entitys.Count);
            Assert.Single(save.m_entitys.OfType<ValraraGameSave_EntityChest>());
            Assert.NotNull(save.m_shark);
        }

        [Fact]
        public void StartingWithASaveSendsItToTheClientAndRebuildsEveryWorld()
        {
            if (Mod.Isolate(this, nameof(StartingWithASaveSendsItToTheClientAndRebuildsEveryWorld))) return;
            Mod.Start();
            WriteSave("island");
            int port = Mod.Host("Alice");
            Mod.Do("click Select save");
            Assert.True(Mod.Shows("[label] island.demps"));
            Mod.Do("click Select");
            Assert.True(Mod.Shows("[box] Save: island.demps"));
            Mod.Do("click Select save");
            // Opening the list again marks the chosen save as loaded.
            Assert.True(Mod.Shows("[button] Select (Loaded)"));
            Mod.Do("click Back");

            using Peer bob = new Peer("bob");
            bob.Connect("Bob", port);
            // A client joining after the choice is shown the same save name.
            bob.Shows("Save: island.demps");
            Mod.Do("click Start game");
            // Finding "_blck222" means the save's entities were built in the host's scene.
            Mod.Until(() => SceneManager.GetActiveScene().name == "MainScene" && GameObject.Find("_blck222") != null);
            Assert.Equal(new Vector3(2, 0, 0), GameObject.Find("_blck111").transform.localPosition);
            bob.Lists("_blck111 at (2.0, 0.0, 0.0) facing (0.0, 90.0, 0.0)");
            bob.Lists("_blck222 at (3.0, 0.0, 1.0)");
            bob.Lists("Player at (-1.0, 1.0, 2.0)");
            // Bob's four Rope come from his player entry in the save.
            bob.Lists("Rope x4", "inventory");
        }

        [Fact]
        public void LobbySaveChoiceIsClearedByNewAndDelete()
        {
            if (Mod.Isolate(this, nameof(LobbySaveChoiceIsClearedByNewAndDelete))) return;
            Mod.Start();
            WriteSave("one");
            WriteSave("two");
            Mod.Host("Alice");
            // New clears the choice made with Select.
            Mod.Do("click Select save", "click Select", "click Select save", "click New");
            Assert.True(Mod.Shows("[box] Save to load is not selected."));
            Mod.Do("click Select save", "click Select", "click Select save", "click Delete");
            // After Delete exactly one of the two saves remains on disk, and the list shows that
            // one.
            string kept = Directory.GetFiles("valrara/save").Select(Path.GetFileName).Single();
            Assert.True(Mod.Shows("[label] " + kept));
            Mod.Do("click Back");
            // Deleting the chosen save also clears the lobby's choice.
            Assert.True(Mod.Shows("[box] Save to load is not selected."));
        }

        [Fact]
        public void SaveKeepsEarlierPlayersAndChestsAndSkipsAMissingShark()
        {
            if (Mod.Isolate(this, nameof(SaveKeepsEarlierPlayersAndChestsAndSkipsAMissingShark))) return;
            Mod.Start();
            WriteSave("old", false);
            Mod.Host("Alice");
            // The shark is deactivated as MainScene loads, so there is no active shark to save.
            SceneManager.sceneLoaded += (scene, mode) => { if (scene.name == "MainScene") Object.FindObjectOfType<Shark>().gameObject.SetActive(false); };
            Mod.Do("click Select save", "click Select", "click Start game");
            // Waiting for the loading flag to clear makes sure the inventory below is already
            // filled.
            Mod.Until(() => GameObject.Find("_blck222") != null && !ValraraSaveMaestro.m_isLoadingData && ValraraSaveMaestro.m_loadedSaveData != null);
            Assert.Equal(4, PlayerInventory.Singleton.GetItemCount(ItemIndex.Rope));

            Mod.Do("place Storage_Large 1 0 3", "esc on", "field 0 new", "click Save game");
            Mod.Until(() => File.Exists("valrara/save/new.demps") && !ValraraSaveMaestro.m_isSavingGame);
            ValraraGameSave save = Saves.LoadValraraGameSaveData("new.demps");
            // Bob and Carl are not connected, yet their entries from the loaded save are carried
            // into the new one.
            Assert.Equal(new[] { "Alice", "Bob", "Carl" }, save.m_player.Select(p => p.m_nickName).OrderBy(n => n));
            // The wall and chest from the old save plus the placed Storage_Large make three
            // entities, two of them chests.
            Assert.Equal(3, save.m_entitys.Count);
            Assert.Equal(2, save.m_entitys.OfType<ValraraGameSave_EntityChest>().Count());
            Assert.Null(save.m_shark);
        }

        [Fact]
        public void OnlySaveDataTypesAreReadFromSaves()
        {
            if (Mod.Isolate(this, nameof(OnlySaveDataTypesAreReadFromSaves))) return;
            Mod.Start();
            // Lists of save types and of strings come back whole, while lists of DateTime and
            // dictionaries throw SerializationException.
            Assert.IsType<List<ValraraGameSave_Entity>>(Saves.ByteArrayToObject(Saves.ObjectToByteArray(new List<ValraraGameSave_Entity>() { new ValraraGameSave_Entity() })));
            Assert.IsType<List<string>>(Saves.ByteArrayToObject(Saves.ObjectToByteArray(new List<string>() { "a" })));
            Assert.Throws<SerializationException>(() => Saves.ByteArrayToObject(Saves.ObjectToByteArray(new List<DateTime>())));
            Assert.Throws<SerializationException>(() => Saves.ByteArrayToObject(Saves.ObjectToByteArray(new Dictionary<string, int>())));

            Directory.CreateDirectory("valrara/save");
            // A save file holding a Hashtable makes the load fail when the game starts.
            File.WriteAllBytes("valrara/save/odd.demps", Saves.ObjectToByteArray(new System.Collections.Hashtable() { { "k", 1 } }));
            Mod.Host("Alice");
            Mod.Do("click Select save", "click Select", "click Start game");
            // The failure shows as an internal save error, and the host stays in the lobby with
            // Start game still offered.
            Assert.True(Mod.Shows("Internal save error."));
            Assert.True(Mod.Shows("[button] Start game"));
        }
    }
}
