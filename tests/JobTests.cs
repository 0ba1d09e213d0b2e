/*
 * Checks the walkie-talkie plug-in end to end as BepInEx loaded it: its settings file, the walkie
 * prefab cloned from the megaphone, its shop listing and cached icon, power toggling with its
 * network sync and save data, voice routing, squelch and static, the lamp, the screen, the monitor
 * and the lobby version handshake. Each test drives the game through its own entry points, such as
 * OnSecondaryUseStart, CmdSetActive and NetworkServer.Receive, then advances frames with Frames
 * before reading per-frame state. Mine, His, Bob and Ada come from World, and WithoutTemplate runs
 * a body with no template in place so that spawning builds it again.
 */
using System.IO;
using System.Linq;
using BelvaNo;
using BepInEx;
using HarmonyLib;
using Mirror;
using Steamworks;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

// One test for each job in JOBS.md, through the plug-in as the Chainloader loaded it.
public class JobTests : World
{
    /// <summary>
    /// Read as plain text by Job01 and Job02, so their assertions depend on the exact "Key = value"
    /// lines BepInEx writes.
    /// </summary>
    static readonly string Cfg = Path.Combine(Paths.ConfigPath, "dordator.walkie.cfg");

    [Fact]
    public void Job01_Load()
    {
        var cfg = File.ReadAllText(Cfg);
        Assert.Contains("[Walkie]", cfg);
        Assert.Contains("VoiceVolume = 1.5", cfg);   // 9 in the file, held to the range
        Assert.Contains("Walkie-Talkies 0.1.0 loaded", Host.Log.ToString());
        // Counts every method Harmony has patched in the process, so adding or removing any patch
        // changes this number.
        Assert.Equal(14, Harmony.GetAllPatchedMethods().Count());
        // A non-null Mirror writer shows PowerMsg was registered for serialization during load.
        Assert.NotNull(Writer<PowerMsg>.write);
        // HideAndDontSave keeps the Radio object out of the hierarchy and out of saved scenes.
        Assert.Equal(HideFlags.HideAndDontSave, Radio.Instance.gameObject.hideFlags);
    }

    [Fact]
    public void Job02_LegacySettings()
    {
        // Job02 expects the legacy file to be gone after load and StaticVolume 0.25 to be present
        // in the current settings file.
        Assert.False(File.Exists(Host.Legacy));
        Assert.Contains("StaticVolume = 0.25", File.ReadAllText(Cfg));
    }

    [Fact]
    public void Job03_WalkiePrefab()
    {
        var t = WalkiePrefab.Template;
        var item = t.GetComponent<Megaphone>();
        Assert.NotNull(t.GetComponent<Walkie>());
        // The template's Megaphone must stay out of Walkie.All.
        Assert.DoesNotContain(item, Walkie.All);
        // Mirror's client must resolve the walkie asset id to this same template so clients can
        // spawn walkies the server sends.
        Assert.Same(t, NetworkClient.Prefab(WalkiePrefab.AssetId));
        Assert.Equal("Walkie_Name", Traverse.Create(item).Field("itemNameKey").GetValue<string>());
        Assert.Same(Radio.Profile, Traverse.Create(item).Field("megaphoneEffect").GetValue<VoiceEffectProfile>());
        Assert.NotEmpty(t.transform.Find("SM_Megaphone").GetComponent<MeshFilter>().sharedMesh.tangents);
        Assert.NotNull(t.transform.Find("LED").GetComponent<MeshRenderer>());
        Assert.NotNull(t.transform.Find("Display").GetComponent<TMP_Text>());
        // A second SpawnObjects must not rebuild: Template stays the same instance.
        NetworkServer.SpawnObjects();
        Assert.Same(t, WalkiePrefab.Template);

        WithoutTemplate(() =>
        {
            // A scene without a megaphone leaves nothing to clone, so Template stays null and the
            // failure is logged rather than thrown.
            GameScene.Build(withMegaphone: false);
            GameScene.StartHost();
            Assert.Null(WalkiePrefab.Template);
            Assert.Contains("No megaphone in the store catalogs", Host.Log.ToString());
        });
    }

