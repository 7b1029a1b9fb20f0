// Stand-in for the host game's own classes (not the game's code): only what the mod calls, with
// the plain behaviour its jobs run through.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SingletonGeneric<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Singleton { get; private set; }
    protected virtual void Awake() { Singleton = this as T; }
}

public class SoundManager : SingletonGeneric<SoundManager>
{
    public void PlaySound(string soundName) { Console.WriteLine("(sound " + soundName + ")"); }
    public void PlaySound(string soundName, float minPitch, float maxPitch) { PlaySound(soundName); }
    public void PlaySoundCopy(string soundName, Vector3 position, bool randomPitch, float minPitch, float maxPitch) { PlaySound(soundName); }
}

public enum ItemIndex
{
    None, Plank, Plastic, Thatch, Rope, Nail, Scrap, Stone, Hook, RadialAxe, Paddle, Spear, Cup, CupWater, CupSaltWater, Potato,
    Beet, Fish_RawShark, Fish_CookedShark, Fish_Raw, Fish_Cooked, Seed, Barrel, NetItem, ChestItem, Drop_Mine, Cloth, Flower, Palm, Coconut, Bottle, Mushroom
}

public enum LayerMasks { MASK_item = 1 << 8 }

public class IItem
{
    public ItemIndex index;
    public string displayName;
}

public class Slot
{
    public IItem iItem;
    public int amount;
    public bool IsEmpty() { return iItem == null || amount <= 0; }
}

public class Inventory : MonoBehaviour
{
    public List<Slot> allSlots = Enumerable.Range(0, 20).Select(i => new Slot()).ToList();

    public static IItem GetItemOfType(ItemIndex index) { return new IItem() { index = index, displayName = index.ToString().Replace('_', ' ') }; }
    public void AddItem(ItemIndex index, int amount) { AddItem(GetItemOfType(index), amount); }
    public void AddItem(IItem item, int amount)
    {
        if (amount <= 0) return;
        Slot slot = allSlots.FirstOrDefault(s => !s.IsEmpty() && s.iItem.index == item.index) ?? allSlots.FirstOrDefault(s => s.IsEmpty());
        if (slot == null) return;
        if (slot.IsEmpty()) { slot.iItem = item; slot.amount = 0; }
        slot.amount += amount;
    }
    public void RemoveItem(IItem item, int amount)
    {
        foreach (Slot slot in allSlots.Where(s => !s.IsEmpty() && s.iItem.index == item.index))
        {
            int taken = Math.Min(amount, slot.amount);
            slot.amount -= taken;
            amount -= taken;
            if (slot.amount == 0) slot.iItem = null;
        }
    }
    public int GetItemCount(ItemIndex index) { return allSlots.Where(s => !s.IsEmpty() && s.iItem.index == index).Sum(s => s.amount); }
}

public class PlayerInventory : Inventory
{
    public static PlayerInventory Singleton { get; private set; }
    private void Awake() { Singleton = this; }
}

public class PickupItem : MonoBehaviour
{
    public IItem iItem;
    public int amount = 1;
    public bool isDropped;
    public bool canBePickedUp = true;
    public GameObject dropper;
    public IItem GetItem() { return iItem; }
}

public class DropItem : MonoBehaviour
{
    public void ResetItem() { GetComponent<PickupItem>().isDropped = true; }
}

public class PoolManager : MonoBehaviour
{
    public static PoolManager singleton { get; private set; }
    private readonly Dictionary<ItemIndex, Stack<GameObject>> m_pool = new Dictionary<ItemIndex, Stack<GameObject>>();
    private void Awake() { singleton = this; }

