// Stand-in for Unity's animation clips and Playables: a graph keeps its playables, which inputs feed which, the
// mixer's input weights, clip times and whether it plays; nothing is animated.
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine
{
    public sealed partial class AnimationClip : Object
    {
        /// <summary>
        /// Settable here and 1 second until set, unlike Unity, where AnimationClip.length is
        /// read-only and comes from the clip's own data.
        /// </summary>
        public float length { get; set; } = 1f;
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    /// <summary>One node of a graph: its inputs (with weights) and local time.</summary>
    public sealed partial class PlayableNode
    {
        internal PlayableGraph.Data graph;
        internal readonly List<PlayableNode> inputs = new List<PlayableNode>();
        internal readonly List<float> weights = new List<float>();
        internal double time;
        internal bool destroyed;
        internal object content;   // the clip or controller it plays

        internal bool Valid => !destroyed && graph != null && !graph.destroyed;

        internal void SetInputCount(int n) { while (inputs.Count < n) { inputs.Add(null); weights.Add(0f); } }
    }

    public interface IPlayable { PlayableNode GetHandle(); }

    public partial struct PlayableGraph
    {
        internal sealed class Data
        {
            public string name;
            public bool destroyed, playing;
            public DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
            public readonly List<PlayableNode> nodes = new List<PlayableNode>();
        }

        internal Data data;

        public static PlayableGraph Create(string name) => new PlayableGraph { data = new Data { name = name } };
        public bool IsValid() => data != null && !data.destroyed;
        public void Destroy() { if (!IsValid()) return; data.destroyed = true; foreach (var n in data.nodes) n.destroyed = true; }
        /// <summary>
        /// Only raises a flag: no node's time ever advances and no Animator is driven, so clip
        /// times change only through SetTime, whereas a playing graph in Unity advances its
        /// playables every frame.
        /// </summary>
        public void Play() { if (IsValid()) data.playing = true; }
        public void Stop() { if (IsValid()) data.playing = false; }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (IsValid()) data.mode = value; }

        internal PlayableNode Add(int inputs, object content)
        {
            var n = new PlayableNode { graph = data, content = content };
            n.SetInputCount(inputs);
            data.nodes.Add(n);
            return n;
        }

        /// <summary>
        /// sourceOutputPort is not used here; Unity connects from the source's output port of that
        /// index.
        /// </summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
        {
            var from = source.GetHandle(); var to = destination.GetHandle();
            if (from == null || to == null || !from.Valid || !to.Valid) return false;
            to.SetInputCount(destinationInputPort + 1);
            if (to.inputs[destinationInputPort] != null) return false;   // the port is taken: disconnect first
            to.inputs[destinationInputPort] = from;
            return true;
        }

        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable
        {
            var n = input.GetHandle();
            if (n != null && inputPort >= 0 && inputPort < n.inputs.Count) n.inputs[inputPort] = null;
        }
    }
}

namespace UnityEngine.Animations
{
    public partial struct AnimationMixerPlayable : IPlayable
    {
        PlayableNode node;
        public PlayableNode GetHandle() => node;
        public bool IsValid() => node != null && node.Valid;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable { node = graph.Add(inputCount, null) };
        public void SetInputWeight(int inputIndex, float weight) { if (IsValid() && inputIndex >= 0 && inputIndex < node.weights.Count) node.weights[inputIndex] = weight; }
    }

    public partial struct AnimationClipPlayable : IPlayable
    {
        PlayableNode node;
        public PlayableNode GetHandle() => node;
        public bool IsValid() => node != null && node.Valid;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { node = graph.Add(0, clip) };
        public void Destroy() { if (node != null) node.destroyed = true; }
        public void SetTime(double value) { if (IsValid()) node.time = value; }
    }

    public partial struct AnimatorControllerPlayable : IPlayable
    {
        PlayableNode node;
        public PlayableNode GetHandle() => node;
        public static AnimatorControllerPlayable Create(PlayableGraph graph, RuntimeAnimatorController controller) => new AnimatorControllerPlayable { node = graph.Add(0, controller) };
    }

    public partial struct AnimationPlayableOutput
    {
        Animator target;
        PlayableNode source;
        /// <summary>
        /// graph and name are not used, so the output never drives target, whereas in Unity the
        /// output belongs to the graph and animates its Animator whenever the graph is evaluated.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { target = target };
        public void SetSourcePlayable<V>(V value) where V : struct, IPlayable => source = value.GetHandle();
    }
}