    [Fact]
    public void Job04_Shop()
    {
        GameScene.OpenShop();
        // Assert.Single fails on a duplicate, so the walkie must be listed exactly once in the
        // tier-one catalog.
        var tier1 = Resources.LoadAll<ShopCatalog>(GameScene.Catalogs).Single(c => c.catalogName == "Shop_Catalog_Tier1");
        var item = Assert.Single(tier1.items, i => i.name == "Shop_Walkie");
        // Price 1999, at most two purchases and a daily reset are compared as one tuple, so a
        // mismatch reports all three.
        Assert.Equal((1999, 2, true), (item.price, item.maxPurchases, item.resetDaily));
        // The listing holds localisation keys, not display text.
        Assert.Equal(new[] { "Walkie_Name", "Walkie_Tagline", "Walkie_Feature1" }, new[] { item.itemName, item.tagline, item.features[0] });
        Assert.Same(WalkiePrefab.Template, item.spawnPrefab);
        Assert.NotNull(item.icon);
        Assert.Contains(item, GameScene.Shop.listings);
    }

    [Fact]
    public void Job05_Icon()
    {
        Assert.True(File.Exists(Path.Combine(Paths.CachePath, "BelvaNo_icon.png")));
        var icon = WalkiePrefab.Item.icon;
        var side = (int)icon.rect.width;
        Assert.Equal(side, (int)icon.rect.height);
        var px = icon.texture.GetPixels();
        // GetPixels is row-major, so the centre is row side/2, column side/2; for a side of 128
        // that is index 64*128+64 = 8256. Comparing ToString output tolerates float noise in the
        // read-back colour.
        Assert.Equal(0f, px[0].a);
        Assert.Equal(new Color(.9f, .45f, .1f).ToString(), px[side / 2 * side + side / 2].ToString());

        // A hidden part under the model doesn't move or shrink it.
        var hidden = new GameObject("Hidden Part");
        // An inactive renderer under the megaphone model must not change the icon's framing, so
        // the icon side measured after a rebuild has to match.
        hidden.AddComponent<MeshRenderer>();
        hidden.transform.SetParent(GameScene.Shop.listings.First(i => i.name == "Shop_Megaphone").spawnPrefab.transform.Find("SM_Megaphone"), false);
        hidden.SetActive(false);
        WithoutTemplate(() =>
        {
            NetworkServer.SpawnObjects();
            Assert.Equal(side, (int)Traverse.Create(WalkiePrefab.Template.GetComponent<Megaphone>()).Field("icon").GetValue<Sprite>().rect.width);
        });
    }

    [Fact]
    public void Job06_Power()
    {
        // Mine starts on, so this first press turns it off, sends (netId, false) to Bob's client,
        // plays the squelch shot and switches the prompt to the power-on hint.
        Mine.OnSecondaryUseStart();
        Assert.False(Net.IsOn(Mine));
        Assert.Equal((Mine.netId, false), Told(Bob));
        Assert.Contains("Walkie squelch_open", Shots(Mine).Last());
        Assert.EndsWith("Walkie_PowerOn", Prompts(Mine).Last());
        // While Mine is off, primary use must not start a transmission.
        Mine.OnUseStart();
        Assert.False(Mine.NetworkisActive);

        Mine.OnSecondaryUseStart();
        Mine.OnUseStart();
        Assert.True(Mine.NetworkisActive);
        // Switching power off in mid-transmission also ends the transmission.
        Mine.OnSecondaryUseStart();
        Assert.False(Mine.NetworkisActive);

        His.OnSecondaryUseStart();
        Assert.True(Net.IsOn(His));
        // On a plain megaphone, secondary use leaves the power state alone and logs that the item
        // has no secondary use.
        var plain = Buy(Ada, "Shop_Megaphone");
        plain.OnSecondaryUseStart();
        Assert.True(Net.IsOn(plain));
        Assert.Contains("Megaphone_Name: no secondary use", Host.Log.ToString());
    }

