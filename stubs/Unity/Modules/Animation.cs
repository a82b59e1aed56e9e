// Stand-in for the Unity engine (Animation module): Animator and clips keep what is set on them; no pose is evaluated.
namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public class AnimationClip : Object
    {
        public float length;
    }

    public class Animator : Behaviour
    {
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
        public float speed = 1f;

        // The last state asked for, by name, with its layer.
        internal string currentStateName;
        internal int currentLayer;

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            currentStateName = stateName;
            currentLayer = layer;
        }
    }
}
