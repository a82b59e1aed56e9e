// TEMP debug
namespace PurrNet
{
    internal static class Dbg
    {
        static readonly object gate = new();
        static readonly string path = "/tmp/wtA/dbg-" + System.Environment.ProcessId + ".log";
        internal static void Log(string s)
        {
            lock (gate) System.IO.File.AppendAllText(path, System.DateTime.UtcNow.ToString("HH:mm:ss.fff") + " f" + UnityEngine.Time.frameCount + " " + s + "\n");
        }
    }
}
