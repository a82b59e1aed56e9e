// Composition of the DwarfInn scene: the inn's day and lighting, its HUD, tutorial notes, guests, rooms and keys,
// money and cleaning, in their plainest working form. Each part is one method on the shared InnScene, so further
// parts compose onto the same scene.
using System.Collections.Generic;
using DwarfInn;
using Gameplay;
using PurrNet;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using static Start.Compose;

namespace Start
{
    // What the parts of the inn share while they are composed.
    sealed partial class InnScene
    {
        public RunController run;
        public InnDayCycle cycle;
        public DwarfInnDayPlan plan;
        public InnLedger ledger;
        public Transform hud;

        // The scene: spawner, bucket and event system come from Scenes.Gameplay; the inn's own players carry the note tutorial.
        public static void Compose(Scene scene)
        {
            Object.FindFirstObjectByType<PlayerSpawner>().playerPrefab = InnPrefabs.Player();
            var inn = new InnScene();
            inn.Day();
            inn.Hud();
        }

        // The run with its day plan and clock, the sun and the baked day and night probe data.
        void Day()
        {
            plan = InnData.DayPlan();
            var go = Go("Inn Run");
            ledger = go.Add<InnLedger>();
            run = go.Add<RunController>().Set("definition", InnData.Run(plan)).Set("startWhenPlayersReady", true);
            cycle = go.Add<InnDayCycle>().Set("run", run).Set("plan", plan).Set("ledger", ledger);

            var sun = Go("Sun");
            sun.Add<Light>().type = LightType.Directional;
            sun.Add<DayNightLight>().Set("cycle", cycle).Set("sun", sun.GetComponent<Light>());
            Go("Interior Fill").Add<InnAmbientReadability>();
            Go("Music").Add<InnMusicDirector>().Set("cycle", cycle).Set("schedule", InnData.Music());
            Go("Probe Volume Data").Add<ProbeVolumePerSceneData>().bakingSet = InnData.BakingSet("Day", "Night");
        }

        // The inn's HUD canvas: the day timeline with its needle, the message log and the objective markers.
        void Hud()
        {
            var canvas = Canvas("Inn HUD", 5);
            hud = canvas.transform;
            ((RectTransform)hud).sizeDelta = new Vector2(1920, 1080);
            canvas.Add<InnHudCards>();
            var panel = Ui("Timeline Panel", hud);
            var window = (RectTransform)Ui("Window", panel.transform).transform;
            window.sizeDelta = new Vector2(1000, 60);
            var strip = (RectTransform)Ui("Strip", window).transform;
            var instant = (RectTransform)Ui("Instant Marker", strip).transform;
            Text(instant, "Label");
            var ranged = (RectTransform)Ui("Ranged Marker", strip).transform;
            Text(ranged, "Label");
            var now = Ui("Now", panel.transform);
            panel.Add<DayTimelineView>().Set("cycle", cycle).Set("track", window).Set("strip", strip)
                .Set("clockLabel", Text(now.transform, "Clock")).Set("nowMarker", now.transform)
                .Set("instantMarkerPrototype", instant).Set("rangedMarkerPrototype", ranged);
            var log = Ui("Messages", hud);
            log.Add<HudMessageLog>().Set("label", Text(log.transform, "Messages"));
            Ui("Objective Markers", hud).Add<ObjectiveMarkersView>();
        }
    }
}

namespace Start
{
    // The inn's prefabs: its player (the shared player with the note tutorial) and what it spawns.
    static class InnPrefabs
    {
        static GameObject s_Player;

        public static GameObject Player()
        {
            if (s_Player) return s_Player;
            return s_Player = EngineHost.ComposePrefab(() =>
            {
                var go = Object.Instantiate(Prefabs.Player());
                go.name = "Player";
                go.Add<InnNoteTutorial>().Set("notes", InnData.Notes());
                return go;
            });
        }
    }
}
