/*
 * Install records this plugin's guid, and only the family member first by guid acts in the
 * patches. When a lobby is created or refreshed, that leader writes a token listing every
 * installed family plugin and its version under a lobby key. Before a join, the host's token is
 * compared with the local one. On a mismatch, HostIsInLobby reports false and a reason is stored,
 * which the FailConnect patch then shows in place of the generic message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Mirror;
using Steamworks;
using UnityEngine;

namespace DordaTor.Shared
{
    // Publishes this family's installed mods and their versions in the Steam lobby, and refuses a join whose own set
    // differs from the host's, naming what differs.
    internal static class ModHandshake
    {
        internal const string GuidPrefix = "dordator.";
        private const string LobbyKey = "cmods";

        /// <summary>
        /// Set by Install and compared against in IsLeader.
        /// </summary>
        private static string _ownGuid;
        /// <summary>
        /// Set by the join check on a mismatch and consumed by the FailConnect prefix.
        /// </summary>
        private static string _pendingReason;

        internal static string LocalToken()
        {
            var parts = new List<string>();
            // Sorted by guid, so the same set of mods always yields the same string for a direct
            // comparison.
            foreach (var kv in Chainloader.PluginInfos.OrderBy(k => k.Key))
            {
                if (!kv.Key.StartsWith(GuidPrefix)) continue;
                // For example, "dordator.walkie" at version 0.1.0 becomes "walkie=0.1.0".
                var part = kv.Key.Substring(GuidPrefix.Length) + "=" + kv.Value.Metadata.Version;
                var plugin = kv.Value.Instance;
                // A plugin may expose a static HandshakeExtra property, whose value is appended
                // after "+" so it must match too; an instance property is ignored.
                var extra = plugin != null ? AccessTools.Property(plugin.GetType(), "HandshakeExtra") : null;
                if (extra is not null && extra.GetGetMethod() is not null && extra.GetGetMethod().IsStatic)
                    part += "+" + extra.GetValue(null, null);
                parts.Add(part);
            }
            // For example: "walkie=0.1.0;other=1.2.0".
            return string.Join(";", parts.ToArray());
        }

        /// <summary>Only the first plugin of the family, by guid, handles the lobby, so the work is done once
        /// however many of them are installed.</summary>
        private static bool IsLeader(string ownGuid) =>
            Chainloader.PluginInfos.Keys.Where(k => k.StartsWith(GuidPrefix)).OrderBy(k => k).FirstOrDefault() is null ||
            Chainloader.PluginInfos.Keys.Where(k => k.StartsWith(GuidPrefix)).OrderBy(k => k).FirstOrDefault() == ownGuid;

        internal static void Install(string ownGuid)
        {
            _ownGuid = ownGuid;
        }

        private static void Publish(SteamLobby lobby)
        {
            // Non-leaders publish nothing, and neither does a missing lobby or one whose id is
            // invalid.
            if (!IsLeader(_ownGuid) || lobby == null || !lobby.currentLobbyID.IsValid()) return;
            var token = LocalToken();
            SteamMatchmaking.SetLobbyData(lobby.currentLobbyID, LobbyKey, token);
            Debug.Log("[DordaTor] lobby mods: " + token);
        }

        internal static string Describe(string host, string local)
        {
            // Splits at ";", drops parts without "=", and cuts at the first "=", so
            // "walkie=0.1.0+x" gives the key "walkie" and the value "0.1.0+x".
            Dictionary<string, string> parse(string s) => (s ?? "").Split(';').Where(p => p.Contains("=")).ToDictionary(p => p.Substring(0, p.IndexOf('=')), p => p.Substring(p.IndexOf('=') + 1));
            var h = parse(host);
            var l = parse(local);
            var drift = new List<string>();
            foreach (var key in h.Keys.Union(l.Keys).OrderBy(k => k))
            {
                h.TryGetValue(key, out var hv);
                l.TryGetValue(key, out var lv);
                // For example, if the host has walkie=0.1.0 and you lack it, this adds "walkie:
                // host 0.1.0, you don't have it".
                if (hv != lv) drift.Add(key + ": host " + (hv ?? "doesn't have it") + ", you " + (lv ?? "don't have it"));
            }
            return "DordaTor don't match the host. " + string.Join(". ", drift.ToArray());
        }

        [HarmonyPatch(typeof(SteamLobby), "OnLobbyCreated")]
        private static class PublishPatch
        {
            private static void Postfix(SteamLobby __instance) => Publish(__instance);
        }

        [HarmonyPatch(typeof(SteamLobby), "RefreshModdedLobbyData")]
        private static class RefreshPatch
        {
            private static void Postfix(SteamLobby __instance) => Publish(__instance);
        }

        [HarmonyPatch(typeof(SteamLobby), "HostIsInLobby")]
        private static class JoinCheckPatch
        {
            private static bool Prefix(CSteamID lobby, ref bool __result)
            {
                if (!IsLeader(_ownGuid)) return true;
                var hostToken = SteamMatchmaking.GetLobbyData(lobby, LobbyKey);
                var local = LocalToken();
                // Identical tokens let the original host check run unchanged.
                if (hostToken == local) return true;

                _pendingReason = Describe(hostToken, local);
                Debug.LogWarning("[DordaTor] refusing to join: " + _pendingReason);
                // Setting the result to false and skipping the original makes the join treat the
                // host as absent.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(SteamLobby), "FailConnect")]
        private static class FailMessagePatch
        {
            private static void Prefix(ref string messageKey)
            {
                // Acts only on the generic join failure, and only after a mismatch left a reason;
                // the reason is cleared after use, so a later unrelated failure shows its usual
                // message.
                if (_pendingReason is null || messageKey != "Error_JoinFailed") return;
                // Shows the list of differences in place of the generic join failure.
                messageKey = _pendingReason;
                _pendingReason = null;
            }
        }
    }
}
