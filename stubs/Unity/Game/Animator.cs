// Stand-in for Unity's Animator: nothing is animated. It keeps parameter values, layer weights and, per layer, the
// current state, a cross-fade in progress and the state's play time (from Time.time and speed), read from what its
// RuntimeAnimatorController defines. There are no controller assets here, so a controller's layers, states and
// parameters are filled in code (stubs/Player or a test); a blank controller defines none.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// An Animator here only keeps time: each layer's state and cross-fade are set by Play and
    /// CrossFadeInFixedTime and read back against Clock, while parameter values and layer weights
    /// are stored but change no state.
    /// </summary>
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4, Trigger = 9 }

    public partial class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    public partial struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public bool loop { get; internal set; }
    }

    public partial class RuntimeAnimatorController : Object
    {
        /// <summary>Stand-in: one state of a layer; the first state of a layer is its default.</summary>
        public sealed class StandInState { public string name; public float length = 1f; public bool loop; }
        /// <summary>Stand-in: one layer and its states.</summary>
        public sealed class StandInLayer { public string name; public List<StandInState> states = new List<StandInState>(); }

        /// <summary>Stand-in: what the controller asset would define.</summary>
        public List<AnimatorControllerParameter> standInParameters = new List<AnimatorControllerParameter>();
        public List<StandInLayer> standInLayers = new List<StandInLayer>();
    }

    public partial class Animator : Behaviour
    {
        sealed class Run
        {
            public RuntimeAnimatorController.StandInLayer layer;
            public float weight;
            public int state = -1, next = -1;
            public double start, nextStart, fadeEnd;
        }

        RuntimeAnimatorController controller;
        readonly List<Run> runs = new List<Run>();
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        float speedValue = 1f;
        double clock, lastTime;

        public static int StringToHash(string name)
        {
            // FNV-1a: a stable hash of the name, as Unity's is.
            unchecked
            {
                uint h = 2166136261u;
                foreach (char c in name ?? string.Empty) { h ^= c; h *= 16777619u; }
                return (int)h;
            }
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                controller = value;
                runs.Clear();
                values.Clear();
                if (controller == null) return;
                foreach (var l in controller.standInLayers)
                    runs.Add(new Run { layer = l, weight = runs.Count == 0 ? 1f : 0f, state = l.states.Count > 0 ? 0 : -1, start = Clock() });
            }
        }

        public AnimatorControllerParameter[] parameters =>
            controller != null ? controller.standInParameters.ToArray() : new AnimatorControllerParameter[0];

        public float speed
        {
            get => speedValue;
            set { Clock(); speedValue = value; }
        }

        /// <summary>The animator's own time: Time.time scaled by speed since the last change of speed.</summary>
        double Clock()
        {
            double now = Time.time;
            clock += (now - lastTime) * speedValue;
            lastTime = now;
            return clock;
        }

        public int GetLayerIndex(string layerName)
        {
            for (int i = 0; i < runs.Count; i++) if (runs[i].layer.name == layerName) return i;
            return -1;
        }

        public void SetLayerWeight(int layerIndex, float weight)
        {
            if (layerIndex > 0 && layerIndex < runs.Count) runs[layerIndex].weight = Mathf.Clamp01(weight);
        }

        /// <summary>
        /// Values are kept without checking that the controller defines the parameter, and nothing
        /// reads them, so a trigger stays set and no transition fires; Unity warns on an unknown
        /// parameter and its transitions consume triggers.
        /// </summary>
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetBool(int id, bool value) => values[id] = value;
        public void SetTrigger(int id) => values[id] = true;

        int Find(int layer, int stateHash)
        {
            if (layer < 0 || layer >= runs.Count) return -1;
            var states = runs[layer].layer.states;
            for (int i = 0; i < states.Count; i++) if (StringToHash(states[i].name) == stateHash) return i;
            return -1;
        }

        public bool HasState(int layerIndex, int stateID) => Find(layerIndex, stateID) >= 0;

        /// <summary>
        /// A layer of -1 finds nothing here and logs a warning, while Unity plays the first layer
        /// holding the state; CrossFadeInFixedTime does the same.
        /// </summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            int s = Find(layer, stateNameHash);
            if (s < 0) { Debug.LogWarning("Animator.Play: state could not be found"); return; }
            var r = runs[layer];
            r.state = s;
            r.next = -1;
            r.start = Clock() - normalizedTime * r.layer.states[s].length;
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer, float fixedTimeOffset)
        {
            int s = Find(layer, stateHashName);
            if (s < 0) { Debug.LogWarning("Animator.CrossFadeInFixedTime: state could not be found"); return; }
            var r = runs[layer];
            double now = Clock();
            r.next = s;
            r.nextStart = now - fixedTimeOffset;
            r.fadeEnd = now + Mathf.Max(0f, fixedTransitionDuration);
            Settle(r, now);
        }

        /// <summary>Ends a finished cross-fade: the next state becomes the current one.</summary>
        static void Settle(Run r, double now)
        {
            if (r.next < 0 || now < r.fadeEnd) return;
            r.state = r.next;
            r.start = r.nextStart;
            r.next = -1;
        }

        public bool IsInTransition(int layerIndex)
        {
            if (layerIndex < 0 || layerIndex >= runs.Count) return false;
            var r = runs[layerIndex];
            Settle(r, Clock());
            return r.next >= 0;
        }

        AnimatorStateInfo Info(int layerIndex, bool next)
        {
            if (layerIndex < 0 || layerIndex >= runs.Count) return default;
            var r = runs[layerIndex];
            double now = Clock();
            Settle(r, now);
            int s = next ? r.next : r.state;
            if (s < 0) return default;
            var st = r.layer.states[s];
            double t = now - (next ? r.nextStart : r.start);
            return new AnimatorStateInfo
            {
                shortNameHash = StringToHash(st.name),
                normalizedTime = st.length > 0f ? (float)(t / st.length) : 0f,
                length = st.length,
                loop = st.loop,
            };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => Info(layerIndex, false);
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => Info(layerIndex, true);
    }
}
