/*
 * Pins down the smaller rules the job tests rest on: the handshake message and its fallback to the
 * game's own join error, the scrolling receiver screen, monitor resampling and overflow, server
 * filtering of power requests, routing conditions, the icon render failure path, catalog choice
 * without a tier-one catalog, and keeping an existing settings file. Two helpers build lobbies
 * with chosen metadata and run a private monitor for one frame, so audio can be checked on raw
 * output blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelvaNo;
using BepInEx;
using BepInEx.Bootstrap;
using DordaTor.Shared;
using Mirror;
using NAudio.Wave;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Tests;

// The rules, branches and error paths the jobs rest on.
public class RuleTests : World
{
    [Fact]
    public void Describe_names_differing_and_missing_entries_and_skips_malformed_ones()
    {
        // Entries are name=version joined by ';': differing versions read "host X, you Y", an
        // entry on one side only names who lacks it, and "junk" with no '=' is skipped.
        Assert.Equal("DordaTor don't match the host. walkie: host 0.2.0, you 0.1.0",
            ModHandshake.Describe("walkie=0.2.0", "walkie=0.1.0"));
        Assert.Equal("DordaTor don't match the host. radio: host 1.0, you don't have it. walkie: host doesn't have it, you 0.1.0",
            ModHandshake.Describe("radio=1.0;junk", "walkie=0.1.0"));
    }

    [Fact]
    public void A_refused_join_is_explained_once_and_a_later_failure_is_generic()
    {
        var lobby = Lobby(500, "walkie=9.9.9", "Eve");
        Assert.False(GameScene.Lobby.JoinLobby(lobby));
        Assert.StartsWith("DordaTor don't match the host.", GameScene.Lobby.failMessage);
        // Equal lists leave the game's own check: no host in the lobby fails as before.
        var empty = Lobby(501, "walkie=0.1.0", "");
        Assert.False(GameScene.Lobby.JoinLobby(empty));
        Assert.Equal("Error_JoinFailed", GameScene.Lobby.failMessage);
    }

    /// <summary>
    /// Sets the two keys JoinLobby reads in these tests, host and cmods, on a fresh lobby id.
    /// </summary>
    static CSteamID Lobby(ulong id, string mods, string host)
    {
        var lobby = new CSteamID(id);
        SteamMatchmaking.SetLobbyData(lobby, "host", host);
        SteamMatchmaking.SetLobbyData(lobby, "cmods", mods);
        return lobby;
    }

    [Fact]
    public void A_long_sender_name_scrolls_eight_characters_at_a_time_and_wraps()
    {
        var bart = GameScene.Join("Bartholomew", new Vector3(5, 0, 0), local: false);
        Buy(bart).CmdSetActive(true);
        var seen = new HashSet<string>();
        // "RX BARTHOLOMEW" plus three spaces makes a 17-character cycle, so 34 frames of 0.15 s
        // show each 8-character window twice: 17 distinct texts, with "W   RX B" showing the wrap.
        for (var i = 0; i < 34; i++) { Engine.Frame(.15f); seen.Add(Screen(Mine)); }
        Assert.Equal(17, seen.Count);
        Assert.All(seen, s => Assert.Contains(s, "RX BARTHOLOMEW   RX BARTHOLOMEW   "));
        Assert.Contains("W   RX B", seen);
    }

    // A monitor of its own, live, fed directly; each frame pulls one block through it.
    static float[] Monitored(int rate, int count, Func<int, float> sample)
    {
        // A standalone monitor, destroyed in finally even when an assertion throws.
        var monitor = Monitor.Create(null);
        try
        {
            monitor.Follow(Vector3.zero);
            monitor.ReceiveMicrophoneData(new ArraySegment<float>(Enumerable.Range(0, count).Select(sample).ToArray()), new WaveFormat(rate, 1));
            Engine.Frame();
            return monitor.GetComponent<AudioSource>().block;
        }
        finally { UnityEngine.Object.Destroy(monitor.gameObject); }
    }

    [Fact]
    public void The_monitor_resamples_linearly_to_the_output_rate()
    {
        var block = Monitored(16000, 100, i => i * .1f);
        // A 16 kHz ramp of 0.1 per sample comes out in steps of 1/30, which is three output
        // samples per input: 0, 0.0333, 0.0667, 0.1.
        Assert.Equal(new[] { 0f, .0333f, .0667f, .1f, .1333f }, block.Take(5).Select(s => MathF.Round(s, 4)));
    }

    [Fact]
    public void A_full_monitor_buffer_drops_its_oldest_samples()
    {
        var block = Monitored(48000, 19300, i => i * 1e-5f);
        // With a ramp of 1e-5 per sample, a first value of 0.001 is input sample 100, so 19300
        // samples at 48 kHz keep the newest 19200 and drop the oldest 100.
        Assert.Equal(.001f, block[0], 5);
    }

    [Fact]
    public void The_server_ignores_power_requests_from_non_holders_for_unknown_ids_and_for_non_walkies()
    {
        var plain = Buy(Bob, "Shop_Megaphone");
        // The requests cover a walkie Bob doesn't hold, an unknown id and a plain megaphone; none
        // changes state and nothing is sent back.
        foreach (var id in new[] { Mine.netId, 9999u, plain.netId })
            NetworkServer.Receive(Bob.connectionToClient, Ask(id, false));
        Assert.True(Net.IsOn(Mine));
        Assert.True(Net.IsOn(plain));
        Assert.Empty(Bob.connectionToClient.sent);
    }

    [Fact]
    public void A_voice_is_routed_only_through_a_walkie_that_is_on_and_nearer_than_the_speaker()
    {
        var voice = Bob.GetComponent<PlayerVoiceChat>();
        // With Mine off, a transmission from His makes no route.
        Mine.OnSecondaryUseStart();
        His.CmdSetActive(true);
        Frames();
        Assert.Empty(Radio.Routes);

        Mine.OnSecondaryUseStart();
        // With Bob at (0, 1.6, 0.1), the test expects no route and no override even though Mine is
        // on again.
        Bob.transform.position = new Vector3(0, 1.6f, .1f);
        Frames();
        Assert.Empty(Radio.Routes);
        Assert.Null(voice.voiceOverride);
    }

    [Fact]
    public void A_failed_icon_render_is_logged_and_the_walkie_still_registered()
    {
        var root = Paths.GameRootPath;
        // A null game root makes the icon render fail; the walkie must still be registered, and
        // the path is restored in finally.
        Paths.GameRootPath = null;
        try
        {
            WithoutTemplate(() =>
            {
                NetworkServer.SpawnObjects();
                Assert.Contains("Couldn't render the walkie icon", Host.Log.ToString());
                Assert.Same(WalkiePrefab.Template, NetworkClient.Prefab(WalkiePrefab.AssetId));
            });
        }
        finally { Paths.GameRootPath = root; }
    }

    [Fact]
    public void The_walkie_goes_in_the_first_catalog_by_name_without_a_tier1()
    {
        var megaphone = GameScene.Shop.listings.First(i => i.name == "Shop_Megaphone");
        ShopCatalog Catalog(string name)
        {
            var c = ScriptableObject.CreateInstance<ShopCatalog>();
            (c.catalogName, c.items) = (name, new[] { megaphone });
            return c;
        }
        var (b, a) = (Catalog("B"), Catalog("A"));
        // Neither catalog is named Shop_Catalog_Tier1, and B is put first, so the walkie going
        // into A shows the choice is by name order.
        Resources.Put(GameScene.Catalogs, b, a);
        GameScene.OpenShop();
        Assert.Contains(WalkiePrefab.Item, a.items);
        Assert.DoesNotContain(WalkiePrefab.Item, b.items);
    }

    [Fact]
    public void An_existing_settings_file_is_never_replaced()
    {
        var plugin = Chainloader.PluginInfos[Plugin.Guid].Instance;
        var before = File.ReadAllText(plugin.Config.ConfigFilePath);
        File.WriteAllText(Host.Legacy, "[Walkie]\nVoiceVolume = 0.1\n");
        try
        {
            // A current settings file already exists, so Adopt must leave both files untouched.
            LegacyConfig.Adopt(plugin);
            Assert.True(File.Exists(Host.Legacy));
            Assert.Equal(before, File.ReadAllText(plugin.Config.ConfigFilePath));
        }
        finally { File.Delete(Host.Legacy); }
    }
}
