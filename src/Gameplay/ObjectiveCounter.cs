using System;
using PurrNet;
using UnityEngine;

namespace Gameplay
{
    /// <summary>
    /// A replicated number that objectives read (rent earned, items delivered). Only the server
    /// writes it; every peer hears Changed with the new value.
    /// </summary>
    public sealed class ObjectiveCounter : NetworkBehaviour
    {
        [SerializeField] private SyncVar<float> value = new(0f);

        public float Value => value.value;
        public event Action<float> Changed;

        private void Awake() => value.onChanged += OnValueChanged;

        protected override void OnDestroy()
        {
            value.onChanged -= OnValueChanged;
            base.OnDestroy();
        }

        public void ServerAdd(float amount)
        {
            if (!isServer) return;
            value.value += amount;
        }

        public void ServerSet(float amount)
        {
            if (!isServer) return;
            value.value = amount;
        }

        private void OnValueChanged(float current) => Changed?.Invoke(current);
    }
}
