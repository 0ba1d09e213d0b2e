using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelvaNo;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// The plug-in is loaded once per test process, as the start loads it: from BepInEx/plugins, by the Chainloader.
static class Host
{
    internal static readonly StringWriter Log = new();
    internal static readonly string Legacy;

    static Host()
    {
        Console.SetOut(Log);
        Paths.GameRootPath = AppContext.BaseDirectory;
        foreach (var dir in new[] { Paths.ConfigPath, Paths.CachePath }) if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(Paths.ConfigPath);
        // Settings left under the older name, one of them out of range.
        Legacy = Path.Combine(Paths.ConfigPath, "com.example.crack.walkie.cfg");
        File.WriteAllText(Legacy, "[Walkie]\nVoiceVolume = 9\nStaticVolume = 0.25\n");
        Chainloader.Start();
    }

    internal static void Load() { }
}

// A fresh scene per test: the host, the shop, Ada (local) and Bob (remote, 12 m away), each holding a walkie.
public abstract class World
{
    protected readonly Player Ada, Bob;
    protected readonly Megaphone Mine, His;

    protected World()
    {
        Host.Load();
        GameScene.Build();
        Engine.Frame();
        GameScene.StartHost();
        GameScene.OpenShop();
        Ada = GameScene.Join("Ada", Vector3.zero, local: true);
        Bob = GameScene.Join("Bob", new Vector3(12, 0, 0), local: false);
        (Mine, His) = (Buy(Ada), Buy(Bob));
        Engine.Frame();
    }

    protected static Megaphone Buy(Player p, string item = "Shop_Walkie") =>
        (Megaphone)GameScene.Shop.Buy(p, GameScene.Shop.listings.First(i => i.name == item));

    // Runs a check with the walkie template cleared, so the next hook builds it again; then the kept one is back.
    protected static void WithoutTemplate(Action check)
    {
        var template = Traverse.Create(typeof(WalkiePrefab)).Field("_template");
        var kept = template.GetValue<GameObject>();
        template.SetValue(null);
        try { check(); }
        finally
        {
            template.SetValue(kept);
            NetworkClient.RegisterPrefab(kept, WalkiePrefab.AssetId);
        }
    }

    protected static void Frames(int n = 2) { for (var i = 0; i < n; i++) Engine.Frame(); }
    protected static string Lamp(Megaphone w) => w.transform.Find("LED").GetComponent<MeshRenderer>().sharedMaterial.name;
    protected static string Screen(Megaphone w) => w.transform.Find("Display").GetComponent<TMP_Text>().text;

    protected static List<string> Prompts(Megaphone w)
    {
        var list = new List<string>();
        w.GetActionPrompts(list, default);
        return list;
    }

    // A walkie's speaker: the squelch source, then the static's.
    protected static AudioSource[] Speaker(Megaphone w) => Traverse.Create(Radio.Instance).Field("_speakers")
        .GetValue<Dictionary<Megaphone, Radio.Speaker>>()[w].GetComponentsInChildren<AudioSource>();

    protected static string[] Shots(Megaphone w) => Speaker(w)[0].shots.Select(s => $"{s.clip.name} {s.volumeScale:0.000}").ToArray();

    protected static byte[] Ask(uint walkie, bool on) => MessagePacking.Pack(new PowerMsg { Walkie = walkie, On = on });

    // The last power message sent to a remote player.
    protected static (uint, bool) Told(Player p)
    {
        var r = new NetworkReader(p.connectionToClient.sent.Last());
        r.ReadUInt();
        var m = Reader<PowerMsg>.read(r);
        return (m.Walkie, m.On);
    }
}