    [Fact]
    public void Job07_PowerSync()
    {
        // Bob holds His, so his raw power request is applied and echoed back to him as (netId,
        // false).
        NetworkServer.Receive(Bob.connectionToClient, Ask(His.netId, false));
        Assert.False(Net.IsOn(His));
        Assert.Equal((His.netId, false), Told(Bob));

        // A late joiner gets exactly one message within three frames, carrying the current off
        // state of His.
        var carl = GameScene.Join("Carl", new Vector3(0, 0, 5), local: false);
        Frames(3);
        Assert.Single(carl.connectionToClient.sent);
        Assert.Equal((His.netId, false), Told(carl));

        // Once the host stops, His reads as on again.
        GameScene.StopHost();
        Frames(1);
        Assert.True(Net.IsOn(His));
    }

    [Fact]
    public void Job08_Save()
    {
        // The walkieOff key is absent while the walkie is on and is written as "1" once it is off.
        Assert.False(Mine.GetItemSaveData().ContainsKey("walkieOff"));
        Mine.OnSecondaryUseStart();
        Assert.Equal("1", Mine.GetItemSaveData()["walkieOff"]);

        // Loading walkieOff=1 turns His off and also tells Bob's client.
        His.ApplyItemSaveData(new() { ["walkieOff"] = "1" });
        Assert.False(Net.IsOn(His));
        Assert.Equal((His.netId, false), Told(Bob));
    }

    [Fact]
    public void Job09_VoiceRouting()
    {
        var voice = Bob.GetComponent<PlayerVoiceChat>();
        // Bob's own voice position is kept here so the test can check that it is restored
        // afterwards.
        var own = voice.Position;
        // While His transmits, Bob's voice is placed at Mine and given the radio effect profile.
        His.CmdSetActive(true);
        Frames();
        Assert.Equal(Mine.transform.position, voice.Position);
        Assert.Same(Radio.Profile, voice.voiceOverride);

        // After His stops, Bob's voice, the override and the route table all return to normal, and
        // Mine transmitting gives Ada no override.
        His.CmdSetActive(false);
        Mine.OnUseStart();
        Frames();
        Assert.Equal(own, voice.Position);
        Assert.Null(voice.voiceOverride);
        Assert.Empty(Radio.Routes);
        Assert.Null(Ada.GetComponent<PlayerVoiceChat>().voiceOverride);
    }

    [Fact]
    public void Job10_SquelchAndStatic()
    {
        // The receiver's squelch plays at 0.6 × StaticVolume and the sender's at 35% of that;
        // StaticVolume 0.25 gives 0.150 and 0.0525.
        var level = Plugin.StaticVolume.Value * .6f;
        His.CmdSetActive(true);
        Frames();
        Assert.Equal(new[] { $"Walkie squelch_open {level:0.000}" }, Shots(Mine));
        Assert.Equal(new[] { $"Walkie squelch_open {level * .35f:0.000}" }, Shots(His));
        Assert.True(Speaker(Mine)[1].isPlaying);
        // The static loop on the receiver's second AudioSource runs at 0.12 × StaticVolume, 0.03
        // for 0.25; the sender has no static.
        Assert.Equal(Plugin.StaticVolume.Value * .12f, Speaker(Mine)[1].volume);
        Assert.False(Speaker(His)[1].isPlaying);

        His.CmdSetActive(false);
        Frames();
        // Only the receiver plays the close shot; the sender's list keeps its single open shot.
        Assert.Equal($"Walkie squelch_close {level:0.000}", Shots(Mine).Last());
        Assert.Single(Shots(His));
        Assert.False(Speaker(Mine)[1].isPlaying);

        var speaker = Speaker(His)[0];
        Object.Destroy(His.gameObject);
        Frames();
        // Unity's overloaded == reports a destroyed object as null, so == is used here in place of
        // Assert.Null.
        Assert.True(speaker == null);
    }

