using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ProjectS.Tests
{
    // Each start of the game is a fresh process (a fresh domain in the editor), so the project's statics begin
    // with their initial values. The tests start the game many times in one process: after each test the
    // project's static fields go back to the values they had before any test ran.
    static class ProjectStatics
    {
        sealed class Initial
        {
            public FieldInfo Field;
            public object Value;
            public object[] Items;                  // a list's items at the start
            public DictionaryEntry[] Entries;       // a dictionary's entries at the start
            public bool StartedEmpty;               // another collection's
        }

        static readonly List<Initial> s_Initial = new();

        [ModuleInitializer]
        internal static void Capture()
        {
            const BindingFlags statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var type in Types(typeof(Session.GameSession).Assembly))
            {
                if (type.ContainsGenericParameters || type.IsEnum || type.IsDefined(typeof(CompilerGeneratedAttribute), false)) continue;
                FieldInfo[] fields;
                try { fields = type.GetFields(statics); }
                catch (Exception) { continue; }
                foreach (var field in fields)
                {
                    if (field.IsLiteral || field.IsDefined(typeof(CompilerGeneratedAttribute), false) && !IsEventOrAuto(field)) continue;
                    object value;
                    try { value = field.GetValue(null); }
                    catch (Exception) { break; }   // the type's initializer fails outside a run: left as it is
                    if (value is Array || field.IsInitOnly && ClearOf(value) == null) continue;
                    s_Initial.Add(new Initial
                    {
                        Field = field,
                        Value = value,
                        Items = value is IList list ? list.Cast<object>().ToArray() : null,
                        Entries = value is IDictionary map ? map.Cast<DictionaryEntry>().ToArray() : null,
                        StartedEmpty = ClearOf(value) != null && Empty(value),
                    });
                }
            }
        }

        public static void Reset()
        {
            // UniTask sets up its player loop runners once per process; a new process starts without the ended
            // run's waiting continuations, so the next run's start sets them up afresh.
            foreach (var name in new[] { "runners", "yielders" })
                typeof(Cysharp.Threading.Tasks.PlayerLoopHelper).GetField(name, BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, null);
            foreach (var initial in s_Initial)
            {
                if (!initial.Field.IsInitOnly) initial.Field.SetValue(null, initial.Value);
                switch (initial.Value)
                {
                    case IList list:
                        list.Clear();
                        foreach (var item in initial.Items) list.Add(item);
                        break;
                    case IDictionary map:
                        map.Clear();
                        foreach (var entry in initial.Entries) map.Add(entry.Key, entry.Value);
                        break;
                    case var set when initial.StartedEmpty:
                        // Sets and queues that started empty (the registries of live objects) start empty again.
                        ClearOf(set).Invoke(set, null);
                        break;
                }
            }
        }

        // A collection's own Clear, if the value is a collection.
        static MethodInfo ClearOf(object value) =>
            value is IEnumerable and not string ? value.GetType().GetMethod("Clear", Type.EmptyTypes) : null;

        static bool Empty(object value) => !((IEnumerable)value).GetEnumerator().MoveNext();

        // Backing fields of events and auto-properties are compiler-made but hold the type's own state.
        static bool IsEventOrAuto(FieldInfo field) =>
            field.Name.EndsWith(">k__BackingField", StringComparison.Ordinal) || field.DeclaringType.GetEvent(field.Name,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) != null;

        static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
