// Compositions of what the game's scenes and prefabs would hold, in their plainest working form.
using UnityEngine;

namespace Start
{
    public static class Scenes
    {
        public const string First = "SplashScreen";

        public static void Register()
        {
            EngineHost.RegisterScene(First, _ => { });
        }
    }
}
