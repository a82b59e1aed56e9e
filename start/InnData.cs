// The DwarfInn scene's data assets in their plainest working form: the day plan and run, the probe data, music,
// notes, guests, cleaning. Field defaults unless a job needs a value.
using System.Collections.Generic;
using DwarfInn;
using Gameplay;
using Notes;
using Physical;
using UnityEngine;
using UnityEngine.Rendering;

namespace Start
{
    static class InnData
    {
        // The inn day runs from 12:00: reception until 22:00, the night until 11:00, then the money delivery.
        public static DwarfInnDayPlan DayPlan()
        {
            var plan = ScriptableObject.CreateInstance<DwarfInnDayPlan>();
            plan.name = "Dwarf Inn Day Plan";
            return plan.Set("phases", new List<DayPhaseWindow>
            {
                Window(Reception, 12, 22),
                Window("night", 22, 11),
                Window(ShopTrip.DeliveryPhaseId, 11, 12),
            });
        }

        public const string Reception = "reception";

        static DayPhaseWindow Window(string id, int from, int to) =>
            new DayPhaseWindow { phaseId = id, startTime = new GameClockTime(from, 0), endTime = new GameClockTime(to, 0) };

        // The phases follow one another; leaving the shop (a manual advance) starts the next day at the first.
        public static RunDefinition Run(DwarfInnDayPlan plan)
        {
            var run = ScriptableObject.CreateInstance<RunDefinition>();
            run.name = "Dwarf Inn Run";
            var delivery = Phase(ShopTrip.DeliveryPhaseId, "Money delivery");
            delivery.advancesDayOnExit = true;
            delivery.objectiveGroup = ShopTrip.DeliveryPhaseId;
            delivery.transitions.Add(new RunTransition { trigger = RunTransitionTrigger.Manual, targetPhase = 0, advanceQuotaPeriod = true });
            return run.Set("timing", plan).Set("phases", new List<RunPhaseDefinition>
            {
                Phase(Reception, "Reception"), Phase("night", "Night"), delivery,
            });
        }

        static RunPhaseDefinition Phase(string id, string title) => new RunPhaseDefinition { id = id, displayName = title };

        public static ProbeVolumeBakingSet BakingSet(params string[] baked)
        {
            var set = ScriptableObject.CreateInstance<ProbeVolumeBakingSet>();
            set.name = "Dwarf Inn Probes";
            set.lightingScenarios.AddRange(new[] { "Day", "Night" });
            return set.Set("m_BakedScenarios", new List<string>(baked));
        }

        public static InnMusicSchedule Music()
        {
            var schedule = ScriptableObject.CreateInstance<InnMusicSchedule>();
            var night = new TimedMusicCue().Set("id", "night").Set("time", new GameClockTime(19, 0))
                .Set("tracks", new List<string> { "InnNight" });
            return schedule.Set("timedCues", new List<TimedMusicCue> { night });
        }
    
        static NoteDefinition[] s_Notes;

        // The ten tutorial notes, one per teaching text (the last one lies in the shop).
        public static NoteDefinition[] Notes()
        {
            if (s_Notes != null && s_Notes[0]) return s_Notes;
            s_Notes = new NoteDefinition[InnNoteTutorial.NoteCount];
            for (int i = 0; i < s_Notes.Length; i++)
            {
                var content = InnTeachingNotes.All[i];
                s_Notes[i] = ScriptableObject.CreateInstance<NoteDefinition>()
                    .Set("title", content.title).Set("body", content.Body).Set("formatting", content.Spans);
                s_Notes[i].name = content.id;
            }
            return s_Notes;
        }
    
        static RoomType[] s_Rooms;

        // The two room types the inn lets: the rooms, the rate boards and the guests' wishes share them.
        public static RoomType[] Rooms
        {
            get
            {
                if (s_Rooms != null && s_Rooms[0]) return s_Rooms;
                s_Rooms = new[] { ScriptableObject.CreateInstance<RoomType>(), ScriptableObject.CreateInstance<RoomType>() };
                s_Rooms[0].name = "Standard Room";
                s_Rooms[1].Set("displayName", "Suite").Set("nightlyPrice", 180).name = "Suite";
                return s_Rooms;
            }
        }

        // Reception is open while the run is in its reception phase; each guest wants one of the two room types.
        public static GuestScheduleDefinition Schedule(GameObject guestPrefab)
        {
            var traveller = ScriptableObject.CreateInstance<GuestDefinition>()
                .Set("actorPrefab", guestPrefab).Set("displayName", "Traveller").Set("wantedRoom", Rooms[0]);
            var noble = ScriptableObject.CreateInstance<GuestDefinition>()
                .Set("actorPrefab", guestPrefab).Set("displayName", "Noble").Set("wantedRoom", Rooms[1]).Set("fallbackPrice", 180);
            traveller.name = "Traveller";
            noble.name = "Noble";
            var guests = new List<GuestDefinition> { traveller, noble };
            var schedule = ScriptableObject.CreateInstance<GuestScheduleDefinition>();
            schedule.name = "Dwarf Inn Guests";
            return schedule.Set("pool", guests).Set("ordinaryGuests", new List<GuestDefinition>(guests))
                .Set("arrivalPhaseIds", new List<string> { Reception });
        }

        static ItemTag s_RoomKey;

        // What every room key is, beside its own room's tag: what a guest's pocket takes.
        public static ItemTag RoomKey => s_RoomKey ? s_RoomKey : s_RoomKey = Tag("Room Key");

        public static ItemTag Tag(string name)
        {
            var tag = ScriptableObject.CreateInstance<ItemTag>();
            tag.name = name;
            return tag;
        }

        public static PhysicalItemDefinition Item(string name, params ItemTag[] tags)
        {
            var item = ScriptableObject.CreateInstance<PhysicalItemDefinition>();
            item.name = name;
            return item.Set("displayName", name).Set("tags", new List<ItemTag>(tags));
        }

        public static InnCleaningConfig Cleaning() => ScriptableObject.CreateInstance<InnCleaningConfig>();
    }
}
