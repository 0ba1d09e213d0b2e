using HarmonyLib;
using Mirror;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace BelvaNo;

// Walkie-talkies built from the megaphone. A walkie's voice, while it is keyed, is heard
// from the nearest other walkie that is switched on, through a radio filter.

// A walkie never applies the megaphone's own voice override; the radio routes its voice.
[HarmonyPatch(typeof(Megaphone), "ApplyOverride")]
static class MegaphoneOverridePatch
{
    /// <summary>
    /// Returning false skips the original method for walkies; plain megaphones still run it.
    /// </summary>
    static bool Prefix(Megaphone __instance) =>
        !__instance.GetComponent<Walkie>();
}

// A routed voice comes from the walkie it is routed to.
[HarmonyPatch(typeof(PlayerVoiceChat), "Position", MethodType.Getter)]
static class VoicePositionPatch
{
    static void Postfix(PlayerVoiceChat __instance, ref Vector3 __result)
    {
        // A route can name a walkie destroyed since the last Route pass; then the voice keeps its
        // normal position.
        if (Radio.Routes.TryGetValue(__instance, out var walkie) && walkie != null)
            __result = Radio.Spot(walkie);
    }
}

internal sealed class Radio : MonoBehaviour
{
    internal const float Range = 22f;

    internal static Radio Instance;

    internal void Click(Megaphone w) => Speak(w).Play(Clip(ref _open, "squelch_open"), .25f);

    internal static readonly Dictionary<PlayerVoiceChat, Megaphone> Routes = new();
    internal static readonly VoiceEffectProfile Profile = MakeProfile();

    private readonly Dictionary<Megaphone, Speaker> _speakers = new();
    private readonly HashSet<Megaphone> _keyed = new();
    private readonly List<Megaphone> _on = new();
    private readonly List<Megaphone> _talking = new();
    private AudioClip _open, _close, _static;
    private Material _green, _red, _yellow;
    private Monitor _monitor;
    private static readonly AccessTools.FieldRef<Megaphone, bool> Predicted =
        AccessTools.FieldRefAccess<Megaphone, bool>("predictedActive");

    void Awake() => Instance = this;

    private static VoiceEffectProfile MakeProfile()
    {
        var p = ScriptableObject.CreateInstance<VoiceEffectProfile>();
        p.name = "Walkie Radio";
        p.useHighPass = true;
        p.highPassCutoff = 500;
        p.useLowPass = true;
        p.lowPassCutoff = 3200;
        p.useDistortion = true;
        p.distortionLevel = 0.55f;
        DontDestroyOnLoad(p);
        return p;
    }

    // The player holding this megaphone, if it's one of them.
    internal static Player Owner(Megaphone w) =>
        w != null && w.Holder != null ? w.Holder.GetComponentInParent<Player>() : null;

    // Where it sounds come from: its owner while pocketed, itself otherwise.
    internal static Vector3 Spot(Megaphone w) =>
        w.IsPocketed && w.Holder != null ? w.Holder.transform.position : w.transform.position;

    private static bool Talking(Megaphone w)
    {
        if (Owner(w) == null || !Net.IsOn(w)) return false;
        // On the owning client the locally predicted flag is read so keying shows at once; other
        // clients read the synced NetworkisActive.
        return w.isOwned ? Predicted(w) : w.NetworkisActive;
    }

    void Update()
    {
        Net.Tick();
        Profile.volume = Plugin.VoiceVolume.Value;
        // Both lists are rebuilt every frame; Keying, Route, Lamp and Screen all read this frame's
        // state.
        _on.Clear(); _talking.Clear();
        foreach (var w in Walkie.All)
        {
            if (w == null) continue;
            if (Net.IsOn(w)) _on.Add(w);
            if (Talking(w)) _talking.Add(w);
        }

        Keying();
        Route();
        // Static plays on a walkie that is on only while some other walkie is keyed.
        foreach (var w in _on) Speak(w).Hiss(_talking.Any(t => t != w));
        // Gone off or destroyed: silence the speaker, and drop it once its walkie is gone.
        foreach (var kv in _speakers.Where(kv => kv.Key == null || !Net.IsOn(kv.Key)).ToList())
        {
            kv.Value.Hiss(false);
            // Removing inside the loop is allowed because it walks a ToList copy.
            if (kv.Key == null) { Destroy(kv.Value.gameObject); _speakers.Remove(kv.Key); }
        }
        foreach (var w in Walkie.All) if (w != null) { Lamp(w); Screen(w); }
    }

    // Squelch when a walkie is keyed or released: on the keyed one itself, and on every
    // other walkie that is on.
    void Keying()
    {
        foreach (var w in Walkie.All)
        {
            if (w == null) continue;
            var keyed = _talking.Contains(w);
            // Only changes of state act, so a held key squelches once.
            if (keyed == _keyed.Contains(w)) continue;

            if (keyed) _keyed.Add(w);
            else _keyed.Remove(w);

            // The keyed walkie hears its own open squelch quietly and no close; the others get
            // both at full level.
            if (keyed) Speak(w).Play(Clip(ref _open, "squelch_open"), .35f);
            foreach (var other in _on.Where(r => r != w))
                Speak(other).Play(keyed ? Clip(ref _open, "squelch_open") : Clip(ref _close, "squelch_close"), 1f);
        }
        _keyed.RemoveWhere(w => w == null);
    }

