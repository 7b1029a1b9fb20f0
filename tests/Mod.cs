using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valrara.Tests
{
    /// <summary>
    /// Starts the host (the example's Host) with the mod in a working folder of its own, as a fresh
    /// run of the game would. The mod keeps its state in statics, so each test body runs in a fresh
    /// load of the mod, the stand-ins, the example and these tests.
    /// </summary>
    public static class Mod
    {
        private static readonly string[] s_fresh = { "Valrara", "UnityEngine", "Assembly-CSharp", "ValraraExample", "Valrara.Tests" };

        private class FreshContext : AssemblyLoadContext
        {
            public FreshContext() : base(true) { }
            protected override Assembly Load(AssemblyName name)
            {
                return s_fresh.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
            }
        }

        /// <summary>
        /// Outside a fresh load, runs the calling test there and returns true; inside one, returns
        /// false so the test goes on.
        /// </summary>
        public static bool Isolate(object test, string method, params object[] args)
        {
            if (AssemblyLoadContext.GetLoadContext(typeof(Mod).Assembly) != AssemblyLoadContext.Default) return false;
            FreshContext context = new FreshContext();
            Assembly tests = context.LoadFromAssemblyName(typeof(Mod).Assembly.GetName());
            Type type = tests.GetType(test.GetType().FullName);
            try { type.GetMethod(method).Invoke(Activator.CreateInstance(type), args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            finally
            {
                tests.GetType(typeof(Mod).FullName).GetMethod(nameof(Stop)).Invoke(null, null);
                context.Unload();
            }
            return true;
        }

        /// <summary>Closes what the run left open: connections, the master server entry.</summary>
        public static void Stop()
        {
            Engine.Reset();
            Directory.SetCurrentDirectory(Path.GetTempPath());
            if (s_folder != null) Directory.Delete(s_folder, true);
        }
        private static string s_folder;

        public static string Start(Action<string> before = null)
        {
            string folder = Path.Combine(Path.GetTempPath(), "valrara-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            s_folder = folder;
            Engine.Reset();
            MasterServer.folder = Path.Combine(folder, "master-server");
            before?.Invoke(folder);
            global::Host.Start();
            Until(() => Valrara.Multiplayer.ValraraMaestro.m_isInitialized);
            Frames(2);
            return folder;
        }

        public static void Frames(int count) { for (int i = 0; i < count; i++) Engine.Frame(global::Host.FrameTime); }

        /// <summary>Runs frames until the condition holds, for some seconds of real time at most.</summary>
        public static void Until(Func<bool> condition, double seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting");
                Engine.Frame(global::Host.FrameTime);
                System.Threading.Thread.Sleep(2);
            }
        }

        /// <summary>Types the command and runs a few frames, as a person at the example would.</summary>
        public static void Do(params string[] lines)
        {
            foreach (string line in lines) { global::Host.Command(line); Frames(2); }
        }

        /// <summary>Opens the mod's menu with this nickname and hosts a game on a free port.</summary>
        public static int Host(string nickname, string extra = null)
        {
            int port = Peer.FreePort();
            Do("click Valrara Multiplayer", "field 0 " + nickname, "click Host", "field 2 " + port);
            if (extra != null) Do(extra);
            Do("click Host");
            Until(() => Shows("You are host using port " + port));
            return port;
        }

        /// <summary>This side hosts as Alice and Bob, a copy of the example, joins the lobby.</summary>
        public static Peer HostWithBob()
        {
            int port = Host("Alice");
            Peer bob = new Peer("bob");
            bob.Connect("Bob", port);
            Until(() => Shows("Bob connected to server."));
            return bob;
        }

        /// <summary>Opens the mod's menu with this nickname and connects straight to the port.</summary>
        public static void Connect(string nickname, int port, string password = "")
        {
            Do("click Valrara Multiplayer", "field 0 " + nickname, "click Connect", "click Direct", "field 0 127.0.0.1:" + port, "field 1 " + password, "click Connect");
        }

        public static bool Shows(string text) { return GUI.Drawn.Any(d => d.Contains(text)); }
        public static string Screen() { return string.Join("\n", GUI.Drawn); }
    }
}
