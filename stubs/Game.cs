// Stand-in for the game itself: its global-namespace classes, written from what the plug-in calls, plain, and its
// one scene (GameScene), through which the host builds the world: the assets, a host, players who join with a name,
// a shop that sells what its catalogs hold, and a Steam lobby.
using System.Collections.Generic;
using System.Linq;
using Dissonance;
using HarmonyLib;
using Mirror;
using Steamworks;
using UnityEngine;
using UnityEngine.Audio;

public class VoiceEffectProfile : ScriptableObject
{
    public bool useHighPass, useLowPass, useDistortion;
    public float highPassCutoff, lowPassCutoff, distortionLevel, volume = 1f;
}

public class SoundDefinition : ScriptableObject { public AudioMixerGroup mixerGroup; }

public class ShopItemData : ScriptableObject
{
    public string itemName, tagline, footnote;
    public string[] features;
    public int price, maxPurchases;
    public bool resetDaily;
    public Sprite icon;
    public GameObject spawnPrefab;
}

public class ShopCatalog : ScriptableObject
{
    public string catalogName;
    public ShopItemData[] items;
}

public class PlayerInputActions
{
    public struct GameplayActions
    {
        public string Use => "LeftClick";
        public string RightHandUse => "RightClick";
    }
}

public static class InputPromptHelper
{
    public static string Prompt(string action, string key) => $"[{action}] {key}";
}

public class PlayerController : MonoBehaviour { public string steamName; }

public class Player : NetworkBehaviour
{
    public static Player Local;
    public PlayerController playerController;
    public Transform hand;
}

public class PlayerVoiceChat : MonoBehaviour
{
    // Host side: the override in force, if any.
    public VoiceEffectProfile voiceOverride;

    // Where this player's voice is heard from.
    public Vector3 Position => transform.position + Vector3.up * 1.6f;

    public void SetVoiceOverride(VoiceEffectProfile profile, bool affectsSelf, float range) => voiceOverride = profile;
    public void ClearVoiceOverride() => voiceOverride = null;
}

public class HeldItem : NetworkBehaviour
{
    private string itemNameKey;
    private Sprite icon;
    // The hand holding it.
    public Transform Holder;
    public bool IsPocketed;

    public virtual void OnUseStart() { }
    public virtual void OnUseStop() { }
    public void OnSecondaryUseStart() => Debug.Log($"{itemNameKey}: no secondary use");
    public virtual void GetActionPrompts(List<string> list, PlayerInputActions.GameplayActions input) { }
    public Dictionary<string, string> GetItemSaveData() => new() { ["item"] = itemNameKey };
    public void ApplyItemSaveData(Dictionary<string, string> data) => IsPocketed = data.ContainsKey("pocketed");
}

public class Megaphone : HeldItem
{
    private VoiceEffectProfile megaphoneEffect;
    private bool predictedActive;
    private bool isActive;

    // Synced from the server.
    public bool NetworkisActive { get => isActive; set => isActive = value; }

    // Shown at once on the holder's client, and asked of the server.
    public override void OnUseStart() { predictedActive = true; CmdSetActive(true); }
    public override void OnUseStop() { predictedActive = false; CmdSetActive(false); }

    public override void GetActionPrompts(List<string> list, PlayerInputActions.GameplayActions input) =>
        list.Add(InputPromptHelper.Prompt(input.Use, "Megaphone_Talk"));

    // The holder's command, run on the server (the host calls it for a remote holder).
    public void CmdSetActive(bool active)
    {
        NetworkisActive = active;
        if (active) ApplyOverride();
        else if (Voice() is { } voice) voice.ClearVoiceOverride();
    }

    PlayerVoiceChat Voice() => Holder != null ? Holder.GetComponentInParent<PlayerVoiceChat>() : null;

    private void ApplyOverride()
    {
        if (Voice() is { } voice) voice.SetVoiceOverride(megaphoneEffect, false, 60f);
    }
}

public class ShopApp : MonoBehaviour
{
    // Host side: what the shop lists.
    public readonly List<ShopItemData> listings = new();

    private void Awake()
    {
        foreach (var catalog in Resources.LoadAll<ShopCatalog>(GameScene.Catalogs).OrderBy(c => c.catalogName))
            listings.AddRange(catalog.items);
    }

    // Host side: a purchase, spawned for the buyer and put in his hand.
    public HeldItem Buy(Player buyer, ShopItemData item)
    {
        var obj = Object.Instantiate(item.spawnPrefab);
        NetworkServer.Spawn(obj, buyer.connectionToClient);
        obj.transform.SetParent(buyer.hand, false);
        var held = obj.GetComponent<HeldItem>();
        held.Holder = buyer.hand;
        return held;
    }
}

public class SteamLobby : MonoBehaviour
{
    static ulong _nextLobby = 109775240917000001;
    public CSteamID currentLobbyID;
    // Host side: the failure message the player was shown.
    public string failMessage;

    // Host side: creating a lobby, and joining one.
    public CSteamID CreateLobby()
    {
        OnLobbyCreated(new CSteamID(_nextLobby++));
        return currentLobbyID;
    }

    public bool JoinLobby(CSteamID lobby)
    {
        if (!HostIsInLobby(lobby)) { FailConnect("Error_JoinFailed"); return false; }
        currentLobbyID = lobby;
        return true;
    }

    private void OnLobbyCreated(CSteamID lobby)
    {
        currentLobbyID = lobby;
        SteamMatchmaking.SetLobbyData(lobby, "host", Player.Local != null ? Player.Local.playerController.steamName : "host");
    }

