/*
 * End-to-end tests that host a game on this side through Mod, join one or two Peer copies, start
 * the game and then check that avatars, hooks, planks, drops, blocks, the shark, death and the
 * free camera look the same on each side. Each test first asks Mod.Isolate and returns at once
 * when it answers true, so the rest of the body runs only when it answers false. Host-side state
 * is read straight from the scene, while each peer's view is read from text lines it lists or
 * shows, and Position turns such a line back into coordinates. Peers are disposed by using, and
 * Mod.Until polls until a condition holds.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Valrara.Multiplayer;
using Valrara.Multiplayer.Player.Movment;
using Xunit;

namespace Valrara.Tests
{
    public class GameTests
    {
        /// <summary>This side hosts, Bob joins as a copy of the example, and the host starts the game.</summary>
        private static Peer Play(System.Action<string> before = null, params string[] bobBeforeStart)
        {
            // The optional callback runs inside Mod.Start, so files it writes are in place before
            // anything else in the test, as the first test does with resources.txt.
            Mod.Start(before);
            Peer bob = Mod.HostWithBob();
            // The wait is for the lobby to show Bob's row with a colour beginning at 0.100, which
            // matches a first slider set to 0.1, so the colour has reached the host before the
            // game starts.
            if (bobBeforeStart.Length > 0) { bob.Do(bobBeforeStart); Mod.Until(() => Mod.Shows("Bob   ") && Mod.Screen().Contains("<RGBA(0.100")); }
            Mod.Do("click Start game");
            Mod.Until(() => Avatar() != null);
            // Waits until Bob also lists his copy of the player model, so both sides are in the
            // game when the caller gets Bob back to dispose.
            bob.Lists("m_playerModel(Clone)");
            return bob;
        }

        /// <summary>Starts the game with this side alone.</summary>
        private static void PlayAlone()
        {
            Mod.Start();
            Mod.Host("Alice");
            Mod.Do("click Start game");
            // Both the Player object and ValraraMaestro.m_myPlayer must exist; the five extra
            // frames let the scene settle before the test acts.
            Mod.Until(() => GameObject.Find("Player") != null && ValraraMaestro.m_myPlayer != null);
            Mod.Frames(5);
        }

        private static GameObject Avatar(string nick = "Bob")
        {
            // Finds the animated avatar whose network player has this nickname, or null while it
            // hasn't been spawned yet.
            return Object.FindObjectsOfType<ValraraCharAnimationController>().FirstOrDefault(c => ValraraMaestro.GetPlayer(c.m_myViewData.m_networkPlayer).m_nickName == nick)?.gameObject;
        }
        /// <summary>
        /// Planks are told apart from other pickups only by the "_ofp" name prefix.
        /// </summary>
        private static Transform[] Planks() { return Object.FindObjectsOfType<PickupItem>().Where(p => p.name.StartsWith("_ofp")).Select(p => p.transform).ToArray(); }
        private static Vector3 Position(string line)
        {
            // Pulls three numbers from a line such as "Shark at (1.5, 0, -2.25)", giving (1.5, 0,
            // -2.25); a line without this pattern makes float.Parse throw.
            Match m = Regex.Match(line, @"at \(([-0-9.]+), ([-0-9.]+), ([-0-9.]+)\)");
            return new Vector3(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
        }

        [Fact]
        public void StartGameBringsBothIntoTheSceneWithTheOthersAvatarInItsColour()
        {
            if (Mod.Isolate(this, nameof(StartGameBringsBothIntoTheSceneWithTheOthersAvatarInItsColour))) return;
            // resources.txt names a bundle that is not there before the one that holds the player model.
            using Peer bob = Play(_ => { Directory.CreateDirectory("valrara"); File.WriteAllText("valrara/resources.txt", "missing.dempresources;player.dempresources"); },
                "click Change color", "slider 0 0.1", "slider 1 0.2", "slider 2 0.3", "click Accept");
            Assert.Equal("MainScene", SceneManager.GetActiveScene().name);
            // Exactly one model clone on the host means Bob's avatar was spawned once, even though
            // the bundle listed first can't be found.
            Assert.Single(Object.FindObjectsOfType<Animator>(), a => a.name == "m_playerModel(Clone)");
            // The green channel comes from "slider 1 0.2" on Bob's side and is compared to three
            // decimal places.
            Assert.Equal(0.2f, Avatar().GetComponent<Renderer>().material.color.g, 3);
            Assert.True(Mod.Shows("The game started!"));
            bob.Shows("The game started!");
            Assert.Single(bob.Listing("scene"), l => l.Contains("m_playerModel(Clone)"));
        }

        [Fact]
        public void MovementReachesTheOtherSidesAvatar()
        {
            if (Mod.Isolate(this, nameof(MovementReachesTheOtherSidesAvatar))) return;
            Mod.Start();
            int port = Mod.Host("Alice");
            using Peer bob = new Peer("bob"), carl = new Peer("carl");
            bob.Connect("Bob", port);
            carl.Connect("Carl", port);
            Mod.Until(() => Mod.Shows("Bob connected to server.") && Mod.Shows("Carl connected to server."));
            Mod.Do("click Start game");
            Mod.Until(() => Avatar() != null && Avatar("Carl") != null);
            bob.Lists("m_playerModel(Clone)");
            // Carl stays idle, so his animator shows that Bob's movement flags land on Bob's
            // avatar only.
            Animator idle = Avatar("Carl").GetComponent<Animator>();
            bob.Do("move 2 1 3", "turn 90", "sprint on");
            // Bob moved to (2, 1, 3) shows up here at (2, 0.25, 3), within 0.05, turned to a yaw
            // of 90 within one degree and sprinting.
            Mod.Until(() => Vector3.Distance(Avatar().transform.localPosition, new Vector3(2, 0.25f, 3)) < 0.05f && Avatar().GetComponent<Animator>().GetBool("sprint")
                && Mathf.Abs(Avatar().transform.eulerAngles.y - 90) < 1);
            Assert.True(Avatar().GetComponent<Animator>().GetBool("move"));
            Assert.False(idle.GetBool("move") || idle.GetBool("sprint"));
            bob.Do("swim on");
            Mod.Until(() => Avatar().GetComponent<Animator>().GetBool("swim"));
            Assert.False(idle.GetBool("move") || idle.GetBool("sprint") || idle.GetBool("swim"));

            // Moving the host's own player and marking it in water must reach Bob as an animator
            // with move off and swim on near (-1, 0.25, 2).
            GameObject.Find("Player").transform.localPosition = new Vector3(-1, 1, 2);
            GameObject.Find("Player").GetComponent<PersonController>().inWater = true;
            Mod.Until(() => Vector3.Distance(Position(bob.Lists("animator(move=False, swim=True")), new Vector3(-1, 0.25f, 2)) < 0.2f);

            // The player whose avatar (and hook) came first leaves; the other one's hook still shows on this side.
            string first = ValraraMaestro.GetPlayer(Object.FindObjectOfType<ValraraCharAnimationController>().m_myViewData.m_networkPlayer).m_nickName;
            (first == "Bob" ? bob : carl).Quit();
            Mod.Until(() => Mod.Shows(first + " disconnected form server."));
            (first == "Bob" ? carl : bob).Do("throw 4 0 6");
            // The remaining player's throw to (4, 0, 6) must still show a HookObject within half a
            // unit of that point on the host.
            Mod.Until(() => Object.FindObjectsOfType<MeshRenderer>().Any(r => r.name == "HookObject" && Vector3.Distance(r.transform.position, new Vector3(4, 0, 6)) < 0.5f));
        }

        [Fact]
        public void ThrownHookShowsOnTheOtherSideAndItsCatchIsTakenEverywhere()
        {
            if (Mod.Isolate(this, nameof(ThrownHookShowsOnTheOtherSideAndItsCatchIsTakenEverywhere))) return;
            using Peer bob = Play();
            Mod.Until(() => Planks().Length > 0);
            Transform plank = Planks()[0];
            string name = plank.name;
            ItemIndex item = plank.GetComponent<PickupItem>().iItem.index;
            bob.Lists(name);
            Throwable hook = Object.FindObjectOfType<Throwable>();
            // Throwing at the plank's position catches it: after three frames the plank hangs
            // under the hook's thrown object.
            hook.Throw(plank.position);
            Mod.Frames(3);
            Assert.Equal(hook.throwableObject, plank.parent);
            bob.Lists("Hook(Clone)");
            // Bob's HookObject line must start with the plank's x rounded to one decimal, so the
            // caught plank and the hook agree on both sides.
            bob.Lists("HookObject at (" + plank.position.x.ToString("F1", CultureInfo.InvariantCulture));

            // A short reel moves the plank, and Bob must then list it at the new x; the long reel
            // afterwards brings it in completely.
            hook.Reel(5);
            Vector3 dragged = plank.position;
            bob.Lists(name + " at (" + dragged.x.ToString("F1", CultureInfo.InvariantCulture));
            hook.Reel(100);
            Mod.Frames(3);
            Assert.True(PlayerInventory.Singleton.GetItemCount(item) >= 1);
            // A collected plank is deactivated on the host and vanishes from Bob's listing
            // together with the hook clone.
            Assert.False(plank.gameObject.activeInHierarchy);
            bob.Lost(name);
            bob.Lost("Hook(Clone)");
        }

        [Fact]
        public void ClientGetsTheHostsPlanksAndFollowsThem()
        {
            if (Mod.Isolate(this, nameof(ClientGetsTheHostsPlanksAndFollowsThem))) return;
            using Peer bob = Play();
            Mod.Until(() => Planks().Length > 0);
            Transform plank = Planks()[0];
            Vector3 first = Position(bob.Lists(plank.name));
            // The host's plank must first drift at least two units toward lower z, then Bob's copy
            // at least one unit from where he first saw it.
            Mod.Until(() => plank.position.z < first.z - 2);
            Vector3 later = first;
            // The assignment inside the condition keeps the last position Bob listed, and that is
            // the one compared on x within 0.2.
            Mod.Until(() => (later = Position(bob.Lists(plank.name))).z < first.z - 1);
            Assert.True(Mathf.Abs(plank.position.x - later.x) < 0.2f);
        }

        [Fact]
        public void PickupAndDropAreSeenByAll()
        {
            if (Mod.Isolate(this, nameof(PickupAndDropAreSeenByAll))) return;
            using Peer bob = Play();
            // The chat command "/give 5 3" gives three of item 5, which the assertion below
            // expects to be Nail.
            Mod.Do("key Return", "field 0 /give 5 3", "key Return");
            Assert.Equal(3, PlayerInventory.Singleton.GetItemCount(ItemIndex.Nail));
            bob.Shows("Host gives 3 Nail to his equipment.");

            Mod.Do("drop 5 1", "drop 5 1");
            string[] drops = Object.FindObjectsOfType<DropItem>().Select(d => d.name).ToArray();
            Assert.Equal(2, drops.Length);
            bob.Lists(drops[0]);
            bob.Lists(drops[1]);
            // Only the second drop is timed out, so Bob must lose that one while the first stays
            // for him to pick up.
            Mod.Do("timeout " + drops[1]);
            bob.Lost(drops[1]);

            // Bob walks up to the remaining drop and looks at it until the pickup prompt shows,
            // and the use button takes it into his inventory.
            bob.Do("move 0 1 -1", "lookat " + drops[0]);
            bob.Lists("showing 'Pickup 'Nail''");
            bob.Do("button UseButton");
            bob.Lists("Nail x1", "inventory");
            // Bob's pickup must also remove the drop object from the host's scene.
            Mod.Until(() => GameObject.Find(drops[0]) == null);
        }

        [Fact]
        public void BlocksPlacedDestroyedBittenAndNetCatchesAreSeenByAll()
        {
            if (Mod.Isolate(this, nameof(BlocksPlacedDestroyedBittenAndNetCatchesAreSeenByAll))) return;
            using Peer bob = Play();
            Mod.Do("place Wall 2 0 0");
            // A placed block gets a name beginning with "_blck", and Single requires exactly one
            // such block.
            Block wall = Object.FindObjectsOfType<Block>().Single(b => b.name.StartsWith("_blck"));
            Assert.Equal("_blck", wall.name.Substring(0, 5));
            bob.Lists(wall.name + " at (2.0, 0.0, 0.0)");
            Mod.Do("destroy Foundation (3)");
            bob.Lost("Foundation (3)");
            Mod.Do("bite " + wall.name + " 60");
            // One bite of 60 leaves the wall standing for Bob; the second one removes it.
            Assert.NotNull(bob.Lists(wall.name));
            Mod.Do("bite " + wall.name + " 60");
            bob.Lost(wall.name);

            Mod.Until(() => Planks().Length > 0);
            Transform plank = Planks()[0];
            string name = plank.name;
            // The net goes one unit below the plank's z, the way planks drift in the earlier test,
            // so the plank floats into it.
            Mod.Do("place Net " + plank.position.x.ToString(CultureInfo.InvariantCulture) + " 0 " + (plank.position.z - 1).ToString(CultureInfo.InvariantCulture));
            Net net = Object.FindObjectOfType<Net>();
            Mod.Until(() => net.collector.pickedUpItems.Any(p => p.name == name));
            bob.Lists(name);
            ItemIndex item = plank.GetComponent<PickupItem>().iItem.index;
            Mod.Do("collect " + net.name);
            // Collecting the net moves its catch into the host's inventory and removes the plank
            // on Bob's side.
            Assert.True(PlayerInventory.Singleton.GetItemCount(item) >= 1);
            bob.Lost(name);
        }

        [Fact]
        public void ClientsSharkFollowsTheHosts()
        {
            if (Mod.Isolate(this, nameof(ClientsSharkFollowsTheHosts))) return;
            using Peer bob = Play();
            Transform shark = Object.FindObjectOfType<Shark>().transform;
            Vector3 seen = Position(bob.Lists("Shark at"));
            // Bob's shark must first move more than two units, which shows it follows the host at
            // all.
            Mod.Until(() => Vector3.Distance(Position(bob.Lists("Shark at")), seen) > 2);
            // This side runs its frames faster than real time, so the shark is held still while Bob catches up.
            shark.GetComponent<Shark>().enabled = false;
            Mod.Until(() => Vector3.Distance(Position(bob.Lists("Shark at")), shark.position) < 0.2f);
        }

        [Fact]
        public void DeathIsToldAndThePlayerRestartsWithAnAxe()
        {
            if (Mod.Isolate(this, nameof(DeathIsToldAndThePlayerRestartsWithAnAxe))) return;
            using Peer bob = Play();
            Mod.Do("key Return", "field 0 /give 5 3", "key Return", "move 2 1 2", "die");
            bob.Shows("[SYSTEM]: Alice died.");
            Assert.True(Mod.Shows("[SYSTEM]: Alice died."));
            Assert.Equal(new Vector3(0, 1, 0), GameObject.Find("Player").transform.position);
            Slot only = PlayerInventory.Singleton.allSlots.Single(s => !s.IsEmpty());
            Assert.Equal(ItemIndex.RadialAxe, only.iItem.index);
            Assert.Equal(1, only.amount);
        }

        [Fact]
        public void F10SwitchesTheFreeCameraOnAndOff()
        {
            if (Mod.Isolate(this, nameof(F10SwitchesTheFreeCameraOnAndOff))) return;
            PlayAlone();
            Camera own = Camera.main;
            Mod.Do("key F10");
            // F10 swaps in another main camera, hides the chat line and disables the player's
            // controller until F10 is pressed again.
            Assert.NotEqual(own, Camera.main);
            Assert.False(Mod.Shows("//Chat as Alice"));
            Assert.False(Object.FindObjectOfType<PersonController>().enabled);
            Mod.Do("axis Vertical 1");
            Mod.Frames(10);
            // With the Vertical axis at 1 the free camera moves toward higher z within ten frames.
            Assert.True(Camera.main.transform.position.z > own.transform.position.z);
            float height = Camera.main.transform.position.y;
            Mod.Do("axis Vertical 0", "hold Q on");
            Mod.Frames(10);
            Mod.Do("hold Q off");
            // Holding Q for ten frames must lift the camera by more than 0.3 units.
            Assert.True(Camera.main.transform.position.y > height + 0.3f);
            Mod.Do("key F10");
            Assert.Equal(own, Camera.main);
            Assert.True(Mod.Shows("//Chat as Alice"));
            Assert.True(Object.FindObjectOfType<PersonController>().enabled);
        }

        [Fact]
        public void HookCollectorTakesItemsOnly()
        {
            if (Mod.Isolate(this, nameof(HookCollectorTakesItemsOnly))) return;
            PlayAlone();
            Throwable hook = Object.FindObjectOfType<Throwable>();
            Transform shark = Object.FindObjectOfType<Shark>().transform;
            hook.Throw(shark.position);
            Mod.Frames(3);
            // A thrown hook must not take the shark: it keeps no parent, and only the plank thrown
            // at afterwards gets parented to the hook.
            Assert.Null(shark.parent);
            hook.Reel(100);
            Mod.Until(() => Planks().Length > 0);
            Transform plank = Planks()[0];
            hook.Throw(plank.position);
            Mod.Frames(3);
            Assert.Equal(hook.throwableObject, plank.parent);
        }
    }
}
