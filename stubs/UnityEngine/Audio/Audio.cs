// Stand-in for UnityEngine (Unity engine): AudioSource/AudioClip/AudioListener and UnityEngine.Audio mixers; no sound, playback state is kept on the simulated clock.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    /// <summary>
    /// No sound is made: isPlaying ends clip.length divided by the absolute pitch after Play unless
    /// looping, and a zero length or pitch plays until Stop; PlayOneShot ignores volumeScale and
    /// AudioMixer.SetFloat accepts any name.
    /// </summary>
    public class AudioClip : AudioResource
    {
        public float length { get; private set; }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip
        {
            name = name,
            samples = lengthSamples,
            channels = channels,
            frequency = frequency,
            length = frequency > 0 ? (float)lengthSamples / frequency : 0f
        };
    }

    public class AudioBehaviour : Behaviour
    {
    }

    public class AudioListener : AudioBehaviour
    {
    }

    public class AudioSource : AudioBehaviour
    {
        private bool _playing;
        private double _endTime;

        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public float dopplerLevel = 1f;

        public bool isPlaying => _playing && (loop || _endTime <= 0 || Time.timeAsDouble < _endTime);

        public void Play()
        {
            _playing = clip != null;
            _endTime = clip != null && clip.length > 0f && pitch != 0f ? Time.timeAsDouble + clip.length / Math.Abs(pitch) : 0;
        }

        public void Stop() => _playing = false;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            _playing = true;
            _endTime = clip.length > 0f && pitch != 0f ? Math.Max(_endTime, Time.timeAsDouble + clip.length / Math.Abs(pitch)) : 0;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioResource : Object
    {
    }

    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _params = new Dictionary<string, float>();

        public bool SetFloat(string name, float value)
        {
            _params[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => _params.TryGetValue(name, out value);
    }
}
