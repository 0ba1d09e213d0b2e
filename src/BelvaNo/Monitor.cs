/*
 * Subscribes to Dissonance's recorded microphone audio, keeps the first channel of each frame in a
 * ring buffer, and writes it into a looping spatial source on the audio thread. Follow drives it:
 * given a position, it subscribes once, moves the object and starts the source; given null, it
 * stops the source and empties the buffer. ReceiveMicrophoneData fills the ring and
 * OnAudioFilterRead drains it, both under _lock. _live gates capture without taking the lock.
 */
using System;
using Dissonance;
using Dissonance.Audio.Capture;
using NAudio.Wave;
using UnityEngine;
using UnityEngine.Audio;

namespace BelvaNo
{
    // Plays the local microphone through a filtered 3D source placed at a walkie, while it is live.
    internal sealed class Monitor : MonoBehaviour, IMicrophoneSubscriber
    {
        /// <summary>
        /// Caps buffered audio in seconds: at 48000 Hz the ring holds 19200 samples, and below 2560
        /// Hz the 1024-sample floor applies instead.
        /// </summary>
        private const float MaxBuffer = .4f;
        private readonly object _lock = new();
        /// <summary>
        /// Starts at one second at 48000 Hz. The first capture sizes it to MaxBuffer seconds at the mic's rate.
        /// </summary>
        private float[] _ring = new float[48000];
        /// <summary>
        /// _read indexes the oldest buffered sample and _count says how many follow it. _outRate is
        /// set once by Create from the output rate.
        /// </summary>
        private int _read, _count, _micRate = 48000, _outRate;
        /// <summary>
        /// Fractional position between _ring[_read] and the next sample, used as the interpolation
        /// weight.
        /// </summary>
        private double _phase;
        /// <summary>
        /// Volatile because Follow writes it while the capture callback reads it outside the lock.
        /// </summary>
        private volatile bool _live;
        private DissonanceComms _comms;
        private AudioSource _source;

        internal static Monitor Create(AudioMixerGroup group)
        {
            var obj = new GameObject("Walkie Monitor");
            DontDestroyOnLoad(obj);
            var src = obj.AddComponent<AudioSource>();
            // Monitor is added before the three filters, so its OnAudioFilterRead runs first in
            // the chain and the filters then act on the voice it writes.
            var mon = obj.AddComponent<Monitor>();
            // Scratchy rather than crisp.
            var hp = obj.AddComponent<AudioHighPassFilter>(); hp.cutoffFrequency = 500f;
            var lp = obj.AddComponent<AudioLowPassFilter>(); lp.cutoffFrequency = 3200f;
            var dist = obj.AddComponent<AudioDistortionFilter>(); dist.distortionLevel = .55f;

            var rate = AudioSettings.outputSampleRate;
            // A one-second clip of constant 1.0 samples, so whatever OnAudioFilterRead multiplies
            // in passes through at full scale.
            src.clip = AudioClip.Create("Walkie Monitor Carrier", rate, 1, rate, false, (float[] data) => { for (int i = 0; i < data.Length; i++) data[i] = 1f; });
            src.loop = true;
            src.outputAudioMixerGroup = group;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1f;
            // With linear rolloff, the voice fades to silence at Radio.Range.
            src.maxDistance = Radio.Range;

            mon._source = src;
            mon._outRate = rate;
            return mon;
        }

        internal void Follow(Vector3? spot)
        {
            // Subscribe runs on each call until a DissonanceComms is found. The volume is reread
            // each time, so a config change applies at once.
            Subscribe();
            _live = spot.HasValue;
            if (spot.HasValue) transform.position = spot.Value;
            _source.volume = Plugin.VoiceVolume.Value;
            // Stopping also clears the buffered count under the lock, so the next start doesn't
            // replay stale audio.
            if (_live && !_source.isPlaying) _source.Play();
            else if (!_live && _source.isPlaying) { _source.Stop(); lock (_lock) _count = 0; }
        }

        private void Subscribe()
        {
            if (_comms != null) return;
            _comms = FindFirstObjectByType<DissonanceComms>();
            if (_comms != null) _comms.SubscribeToRecordedAudio(this);
        }

        public void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format)
        {
            if (!_live) return;
            lock (_lock)
            {
                var channels = Mathf.Max(1, format.Channels);
                _micRate = format.SampleRate;
                // Resizes to the current mic rate: 48000 Hz gives 19200 samples, which also
                // replaces the initial 48000-sample array on the first capture.
                var size = Mathf.Max(1024, (int)(_micRate * MaxBuffer));
                if (_ring.Length != size) { _ring = new float[size]; _read = _count = 0; }
                // Steps one frame at a time and keeps only its first channel; a trailing partial
                // frame is dropped.
                for (var i = buffer.Offset; i + channels <= buffer.Offset + buffer.Count; i += channels)
                {
                    // When the ring is full, the oldest sample is discarded, so the buffer always
                    // holds the latest audio.
                    if (_count == _ring.Length) { _read = (_read + 1) % _ring.Length; _count--; }
                    _ring[(_read + _count) % _ring.Length] = buffer.Array[i];
                    _count++;
                }
            }
        }

        /// <summary>
        /// Empties the buffer but leaves _read and _phase where they are.
        /// </summary>
        public void Reset() { lock (_lock) _count = 0; }

        // Linear resampling from the mic rate to the output rate, multiplied into the constant carrier the source
        // plays, so the source's filters and distance attenuation shape the voice.
        private void OnAudioFilterRead(float[] data, int channels)
        {
            // For example, a 16000 Hz mic with 48000 Hz output gives a step of 1/3, so each mic
            // sample spans three output frames.
            var step = (double)_micRate / _outRate;
            lock (_lock)
            {
                for (var f = 0; f < data.Length; f += channels)
                {
                    var s = 0f;
                    // With fewer than two samples buffered, s stays 0 and the carrier is silenced
                    // for this frame.
                    if (_count > 1)
                    {
                        var a = _ring[_read];
                        var b = _ring[(_read + 1) % _ring.Length];
                        s = a + (b - a) * (float)_phase;
                        _phase += step;
                        // Consumes whole samples but stops while one is still left, so _phase can
                        // stay at 1 or above until more audio arrives.
                        while (_phase >= 1 && _count > 1) { _phase -= 1; _read = (_read + 1) % _ring.Length; _count--; }
                    }
                    for (var c = 0; c < channels; c++) data[f + c] *= s;
                }
            }
        }

        private void OnDestroy()
        {
            // Only a successful Subscribe set _comms, so only an actual subscription is removed.
            if (_comms != null) _comms.UnsubscribeFromRecordedAudio(this);
        }
    }
}