    [Fact]
    public void Job11_Lamp()
    {
        // Green means on and idle, red means transmitting, the "(Yellow)" copy means receiving and
        // the plain megaphone material means off.
        Assert.Equal("MAT_Indicator_Green", Lamp(Mine));
        His.CmdSetActive(true);
        Frames();
        Assert.Equal("MAT_Indicator_Red", Lamp(His));
        Assert.Equal("MAT_Indicator_Green (Yellow)", Lamp(Mine));
        // Amber keeps the green emission's brightness: (0, 2, 0) gives (2, 1.56, 0.16).
        var amber = Mine.transform.Find("LED").GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal(new Color(2f, 1.56f, .16f, 2f).ToString(), amber.GetColor("_EmissionColor").ToString());

        Mine.OnSecondaryUseStart();
        Frames();
        Assert.Equal("MAT_Megaphone", Lamp(Mine));
    }

    [Fact]
    public void Job12_Screen()
    {
        // The screen reads READY when idle, TX while sending, RX and the sender's name while
        // receiving, and stays empty when off.
        Assert.Equal("READY", Screen(Mine));
        His.CmdSetActive(true);
        Frames();
        Assert.Equal("TX", Screen(His));
        Assert.Equal("RX BOB", Screen(Mine));
        Mine.OnSecondaryUseStart();
        Frames();
        Assert.Equal("", Screen(Mine));
    }

    [Fact]
    public void Job13_Monitor()
    {
        // FindObjectsOfTypeAll also finds inactive objects, so the monitor is found before it
        // plays.
        var monitor = Resources.FindObjectsOfTypeAll<AudioSource>().Single(s => s.gameObject.name == "Walkie Monitor");
        Mine.OnUseStart();
        Frames();
        // Stereo at 16 kHz: only the first channel is played.
        GameScene.Comms.Capture(Enumerable.Range(0, 400).Select(i => i % 2 == 0 ? .5f : 9f).ToArray(), 16000, 2);
        Frames(1);
        // Captured voice is played at the walkie that receives it, here His.
        Assert.Equal(His.transform.position, monitor.transform.position);
        Assert.Equal(.5f, monitor.block[0]);
        Assert.DoesNotContain(9f, monitor.block);

        // Releasing use stops the monitor within a frame.
        Mine.OnUseStop();
        Frames(1);
        Assert.False(monitor.isPlaying);
    }

    [Fact]
    public void Job14_Handshake()
    {
        // The host publishes "walkie=version" under cmods, and RefreshModdedLobbyData writes it
        // again after it was cleared.
        var lobby = GameScene.Lobby.CreateLobby();
        Assert.Equal("walkie=0.1.0", SteamMatchmaking.GetLobbyData(lobby, "cmods"));
        SteamMatchmaking.SetLobbyData(lobby, "cmods", "");
        GameScene.Lobby.RefreshModdedLobbyData();
        Assert.Equal("walkie=0.1.0", SteamMatchmaking.GetLobbyData(lobby, "cmods"));

        var other = new CSteamID(42);
        SteamMatchmaking.SetLobbyData(other, "host", "Eve");
        SteamMatchmaking.SetLobbyData(other, "cmods", "walkie=0.2.0");
        // A host on another version refuses the join with a message naming both versions; once the
        // lists match, the join goes through.
        Assert.False(GameScene.Lobby.JoinLobby(other));
        Assert.EndsWith("walkie: host 0.2.0, you 0.1.0", GameScene.Lobby.failMessage);
        SteamMatchmaking.SetLobbyData(other, "cmods", "walkie=0.1.0");
        Assert.True(GameScene.Lobby.JoinLobby(other));
    }
}
