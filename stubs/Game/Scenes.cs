// Stand-in for the host game's two scenes (not the game's scenes): the objects the mod looks up,
// built through the engine stand-in's scene builders.
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameScenes
{
    /// <summary>Registers "MainMenuScene" and "MainScene" with the engine stand-in.</summary>
    public static void Register()
    {
        SceneManager.Register("MainMenuScene", BuildMainMenu);
        SceneManager.Register("MainScene", BuildMain);
    }

    private static GameObject Make(string name, Transform parent, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static void BuildMainMenu()
    {
        new GameObject("SoundManager").AddComponent<SoundManager>();
        GameObject canvas = new GameObject("Canvas");
        canvas.AddComponent<Canvas>();
        StartMenuScreen menu = canvas.AddComponent<StartMenuScreen>();
        menu.standardLayout = Make("StandardLayout", canvas.transform, Vector3.zero);
        new GameObject("Main Camera").AddComponent<Camera>();
    }

    private static void BuildMain()
    {
        new GameObject("SoundManager").AddComponent<SoundManager>();
        new GameObject("PoolManager").AddComponent<PoolManager>();
        GameManager manager = new GameObject("GameManager").AddComponent<GameManager>();
        manager.globalRaftParent = new GameObject("_GlobalRaft").transform;

        GameObject player = Make("Player", null, new Vector3(0, 1, 0));
        manager.player = player.AddComponent<Player>();
        player.AddComponent<PersonController>();
        player.AddComponent<CharacterController>();
        player.AddComponent<MouseLook>();
        player.AddComponent<PlayerInventory>();
        player.AddComponent<PlayerStats>();
        player.AddComponent<Pickup>();
        Make("Main Camera", player.transform, new Vector3(0, 0.7f, 0)).AddComponent<Camera>();

        GameObject hand = Make("DEF-ItemHoldR", player.transform, new Vector3(0.3f, 0.4f, 0.4f));
        GameObject hook = Make("Hook", hand.transform, Vector3.zero);
        Hook hookPart = hook.AddComponent<Hook>();
        Throwable throwable = hook.AddComponent<Throwable>();
        hookPart.throwable = throwable;
        hook.AddComponent<ChargeMeter>();
        hook.AddComponent<LineRenderer>();
        GameObject hookObject = Make("HookObject", hook.transform, Vector3.zero);
        throwable.throwableObject = hookObject.transform;
        ItemCollector collector = hookObject.AddComponent<ItemCollector>();
        hookPart.hookObject = collector;
        hookObject.AddComponent<MeshRenderer>();
        SphereCollider catcher = hookObject.AddComponent<SphereCollider>();
        catcher.isTrigger = true;
        catcher.enabled = false;
        collector.pickupParticles = Make("Particles_Hook_Splash", hook.transform, Vector3.zero).AddComponent<ParticleSystem>();

        GameObject canvas = new GameObject("_CanvasGame");
        canvas.AddComponent<Canvas>();
        canvas.AddComponent<CanvasHelper>();
        Make("BlockMenu", canvas.transform, Vector3.zero).AddComponent<BlockMenu>().gameObject.SetActive(false);

        new GameObject("Spawner").AddComponent<PlankSpawner>();
        Make("Shark", null, new Vector3(0, -1, 12)).AddComponent<Shark>();

        BlockPlacer placer = new GameObject("BlockPlacer").AddComponent<BlockPlacer>();
        foreach (BlockType type in System.Enum.GetValues(typeof(BlockType)).Cast<BlockType>())
        {
            GameObject prefab = Engine.MakeAsset(new GameObject(type.ToString()));
            Block block = prefab.AddComponent<Block>();
            block.type = type;
            block.prefab = prefab;
            prefab.AddComponent<BoxCollider>();
            if (type == BlockType.Net)
            {
                GameObject net = Make("_netObjectCollider", prefab.transform, Vector3.zero);
                net.AddComponent<SphereCollider>().isTrigger = true;
                prefab.AddComponent<Net>().collector = net.AddComponent<ItemCollector>();
            }
            placer.blockPrefabs.Add(block);
        }
        for (int i = 0; i < 7; i++)
        {
            GameObject foundation = Object.Instantiate(placer.GetBlockFromType(BlockType.Foundation).prefab, Vector3.zero, Quaternion.identity);
            foundation.name = "Foundation (" + i + ")";
            foundation.transform.SetParent(manager.globalRaftParent);
            foundation.transform.localPosition = new Vector3(i % 3 * 1.5f - 1.5f, 0, i / 3 * 1.5f - 1.5f);
            placer.allPlacedBlocks.Add(foundation.GetComponent<Block>());
        }
    }
}
