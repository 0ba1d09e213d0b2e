// The host's part, and no more: BepInEx loads the plug-in from BepInEx/plugins as in a player's game, then one game
// session runs in the game's scene while the plug-in's own code does the rest. It prints what the players would see
// and hear.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Steamworks;
using UnityEngine;

// Must be set before Chainloader.Start, since every BepInEx path is built on it; plug-ins are
// looked for under BepInEx/plugins beside the running program.
Paths.GameRootPath = AppContext.BaseDirectory;
Chainloader.Start();

// Build calls StopHost and clears the scene first, so StartHost must come after it. The lobby is
// made before anyone joins, so its host entry falls back to "host".
GameScene.Build();
GameScene.StartHost();
var lobby = GameScene.Lobby.CreateLobby();
Console.WriteLine($"Lobby mods: {SteamMatchmaking.GetLobbyData(lobby, "cmods")}");

var shop = GameScene.OpenShop();
// First throws unless a listing of this name exists, and Build's own catalogs hold only Shop_Radio
// and Shop_Megaphone.
var entry = shop.listings.First(i => i.name == "Shop_Walkie");
Console.WriteLine($"Shop: {entry.itemName} ({entry.tagline}) at {entry.price} cents, {entry.maxPurchases} a day, icon {entry.icon?.rect.width}x{entry.icon?.rect.height}");

var ada = GameScene.Join("Ada", Vector3.zero, local: true);
var bob = GameScene.Join("Bob", new Vector3(12, 0, 0), local: false);
// Both casts throw unless the bought prefab's first HeldItem is a Megaphone.
var mine = (Megaphone)shop.Buy(ada, entry);
var his = (Megaphone)shop.Buy(bob, entry);

void Run(string step, int frames = 3)
{
    for (var i = 0; i < frames; i++) Engine.Frame();
    Console.WriteLine($"-- {step}");
    foreach (var (who, w) in new[] { ("Ada", mine), ("Bob", his) })
    {
        var prompts = new List<string>();
        w.GetActionPrompts(prompts, default);
        // A walkie counts as on when its last prompt ends with Walkie_PowerOff.
        Console.WriteLine($"   {who}'s walkie: {(prompts.Last().EndsWith("Walkie_PowerOff") ? "on" : "off")}, " +
            $"lamp {w.transform.Find("LED").GetComponent<MeshRenderer>().sharedMaterial.name}, " +
            $"screen \"{w.transform.Find("Display").GetComponent<TMPro.TMP_Text>().text}\", prompts {string.Join(", ", prompts)}");
    }
    var voice = bob.GetComponent<PlayerVoiceChat>();
    Console.WriteLine($"   Bob's voice is heard from {voice.Position} (he stands at {bob.transform.position}), effect {voice.voiceOverride?.name ?? "none"}");
    foreach (var s in Resources.FindObjectsOfTypeAll<AudioSource>().Where(s => s.gameObject.name == "Walkie Speaker"))
    {
        foreach (var (clip, volume) in s.shots) Console.WriteLine($"   at {s.transform.position}: {clip.name}, volume {volume:0.000}");
        if (s.isPlaying && s.loop) Console.WriteLine($"   at {s.transform.position}: {s.clip.name} looping");
        // Clearing the recorded one-shots makes each step print only the sounds played since the
        // step before.
        s.shots.Clear();
    }
    var monitor = Resources.FindObjectsOfTypeAll<AudioSource>().First(s => s.gameObject.name == "Walkie Monitor");
    Console.WriteLine(monitor.isPlaying
        ? $"   Ada's mic plays at {monitor.transform.position}, peak {monitor.block.Max(Math.Abs):0.00}"
        : "   Ada's mic plays nowhere");
}

Run("both walkies bought");
his.CmdSetActive(true);
Run("Bob keys his walkie");
his.CmdSetActive(false);
mine.OnUseStart();
for (var i = 0; i < 4; i++)
{
    // Four chunks of 800 samples each, a 0.5-amplitude sine at 16000 Hz. The i*800 offset keeps
    // the phase running across chunks, so sample n of the third chunk is sin((1600+n)*0.1).
    GameScene.Comms.Capture(Enumerable.Range(0, 800).Select(n => MathF.Sin((i * 800 + n) * .1f) * .5f).ToArray(), 16000, 1);
    Engine.Frame();
}
Run("Ada keys hers", 1);
mine.OnUseStop();
mine.OnSecondaryUseStart();
mine.OnUseStart();
Run("Ada switches hers off and tries to talk");
Console.WriteLine($"Ada's walkie saves: {string.Join(", ", mine.GetItemSaveData().Select(kv => kv.Key + "=" + kv.Value))}");
