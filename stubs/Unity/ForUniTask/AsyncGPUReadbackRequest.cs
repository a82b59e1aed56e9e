// Stand-in for the Unity engine (UnityEngine.Rendering): GPU read-back request, named only by UniTask; no GPU, so it is always done.
namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        public bool done => true;
        public bool hasError => false;
    }
}
