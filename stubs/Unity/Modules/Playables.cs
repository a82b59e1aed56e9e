// Stand-in for UnityEngine.Playables and UnityEngine.Animations: a playable graph whose clip times advance with game time; no pose is evaluated.
using System.Collections.Generic;
using UnityEngine.Animations;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    public interface IPlayable
    {
    }

    internal sealed class GraphState
    {
        public string name;
        public bool playing, destroyed;
        public DirectorUpdateMode updateMode = DirectorUpdateMode.GameTime;
        public readonly List<PlayableState> playables = new();
        /// <summary>
        /// Manual and DSPClock graphs also follow game time here, so they advance while playing,
        /// whereas in Unity a Manual graph moves only when evaluated.
        /// </summary>
        public float Now => updateMode == DirectorUpdateMode.UnscaledGameTime ? Time.unscaledTime : Time.time;
    }

    // A playable's local time runs at its speed while its graph plays.
    internal sealed class PlayableState
    {
        public GraphState graph;
        public bool destroyed;
        public double time;
        public float since;
        public double speed = 1;
        public AnimationClip clip;
        public float[] weights = new float[0];
        public PlayableState[] inputs = new PlayableState[0];

        public bool Valid => !destroyed && graph != null && !graph.destroyed;
        public double CurrentTime => graph.playing ? time + (graph.Now - since) * speed : time;
        public void Rebase() { time = CurrentTime; since = graph.Now; }
    }

    public struct PlayableGraph
    {
        internal GraphState state;

        public static PlayableGraph Create(string name = null) => new PlayableGraph { state = new GraphState { name = name } };

        public bool IsValid() => state != null && !state.destroyed;
        public bool IsPlaying() => IsValid() && state.playing;

        public void SetTimeUpdateMode(DirectorUpdateMode value)
        {
            foreach (var p in state.playables) p.Rebase();
            state.updateMode = value;
            foreach (var p in state.playables) p.since = state.Now;
        }

        public void Play()
        {
            if (state.playing) return;
            foreach (var p in state.playables) p.since = state.Now;
            state.playing = true;
        }

        public void Stop()
        {
            if (!state.playing) return;
            foreach (var p in state.playables) p.Rebase();
            state.playing = false;
        }

        public void Destroy() { state.destroyed = true; state.playables.Clear(); }

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            var from = PlayableHandle.Of(source);
            var to = PlayableHandle.Of(destination);
            if (from == null || to == null || destinationInputPort < 0 || destinationInputPort >= to.inputs.Length) return false;
            to.inputs[destinationInputPort] = from;
            return true;
        }

        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable
        {
            var to = PlayableHandle.Of(input);
            if (to != null && inputPort >= 0 && inputPort < to.inputs.Length) to.inputs[inputPort] = null;
        }

        public void DestroyPlayable<U>(U playable) where U : struct, IPlayable
        {
            var p = PlayableHandle.Of(playable);
            if (p == null) return;
            p.destroyed = true;
            state.playables.Remove(p);
        }

        internal PlayableState Add(int inputCount)
        {
            var p = new PlayableState { graph = state, inputs = new PlayableState[inputCount], weights = new float[inputCount], since = state.Now };
            state.playables.Add(p);
            return p;
        }
    }

    internal static class PlayableHandle
    {
        public static PlayableState Of<T>(T playable) where T : struct, IPlayable => playable switch
        {
            AnimationClipPlayable c => c.state,
            AnimationMixerPlayable m => m.state,
            _ => null,
        };
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        internal PlayableState state;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var s = graph.Add(0);
            s.clip = clip;
            return new AnimationClipPlayable { state = s };
        }

        public bool IsValid() => state != null && state.Valid;
        public double GetTime() => state.CurrentTime;
        public void SetTime(double value) { state.time = value; state.since = state.graph.Now; }
        public void SetSpeed(double value) { state.Rebase(); state.speed = value; }
        /// <summary>
        /// Both IK switches ignore their value here, while Unity applies them when it evaluates the
        /// clip.
        /// </summary>
        public void SetApplyFootIK(bool value) { }
        public void SetApplyPlayableIK(bool value) { }
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        internal PlayableState state;

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) =>
            new AnimationMixerPlayable { state = graph.Add(inputCount) };

        public void SetInputWeight(int inputIndex, float weight) => state.weights[inputIndex] = weight;
    }

    public struct AnimationPlayableOutput
    {
        public Animator target { get; private set; }
        public string name { get; private set; }
        internal PlayableState source;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) =>
            new AnimationPlayableOutput { name = name, target = target };

        public void SetSourcePlayable<V>(V value) where V : struct, IPlayable => source = PlayableHandle.Of(value);
    }
}