    /// <summary>A plank: PickupItem and a collider on the item layer; a drop also has DropItem and a Rigidbody.</summary>
    public GameObject GetObjectFromPool(ItemIndex index)
    {
        if (index == ItemIndex.None) return null;
        if (m_pool.TryGetValue(index, out Stack<GameObject> free))
            while (free.Count > 0)
            {
                GameObject reused = free.Pop();
                if (reused == null) continue;
                reused.SetActive(true);
                return reused;
            }
        GameObject item = new GameObject(index.ToString()) { layer = 8 };
        PickupItem pickup = item.AddComponent<PickupItem>();
        pickup.iItem = Inventory.GetItemOfType(index);
        item.AddComponent<SphereCollider>();
        if (index == ItemIndex.Drop_Mine) { item.AddComponent<DropItem>(); item.AddComponent<Rigidbody>(); pickup.isDropped = true; }
        return item;
    }
    public void ReturnToPool(ItemIndex index, GameObject item)
    {
        item.transform.SetParent(transform);
        item.SetActive(false);
        if (!m_pool.ContainsKey(index)) m_pool[index] = new Stack<GameObject>();
        m_pool[index].Push(item);
    }
}

public class ItemCollector : MonoBehaviour
{
    public List<PickupItem> pickedUpItems = new List<PickupItem>();
    public ParticleSystem pickupParticles;
    protected int GetItemCount() { return pickedUpItems.Where(p => p != null).Sum(p => p.amount); }
    public virtual void ClearCollectedItems()
    {
        foreach (PickupItem item in pickedUpItems.Where(p => p != null)) PoolManager.singleton.ReturnToPool(item.iItem.index, item.gameObject);
        pickedUpItems.Clear();
    }
    /// <summary>Takes what floats into it on the item layer.</summary>
    private void OnTriggerEnter(Collider other)
    {
        PickupItem item = other.GetComponent<PickupItem>();
        if (item == null || other.gameObject.layer != 8 || pickedUpItems.Contains(item)) return;
        other.enabled = false;
        item.transform.SetParent(transform);
        pickedUpItems.Add(item);
    }
    public virtual void AddCollectedItemsToInventory()
    {
        foreach (PickupItem item in pickedUpItems.Where(p => p != null)) PlayerInventory.Singleton.AddItem(item.iItem, item.amount);
        ClearCollectedItems();
    }
}

public class Net : MonoBehaviour
{
    public ItemCollector collector;
}

public class Dropper
{
    private static readonly ItemIndex[] s_items = { ItemIndex.Plank, ItemIndex.Plank, ItemIndex.Plastic, ItemIndex.Thatch, ItemIndex.Barrel };
    public ItemIndex GetItemToSpawn() { return s_items[UnityEngine.Random.Range(0, s_items.Length)]; }
}

public class PlankSpawner : MonoBehaviour
{
    public Dropper dropper = new Dropper();
    public float floatSpeed = 1f;
    public float spawnIntervalSec = 5f;
    public float spawnZ = 30f;
    public float spawnWidth = 10f;
    public int spawnMinAmount = 1;
    public int spawnMaxAmount = 3;
    protected float spawnTimer;

    public virtual void SpawnItems()
    {
        int count = UnityEngine.Random.Range(spawnMinAmount, spawnMaxAmount);
        for (int i = 0; i < count; i++)
        {
            GameObject item = PoolManager.singleton.GetObjectFromPool(dropper.GetItemToSpawn());
            item.transform.position = new Vector3(UnityEngine.Random.Range(-spawnWidth, spawnWidth), -0.45f, spawnZ);
            item.transform.SetParent(transform);
        }
    }
    private void Update()
    {
        for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).position -= Vector3.forward * floatSpeed * Time.deltaTime;
        spawnTimer += Time.deltaTime;
        if (spawnTimer >= spawnIntervalSec) { spawnTimer -= spawnIntervalSec; SpawnItems(); }
    }
}

public class Throwable : MonoBehaviour
{
    private Action m_onThrow;
    public bool InHand = true;
    public bool InWater;
    public Transform throwableObject;
    public void SubscribeToThrowEvent(Action onThrow) { m_onThrow += onThrow; }

    /// <summary>The player throws: the hook object flies to the point, in the water below the surface. It catches only while out of the hand.</summary>
    public void Throw(Vector3 point)
    {
        InHand = false;
        m_onThrow?.Invoke();
        throwableObject.GetComponent<Collider>().enabled = true;
        throwableObject.position = point;
        InWater = point.y < 0;
    }
    /// <summary>The player reels in by this distance; the catch comes home at the end.</summary>
    public void Reel(float distance)
    {
        if (InHand) return;
        Vector3 home = transform.position;
        throwableObject.position = Vector3.MoveTowards(throwableObject.position, home, distance);
        InWater = throwableObject.position.y < 0;
        if (throwableObject.position != home) return;
        InHand = true;
        InWater = false;
        throwableObject.GetComponent<Collider>().enabled = false;
        throwableObject.localPosition = Vector3.zero;
        ItemCollector collector = GetComponent<Hook>().hookObject;
        if (collector != null) collector.AddCollectedItemsToInventory();
    }
}

