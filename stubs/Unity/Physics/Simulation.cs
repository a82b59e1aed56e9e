// Stand-in for the Unity engine (physics module): the plain step run at each fixed update. Non-kinematic bodies move by
// velocity and gravity and stop on the colliders under them; collision and trigger messages follow collider bounds contact.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Simulation
    {
        static readonly Dictionary<(Collider, Collider), bool> s_Touching = new();
        static readonly Dictionary<(Type, string, Type), MethodInfo> s_Messages = new();
        // Where each kinematic body was at the last step: a body resting on one is carried by its move, as by friction.
        static Dictionary<Rigidbody, Vector3> s_Kinematic = new();

        internal static void Reset()
        {
            s_Touching.Clear();
            s_Kinematic = new Dictionary<Rigidbody, Vector3>();
            PhysicsQuery.Made.RemoveAll(c => !c);
        }

        // Colliders and bodies hook the step as they are made (EngineHost.Shutdown drops every listener).
        internal static void Hook()
        {
            EngineHost.PhysicsStep -= Step;
            EngineHost.PhysicsStep += Step;
        }

        internal static void Step()
        {
            float dt = Time.fixedDeltaTime;
            var colliders = new List<Collider>();
            var owners = new List<Rigidbody>();
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c.IsQueryable) { colliders.Add(c); owners.Add(c.attachedRigidbody); }
            var before = new Dictionary<Rigidbody, Vector3>();
            var bodies = Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None);
            var kinematic = new Dictionary<Rigidbody, Vector3>();
            var moved = new Dictionary<Rigidbody, Vector3>();
            foreach (var body in bodies)
                if (body.isKinematic)
                {
                    kinematic[body] = body.position;
                    if (s_Kinematic.TryGetValue(body, out var last)) moved[body] = body.position - last;
                }
            s_Kinematic = kinematic;
            foreach (var body in bodies)
            {
                before[body] = body.linearVelocity;
                if (!body.isKinematic) Move(body, colliders, owners, moved, dt);
            }
            Contacts(colliders, owners, before);
        }

        static void Move(Rigidbody body, List<Collider> colliders, List<Rigidbody> owners, Dictionary<Rigidbody, Vector3> moved, float dt)
        {
            Vector3 v = body.linearVelocity;
            if (body.useGravity) v += Physics.gravity * dt;
            if (body.linearDamping > 0f) v *= 1f / (1f + body.linearDamping * dt);
            var frozen = body.constraints;
            if ((frozen & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((frozen & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((frozen & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            Vector3 step = v * dt;
            bool any = false;
            Bounds own = default;
            for (int i = 0; i < colliders.Count; i++)
            {
                var c = colliders[i];
                if (c.isTrigger || owners[i] != body) continue;
                if (!any) { own = c.bounds; any = true; }
                else own.Encapsulate(c.bounds);
            }
            // A body that moves farther in a step than its own size could pass through what stands in its way: it stops
            // where its path first meets a collider it was not touching (a shot meets its target before the deck beyond).
            bool stopped = false;
            if (any && step.sqrMagnitude > own.size.sqrMagnitude)
            {
                float first = 1f;
                for (int i = 0; i < colliders.Count; i++)
                {
                    var c = colliders[i];
                    if (c.isTrigger || owners[i] == body || c.bounds.Intersects(own) || Ignored(c, body)) continue;
                    first = Mathf.Min(first, Entry(own, step, c.bounds));
                }
                // A hair into it, so the two touch.
                if (first < 1f) { step *= Mathf.Min(1f, first + 1e-3f); stopped = true; }
            }
            if (any && step.y <= 0f)
            {
                // The highest top that the fall reaches where the body's path meets it: its footprint, moved along the
                // path to where its bottom comes down to that top, lies over the collider.
                float floor = float.NegativeInfinity, at = 0f;
                Vector3? carry = null;
                for (int i = 0; i < colliders.Count; i++)
                {
                    var c = colliders[i];
                    if (c.isTrigger || owners[i] == body) continue;
                    Bounds b = c.bounds;
                    float top = b.max.y;
                    // A kinematic body's collider (a moving, tilting deck) also holds a slow body its motion sank into its
                    // bounds, a little or as far as their upper half (where a tilted deck's bounds rise above its surface, and
                    // a heave pushes the deck into it); a fast one (a shot) still meets its side.
                    // Slow is judged against the world and against the deck's own motion: a deck under way still holds what
                    // rests on it, and what it meets at rest, as friction would.
                    var platform = owners[i];
                    Vector3 deck = platform && moved.TryGetValue(platform, out var m) ? m / dt : Vector3.zero;
                    float reach = platform && platform.isKinematic && Mathf.Min(v.sqrMagnitude, (v - deck).sqrMagnitude) < 9f
                        ? Mathf.Max(.35f, top - b.center.y) : 1e-4f;
                    if (top > own.min.y + reach || top < own.min.y + step.y - 1e-4f || top <= floor) continue;
                    float t = step.y < 0f ? Mathf.Clamp01((top - own.min.y) / step.y) : 0f;
                    Vector3 min = own.min + new Vector3(step.x, 0f, step.z) * t, max = own.max + new Vector3(step.x, 0f, step.z) * t;
                    if (b.max.x <= min.x || b.min.x >= max.x || b.max.z <= min.z || b.min.z >= max.z || Ignored(c, body)) continue;
                    floor = top;
                    at = t;
                    carry = platform && moved.TryGetValue(platform, out var d) ? new Vector3(d.x, 0f, d.z) : null;
                }
                if (floor > float.NegativeInfinity)
                {
                    step.y = floor - own.min.y;
                    v = Vector3.zero;
                    stopped = false;
                    // On a moving deck it stops where its path (relative to the deck) meets the top, then rides the deck.
                    if (carry is { } ride)
                    {
                        step.x = ride.x + (step.x - ride.x) * at;
                        step.z = ride.z + (step.z - ride.z) * at;
                        v = ride / dt;
                    }
                    body.angularVelocity = Vector3.zero;
                }
            }
            body.transform.position += step;
            body.linearVelocity = stopped ? Vector3.zero : v;
        }

        // The share of the step at which bounds moving by step first overlap b (1 when they do not within the step).
        static float Entry(Bounds own, Vector3 step, Bounds b)
        {
            float enter = 0f, exit = 1f;
            for (int k = 0; k < 3; k++)
            {
                float lo = b.min[k] - own.max[k], hi = b.max[k] - own.min[k];
                if (Mathf.Abs(step[k]) < 1e-6f)
                {
                    if (lo >= 0f || hi <= 0f) return 1f;
                    continue;
                }
                float t0 = lo / step[k], t1 = hi / step[k];
                enter = Mathf.Max(enter, Mathf.Min(t0, t1));
                exit = Mathf.Min(exit, Mathf.Max(t0, t1));
                if (enter >= exit) return 1f;
            }
            return enter;
        }

        static bool Ignored(Collider other, Rigidbody body)
        {
            int layer = body.gameObject.layer;
            if (Physics.GetIgnoreLayerCollision(layer, other.gameObject.layer)) return true;
            foreach (var own in body.GetComponentsInChildren<Collider>())
                if (Physics.GetIgnoreCollision(own, other)) return true;
            return false;
        }

        // Pairs whose bounds touch, with at least one moving part (a body or a character controller).
        static void Contacts(List<Collider> colliders, List<Rigidbody> owners, Dictionary<Rigidbody, Vector3> velocities)
        {
            var bounds = new Bounds[colliders.Count];
            for (int i = 0; i < colliders.Count; i++) bounds[i] = colliders[i].bounds;
            var now = new Dictionary<(Collider, Collider), bool>();
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider a = colliders[i];
                Rigidbody ra = owners[i];
                bool movesA = ra || a is CharacterController;
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider b = colliders[j];
                    Rigidbody rb = owners[j];
                    if (!movesA && !rb && b is not CharacterController) continue;
                    if (ra && ra == rb) continue;
                    if (!bounds[i].Intersects(bounds[j])) continue;
                    if (Physics.GetIgnoreCollision(a, b) || Physics.GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer)) continue;
                    bool trigger = a.isTrigger || b.isTrigger;
                    // Solid contact needs a non-kinematic body; a character controller meets solids through its own Move.
                    if (!trigger && !(ra && !ra.isKinematic) && !(rb && !rb.isKinematic)) continue;
                    now[(a, b)] = trigger;
                }
            }
            foreach (var (pair, trigger) in now)
            {
                bool stay = s_Touching.ContainsKey(pair);
                var (a, b) = pair;
                if (trigger)
                {
                    string message = stay ? "OnTriggerStay" : "OnTriggerEnter";
                    Send(a, message, b);
                    Send(b, message, a);
                }
                else
                {
                    string message = stay ? "OnCollisionStay" : "OnCollisionEnter";
                    Send(a, message, Hit(a, b, velocities));
                    Send(b, message, Hit(b, a, velocities));
                }
            }
            foreach (var (pair, trigger) in s_Touching)
            {
                if (!trigger || now.ContainsKey(pair)) continue;
                var (a, b) = pair;
                if (a) Send(a, "OnTriggerExit", b ? b : null);
                if (b) Send(b, "OnTriggerExit", a ? a : null);
            }
            s_Touching.Clear();
            foreach (var (pair, trigger) in now) s_Touching[pair] = trigger;
        }

        // What self's side is told about touching other: the contact on other's bounds, the normal pushing self out of it.
        static Collision Hit(Collider self, Collider other, Dictionary<Rigidbody, Vector3> velocities)
        {
            Bounds a = self.bounds, b = other.bounds;
            Vector3 normal = Vector3.up;
            float best = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float up = b.max[i] - a.min[i], down = a.max[i] - b.min[i];
                if (up < best) { best = up; normal = Vector3.zero; normal[i] = 1f; }
                if (down < best) { best = down; normal = Vector3.zero; normal[i] = -1f; }
            }
            Vector3 Velocity(Collider c) => c.attachedRigidbody is { } r && r ? (velocities.TryGetValue(r, out var v) ? v : r.linearVelocity) : Vector3.zero;
            Vector3 relative = Velocity(self) - Velocity(other);
            Rigidbody body = self.attachedRigidbody;
            float mass = body ? body.mass : 1f;
            Vector3 impulse = normal * (Mathf.Abs(Vector3.Dot(relative, normal)) * mass);
            var contact = new ContactPoint(b.ClosestPoint(a.center), normal);
            return new Collision(other, relative, impulse, new[] { contact });
        }

        // Unity sends contact messages to every script on the collider's object and on its body's object, enabled or not.
        static void Send(Collider target, string message, object arg)
        {
            if (!target) return;
            var objects = new List<GameObject> { target.gameObject };
            Rigidbody body = target.attachedRigidbody;
            if (body && body.gameObject != target.gameObject) objects.Add(body.gameObject);
            Type argType = arg is Collision ? typeof(Collision) : typeof(Collider);
            foreach (var go in objects)
                foreach (var script in go.GetComponents<MonoBehaviour>())
                {
                    if (!script) continue;
                    var m = Find(script.GetType(), message, argType);
                    if (m != null) Engine.Invoke(script, m, arg, true);
                }
        }

        static MethodInfo Find(Type type, string name, Type arg)
        {
            lock (s_Messages)
            {
                if (s_Messages.TryGetValue((type, name, arg), out var found)) return found;
                for (var t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var ps = m.GetParameters();
                        if (m.Name == name && ps.Length == 1 && ps[0].ParameterType == arg) { found = m; break; }
                    }
                return s_Messages[(type, name, arg)] = found;
            }
        }
    }
}
