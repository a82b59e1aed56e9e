// Stand-in for what the Unity engine's profiler counts of a rendered frame (Unity.Profiling.ProfilerRecorder's
// render and main-thread counters) and for UnityEngine.ScreenCapture: each camera's render submits one draw per
// visible renderer; a screenshot is a blank image of the screen's size.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine
{
    internal static class FrameStats
    {
        static readonly Dictionary<string, long> s_Values = new();
        static int s_Frame = -1;
        static long s_Allocated;
        static bool s_Listening;

        internal static void Reset()
        {
            s_Listening = false;
            s_Frame = -1;
            s_Values.Clear();
        }

        // The counters start with the first recorder: from then on each camera render adds to the frame's counts.
        internal static void Listen()
        {
            if (s_Listening) return;
            s_Listening = true;
            RenderPipelineManager.beginCameraRendering += (_, camera) => Draw(camera);
        }

        internal static long Read(string counter)
        {
            Roll();
            return s_Values.TryGetValue(counter, out var value) ? value : 0;
        }

        // A new frame starts its counts from zero, with the main thread's time and allocations of the frame.
        static void Roll()
        {
            if (s_Frame == Time.frameCount) return;
            s_Frame = Time.frameCount;
            s_Values.Clear();
            long allocated = GC.GetAllocatedBytesForCurrentThread();
            s_Values["Main Thread"] = (long)(Time.unscaledDeltaTime * 1e9);
            s_Values["GC Allocated In Frame"] = allocated - s_Allocated;
            s_Allocated = allocated;
        }

        static void Add(string counter, long value) => s_Values[counter] = (s_Values.TryGetValue(counter, out var v) ? v : 0) + value;

        static void Draw(Camera camera)
        {
            Roll();
            foreach (var renderer in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy || (camera.cullingMask & (1 << renderer.gameObject.layer)) == 0) continue;
                Add("Standard Draw Calls Count", 1);
                if (renderer.shadowCastingMode != ShadowCastingMode.Off) Add("Shadow Casters Count", 1);
                var mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (!mesh) continue;
                Add("Vertices Count", mesh.vertexCount);
                Add("Triangles Count", mesh.triangles.Length / 3);
            }
        }
    }

    public static class ScreenCapture
    {
        // A blank (black) RGB image of the screen's size, written as a PNG.
        public static void CaptureScreenshot(string filename)
        {
            int width = Screen.width, height = Screen.height;
            using var file = File.Create(filename);
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, width);
            BigEndian(header, 4, height);
            header[8] = 8;
            header[9] = 2;
            Chunk(file, "IHDR", header);
            var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + width * 3];
                for (int y = 0; y < height; y++) zlib.Write(row);
            }
            Chunk(file, "IDAT", pixels.ToArray());
            Chunk(file, "IEND", Array.Empty<byte>());
        }

        static void BigEndian(byte[] buffer, int at, int value)
        {
            buffer[at] = (byte)(value >> 24);
            buffer[at + 1] = (byte)(value >> 16);
            buffer[at + 2] = (byte)(value >> 8);
            buffer[at + 3] = (byte)value;
        }

        static void Chunk(Stream file, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            file.Write(head);
            file.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (var b in head[4..]) crc = Crc(crc, b);
            foreach (var b in data) crc = Crc(crc, b);
            var tail = new byte[4];
            BigEndian(tail, 0, (int)~crc);
            file.Write(tail);
        }

        static uint Crc(uint crc, byte b)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            return crc;
        }
    }
}
