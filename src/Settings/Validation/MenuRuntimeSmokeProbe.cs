/*
 * Runs only when the process is started with the smoke-client flag, creating a persistent object
 * whose Start waits for the menu session, sets a test username, optionally chooses the spectator
 * role, discovers and joins a local game, samples session state each second for a minute, then
 * leaves and quits. Each step appends a line to a report file, and any exception is recorded as a
 * FAIL line. Saved name and role preferences are captured before the run and restored afterward.
 */
using System;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using Menu;
using Player;
using UnityEngine;

namespace Settings.Validation
{
    /// <summary>
    /// Second client for the menu smoke.
    /// Protocol: discover the listener, join it, and then observe the roster from the host player.
    /// </summary>
    public sealed class MenuRuntimeSmokeProbe : MonoBehaviour
    {
        /// <summary>
        /// Report path, taken from the argument after -menu-smoke-output or otherwise a file under
        /// persistentDataPath.
        /// </summary>
        string output;
        Session.GameSession session;
        string originalName;
        bool hadName;
        int originalRole;
        bool hadRole;

        [RuntimeInitializeOnLoadMethod]
        static void Bootstrap()
        {
            if (!Environment.GetCommandLineArgs().Contains("-menu-smoke-client"))
                return;

            GameObject gameObject = new GameObject("Menu smoke probe");
            PurrNet.UnityProxy.DontDestroyOnLoad(gameObject);
            gameObject.AddComponent<MenuRuntimeSmokeProbe>();
        }

        async void Start()
        {
            string[] args = Environment.GetCommandLineArgs();
            int marker = Array.IndexOf(args, "-menu-smoke-output");
            output = marker >= 0 && marker + 1 < args.Length
                ? args[marker + 1]
                : Path.Combine(Application.persistentDataPath, "menu-smoke.txt");

            // Existing preferences are recorded so the finally block can restore the prior value,
            // or delete a key that did not exist before.
            hadRole = PlayerPrefs.HasKey("ProjectS.JoinRole");
            originalRole = PlayerPrefs.GetInt("ProjectS.JoinRole", 0);
            hadName = PlayerPrefs.HasKey("ProjectS.Username");
            originalName = PlayerPrefs.GetString("ProjectS.Username", "");
            try
            {
                // Polls once per frame for up to 30 real seconds; only a missing session is fatal,
                // so a session that never reaches Offline still proceeds.
                float deadline = Time.realtimeSinceStartup + 30f;
                while (Time.realtimeSinceStartup < deadline)
                {
                    session = FindFirstObjectByType<Session.GameSession>();
                    if (session && FindFirstObjectByType<MenuView>() && session.State == Session.SessionState.Offline)
                        break;
                    await UniTask.Yield();
                }

                if (!session)
                    throw new Exception("Session startup unavailable");

                session.SetUsername("MenuSmokeClient", out _);
                if (args.Contains("-menu-smoke-spectator"))
                    session.SetPreferredJoinRole(Session.SessionRole.Spectator, out _);
                await session.RefreshLanSessionsAsync();
                // The delay ignores time scale and waits 2.5 real seconds before the discovered
                // list is reported.
                await UniTask.Delay(2500, true);
                Write($"Discovery={session.LanSessions.Count}; Games=" +
                    $"{string.Join(",", session.LanSessions.Select(s => s.GameScene))}");

                await session.JoinLanAsync("127.0.0.1", Session.SessionRules.DefaultGamePort);
                Write($"Joined={session.State}; Roster={session.Roster.Count}");

                // Sixty samples, one per real-time second, each logging the host's lobby game, the
                // roster count and the number of voice providers.
                for (int seconds = 0; seconds < 60; seconds++)
                {
                    await UniTask.Delay(1000, true);
                    NetworkPlayer host = NetworkPlayer.LivePlayers.FirstOrDefault(p => p.SessionPlayer.IsHost);
                    Write($"State={session.State}; HostGame={host?.LobbyGameScene}; " +
                        $"Players={session.Roster.Count}; Voices={FindObjectsByType<Voice.PurrNetVoiceProvider>(FindObjectsSortMode.None).Length}");
                }

                await session.LeaveAsync();
                Write($"Left={session.State}; Roster={session.Roster.Count}");
            }
            catch (Exception ex)
            {
                Write("FAIL: " + ex);
            }
            finally
            {
                if (hadRole) PlayerPrefs.SetInt("ProjectS.JoinRole", originalRole);
                else PlayerPrefs.DeleteKey("ProjectS.JoinRole");
                if (hadName) PlayerPrefs.SetString("ProjectS.Username", originalName);
                else PlayerPrefs.DeleteKey("ProjectS.Username");
                PlayerPrefs.Save();
                // Quit runs even after a failure, so the process ends whatever the outcome.
                Application.Quit();
            }
        }

        void Write(string line)
        {
            // The report directory is created on demand; a bare file name has no directory part
            // and skips this step.
            string directory = Path.GetDirectoryName(output);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            File.AppendAllText(output, line + Environment.NewLine);
        }
    }
}
