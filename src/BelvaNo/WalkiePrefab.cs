/*
 * Builds a networked walkie-talkie prefab from a copy of the store's megaphone and adds it to the
 * shop. Ensure makes the template once and is called before client or server scene spawning and on
 * ShopApp.Awake, whichever comes first. It changes the copy's name key, voice effect, mesh and
 * screen, registers it with Mirror under a fixed asset id, then renders an icon. AddToCatalog
 * clones the megaphone's shop entry, points it at the template, and appends it to one catalog.
 */
using BepInEx;
using HarmonyLib;
using Mirror;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BelvaNo;

[HarmonyPatch]
static class WalkiePrefab
{
    internal const uint AssetId = 0x8C4A7C01u;
    private const string Catalogs = "Shop Catalogs";
    private const string Catalog = "Shop_Catalog_Tier1";
    /// <summary>
    /// The price is in cents, so 1999 is 19.99; up to 2 can be bought per day.
    /// </summary>
    private const int PriceCents = 1999, PerDay = 2;

    private static GameObject _template;
    internal static GameObject Template => _template;

    internal static ShopItemData Item { get; private set; }

    private static readonly AccessTools.FieldRef<HeldItem, string> NameKey =
        AccessTools.FieldRefAccess<HeldItem, string>("itemNameKey");
    private static readonly AccessTools.FieldRef<HeldItem, Sprite> Icon =
        AccessTools.FieldRefAccess<HeldItem, Sprite>("icon");
    private static readonly AccessTools.FieldRef<Megaphone, VoiceEffectProfile> Effect =
        AccessTools.FieldRefAccess<Megaphone, VoiceEffectProfile>("megaphoneEffect");

    // A text display to copy onto the walkie's screen.
    private static TMPro.TMP_Text RadioDisplay() =>
        Resources.LoadAll<ShopCatalog>(Catalogs)
            .SelectMany(c => c.items).Where(i => i != null && i.spawnPrefab != null)
            .Select(i => i.spawnPrefab.GetComponent<Radio>())
            .Concat(Resources.FindObjectsOfTypeAll<Radio>())
            .Where(r => r != null)
            .Select(r => r.GetComponentInChildren<TMPro.TMP_Text>(true))
            .FirstOrDefault(t => t != null);

    // The megaphone's entry in the store catalogs.
    private static ShopItemData MegaphoneItem => Resources.LoadAll<ShopCatalog>(Catalogs)
        .SelectMany(c => c.items)
        .FirstOrDefault(i => i != null && i.spawnPrefab != null && i.spawnPrefab.GetComponent<Megaphone>() != null);

    // Builds the walkie prefab once from a copy of the megaphone and registers it.
    internal static void Ensure()
    {
        // Every later call returns here, so the prefab is registered only once per session.
        if (_template != null) return;
        var megaphone = MegaphoneItem;
        if (megaphone == null)
        {
            Plugin.Log.LogError("No megaphone in the store catalogs; walkies can't be built");
            return;
        }

        var holder = new GameObject("Walkie Templates");
        // The holder is inactive, so the copy and its added Walkie stay dormant; only spawned
        // instances awake and join Walkie.All.
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        _template = Object.Instantiate(megaphone.spawnPrefab, holder.transform, false);
        _template.name = "PF_Item_Walkie";
        // The copied megaphone asset id is cleared so the prefab can be registered under AssetId
        // instead.
        Traverse.Create(_template.GetComponent<NetworkIdentity>()).Field("_assetId").SetValue(0u);
        _template.AddComponent<Walkie>();
        var item = _template.GetComponent<Megaphone>();
        NameKey(item) = "Walkie_Name";
        Effect(item) = Radio.Profile;
        WalkieMesh.Apply(_template);
        WalkieMesh.AddScreen(_template.transform, RadioDisplay());
        // Registration must come before any walkie spawns, which is why Ensure runs ahead of both
        // spawn paths.
        NetworkClient.RegisterPrefab(_template, AssetId);

        // A failed icon render is only logged; the shop entry then falls back to the megaphone's
        // icon.
        try
        {
            var settings = new DordaTor.Shared.IconSettings { yaw = 200f, pitch = 12f, fov = 20f, size = 512 };
            var cache = Path.Combine(Paths.CachePath, "BelvaNo_icon.png");
            Icon(item) = DordaTor.Shared.ItemIcon.Render(_template.transform.Find("SM_Megaphone"), settings, cache);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't render the walkie icon: {e.Message}");
        }

        Plugin.Log.LogInfo("Walkie prefab registered");
    }

    [HarmonyPatch(typeof(NetworkClient), "PrepareToSpawnSceneObjects")]
    [HarmonyPrefix]
    static void BeforeClientSpawns() => Ensure();

    [HarmonyPatch(typeof(NetworkServer), "SpawnObjects")]
    [HarmonyPrefix]
    static void BeforeServerSpawns() => Ensure();

    // Adds the walkie to the store: the Tier1 catalog, else the first by name.
    [HarmonyPatch(typeof(ShopApp), "Awake")]
    [HarmonyPrefix]
    static void AddToCatalog()
    {
        Ensure();
        var megaphone = MegaphoneItem;
        var catalogs = Resources.LoadAll<ShopCatalog>(Catalogs);
        // If there is no Tier1 catalog, the alphabetically first catalog is used.
        var catalog = catalogs.FirstOrDefault(c => c.catalogName == Catalog)
            ?? catalogs.OrderBy(c => c.catalogName).FirstOrDefault();
        if (catalog == null || Template == null) return;

        // The shop entry is made once and kept across scene loads; later ShopApp instances reuse
        // it.
        if (Item == null)
        {
            Item = Object.Instantiate(megaphone);
            Item.name = "Shop_Walkie";
            Item.itemName = "Walkie_Name";
            Item.tagline = "Walkie_Tagline";
            Item.features = new[] { "Walkie_Feature1", "Walkie_Feature2", "Walkie_Feature3" };
            Item.footnote = null;
            Item.price = PriceCents;
            Item.maxPurchases = PerDay;
            Item.resetDaily = true;
            Item.icon = Icon(Template.GetComponent<Megaphone>()) ?? megaphone.icon;
            Item.spawnPrefab = Template;
            Object.DontDestroyOnLoad(Item);
        }

        // The check stops a repeat append when ShopApp awakes again on an already-patched catalog.
        if (!catalog.items.Contains(Item))
            catalog.items = catalog.items.Append(Item).ToArray();
    }
}