    // One one-line display, one fixed size: a short text holds still, a long one scrolls.
    private const int ScreenChars = 8;

    void Screen(Megaphone w)
    {
        var trans = w.transform.Find("Display");
        var screen = trans != null ? trans.GetComponent<TMPro.TMP_Text>() : null;
        if (screen == null) return;

        var keyer = _talking.FirstOrDefault(o => o != w);
        var sender = keyer != null ? Owner(keyer)?.playerController : null;
        var text =
            !Net.IsOn(w) ? "" :                  // off: blank
            _talking.Contains(w) ? "TX" :        // ours: you're the sender
            keyer == null ? "READY" :            // listening: name the sender, scrolling
            Scroll("RX " + (sender != null ? sender.steamName : "").ToUpperInvariant());
        WalkieMesh.Fit(screen);
        if (screen.text != text) screen.text = text;
    }

    private static string Scroll(string s)
    {
        if (s.Length <= ScreenChars) return s;
        var padded = s + "   ";
        // One step per 0.3 s of unscaled time, so it scrolls while paused; a 12-character text
        // pads to 15 and loops every 4.5 s.
        var offset = (int)(Time.unscaledTime / .3f) % padded.Length;
        // Doubling the string lets the 8-character window run past the end and wrap to the start.
        return (padded + padded).Substring(offset, ScreenChars);
    }

    // Green when on, red while this walkie is keyed, amber while another one is; off shows
    // the body's material.
    void Lamp(Megaphone w)
    {
        var trans = w.transform.Find("LED");
        var led = trans != null ? trans.GetComponent<MeshRenderer>() : null;
        if (led == null) return;

        if (_green == null) _green = Indicator("MAT_Indicator_Green");
        if (_red == null) _red = Indicator("MAT_Indicator_Red");
        // Amber is a tinted copy of green, so it waits until green is found.
        if (_yellow == null && _green != null) _yellow = Tint(_green, new Color(1f, .78f, .08f));
        var body = w.transform.Find("SM_Megaphone").GetComponent<MeshRenderer>().sharedMaterial;
        var busy = _talking.Any(t => t != w);   // ours goes red, so only OTHER keyed walkies give amber
        var mat =
            !Net.IsOn(w) ? body :
            _talking.Contains(w) ? _red :
            busy ? _yellow :
            _green;
        // Falls back when the red or amber material couldn't be made.
        if (mat == null) mat = _green ?? body;
        if (led.sharedMaterial != mat) led.sharedMaterial = mat;
    }

