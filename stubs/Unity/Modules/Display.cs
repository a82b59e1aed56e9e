// Stand-in for the Unity engine (UnityEngine core module): screen, cursor and display settings, recorded only.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
        public override string ToString() => value.ToString("0.##");
    }

    public struct Resolution
    {
        public int width;
        public int height;
        public RefreshRate refreshRateRatio;
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio}Hz";
    }

    public static class Screen
    {
        static Resolution current;
        static int width_, height_;

        public static int width => width_;
        public static int height => height_;
        public static Resolution currentResolution => current;
        /// <summary>
        /// This is a fixed list of two modes, while Unity lists the modes the monitor supports.
        /// </summary>
        public static Resolution[] resolutions { get; set; } =
        {
            new Resolution { width = 1280, height = 720, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
            new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
        };
        public static FullScreenMode fullScreenMode { get; set; }

        static Screen() => Reset();

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            // The new size applies at once here, while Unity switches resolution only after the
            // current frame ends.
            width_ = width; height_ = height; fullScreenMode = fullscreenMode;
            if (fullscreenMode != FullScreenMode.Windowed)
                current = new Resolution { width = width, height = height, refreshRateRatio = preferredRefreshRate };
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) =>
            SetResolution(width, height, fullscreenMode, current.refreshRateRatio);

        // The screen a player starts on.
        internal static void Reset() =>
            SetResolution(1920, 1080, FullScreenMode.FullScreenWindow, new RefreshRate { numerator = 60, denominator = 1 });

    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; }

        static Cursor() => Reset();

        internal static void Reset()
        {
            lockState = CursorLockMode.None;
            visible = true;
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// The text is kept in memory only, while Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public class GUIStyle { }
}
