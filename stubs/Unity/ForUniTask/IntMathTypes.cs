// Stand-in for the Unity engine (UnityEngine core): integer range/bounds values, named only by UniTask's equality comparers.
namespace UnityEngine
{
    public struct RangeInt
    {
        public int start;
        public int length;
    }

    public struct BoundsInt
    {
        public Vector3Int position { get; set; }
        public Vector3Int size { get; set; }
    }
}
