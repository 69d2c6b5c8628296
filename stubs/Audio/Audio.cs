// Stand-in for UnityEngine's audio module: AudioSource, AudioClip and AudioSettings hold what is set and play no sound.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int dspBufferSize;
        public int sampleRate;
        public int numRealVoices;
        public int numVirtualVoices;
    }

    public static class AudioSettings
    {
        static AudioConfiguration s_Config = new() { speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024, sampleRate = 48000, numRealVoices = 32, numVirtualVoices = 512 };

        public static AudioConfiguration GetConfiguration() => s_Config;
        public static bool Reset(AudioConfiguration config) { s_Config = config; return true; }
    }

    // A clip counts as playing for its length from Play (or PlayOneShot), as long as it is not paused or stopped.
    public class AudioSource : Behaviour
    {
        bool _playing, _paused;
        float _end, _left;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; } = 128;
        public float time { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isVirtual => false;
        public bool isPlaying => _playing && !_paused && (loop && clip != null || Time.unscaledTime < _end);

        float Length(AudioClip c) => c == null ? 0f : c.length / (pitch == 0 ? 1f : System.Math.Abs(pitch));

        public void Play()
        {
            if (clip == null) return;
            _playing = true; _paused = false;
            _end = Time.unscaledTime + Length(clip);
        }

        public void PlayOneShot(AudioClip shot) => PlayOneShot(shot, 1f);

        public void PlayOneShot(AudioClip shot, float volumeScale)
        {
            if (shot == null) return;
            if (!isPlaying) { _playing = true; _paused = false; _end = Time.unscaledTime; }
            _end = System.Math.Max(_end, Time.unscaledTime + Length(shot));
        }

        public void Stop() { _playing = false; _paused = false; }

        public void Pause()
        {
            if (!_playing || _paused) return;
            _paused = true;
            _left = _end - Time.unscaledTime;
        }

        public void UnPause()
        {
            if (!_paused) return;
            _paused = false;
            _end = Time.unscaledTime + _left;
        }
    }
}

namespace UnityEngine.Audio
{
    using System.Collections.Generic;

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }

    public class AudioMixerSnapshot : Object
    {
        public AudioMixer audioMixer { get; internal set; }
        public void TransitionTo(float timeToReach) { if (audioMixer != null) audioMixer.current = this; }
    }

    // Exposed parameters are kept as set; groups and snapshots asked for by name are blank ones made on first use.
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> _params = new();
        readonly Dictionary<string, AudioMixerGroup> _groups = new();
        readonly Dictionary<string, AudioMixerSnapshot> _snapshots = new();

        internal AudioMixerSnapshot current;

        public bool SetFloat(string name, float value) { _params[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _params.TryGetValue(name, out value);
        public bool ClearFloat(string name) => _params.Remove(name);

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var key = subPath ?? "Master";
            if (!_groups.TryGetValue(key, out var g)) _groups[key] = g = new AudioMixerGroup { name = key, audioMixer = this };
            return new[] { g };
        }

        public AudioMixerSnapshot FindSnapshot(string name)
        {
            if (!_snapshots.TryGetValue(name, out var s)) _snapshots[name] = s = new AudioMixerSnapshot { name = name, audioMixer = this };
            return s;
        }

        public void TransitionToSnapshots(AudioMixerSnapshot[] snapshots, float[] weights, float timeToReach)
        {
            if (snapshots != null && snapshots.Length > 0) current = snapshots[0];
        }
    }
}
