// Stand-in for Dissonance voice chat: the comms object hands captured microphone audio to its subscribers.
using System;
using System.Collections.Generic;
using System.Linq;
using Dissonance.Audio.Capture;
using NAudio.Wave;

namespace Dissonance.Audio.Capture
{
    public interface IMicrophoneSubscriber
    {
        void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format);
        void Reset();
    }
}

namespace Dissonance
{
    public class DissonanceComms : UnityEngine.MonoBehaviour
    {
        readonly List<IMicrophoneSubscriber> subscribers = new();

        public void SubscribeToRecordedAudio(IMicrophoneSubscriber listener) => subscribers.Add(listener);
        public void UnsubscribeFromRecordedAudio(IMicrophoneSubscriber listener) => subscribers.Remove(listener);

        // Host side: one block of captured microphone samples, interleaved, handed to every subscriber.
        public void Capture(float[] samples, int sampleRate, int channels)
        {
            foreach (var s in subscribers.ToList()) s.ReceiveMicrophoneData(new ArraySegment<float>(samples), new WaveFormat(sampleRate, channels));
        }
    }
}
