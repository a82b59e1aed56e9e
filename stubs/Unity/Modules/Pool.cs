// Stand-in for UnityEngine.Pool: CollectionPool with real (small) pooling.
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        static readonly Stack<TCollection> pool = new();

        public static TCollection Get() => pool.Count > 0 ? pool.Pop() : new TCollection();

        /// <summary>
        /// Releasing twice pushes twice; Unity's pool throws on that.
        /// </summary>
        public static void Release(TCollection toRelease)
        {
            if (toRelease == null) return;
            toRelease.Clear();
            pool.Push(toRelease);
        }
    }
}
