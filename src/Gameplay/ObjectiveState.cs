using PurrNet;
using UnityEngine;

namespace Gameplay
{
    /// <summary>A replicated on/off flag that objectives and prototype toggles share; the server writes it.</summary>
    public sealed class ObjectiveState : NetworkBehaviour
    {
        [SerializeField] private SyncVar<bool> value = new(false);

        public bool Value => value.value;

        public void ServerSet(bool state)
        {
            if (!isServer) return;
            value.value = state;
        }
    }
}
