// Stand-in for UnityEngine (Unity engine): Animator (parameters and current state kept), Animation, constraints, ParticleSystem and VisualEffect; nothing is animated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Nothing is animated, played or emitted: Animator and Animation only record parameters,
    /// states and start times on the simulated clock, ParticleSystem.Play and Stop only set
    /// isPlaying, and constraints and VisualEffect just store their values.
    /// </summary>
    public class Avatar : Object
    {
    }

    public class Motion : Object
    {
        public float averageDuration => length;
        public virtual float length { get; set; }
    }

    public class AnimationClip : Motion
    {
        public bool isLooping;
    }

    public struct AnimatorStateInfo
    {
        internal int _hash;
        internal float _time;

        public int shortNameHash => _hash;
        public float normalizedTime => _time;
        public float length => 1f;
        public bool IsName(string name) => Animator.StringToHash(name) == _hash;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> _params = new Dictionary<int, object>();
        private readonly Dictionary<int, float> _layerWeights = new Dictionary<int, float>();
        private readonly Dictionary<int, (int Hash, double Start)> _states = new Dictionary<int, (int, double)>();

        public Avatar avatar;
        public float speed = 1f;

        /// <summary>
        /// Hashes are FNV-1a over the name's chars, with null taken as empty, so they only match
        /// other hashes made by this method.
        /// </summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name ?? "")
                {
                    h = (h ^ c) * 16777619;
                }
                return h;
            }
        }

        private T Get<T>(int id) => _params.TryGetValue(id, out object v) && v is T t ? t : default;

        public void SetBool(string name, bool value) => _params[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => _params[id] = value;
        public bool GetBool(string name) => Get<bool>(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);
        public void SetFloat(string name, float value) => _params[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => _params[id] = value;
        public float GetFloat(string name) => Get<float>(StringToHash(name));
        public float GetFloat(int id) => Get<float>(id);
        public void SetInteger(string name, int value) => _params[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => _params[id] = value;
        public int GetInteger(string name) => Get<int>(StringToHash(name));
        public int GetInteger(int id) => Get<int>(id);
        /// <summary>
        /// The trigger stays true, as no state machine here consumes it.
        /// </summary>
        public void SetTrigger(string name) => _params[StringToHash(name)] = true;
        public void SetTrigger(int id) => _params[id] = true;
        public void SetLayerWeight(int layerIndex, float weight) => _layerWeights[layerIndex] = weight;
        public float GetLayerWeight(int layerIndex) => _layerWeights.TryGetValue(layerIndex, out float w) ? w : layerIndex == 0 ? 1f : 0f;

        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => Play(StringToHash(stateName), layer, normalizedTime);

        /// <summary>
        /// A layer below 0, such as the default -1, means layer 0, and normalizedTime is taken as
        /// seconds: Play at time 2.0 with 0.5 records a start of 1.5.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) => _states[Math.Max(layer, 0)] = (stateNameHash, Time.timeAsDouble - normalizedTime);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (!_states.TryGetValue(layerIndex, out (int Hash, double Start) s))
            {
                return default;
            }
            // Because length is always 1, normalizedTime is seconds since that start times speed:
            // start 1.5, time 3.0 and speed 2 give 3.0.
            return new AnimatorStateInfo { _hash = s.Hash, _time = (float)((Time.timeAsDouble - s.Start) * speed) };
        }
    }

    public class Animation : Behaviour
    {
        private double _start = double.NegativeInfinity;

        public AnimationClip clip;

        public bool isPlaying => clip != null && (clip.isLooping || Time.timeAsDouble < _start + clip.length);

        public bool Play()
        {
            _start = Time.timeAsDouble;
            return clip != null;
        }

        public void Stop() => _start = double.NegativeInfinity;
    }

    public class ParticleSystem : Component
    {
        private bool _playing;
        private MainModule.Data _main = new MainModule.Data();
        private readonly List<Burst> _bursts = new List<Burst>();

        public bool isPlaying => _playing;
        private bool _emissionEnabled = true;
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public void Play(bool withChildren = true) => ForTree(withChildren, p => p._playing = true);
        public void Stop(bool withChildren = true) => ForTree(withChildren, p => p._playing = false);

        private void ForTree(bool withChildren, Action<ParticleSystem> a)
        {
            foreach (ParticleSystem p in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                a(p);
            }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                constantMin = constantMax = constant;
            }

            public float constantMin;
            public float constantMax;
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct Burst
        {
            public Burst(float time, short count)
            {
                this.time = time;
                this.count = count;
                cycleCount = 1;
                repeatInterval = 0.01f;
            }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
        }

        public struct MainModule
        {
            internal sealed class Data
            {
                public float Duration = 5f;
                public MinMaxCurve StartLifetime = 5f;
            }

            private readonly ParticleSystem _ps;

            internal MainModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public float duration { get => _ps._main.Duration; set => _ps._main.Duration = value; }
            public MinMaxCurve startLifetime { get => _ps._main.StartLifetime; set => _ps._main.StartLifetime = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;

            internal EmissionModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
            public Burst GetBurst(int index) => _ps._bursts[index];

            public void SetBurst(int index, Burst burst)
            {
                while (_ps._bursts.Count <= index)
                {
                    _ps._bursts.Add(new Burst(0f, 30));
                }
                _ps._bursts[index] = burst;
            }
        }
    }
}

namespace UnityEngine.Animations
{
    public struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }

    public abstract class SourceConstraint : Behaviour
    {
        private readonly List<ConstraintSource> _sources = new List<ConstraintSource>();

        public float weight { get; set; } = 1f;
        public int sourceCount => _sources.Count;

        public int AddSource(ConstraintSource source)
        {
            _sources.Add(source);
            return _sources.Count - 1;
        }

        public void RemoveSource(int index) => _sources.RemoveAt(index);
    }

    public sealed class PositionConstraint : SourceConstraint
    {
    }

    public sealed class RotationConstraint : SourceConstraint
    {
    }

    public sealed class ParentConstraint : SourceConstraint
    {
    }
}

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        public float playRate { get; set; } = 1f;
    }
}

namespace UnityEngine.ParticleSystemJobs
{
    public struct ParticleSystemJobData
    {
        public int count { get; }
    }
}
