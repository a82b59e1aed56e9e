// The program's start: plays the Unity player's part. It registers the compositions of the scenes
// and prefabs (Scenes.cs), then runs the engine stand-in's player loop with the command-line
// arguments until Application.Quit.
using UnityEngine;

namespace Start
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Scenes.Register();
            return EngineHost.Run(args, Scenes.First);
        }
    }
}
