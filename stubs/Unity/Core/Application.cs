// Stand-in for the Unity engine (UnityEngine core): Application (quit, paths, frame rate, log events).
using System;
using System.IO;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// isFocused is always true in this stub, whereas Unity reports whether the player window
    /// currently has focus.
    /// </summary>
    public static class Application
    {

        internal static bool s_IsPlaying, s_QuitRequested, s_QuitDone;
        internal static int s_ExitCode;

        public static bool isPlaying => s_IsPlaying;
        public static bool isFocused => true;
        public static string unityVersion => "6000.2.0f1";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;

        /// <summary>
        /// The path here comes from an environment variable or a fixed folder under the user
        /// profile, and is created on each read, whereas Unity builds it from the company and
        /// product names.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("PROJECTS_DATA_PATH");
                var path = !string.IsNullOrEmpty(env) ? env
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "ProjectS");
                try { Directory.CreateDirectory(path); } catch (Exception) { }
                return path;
            }
        }
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "ProjectS_Data");


        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (s_QuitRequested) return;
            s_QuitRequested = true;
            s_ExitCode = exitCode;
        }

        // The quit sequence, run by the loop after the frame in which Quit was called.
        internal static void RunQuitSequence()
        {
            Engine.BroadcastAll(t => t.OnApplicationQuit);
            PlayerPrefs.SaveIfDirty();
            SceneManagement.SceneRegistry.UnloadAllForQuit();
            s_QuitDone = true;
            s_IsPlaying = false;
        }

        internal static void Reset()
        {
            s_IsPlaying = false; s_QuitRequested = false; s_QuitDone = false; s_ExitCode = 0;
            targetFrameRate = -1;
            runInBackground = true;
        }
    }
}
