// The host game's part in "MainScene": what a player does in the game, done on the game
// stand-in, and reported to the mod's maestro where the host game reports it.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Valrara.Multiplayer;

/// <summary>
/// Carries out the commands that need a player in the scene, changing the scene's objects and
/// telling ValraraMaestro of each event in the order the steps below keep.
/// </summary>
public static class World
{
    private static float F(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Reads three numbers starting at word from: for 'place Floor 1 0 2', At(w, 2) gives (1, 0,
    /// 2).
    /// </summary>
    private static Vector3 At(string[] w, int from) { return new Vector3(F(w[from]), F(w[from + 1]), F(w[from + 2])); }
    /// <summary>
    /// Read afresh on each use from the static m_maestro.
    /// </summary>
    private static ValraraMaestro Maestro { get { return ValraraMaestro.m_maestro; } }
    /// <summary>
    /// Finds the object by name, then its component, and throws ArgumentException with a readable
    /// message when either is missing; Main prints it after 'Bad command:'.
    /// </summary>
    private static T Named<T>(string name) where T : Component
    {
        GameObject go = GameObject.Find(name);
        if (go == null || go.GetComponent<T>() == null) throw new ArgumentException("no " + typeof(T).Name + " named '" + name + "'");
        return go.GetComponent<T>();
    }

    public static void Command(string[] w)
    {
        // Without a Player in the scene, as in the main menu, every command that reaches here is
        // answered as unknown.
        Player player = UnityEngine.Object.FindObjectOfType<Player>();
        if (player == null && w[0] != "help") { Console.WriteLine("Unknown command '" + w[0] + "' here; 'help' lists them."); return; }
        Transform body = player?.transform;
        // rest joins all words after the first with single spaces, so object names with spaces can
        // be typed.
        string rest = string.Join(" ", w.Skip(1));
        switch (w[0])
        {
            // Sets the local position, which is relative to the player's parent if it has one.
            case "move": body.localPosition = At(w, 1); break;
            // Sets the heading outright instead of adding to it: turn 90 twice still faces 90
            // degrees.
            case "turn": body.rotation = Quaternion.Euler(0, F(w[1]), 0); break;
            // Tilts only the camera about its local x axis, clearing any yaw or roll it had.
            case "look": Camera.main.transform.localRotation = Quaternion.Euler(F(w[1]), 0, 0); break;
            case "lookat":
                Transform eye = Camera.main.transform;
                // Turns the camera to face the object's position; when Find gives null for an
                // unknown name, the command throws.
                eye.rotation = Quaternion.LookRotation(GameObject.Find(rest).transform.position - eye.position);
                break;
            case "walk": case "sprint": case "swim":
                PersonController c = body.GetComponent<PersonController>();
                bool on = w[1] == "on";
                // Only the named flag changes; the other two keep their state.
                if (w[0] == "walk") c.moving = on; else if (w[0] == "sprint") c.sprinting = on; else c.inWater = on;
                // The forward axis stays at 1 while any of the three flags is on: walk on, sprint
                // on, then walk off still leaves it at 1; it drops to 0 only when all are off.
                Input.SetAxis("Vertical", c.moving || c.sprinting || c.inWater ? 1 : 0);
                break;
            case "throw": body.GetComponentInChildren<Throwable>().Throw(At(w, 1)); break;
            case "reel": body.GetComponentInChildren<Throwable>().Reel(F(w[1])); break;
            case "place":
                BlockPlacer placer = UnityEngine.Object.FindObjectOfType<BlockPlacer>();
                // The type name matches BlockType without regard to case, so storage_small works.
                Block prefab = placer.GetBlockFromType((BlockType)Enum.Parse(typeof(BlockType), w[1], true));
                // Made at the origin, then put under the raft parent, then given its local
                // position, so the typed point is relative to the raft.
                GameObject made = UnityEngine.Object.Instantiate(prefab.prefab, Vector3.zero, Quaternion.identity);
                made.transform.SetParent(GameManager.singleton.globalRaftParent);
                made.transform.localPosition = At(w, 2);
                Block block = made.GetComponent<Block>();
                // The block is finished and listed among the placed blocks before the maestro is
                // told of it.
                block.OnFinishedPlacement();
                placer.allPlacedBlocks.Add(block);
                Maestro.OnBlockPleace(block);
                Console.WriteLine("Placed " + made.name);
                break;
            case "destroy":
                Block gone = Named<Block>(rest);
                // The maestro hears of the block before RemoveBlock destroys it.
                Maestro.OnBlockDestroy(gone);
                UnityEngine.Object.FindObjectOfType<BlockPlacer>().RemoveBlock(gone);
                break;
            case "bite":
                Block bitten = Named<Block>(w[1]);
                int damage = int.Parse(w[2]);
                // Health drops first and m_destroy is taken from the new value: at 100, a bite of
                // 40 leaves 60 and keeps the block; a further 70 leaves -10, reports m_destroy
                // true and then removes the block.
                bitten.health -= damage;
                Maestro.OnSharkDamageBuilding(new ValraraBiteBlockData() { m_block = bitten, m_damage = damage, m_destroy = bitten.health <= 0 });
                if (bitten.health <= 0) UnityEngine.Object.FindObjectOfType<BlockPlacer>().RemoveBlock(bitten);
                break;
            case "drop":
                // A number is cast straight to ItemIndex; anything else is parsed as a name
                // without regard to case.
                ItemIndex index = int.TryParse(w[1], out int number) ? (ItemIndex)number : (ItemIndex)Enum.Parse(typeof(ItemIndex), w[1], true);
                // The amount defaults to 1.
                int amount = w.Length > 2 ? int.Parse(w[2]) : 1;
                Inventory inventory = body.GetComponent<Inventory>();
                // The count is summed over every slot; with too few, nothing is removed or
                // dropped.
                if (inventory.GetItemCount(index) < amount) { Console.WriteLine("Not enough " + index + " to drop."); break; }
                inventory.RemoveItem(Inventory.GetItemOfType(index), amount);
                // Whatever the item, the object comes from the Drop_Mine pool; the iItem and
                // amount set next make it carry the dropped item, while its name stays the pooled
                // object's.
                PickupItem dropped = PoolManager.singleton.GetObjectFromPool(ItemIndex.Drop_Mine).GetComponent<PickupItem>();
                dropped.iItem = Inventory.GetItemOfType(index);
                dropped.amount = amount;
                dropped.transform.SetParent(GameManager.singleton.globalRaftParent);
                // Reported once the object is under the raft parent.
                Maestro.OnDropItem(dropped);
                Console.WriteLine("Dropped " + dropped.name);
                break;
            case "timeout":
                DropItem drop = Named<DropItem>(rest);
                // Reported before the object goes back to the pool.
                Maestro.OnDropTimeOut(drop);
                PoolManager.singleton.ReturnToPool(ItemIndex.Drop_Mine, drop.gameObject);
                break;
            case "collect":
                Net net = Named<Net>(rest);
                // Two reports in this order: the net's collector first, then the net itself.
                Maestro.OnICollectItemsForItemCollector(new ValraraItemCollectorData() { m_itemCollector = net.collector.transform });
                Maestro.OnNetCollect(net);
                break;
            case "die": Maestro.OnIDie(0); break;
            case "esc": Maestro.OnMainMenu(w[1] == "on"); break;
            case "scene":
                foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>()) Console.WriteLine("  " + Describe(t));
                break;
            case "inventory":
                // Only slots that hold something are listed, each as its item index and amount.
                foreach (Slot slot in body.GetComponent<Inventory>().allSlots.Where(s => !s.IsEmpty())) Console.WriteLine("  " + slot.iItem.index + " x" + slot.amount);
                break;
            default: Console.WriteLine("Unknown command '" + w[0] + "'; 'help' lists them."); break;
        }
    }

    /// <summary>What a screen would show of an object: where it is and the state of its parts.</summary>
    private static string Describe(Transform t)
    {
        // Position and angles are in world space.
        string text = t.name + " at " + t.position + " facing " + t.eulerAngles;
        // Only the object's own components pass the filter; each child gets its own line in the
        // scene listing.
        foreach (Component c in t.GetComponentsInChildren<Component>(true).Where(c => c.transform == t))
            switch (c)
            {
                case Renderer r: text += " renderer(" + (r.enabled ? "shown " : "hidden ") + r.material.color + ")"; break;
                // Lists each parameter as name=value and, when any are set, the triggers.
                case Animator a: text += " animator(" + string.Join(", ", a.parameters.Select(p => p.Key + "=" + p.Value)) + (a.triggers.Count > 0 ? "; triggered " + string.Join(",", a.triggers) : "") + ")"; break;
                case ParticleSystem p: text += p.isPlaying ? " splashing" : ""; break;
                case PickupItem i: text += " item(" + i.iItem?.index + " x" + i.amount + ")"; break;
                // Line breaks in the text become spaces, so each object stays on one console line.
                case CanvasHelper h: text += h.displayTextShown ? " showing '" + h.displayText.Replace("\n", " ") + "'" : ""; break;
                case Camera cam: text += Camera.main == cam ? " (main camera)" : ""; break;
                // Cases are tried in order and the first match wins, so this one is reached only
                // by a component none above matched: a disabled CanvasHelper or Camera never gets
                // '(off)'.
                case Behaviour b: text += b.enabled ? "" : " " + b.GetType().Name + "(off)"; break;
            }
        return text;
    }
}
