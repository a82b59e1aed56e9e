using System.Collections.Generic;
using UnityEngine;


namespace DwarfInn
{
    /// <summary>Dirt a guest left behind, for the Disposal pile.</summary>
    public sealed class DisposalItem : MonoBehaviour
    {
        [SerializeField] DisposalKind kind;

        public DisposalKind Kind => kind;

        /// <summary>The guest it came from, when that is known, so the sack remembers whom to blame.</summary>
        public GuestActor Source { get; private set; }

        /// <summary>
        /// Only assigned here, by server code; nothing in this class clears or syncs it.
        /// </summary>
        public void ServerSetSource(GuestActor guest)
        {
            Source = guest;
        }

        /// <summary>
        /// Static across every scene, so it holds only the items that are currently enabled; it is
        /// updated by OnEnable and OnDisable.
        /// </summary>
        static readonly HashSet<DisposalItem> Live = new();

        /// <summary>Items currently enabled.</summary>
        public static IReadOnlyCollection<DisposalItem> Active => Live;

        void OnEnable()
        {
            Live.Add(this);
        }

        void OnDisable()
        {
            Live.Remove(this);
        }
    }
}