    public void RefreshModdedLobbyData() => SteamMatchmaking.SetLobbyData(currentLobbyID, "modded", "true");

    public bool HostIsInLobby(CSteamID lobby) => SteamMatchmaking.GetLobbyData(lobby, "host") != "";

    public void FailConnect(string messageKey) => failMessage = messageKey;
}

// Host side: the game's scene, built afresh by Build.
public static class GameScene
{
    public const string Catalogs = "Shop Catalogs";
    static readonly List<GameObject> roots = new();
    public static Camera MainCamera;
    public static DissonanceComms Comms;
    public static SteamLobby Lobby;
    public static ShopApp Shop;

    static GameObject Root(string name) { var g = new GameObject(name); roots.Add(g); return g; }

    static Material Material(string name, Color color, Color emission)
    {
        var m = new Material(name);
        m.SetColor("_BaseColor", color);
        m.SetColor("_EmissionColor", emission);
        return m;
    }

    static Mesh Box(float x, float y, float z) => new() { vertices = new[] { new Vector3(-x, -y, -z) / 2, new Vector3(x, y, z) / 2 } };

    public static void Build(bool withMegaphone = true)
    {
        StopHost();
        foreach (var r in roots) Object.Destroy(r);
        roots.Clear();
        Player.Local = null;

        Material("MAT_Indicator_Green", new Color(0, 1, 0), new Color(0, 2, 0));
        Material("MAT_Indicator_Red", new Color(1, 0, 0), new Color(2, 0, 0));
        var sfx = new AudioMixerGroup { name = "SFX" };
        foreach (var sound in new[] { "SD_Click", "SD_Door" })
        {
            var d = ScriptableObject.CreateInstance<SoundDefinition>();
            (d.name, d.mixerGroup) = (sound, sfx);
        }

        // Prefabs lie dormant under an inactive root.
        var prefabs = Root("Prefabs");
        prefabs.SetActive(false);
        var megaphone = new GameObject("PF_Item_Megaphone");
        megaphone.transform.SetParent(prefabs.transform, false);
        Traverse.Create(megaphone.AddComponent<NetworkIdentity>()).Field("_assetId").SetValue(0x51A7E001u);
        var item = megaphone.AddComponent<Megaphone>();
        var effect = ScriptableObject.CreateInstance<VoiceEffectProfile>();
        effect.name = "Megaphone";
        Traverse.Create(item).Field("megaphoneEffect").SetValue(effect);
        Traverse.Create(item).Field("itemNameKey").SetValue("Megaphone_Name");
        var body = new GameObject("SM_Megaphone");
        body.transform.SetParent(megaphone.transform, false);
        body.AddComponent<MeshFilter>().sharedMesh = Box(.2f, .2f, .4f);
        body.AddComponent<MeshRenderer>().sharedMaterial = Material("MAT_Megaphone", new Color(.9f, .45f, .1f), Color.black);

        ShopItemData Sell(string name, GameObject prefab, int price)
        {
            var s = ScriptableObject.CreateInstance<ShopItemData>();
            (s.name, s.itemName, s.spawnPrefab, s.price, s.maxPurchases) = (name, name.Replace("Shop_", "") + "_Name", prefab, price, 1);
            return s;
        }
        ShopCatalog Catalog(string name, params ShopItemData[] items)
        {
            var c = ScriptableObject.CreateInstance<ShopCatalog>();
            (c.name, c.catalogName, c.items) = (name, name, items);
            return c;
        }
        Resources.Put(Catalogs,
            Catalog("Shop_Catalog_Tier2", Sell("Shop_Radio", null, 4999)),
            Catalog("Shop_Catalog_Tier1", withMegaphone ? new[] { Sell("Shop_Megaphone", megaphone, 2499) } : new ShopItemData[0]));

        MainCamera = Root("Main Camera").AddComponent<Camera>();
        Comms = Root("DissonanceSetup").AddComponent<DissonanceComms>();
        Lobby = Root("SteamLobby").AddComponent<SteamLobby>();
    }

    // The host: the server, and the host client beside it.
    public static void StartHost()
    {
        NetworkServer.Listen();
        NetworkClient.ConnectHost();
    }

    public static void StopHost()
    {
        NetworkClient.Disconnect();
        NetworkServer.Shutdown();
    }

    public static ShopApp OpenShop() => Shop = Root("ShopApp").AddComponent<ShopApp>();

    // A player joins with a name at a place: the local one on the host's own connection, with the camera at his eyes.
    public static Player Join(string name, Vector3 at, bool local)
    {
        var obj = Root("Player " + name);
        obj.transform.position = at;
        obj.AddComponent<NetworkIdentity>();
        var player = obj.AddComponent<Player>();
        player.playerController = obj.AddComponent<PlayerController>();
        player.playerController.steamName = name;
        obj.AddComponent<PlayerVoiceChat>();
        var hand = new GameObject("Hand");
        hand.transform.SetParent(obj.transform, false);
        hand.transform.localPosition = new Vector3(.3f, 1.2f, .4f);
        player.hand = hand.transform;
        var conn = local ? NetworkServer.localConnection : NetworkServer.Connect();
        conn.isReady = true;
        NetworkServer.Spawn(obj, conn);
        if (!local) return player;
        Player.Local = player;
        MainCamera.transform.SetParent(obj.transform, false);
        MainCamera.transform.localPosition = new Vector3(0, 1.6f, 0);
        return player;
    }
}
