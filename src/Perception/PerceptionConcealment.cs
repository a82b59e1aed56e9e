using System.Collections.Generic;
using UnityEngine;

namespace Perception
{
    /// <summary>
    /// Hides a subject from sight-confirmation while it is concealed.
    ///
    /// This is not acoustic: a concealed subject can still be heard. This
    /// type only keeps the set of concealed subjects; others decide when to
    /// conceal and reveal.
    /// </summary>
    public static class PerceptionConcealment
    {
        /// <summary>
        /// The set is static, so it outlives any one scene until Clear is called. It is a set, not
        /// a count: concealing twice and then revealing once leaves the subject visible.
        /// </summary>
        private static readonly HashSet<GameObject> Concealed = new HashSet<GameObject>();

        /// <summary>Sight of <paramref name="subject"/> is withheld until Reveal.</summary>
        public static void Conceal(GameObject subject)
        {
            // Null and destroyed objects are ignored, so they are never added.
            if (subject)
                Concealed.Add(subject);
        }

        public static void Reveal(GameObject subject)
        {
            if (subject)
                Concealed.Remove(subject);
        }

        /// <summary>True when <paramref name="subject"/> is deliberately hidden.</summary>
        public static bool IsConcealed(GameObject subject)
        {
            // A destroyed subject reads as not concealed even before Prune removes its entry.
            return subject && Concealed.Contains(subject);
        }

        /// <summary>Drops entries for anyone who left the scene without revealing.</summary>
        public static void Prune()
        {
            // Destroyed GameObjects compare equal to null in Unity, which is how their leftover
            // entries are found.
            Concealed.RemoveWhere(subject => !subject);
        }

        public static void Clear()
        {
            Concealed.Clear();
        }

        public static int Count => Concealed.Count;
    }
}
