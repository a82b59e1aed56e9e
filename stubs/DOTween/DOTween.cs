// Stand-in for DOTween (DG.Tweening): tweens that set their end value once their duration has passed on the frame
// loop (no in-between values), with SetUpdate (unscaled time), SetLink (killed with its object), OnComplete and Kill.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease
    {
        Unset,
        Linear,
        OutBack,
        InBack
    }

    public abstract class Tween
    {
        internal float duration, elapsed;
        internal bool unscaled, linked, active = true;
        internal GameObject link;
        internal Ease ease = Ease.Unset;
        internal TweenCallback onComplete;

        protected abstract void ApplyEnd();

        public bool IsActive() => active;

        // Stops the tween; with complete it first jumps to the end value and runs OnComplete.
        public void Kill(bool complete = false)
        {
            if (!active) return;
            if (complete) { Complete(); return; }
            active = false;
        }

        internal void Step(float scaledDelta, float unscaledDelta)
        {
            if (!active) return;
            if (linked && !link) { active = false; return; }
            elapsed += unscaled ? unscaledDelta : scaledDelta;
            // Unlike DOTween, which moves through eased in-between values every frame, this stub
            // applies only the end value, once elapsed reaches the duration.
            if (elapsed >= duration) Complete();
        }

        void Complete()
        {
            active = false;
            ApplyEnd();
            onComplete?.Invoke();
        }
    }

    public class Tweener : Tween
    {
        readonly Action end;

        internal Tweener(Action end, float duration)
        {
            this.end = end;
            this.duration = Mathf.Max(0f, duration);
            DOTweenRunner.Add(this);
        }

        protected override void ApplyEnd() => end?.Invoke();
    }

    public static class DOTween
    {
        /// <summary>
        /// The getter is never called in this stub, whereas DOTween reads the start value through
        /// it.
        /// </summary>
        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            new(() => setter?.Invoke(endValue), duration);
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOScale(this Transform target, float endValue, float duration) =>
            target.DOScale(new Vector3(endValue, endValue, endValue), duration);

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            new Tweener(() => { if (target) target.localScale = endValue; }, duration).SetTarget(target);

        // A punch shakes around the current scale and comes back to it, so the end value is the scale it started from.
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            // Punch, vibrato and elasticity are ignored here. Unlike DOTween's shake, the target
            // only snaps back to its starting scale when the duration ends.
            Vector3 start = target ? target.localScale : Vector3.one;
            return new Tweener(() => { if (target) target.localScale = start; }, duration).SetTarget(target);
        }

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            new Tweener(() => { if (target) target.anchoredPosition = endValue; }, duration).SetTarget(target);

        // A tween on a component also dies with it.
        static Tweener SetTarget(this Tweener tween, Component target)
        {
            if (target) { tween.link = target.gameObject; tween.linked = true; }
            return tween;
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            // The ease is stored but never read, so unlike DOTween it changes nothing here.
            if (t != null) t.ease = ease;
            return t;
        }

        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween
        {
            if (t != null) t.unscaled = isIndependentUpdate;
            return t;
        }

        public static T SetLink<T>(this T t, GameObject gameObject) where T : Tween
        {
            if (t != null && gameObject) { t.link = gameObject; t.linked = true; }
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null) t.onComplete = action;
            return t;
        }
    }

    // Hidden object that advances every live tween once per frame.
    internal sealed class DOTweenRunner : MonoBehaviour
    {
        static DOTweenRunner instance;
        static readonly List<Tween> tweens = new();

        internal static void Add(Tween tween)
        {
            tweens.Add(tween);
            if (instance) return;
            var host = new GameObject("[DOTween]");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<DOTweenRunner>();
        }

        void Update()
        {
            float scaled = Time.deltaTime, unscaled = Time.unscaledDeltaTime;
            foreach (var tween in tweens.ToArray()) tween.Step(scaled, unscaled);
            tweens.RemoveAll(tween => !tween.IsActive());
        }
    }
}
