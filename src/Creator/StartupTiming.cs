/*
 * Records startup stages as labelled durations in a bounded static list and logs each one in
 * milliseconds. Reset runs at the earliest load hook and fixes the boot timestamp that milestones,
 * the before-scene hook and the first scene load are measured from. Revealed marks a scene as
 * shown, then waits for the first game-camera render in that scene to time the gap. Scope times
 * any block from its own start. Recording calls are compiled away outside the editor and
 * development builds, so those builds still run the hooks but store and log nothing.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Creator
{
	/// <summary>
	/// Wall-clock records for ordered systems before UI, telemetry, save, or render work exists.
	/// This cannot make one frame happen in sixteen milliseconds. It does separate loading,
	/// instantiation, first render, and reveal, so each can be measured instead of guessed.
	/// </summary>
	public static class StartupTiming
	{
		public readonly struct Sample
		{
			public readonly string Stage;
			public readonly double Seconds;
			public Sample(string stage, double seconds) { Stage = stage; Seconds = seconds; }
		}

		static readonly List<Sample> samples = new();
		public static System.Collections.Generic.IReadOnlyList<Sample> Samples => samples;
		static double boot;
		static string pendingScene;
		static double reveal;

		/// <summary>
		/// Clearing, and unsubscribing before subscribing, keeps exactly one handler and a fresh
		/// baseline even when static state survives between play sessions, such as with domain
		/// reload off in the editor.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void Reset()
		{
			samples.Clear();
			boot = Time.realtimeSinceStartupAsDouble;
			pendingScene = null;
			RenderPipelineManager.endCameraRendering -= FirstRevealedRender;
			SceneManager.sceneLoaded -= InitialSceneLoaded;
			SceneManager.sceneLoaded += InitialSceneLoaded;
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void BeforeInitialScene() => Record("runtime-hook-to-before-initial-scene", Time.realtimeSinceStartupAsDouble - boot);
		static void InitialSceneLoaded(Scene scene, LoadSceneMode mode)
		{
			Record("runtime-hook-to-initial-scene-activated/" + scene.name, Time.realtimeSinceStartupAsDouble - boot);
			// Unsubscribing after the first load means only the initial scene is timed; later
			// scene loads are not recorded here.
			SceneManager.sceneLoaded -= InitialSceneLoaded;
		}
		/// <summary>Measures a named stage of startup; the time is recorded when the scope is disposed.</summary>
		public static Scope Measure(string stage) => new(stage);
		[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
		public static void Milestone(string stage) => Record(stage, Time.realtimeSinceStartupAsDouble - boot);
		[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
		public static void Record(string stage, double seconds)
		{
			// The list is capped at 256 samples, so the 257th drops the oldest. The log converts
			// seconds to milliseconds: 0.0123 prints as "12.3 ms".
			if(samples.Count == 256) samples.RemoveAt(0);
			samples.Add(new Sample(stage, seconds));
			UnityEngine.Debug.Log($"STARTUP_TIMING {stage}: {seconds * 1000:F1} ms");
		}

		[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
		public static void Revealed(string scene)
		{
			Record("runtime-hook-to-reveal/" + scene, Time.realtimeSinceStartupAsDouble - boot);
			pendingScene = scene;
			reveal = Time.realtimeSinceStartupAsDouble;
			// Removing before adding stops repeated Revealed calls from stacking handlers; a newer
			// reveal replaces the pending scene and its start time.
			RenderPipelineManager.endCameraRendering -= FirstRevealedRender;
			RenderPipelineManager.endCameraRendering += FirstRevealedRender;
		}
		[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
		public static void CancelPendingReveal()
		{
			pendingScene = null;
			RenderPipelineManager.endCameraRendering -= FirstRevealedRender;
		}

		static void FirstRevealedRender(ScriptableRenderContext context, Camera camera)
		{
			// Scene-view, preview and other-scene cameras are skipped and the handler stays
			// subscribed until a game camera in the revealed scene finishes rendering.
			if(!camera || camera.cameraType != CameraType.Game || camera.gameObject.scene.name != pendingScene) return;
			Record("reveal-to-first-render/" + pendingScene, Time.realtimeSinceStartupAsDouble - reveal);
			pendingScene = null;
			RenderPipelineManager.endCameraRendering -= FirstRevealedRender;
		}

		public readonly struct Scope : System.IDisposable
		{
			readonly string name;
			readonly double start;
			internal Scope(string stage) { name = stage; start = Time.realtimeSinceStartupAsDouble; }
			/// <summary>
			/// Timing runs from construction, not from boot, so a scope records only its own
			/// stage's duration.
			/// </summary>
			public void Dispose() => Record(name, Time.realtimeSinceStartupAsDouble - start);
		}
	}
}
