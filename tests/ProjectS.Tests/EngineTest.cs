using System;
using System.IO;
using PurrNet;
using PurrNet.Transports;
using UnityEngine;
using Xunit;

namespace ProjectS.Tests
{
    // What the tests on the engine stand-in share: their own saved-settings folder, booting the start
    // composition or a scene with a started server, pressing things at the console, and a clean engine after.
    public abstract class EngineTest : IDisposable
    {
        protected readonly string data = Path.Combine(Path.GetTempPath(), "projects-test-" + Guid.NewGuid().ToString("N"));

        protected EngineTest()
        {
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("PROJECTS_DATA_PATH", data);
        }

        public virtual void Dispose()
        {
            EngineHost.Shutdown();
            ConsoleScreen.Detach();
            ProjectStatics.Reset();
            Environment.SetEnvironmentVariable("PROJECTS_DATA_PATH", null);
            Environment.SetEnvironmentVariable("PROJECTS_MICROPHONE", null);
            try { Directory.Delete(data, true); } catch (IOException) { }
        }

        // Boots the real start composition and runs frames until ready.
        protected static void BootStart(Func<bool> ready, string failure)
        {
            Start.Scenes.Register();
            EngineHost.Boot(Array.Empty<string>(), Start.Scenes.First);
            Assert.True(EngineHost.RunUntil(ready, 20), failure);
        }

        // Boots a scene holding a network manager on the local transport, then starts the server.
        protected static NetworkManager BootServer(string scene, Action<GameObject> compose)
        {
            NetworkManager manager = null;
            EngineHost.RegisterScene(scene, _ =>
            {
                var network = new GameObject("Network");
                network.AddComponent<LocalTransport>();
                manager = network.AddComponent<NetworkManager>();
                compose(network);
            });
            EngineHost.Boot(Array.Empty<string>(), scene);
            manager.StartServer();
            return manager;
        }

        // Points the stand-in microphone (the setting PROJECTS_MICROPHONE) at a 16-bit mono WAV file of these samples at 8 kHz.
        protected void Microphone(float[] samples)
        {
            string file = Path.Combine(data, "microphone.wav");
            using (var writer = new BinaryWriter(File.Create(file)))
            {
                writer.Write("RIFF"u8); writer.Write(36 + samples.Length * 2); writer.Write("WAVEfmt "u8);
                writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(16000);
                writer.Write((short)2); writer.Write((short)16); writer.Write("data"u8); writer.Write(samples.Length * 2);
                foreach (var sample in samples) writer.Write((short)(sample * short.MaxValue));
            }
            Environment.SetEnvironmentVariable("PROJECTS_MICROPHONE", file);
        }

        protected static void Press(string command)
        {
            Assert.True(ConsoleScreen.Execute(command), command);
            EngineHost.Frame();
        }
    }
}
