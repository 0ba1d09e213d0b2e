/*
 * BepInEx entry point. Awake adopts a legacy config file before binding, so carried-over values
 * are read, then binds the two volume settings and registers with the handshake. Net's serializers
 * are set up before PatchAll applies the patches. Last, it creates a hidden, persistent object
 * that holds Radio.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DordaTor.Shared;
using HarmonyLib;
using UnityEngine;

namespace BelvaNo
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The guid's "dordator." prefix is what includes this plugin in ModHandshake's lobby
        /// token.
        /// </summary>
        public const string Guid = "dordator.walkie", Name = "Walkie-Talkies", Version = "0.1.0";
        internal static ManualLogSource Log;
        internal static ConfigEntry<float> VoiceVolume, StaticVolume;

        private void Awake()
        {
            LegacyConfig.Adopt(this);
            Log = Logger;
            // Read at speak time, so changing these needs no reload.
            VoiceVolume = Config.Bind("Walkie", "VoiceVolume", 1f, new ConfigDescription("How loud voices come through your walkie. Only affects what you hear.", new AcceptableValueRange<float>(0f, 1.5f)));
            StaticVolume = Config.Bind("Walkie", "StaticVolume", .5f, new ConfigDescription("How loud the squelch and the static under incoming talk are. Only affects what you hear.", new AcceptableValueRange<float>(0f, 1f)));
            ModHandshake.Install(Guid);
            Net.Init();
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            // HideAndDontSave keeps the host out of the hierarchy and out of saved scenes, and
            // DontDestroyOnLoad keeps it across scene loads.
            var host = new GameObject("BelvaNo") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(host);
            host.AddComponent<Radio>();
            Log.LogInfo($"{Name} {Version} loaded");
        }
    }
}
