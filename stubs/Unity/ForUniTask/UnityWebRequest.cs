// Stand-in for the Unity engine (UnityEngine.Networking): UniTask names this namespace; no web requests are made.
namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
    }
}
