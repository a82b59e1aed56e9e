/*
 * Decides the cursor's lock mode and visibility from a shared static list of leases that objects
 * take out to ask for either a free pointer or a captured cursor. A single controller reapplies
 * the result every LateUpdate, on focus change and whenever a lease is created or disposed. Each
 * request and each evaluation first prunes leases whose owners are destroyed or inactive. A
 * pointer lease always wins over capture leases.
 */
using System;
using System.Collections.Generic;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace Creator
{
    /// <summary>
    /// Runs this LateUpdate after lower-ordered scripts, so leases changed earlier in the frame
    /// take effect in that same frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class CursorController : MonoBehaviour
    {
        /// <summary>
        /// Static so leases can be taken before a controller exists, holding at most one lease per
        /// owner and mode.
        /// </summary>
        private static readonly List<Lease> requests = new();
        private static CursorController instance;

        public sealed class Lease : IDisposable, IPurrEquatable<Lease>
        {
            internal readonly UnityEngine.Object Owner;
            internal readonly bool Pointer;
            public bool IsDisposed { get; private set; }
            // Accessors that the generated serializer calls (the library's weaver would add them).
            internal UnityEngine.Object Purrnet_Get_Owner() => Owner;
            internal void Purrnet_Set_Owner(UnityEngine.Object value) => System.Runtime.CompilerServices.Unsafe.AsRef(in Owner) = value;
            internal bool Purrnet_Get_Pointer() => Pointer;
            internal void Purrnet_Set_Pointer(bool value) => System.Runtime.CompilerServices.Unsafe.AsRef(in Pointer) = value;
            internal bool Purrnet_Get__IsDisposed_k__BackingField() => IsDisposed;
            internal void Purrnet_Set__IsDisposed_k__BackingField(bool value) => IsDisposed = value;

            internal Lease(UnityEngine.Object owner, bool pointer)
            {
                Owner = owner;
                Pointer = pointer;
            }

            public void Dispose()
            {
                // Dispose is idempotent, and an invalidated lease is already out of the list, so
                // disposing it does nothing more.
                if (IsDisposed) return;
                IsDisposed = true;
                requests.Remove(this);
                if (instance) instance.Apply();
            }

            internal void Invalidate()
            {
                IsDisposed = true;
            }

            public bool PurrEquals(Lease other)
            {
                return other.Owner == Owner && other.Pointer == Pointer && other.IsDisposed == IsDisposed;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState()
        {
            // Runs before the first scene loads, dropping leases left from an earlier play session
            // and marking their handles disposed.
            foreach (var request in requests) request.Invalidate();
            requests.Clear();
            instance = null;
        }

        internal static void Initialize(GameObject host)
        {
            if (!host || instance) return;
            if (!host.TryGetComponent<CursorController>(out _)) host.AddComponent<CursorController>();
        }

        public static Lease RequestPointer(UnityEngine.Object owner) => Request(owner, true);
        public static Lease RequestCapture(UnityEngine.Object owner) => Request(owner, false);

        private static Lease Request(UnityEngine.Object owner, bool pointer)
        {
            if (!owner) throw new ArgumentNullException(nameof(owner));
            Prune();
            // The same owner asking twice for one mode gets the shared lease, so either caller
            // disposing it withdraws both requests.
            foreach (var lease in requests)
                if (lease.Owner == owner && lease.Pointer == pointer) return lease;
            var created = new Lease(owner, pointer);
            requests.Add(created);
            if (instance) instance.Apply();
            return created;
        }

        private static CursorLockMode ResolveLock(bool focused, bool loading, bool capture, bool pointer)
        {
            return focused && !loading && capture && !pointer
                ? CursorLockMode.Locked
                : CursorLockMode.None;
        }

        internal static CursorLockMode Evaluate(bool focused, bool loading)
        {
            Prune();
            var pointer = false;
            var capture = false;
            foreach (var request in requests)
            {
                if (request.Pointer) pointer = true;
                else capture = true;
            }
            // Example: when focused and not loading, one capture lease gives Locked, while adding
            // a pointer lease, losing focus or starting a load gives None.
            return ResolveLock(focused, loading, capture && !pointer, pointer);
        }

        private static bool OwnerActive(UnityEngine.Object owner)
        {
            if (!owner) return false;
            // A disabled Behaviour counts as inactive even on an active object, and an asset that
            // is neither a component nor a GameObject counts as active while it exists.
            if (owner is Behaviour behaviour) return behaviour.isActiveAndEnabled;
            if (owner is Component component) return component.gameObject.activeInHierarchy;
            return owner is not GameObject gameObject || gameObject.activeInHierarchy;
        }

        private static void Prune()
        {
            // Walks backwards so RemoveAt does not shift unvisited entries. A pruned lease stays
            // dead even if its owner becomes active again, so the owner must request anew.
            for (var i = requests.Count - 1; i >= 0; i--)
            {
                if (OwnerActive(requests[i].Owner)) continue;
                requests[i].Invalidate();
                requests.RemoveAt(i);
            }
        }

        private void Awake()
        {
            if (instance && instance != this)
            {
                UnityProxy.Destroy(this);
                return;
            }
            instance = this;
            Apply();
        }

        private void LateUpdate() => Apply();

        private void OnApplicationFocus(bool focused) => Apply(focused);
        private void Apply() => Apply(Application.isFocused);

        private void Apply(bool focused)
        {
            // Only the registered controller writes the global Cursor, and each property is set
            // only when its value changes.
            if (instance != this) return;
            var state = Evaluate(focused, SceneFlow.BlocksGameplayInput);
            var visible = state != CursorLockMode.Locked;
            if (Cursor.lockState != state) Cursor.lockState = state;
            if (Cursor.visible != visible) Cursor.visible = visible;
        }

        private void OnDestroy()
        {
            if (instance != this) return;
            // Drops every lease and restores a free, visible cursor, so nothing stays locked once
            // the controller is gone.
            ResetState();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
