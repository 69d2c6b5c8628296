// Stand-in for UnityEngine's audio module: AudioSource, AudioClip and AudioSettings hold what is set and play no sound.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public struct AudioConfiguration
    {
        public int numRealVoices;
    }

    public static class AudioSettings
    {
        public static AudioConfiguration GetConfiguration() => new() { numRealVoices = 32 };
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
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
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

    // Exposed parameters are kept as set; a group asked for by name is a blank one made on first use.
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> _params = new();
        readonly Dictionary<string, AudioMixerGroup> _groups = new();

        internal AudioMixerSnapshot current;

        /// <summary>
        /// Returns true for any name in this stub, whereas Unity returns false when the name is not
        /// an exposed parameter.
        /// </summary>
        public bool SetFloat(string name, float value) { _params[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _params.TryGetValue(name, out value);

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var key = subPath ?? "Master";
            // Any sub-path gets a group in this stub, so the result always holds exactly one
            // group; Unity returns only the groups that match the path, which can be none.
            if (!_groups.TryGetValue(key, out var g)) _groups[key] = g = new AudioMixerGroup { name = key, audioMixer = this };
            return new[] { g };
        }
    }
}
