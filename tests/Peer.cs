using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace Valrara.Tests
{
    /// <summary>
    /// A second player: a copy of the built example started in its own folder, fed typed commands
    /// on its standard input, its printed log and screens read back.
    /// </summary>
    public sealed class Peer : IDisposable
    {
        private readonly Process m_process;
        private readonly List<string> m_lines = new List<string>();
        public readonly string Folder;

        public Peer(string name)
        {
            Folder = Path.Combine(Path.GetTempPath(), "valrara-tests", name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "ValraraExample.dll") + "\"")
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            info.Environment["VALRARA_MASTER_SERVER"] = MasterServer.folder;
            m_process = Process.Start(info);
            m_process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_lines) m_lines.Add(e.Data); };
            m_process.BeginOutputReadLine();
            Mod.Until(() => Printed("ValraraMaestroInitialize. Done!"), 30);
        }

        /// <summary>A port no one listens on now.</summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Do(params string[] lines)
        {
            foreach (string line in lines) { m_process.StandardInput.WriteLine(line); m_process.StandardInput.WriteLine("wait 0.1"); }
            m_process.StandardInput.Flush();
        }

        public bool Printed(string text)
        {
            lock (m_lines) return m_lines.Any(l => l.Contains(text));
        }

        /// <summary>What the command prints (its log lines among it), read up to the help text typed after it.</summary>
        public List<string> Listing(string command)
        {
            int from;
            lock (m_lines) from = m_lines.Count;
            m_process.StandardInput.WriteLine(command);
            m_process.StandardInput.WriteLine("help");
            m_process.StandardInput.Flush();
            Mod.Until(() => { lock (m_lines) return m_lines.Skip(from).Any(l => l.StartsWith("gui ")); });
            lock (m_lines)
            {
                List<string> block = m_lines.Skip(from).ToList();
                return block.Take(block.FindIndex(l => l.StartsWith("gui "))).ToList();
            }
        }

        /// <summary>Keeps this side's frames going until the peer's screen shows the text.</summary>
        public void Shows(string text, double seconds = 15) { Lists(text, "gui", seconds); }

        /// <summary>Keeps this side's frames going until what the command prints holds the text; returns that line.</summary>
        public string Lists(string text, string command = "scene", double seconds = 15)
        {
            string found = null;
            Mod.Until(() => (found = Listing(command).LastOrDefault(l => l.Contains(text))) != null, seconds);
            return found;
        }

        /// <summary>Keeps this side's frames going until what the command prints no longer holds the text.</summary>
        public void Lost(string text, string command = "scene")
        {
            Mod.Until(() => !Listing(command).Any(l => l.Contains(text)));
        }

        /// <summary>Opens the mod's menu with this nickname and hosts a game on a free port.</summary>
        public int Host(string nickname, string password = "", string gameName = "The valrara game")
        {
            int port = FreePort();
            Do("click Valrara Multiplayer", "field 0 " + nickname, "click Host", "field 0 " + gameName, "field 1 " + password, "field 2 " + port, "click Host");
            Shows("You are host using port " + port);
            return port;
        }

        /// <summary>Opens the mod's menu with this nickname and connects straight to the port.</summary>
        public void Connect(string nickname, int port)
        {
            Do("click Valrara Multiplayer", "field 0 " + nickname, "click Connect", "click Direct", "field 0 127.0.0.1:" + port, "click Connect");
        }

        /// <summary>Quits the peer as its user would, and waits for it to end.</summary>
        public void Quit()
        {
            if (m_process.HasExited) return;
            Do("quit");
            Mod.Until(() => m_process.HasExited, 15);
        }

        public void Dispose()
        {
            try { if (!m_process.HasExited) m_process.Kill(); m_process.WaitForExit(5000); Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }
}