public class ChargeMeter : MonoBehaviour { }

public class Hook : MonoBehaviour
{
    public Throwable throwable;
    public ItemCollector hookObject;
}

public class Pickup : MonoBehaviour
{
    public LayerMask pickupMask = (int)LayerMasks.MASK_item;
    protected GameObject prevItem;
    protected void PickupWithTag(Transform target)
    {
        PickupItem item = target == null ? null : target.GetComponent<PickupItem>();
        if (item != null) PickupItem(item);
    }
    public virtual void PickupItem(PickupItem pickup)
    {
        PlayerInventory.Singleton.AddItem(pickup.iItem, pickup.amount);
        PoolManager.singleton.ReturnToPool(pickup.iItem.index, pickup.gameObject);
    }
}

public class Player : MonoBehaviour
{
    public static float UseDistance = 3f;
    public static bool IsWithingDistance(Vector3 position)
    {
        Camera cam = Camera.main;
        return cam != null && Vector3.Distance(cam.transform.position, position) <= UseDistance;
    }
}

public enum PlayerAnimation { PullOutItem }

public static class PlayerAnimator
{
    public static void SetAnimation(PlayerAnimation animation, bool value) { }
}

public class PersonController : MonoBehaviour
{
    public bool moving, inWater, sprinting;
}

public class MouseLook : MonoBehaviour { }

public class PlayerStats : MonoBehaviour
{
    public float health = 100, hunger = 100, thirst = 100;
    public void Start() { health = hunger = thirst = 100; }
}

public class CanvasHelper : MonoBehaviour
{
    public static CanvasHelper singleton { get; private set; }
    public string displayText = string.Empty;
    public bool displayTextShown;
    private void Awake() { singleton = this; }
    public void SetDisplayText(string text, bool showUseButton) { displayText = text; displayTextShown = true; }
    public void SetDisplayText(bool value) { displayTextShown = value; }
}

public class GameManager : MonoBehaviour
{
    public static GameManager singleton { get; private set; }
    public static string CurrentGameFileName;
    public static bool IsInNewGame;
    public Transform globalRaftParent;
    public Player player;
    private void Awake() { singleton = this; }
}

public class Shark : MonoBehaviour
{
    public float angle;
    /// <summary>Swims round the raft.</summary>
    private void Update()
    {
        angle += 20 * Time.deltaTime;
        transform.position = Quaternion.Euler(0, angle, 0) * new Vector3(0, -1, 12);
        transform.rotation = Quaternion.Euler(0, angle + 90, 0);
    }
}

public enum BlockType { Foundation, Floor, Wall, Storage_Small, Storage_Medium, Storage_Large, Net }

public class OverlappingComponent
{
    public void RestoreToDefaultMaterial() { }
}

public class Block : MonoBehaviour
{
    public BlockType type;
    public GameObject prefab;
    public OverlappingComponent overlappingComponent;
    public bool placed;
    public int health = 100;
    public void RefreshOverlapps() { }
    public void OnFinishedPlacement() { placed = true; }
}

public class BlockPlacer : MonoBehaviour
{
    public List<Block> blockPrefabs = new List<Block>();
    public List<Block> allPlacedBlocks = new List<Block>();
    public Block GetBlockFromType(BlockType type) { return blockPrefabs.FirstOrDefault(b => b.type == type); }
    public void RemoveBlock(Block block)
    {
        if (block == null) return;
        allPlacedBlocks.Remove(block);
        UnityEngine.Object.Destroy(block.gameObject);
    }
}

public class BlockMenu : MonoBehaviour { }

public class StartMenuScreen : MonoBehaviour
{
    public GameObject standardLayout;
}
