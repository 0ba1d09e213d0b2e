/*
 * Harmony patches that tie a walkie's power state, kept in Net, into the held-item hooks. A
 * secondary use flips the state and sends a request, a primary use is blocked while the walkie is
 * off, and the prompt list gains the toggle. Save data marks an off walkie so that the server
 * restores it on load. Every patch first passes the item through AsWalkie, so other items behave
 * as before.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BelvaNo
{
    // Walkie power: the secondary use toggles it, talking needs it on, the prompt shows the toggle, and an
    // off walkie stays off through its save data.
    [HarmonyPatch]
    internal static class Controls
    {
        private const string OffKey = "walkieOff";

        /// <summary>
        /// A held item counts as a walkie only if it is a Megaphone that also carries a Walkie
        /// component; any other item yields null and the patches leave it alone.
        /// </summary>
        private static Megaphone AsWalkie(HeldItem item) =>
            item is Megaphone m && m.GetComponent<Walkie>() != null ? m : null;

        [HarmonyPatch(typeof(HeldItem), nameof(HeldItem.OnSecondaryUseStart)), HarmonyPrefix]
        private static bool Power(HeldItem __instance)
        {
            var walkie = AsWalkie(__instance);
            if (walkie == null) return true;
            // Returning false skips the original secondary use, so a walkie this client doesn't
            // own neither toggles nor runs the base behaviour.
            if (!walkie.isOwned) return false;
            // Net treats any walkie missing from its off set as on, so the first press on a fresh
            // walkie turns it off.
            var on = !Net.IsOn(walkie);
            // Switching off ends any talking in progress.
            if (!on) __instance.OnUseStop();
            Net.Request(walkie, on);
            Radio.Instance?.Click(walkie);
            return false;
        }

        [HarmonyPatch(typeof(Megaphone), nameof(Megaphone.OnUseStart)), HarmonyPrefix]
        private static bool Talk(Megaphone __instance) => AsWalkie(__instance) == null || Net.IsOn(__instance);

        [HarmonyPatch(typeof(Megaphone), nameof(Megaphone.GetActionPrompts)), HarmonyPostfix]
        private static void Prompts(Megaphone __instance, List<string> list, PlayerInputActions.GameplayActions input)
        {
            if (AsWalkie(__instance) == null) return;
            list.Add(InputPromptHelper.Prompt(input.RightHandUse, Net.IsOn(__instance) ? "Walkie_PowerOff" : "Walkie_PowerOn"));
        }

        [HarmonyPatch(typeof(HeldItem), nameof(HeldItem.GetItemSaveData)), HarmonyPostfix]
        private static void Save(HeldItem __instance, ref Dictionary<string, string> __result)
        {
            var walkie = AsWalkie(__instance);
            // Only an off walkie writes anything. A null result is replaced by a new dictionary
            // before the key is added.
            if (walkie == null || Net.IsOn(walkie)) return;
            (__result ??= new())[OffKey] = "1";
        }

        [HarmonyPatch(typeof(HeldItem), nameof(HeldItem.ApplyItemSaveData)), HarmonyPostfix]
        private static void Load(HeldItem __instance, Dictionary<string, string> data)
        {
            var walkie = AsWalkie(__instance);
            // Only the server applies the loaded state, and ServerSet also broadcasts it to
            // clients. The key's presence alone means off; its value is never read.
            if (walkie != null && Mirror.NetworkServer.active && data is not null && data.ContainsKey(OffKey))
                Net.ServerSet(walkie, false);
        }
    }
}
