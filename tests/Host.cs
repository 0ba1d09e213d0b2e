using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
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
        GameScene.StartHost();
        GameScene.OpenShop();
        Ada = GameScene.Join("Ada", Vector3.zero, local: true);
        Bob = GameScene.Join("Bob", new Vector3(12, 0, 0), local: false);
        (Mine, His) = (Buy(Ada), Buy(Bob));
        Engine.Frame();
    }

    protected static Megaphone Buy(Player p) =>
        (Megaphone)GameScene.Shop.Buy(p, GameScene.Shop.listings.First(i => i.name == "Shop_Walkie"));
}
