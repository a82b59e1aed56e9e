// Stand-in for the Unity engine (UnityEngine core): render texture, named only by UniTask's OnRenderImage trigger.
namespace UnityEngine
{
    public class RenderTexture : Object
    {
    }
}