    private static Material Indicator(string name) =>
        Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m.name == name);

    private static Material Tint(Material source, Color c)
    {
        var m = new Material(source) { name = source.name + " (Yellow)" };
        foreach (var p in new[] { "_BaseColor", "_Color" })
            if (m.HasProperty(p)) m.SetColor(p, c);
        if (m.HasProperty("_EmissionColor"))
        {
            var e = source.GetColor("_EmissionColor");
            var peak = Mathf.Max(e.r, e.g, e.b);                  // keep the source's brightness
            // Example: emission (0, 2, 0) gives peak 2, so amber becomes (2, 1.56, 0.16).
            m.SetColor("_EmissionColor", c * peak);
        }
        return m;
    }

    private Speaker Speak(Megaphone w)
    {
        if (_speakers.TryGetValue(w, out var s) && s != null) return s;
        var go = new GameObject("Walkie Speaker");
        // Speakers survive scene loads; one is destroyed only after its walkie is gone.
        DontDestroyOnLoad(go);
        s = go.AddComponent<Speaker>();
        s.Init(w, Clip(ref _static, "static"), SfxGroup());
        return _speakers[w] = s;
    }

    // Point the walkies at each other. Another player's keyed walkie is heard from the
    // nearest other walkie that is on, when that one is closer to the listener than the
    // speaker is. Distances are measured from the camera.
    void Route()
    {
        var me = Player.Local;
        var ear = Camera.main != null ? Camera.main.transform.position : me != null ? me.transform.position : default;
        var live = new HashSet<PlayerVoiceChat>();

        foreach (var t in _talking)
        {
            var p = Owner(t);
            // Your own voice is never routed.
            if (p == null || p == me) continue;
            var vc = t.Holder.GetComponentInParent<PlayerVoiceChat>();
            if (vc == null) continue;

            // The walkie they'd be heard from is the nearest one OTHER than their own.
            var heard = _on
                .Where(r => r != t)
                .OrderBy(r => (Spot(r) - ear).sqrMagnitude)
                .FirstOrDefault();
            var theirs = (p.transform.position - ear).sqrMagnitude;
            if (heard == null) continue;              // theirs is the only one on
            // Squared distances order the same as distances, so no square root is needed.
            if ((Spot(heard) - ear).sqrMagnitude >= theirs) continue;  // the speaker is nearer

            live.Add(vc);
            // The override is set only when a voice is first routed; after that only its target
            // walkie changes each frame.
            if (!Routes.ContainsKey(vc)) vc.SetVoiceOverride(Profile, false, Range);
            Routes[vc] = heard;
        }

        // Any voice not routed this frame loses its route and override; the ToList copy lets
        // entries be removed while looping.
        foreach (var vc in Routes.Keys.Where(v => !live.Contains(v)).ToList())
        {
            Routes.Remove(vc);
            if (vc != null) vc.ClearVoiceOverride();
        }

        // While you are talking yourself, the monitor follows the nearest other walkie that
        // is on and within range.
        var mine = _talking.FirstOrDefault(t => me != null && Owner(t) == me);
        // Range * Range is 484, so this keeps walkies within 22 units of the ear.
        var heardByMe = mine == null ? null
            : _on.Where(r => r != mine && (Spot(r) - ear).sqrMagnitude < Range * Range)
                 .OrderBy(r => (Spot(r) - ear).sqrMagnitude).FirstOrDefault();
        // Created once; Follow gets null while you aren't keyed or no walkie qualifies.
        _monitor ??= Monitor.Create(SfxGroup());
        _monitor.Follow(heardByMe != null ? Spot(heardByMe) : null);
    }

    /// <summary>
    /// An open delegate to the (float[], int) overload: the clip is passed as the first argument.
    /// </summary>
    private static readonly System.Func<AudioClip, float[], int, bool> SetData =
        (System.Func<AudioClip, float[], int, bool>)System.Delegate.CreateDelegate(
            typeof(System.Func<AudioClip, float[], int, bool>),
            typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) }));

    /// <summary>
    /// A failed load leaves the field null, so the next call tries, and warns, again.
    /// </summary>
    AudioClip Clip(ref AudioClip field, string name) =>
        field != null ? field : field = Load(name);

    // The mixer group most of the game's sound definitions play through.
    static AudioMixerGroup SfxGroup() =>
        _sfx != null ? _sfx : _sfx = Resources.FindObjectsOfTypeAll<SoundDefinition>()
            .Where(d => d.mixerGroup != null)
            .GroupBy(d => d.mixerGroup).OrderByDescending(g => g.Count()).Select(g => g.Key)
            .FirstOrDefault();
    static AudioMixerGroup _sfx;

    // A bundled sound: gzipped 16-bit mono PCM at 22050 Hz.
    static AudioClip Load(string name)
    {
        using var gz = typeof(Radio).Assembly.GetManifestResourceStream($"BelvaNo.{name}.pcm.gz");
        if (gz == null) { Plugin.Log.LogWarning($"Missing sound '{name}'"); return null; }
        var ms = new MemoryStream();
        using (var inflate = new GZipStream(gz, CompressionMode.Decompress))
            inflate.CopyTo(ms);
        var bytes = ms.ToArray();
        var data = new float[bytes.Length / 2];
        for (var i = 0; i < data.Length; i++)
            data[i] = (short)(bytes[2 * i] | bytes[2 * i + 1] << 8) / 32768f;

        var clip = AudioClip.Create($"Walkie {name}", data.Length, 1, 22050, false);
        SetData(clip, data, 0);
        return clip;
    }

    // One walkie's sound: a one-shot source for the squelch and a looping one for the
    // static, both following the walkie.
    internal sealed class Speaker : MonoBehaviour
    {
        private Megaphone _walkie;
        private AudioSource _blip, _hiss;

        internal void Init(Megaphone walkie, AudioClip hiss, AudioMixerGroup group)
        {
            _walkie = walkie;
            _blip = Source(group);
            _hiss = Source(group);
            _hiss.clip = hiss;
            _hiss.loop = true;
        }

        private AudioSource Source(AudioMixerGroup group)
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.outputAudioMixerGroup = group;
            s.spatialBlend = 1f;                       // fully 3D
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 1f;                        // full volume right at the walkie
            // Linear rolloff reaches silence at 22 units.
            s.maxDistance = Range;
            s.playOnAwake = false;
            return s;
        }

        internal void Play(AudioClip clip, float level)
        {
            // Example: static volume 1 and level .25 give 0.15.
            if (clip != null) _blip.PlayOneShot(clip, Plugin.StaticVolume.Value * .6f * level);
        }

        internal void Hiss(bool on)
        {
            _hiss.volume = Plugin.StaticVolume.Value * .12f;
            if (on && !_hiss.isPlaying && _hiss.clip != null) _hiss.Play();
            else if (!on && _hiss.isPlaying) _hiss.Stop();
        }

        /// <summary>
        /// LateUpdate, so it follows where the walkie moved this frame.
        /// </summary>
        void LateUpdate() { if (_walkie != null) transform.position = Spot(_walkie); }
    }
}
