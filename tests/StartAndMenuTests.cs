/*
 * Checks of the mod's start-up, its configuration file and its menus. Each test runs in a fresh
 * load through Mod.Isolate and starts the host in its own working folder, so valrara/cfg.json and
 * valrara/logs.txt are read from that folder.
 */
using System.IO;
using UnityEngine;
using Valrara.Multiplayer.Data;
using Xunit;

namespace Valrara.Tests
{
    public class StartAndMenuTests
    {
        [Fact]
        public void StartShowsLoadingWritesConfigurationAndLogsAndSavesOnQuit()
        {
            if (Mod.Isolate(this, nameof(StartShowsLoadingWritesConfigurationAndLogsAndSavesOnQuit))) return;
            bool loadingShown = false;
            // The log handler is added before the host starts, so the loading screen is sampled on
            // every message logged during start-up.
            Mod.Start(_ => Application.logMessageReceived += (m, s, t) => loadingShown |= Mod.Shows("Valrara For Raft (Demon Multiplayer)"));
            Assert.True(loadingShown);
            Assert.Contains("\"m_nickName\":\"Player\"", File.ReadAllText("valrara/cfg.json"));
            Assert.Contains("ValraraMaestroInitialize. Done!", File.ReadAllText("valrara/logs.txt"));

            // Quit must write the nickname just typed, not the default "Player" written at start.
            Mod.Do("click Valrara Multiplayer", "field 0 Zosia", "quit");
            Assert.False(Engine.Running);
            Assert.Contains("\"m_nickName\":\"Zosia\"", File.ReadAllText("valrara/cfg.json"));
        }

        [Theory]
        [InlineData("{\"m_nickName\":\"Mine\",\"m_hostPlayers\":9}", "Mine", 9)]
        [InlineData("{ not json", "Player", 4)]
        public void ConfigurationIsReadWhenValidAndRewrittenWhenBroken(string json, string nickname, int players)
        {
            // A theory's arguments are passed on so the fresh load runs the same case.
            if (Mod.Isolate(this, nameof(ConfigurationIsReadWhenValidAndRewrittenWhenBroken), json, nickname, players)) return;
            // The file is written before the host starts. Broken JSON falls back to the nickname
            // "Player" and 4 players, and is then rewritten.
            Mod.Start(folder => { Directory.CreateDirectory("valrara"); File.WriteAllText("valrara/cfg.json", json); });
            Assert.Equal(nickname, ValraraConfiguration.m_used.m_nickName);
            Assert.Equal(players, ValraraConfiguration.m_used.m_hostPlayers);
            Assert.Contains("\"m_nickName\":\"" + nickname + "\"", File.ReadAllText("valrara/cfg.json"));
        }

        [Fact]
        public void MainMenuOpensTheModsMenuHostWindowConnectChooserAndGoesBack()
        {
            if (Mod.Isolate(this, nameof(MainMenuOpensTheModsMenuHostWindowConnectChooserAndGoesBack))) return;
            Mod.Start();
            Assert.True(Mod.Shows("[button] Valrara Multiplayer"));
            Assert.True(Mod.Shows("[window] //Valrara change log."));

            Mod.Do("click Valrara Multiplayer");
            Assert.True(Mod.Shows("[label] Nickname: "));
            Assert.False(Mod.Shows("Valrara Multiplayer"));

            Mod.Do("field 0 Alice", "click Host");
            Assert.True(Mod.Shows("[label] Game name: "));
            Mod.Do("click Back", "click Connect");
            Assert.True(Mod.Shows("[button] Direct") && Mod.Shows("[button] Browser"));
            Mod.Do("click Back", "click Back");
            Assert.True(Mod.Shows("[button] Valrara Multiplayer"));
        }

        [Theory]
        [InlineData("", "Enter the nickname.")]
        [InlineData("Semi;colon", "Your nickname is invalid.")]
        [InlineData("ThisNicknameIsTooLong", "Your nickname is invalid.")]
        [InlineData("VodkaLover", "Your nickname contains banned word.")]
        public void BadNicknamesAreRefusedWithTheirMessage(string nickname, string message)
        {
            if (Mod.Isolate(this, nameof(BadNicknamesAreRefusedWithTheirMessage), nickname, message)) return;
            Mod.Start();
            // A refused nickname must also stop the Connect chooser from opening.
            Mod.Do("click Valrara Multiplayer", "field 0 " + nickname, "click Host");
            Assert.True(Mod.Shows("[box] " + message), Mod.Screen());
            Assert.False(Mod.Shows("Game name: "));
            Mod.Do("click Connect");
            Assert.False(Mod.Shows("[button] Direct"));
        }
    }
}
