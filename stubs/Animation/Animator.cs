// Stand-in for UnityEngine's animation module: Animator keeps parameters and the played state per layer (no state machine runs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        internal int? hash;
        public int nameHash => hash ?? Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public int tagHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public float speedMultiplier { get; internal set; }
    }

    public struct AnimationEvent
    {
        public string functionName { get; set; }
        public float time { get; set; }
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        public AnimationEvent[] events { get; set; } = Array.Empty<AnimationEvent>();
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
    }

    // Holds the clip overrides set on it (none without a controller asset) and gives them back.
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly List<KeyValuePair<AnimationClip, AnimationClip>> _overrides = new();

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            overrides.AddRange(_overrides);
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            _overrides.RemoveAll(x => overrides.Any(o => o.Key == x.Key));
            _overrides.AddRange(overrides);
        }
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public class Animator : Behaviour
    {
        // Parameters, states and weights are runtime state: an instance made by Instantiate starts without them.
        sealed class Run
        {
            public readonly List<AnimatorControllerParameter> Parameters = new();
            public readonly Dictionary<int, float> Values = new();
            public readonly Dictionary<int, AnimatorStateInfo> States = new();
            public readonly Dictionary<int, float> LayerWeights = new();
        }

        Run _run;
        int _runOwner;
        Run R => ModuleLoop.Own(this, ref _run, ref _runOwner);

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool writeDefaultValuesOnDisable { get; set; }
        public int parameterCount => R.Parameters.Count;

        // Unity hashes names with CRC-32.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }
            return (int)~crc;
        }

        public AnimatorControllerParameter GetParameter(int index) => R.Parameters[index];

        void Set(int id, float value, AnimatorControllerParameterType type, string name = null)
        {
            // An unknown name or id is added as a new parameter in this stub; Unity instead warns
            // that the parameter does not exist and ignores the call.
            if (!R.Values.ContainsKey(id) && !R.Parameters.Exists(p => p.nameHash == id))
                R.Parameters.Add(new AnimatorControllerParameter { name = name ?? id.ToString(), hash = id, type = type });
            R.Values[id] = value;
        }

        float Get(int id) => R.Values.TryGetValue(id, out var v) ? v : 0f;

        public void SetFloat(string name, float value) => Set(StringToHash(name), value, AnimatorControllerParameterType.Float, name);
        public void SetFloat(int id, float value) => Set(id, value, AnimatorControllerParameterType.Float);
        public float GetFloat(string name) => Get(StringToHash(name));
        public float GetFloat(int id) => Get(id);
        public void SetInteger(string name, int value) => Set(StringToHash(name), value, AnimatorControllerParameterType.Int, name);
        public void SetInteger(int id, int value) => Set(id, value, AnimatorControllerParameterType.Int);
        public int GetInteger(string name) => (int)Get(StringToHash(name));
        public int GetInteger(int id) => (int)Get(id);
        public void SetBool(string name, bool value) => Set(StringToHash(name), value ? 1 : 0, AnimatorControllerParameterType.Bool, name);
        public void SetBool(int id, bool value) => Set(id, value ? 1 : 0, AnimatorControllerParameterType.Bool);
        public bool GetBool(string name) => Get(StringToHash(name)) != 0;
        public bool GetBool(int id) => Get(id) != 0;
        /// <summary>
        /// Nothing in this stub ever consumes a trigger, so it stays set until ResetTrigger or
        /// Rebind; Unity clears it when a transition uses it.
        /// </summary>
        public void SetTrigger(string name) => Set(StringToHash(name), 1, AnimatorControllerParameterType.Trigger, name);
        public void SetTrigger(int id) => Set(id, 1, AnimatorControllerParameterType.Trigger);
        public void ResetTrigger(string name) => Set(StringToHash(name), 0, AnimatorControllerParameterType.Trigger, name);
        public void ResetTrigger(int id) => Set(id, 0, AnimatorControllerParameterType.Trigger);

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            int l = layer < 0 ? 0 : layer;
            // In this stub the state keeps tagHash and length at 0, and no StateMachineBehaviour
            // callbacks run; Unity fills these from the controller's state and calls the
            // behaviours.
            R.States[l] = new AnimatorStateInfo
            {
                fullPathHash = stateNameHash, shortNameHash = stateNameHash, speedMultiplier = 1f,
                normalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime,
            };
        }

        /// <summary>
        /// A layer that was never played gives a default info. Because Update does nothing in this
        /// stub, normalizedTime stays where Play left it, unlike Unity, which advances it.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => R.States.TryGetValue(layerIndex, out var s) ? s : default;
        /// <summary>
        /// This stub has no transitions, so the next state is always default and IsInTransition is
        /// always false.
        /// </summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        public void SetLayerWeight(int layerIndex, float weight) => R.LayerWeights[layerIndex] = weight;
        public float GetLayerWeight(int layerIndex) => R.LayerWeights.TryGetValue(layerIndex, out var w) ? w : layerIndex == 0 ? 1f : 0f;

        public void Rebind()
        {
            foreach (var p in R.Parameters)
                R.Values[p.nameHash] = p.type switch
                {
                    AnimatorControllerParameterType.Float => p.defaultFloat,
                    AnimatorControllerParameterType.Int => p.defaultInt,
                    AnimatorControllerParameterType.Bool => p.defaultBool ? 1 : 0,
                    _ => 0,
                };
            R.States.Clear();
        }

        /// <summary>
        /// Does nothing in this stub; Unity evaluates the animator forward by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
    }
}
