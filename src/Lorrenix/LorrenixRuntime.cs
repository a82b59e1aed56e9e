/*
 * Simulates and draws the sea, runs networked weather, and fills each voyage with treasure, enemy
 * ships and guards. LorrenixWater.Seconds is the shared clock. Weather blends, CPU wave heights
 * and the shader's _SeaTime all read it, so peers on the same synced tick compute matching values.
 * Wave roughness reads LorrenixWeather, and LorrenixWeather.Shelter gates both waves and wind by
 * session phase and z position. The server-side weather Update and LorrenixVoyageWorld.Update both
 * follow LorrenixSessionState: encounters spawn once per transition id and are removed while a
 * transition runs.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;
using PurrNet;
using System.Linq;
using System;
using System.Collections.Generic;

namespace Lorrenix
{
/// <summary>
/// Builds a flat 500 by 500 unit grid once in Start. Every frame it recentres the grid under the
/// ship and gives the shader the wave, weather and shelter inputs that Height also reads.
/// </summary>
public sealed class LorrenixWater : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this instance, so
    /// destroying an older water object does not unset a newer one.
    /// </summary>
    public static LorrenixWater Current { get; private set; }
    public LorrenixConfig config;
    public bool physicsTest;
    Mesh mesh;
    Vector3[] vertices; Material presentationMaterial;
    /// <summary>
    /// Uses tick count times tick length when a NetworkManager with a tick module exists, giving
    /// every peer the same clock; otherwise it falls back to local Unity time.
    /// </summary>
    public static double Seconds => NetworkManager.main && NetworkManager.main.tickModule is { } t ? t.syncedPreciseTick * t.tickDeltaDouble : Time.timeAsDouble;
    /// <summary>
    /// Each wave vector holds the wave vector in x and y, a time factor in z that is subtracted
    /// from the phase, and a height weight in w: 1 for WaveA and 0.35 for WaveB.
    /// </summary>
    public static readonly Vector4 WaveA = new(.12f, .08f, Mathf.Sqrt(1.4147983f), 1);
    public static readonly Vector4 WaveB = new(-.20f, .14f, Mathf.Sqrt(2.3949153f), .35f);
    /// <summary>
    /// Each wave's sideways excursion is 2.8 times its height, capped so that excursion times
    /// wave-vector length is at most .45 for A and .18 for B. Example, amplitude .18: A gives
    /// min(.504, .45/.1442≈3.12)=.504, and B gives min(.1764, .18/.2441≈.737)=.1764. The capped
    /// terms sum below 1, so the surface never folds.
    /// </summary>
    public static Vector2 HorizontalExcursion(float amplitude) => new(Mathf.Min(amplitude * 2.8f, .45f / new Vector2(WaveA.x, WaveA.y).magnitude), Mathf.Min(amplitude * WaveB.w * 2.8f, .18f / new Vector2(WaveB.x, WaveB.y).magnitude));
	/// <summary>
	/// Returns the height of a two-wave trochoidal surface at p. Each surface point sits sideways
	/// of its rest position, so the method first solves for the rest position whose shifted xz
	/// lands on p, then evaluates the height there.
	/// </summary>
	public static float Wave(Vector3 p, double seconds, float amplitude) {
		var anchor = new Vector2(p.x, p.z); var displaced = anchor; var excursion = HorizontalExcursion(amplitude); var dirA = new Vector2(WaveA.x, WaveA.y); var dirB = new Vector2(WaveB.x, WaveB.y); var unitA = dirA.normalized; var unitB = dirB.normalized; var time = (float)seconds;
		// Four Newton steps. objective is the gap between the shifted point and p. a, b, c, d form
		// the 2x2 Jacobian: identity minus, for each wave, unit direction times wave vector times
		// sine times excursion. The update applies its closed-form inverse. Given the .45 and .18
		// caps, the Jacobian departs from identity by at most .63, so det stays positive.
		for (int i = 0; i < 4; i++) { var phaseA = Vector2.Dot(displaced, dirA) - time * WaveA.z; var phaseB = Vector2.Dot(displaced, dirB) - time * WaveB.z; var sinA = Mathf.Sin(phaseA) * excursion.x; var sinB = Mathf.Sin(phaseB) * excursion.y; var objective = displaced + unitA * (Mathf.Cos(phaseA) * excursion.x) + unitB * (Mathf.Cos(phaseB) * excursion.y) - anchor; var a = 1 - unitA.x * dirA.x * sinA - unitB.x * dirB.x * sinB; var b = -unitA.x * dirA.y * sinA - unitB.x * dirB.y * sinB; var c = -unitA.y * dirA.x * sinA - unitB.y * dirB.x * sinB; var d = 1 - unitA.y * dirA.y * sinA - unitB.y * dirB.y * sinB; var det = a * d - b * c; displaced -= new Vector2(d * objective.x - b * objective.y, -c * objective.x + a * objective.y) / det; }
		// Evaluated at the solved rest point, each sine is weighted by w, which keeps the height
		// within ±1.35 times amplitude.
		return amplitude * (Mathf.Sin(Vector2.Dot(displaced, dirA) - time * WaveA.z) * WaveA.w + Mathf.Sin(Vector2.Dot(displaced, dirB) - time * WaveB.z) * WaveB.w); }
    /// <summary>
    /// Blends from calm to rough amplitude by the shelter factor, with rough scaled by the
    /// weather's waves value plus 1.5 times the hurricane weight. With no config it returns .18,
    /// and with no weather object the scale is 1. physicsTest replaces the positional factor with
    /// .65. In harbour phases Shelter is 0, so the result is the calm amplitude.
    /// </summary>
    public float Amplitude(Vector3 p)
    {
        if (!config) return 0.18f;
        var weather = LorrenixWeather.Current;
        var shelter = physicsTest ? 0.65f : LorrenixWeather.Shelter(p);
        var weatherWave = weather ? weather.State.waves + weather.HurricaneWeight(p) * 1.5f : 1f;
        return Mathf.Lerp(config.calmAmplitude, config.roughAmplitude * weatherWave, shelter);
    }
    public float Height(Vector3 p) => Wave(p, Seconds, Amplitude(p));
    void Awake() => Current = this;
	void Start()
	{
		// 501 by 501 vertices make 500 by 500 one-unit quads spanning -250 to 250 on x and z. That
		// is 251001 vertices, beyond 16-bit indices, hence the UInt32 format below. UVs are world
		// xz divided by 32.
		vertices = new Vector3[501 * 501]; var uvs = new Vector2[vertices.Length]; var indices = new int[500 * 500 * 6]; int k = 0;
		for (int z = 0; z <= 500; z++) for (int x = 0; x <= 500; x++) { int i = z * 501 + x; vertices[i] = new Vector3(x - 250f, 0, z - 250f); uvs[i] = new Vector2(vertices[i].x, vertices[i].z) / 32f; }
		// Two triangles per quad, (i, i+501, i+1) and (i+1, i+501, i+502), where i+501 is the
		// vertex one row further in z.
		for (int z = 0; z < 500; z++) for (int x = 0; x < 500; x++) { int i = z * 501 + x; indices[k++] = i; indices[k++] = i + 501; indices[k++] = i + 1; indices[k++] = i + 1; indices[k++] = i + 501; indices[k++] = i + 502; }
		// Every vertex has y 0, so the explicit 20-unit-tall bounds replace the flat extent that
		// Unity would otherwise use for culling.
		mesh = new Mesh { name = "Lorrenix GPU sampled ocean", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 }; mesh.vertices = vertices; mesh.triangles = indices; mesh.uv = uvs; mesh.bounds = new Bounds(Vector3.zero, new Vector3(500, 20, 500));
		// Renderer.material returns an instance owned by this renderer, which is why OnDestroy
		// destroys it along with the mesh.
		GetComponent<MeshFilter>().sharedMesh = mesh; presentationMaterial = GetComponent<MeshRenderer>().material;
	}
    void LateUpdate()
    {
        // Snaps the grid to multiples of 5 under the ship's xz. A ship at (12.3, -7.1) puts the
        // water at (10, -10). Whole-unit steps keep every vertex on integer world coordinates.
        // Without a ship the grid stays where it is.
        if (!mesh) return; var state = LorrenixSessionState.Current; if (state && state.ship) transform.position = new Vector3(Mathf.Floor(state.ship.transform.position.x / 5f) * 5f, 0, Mathf.Floor(state.ship.transform.position.z / 5f) * 5f);
        // Roughness is sampled once at the ship, or at the origin without one, and that single
        // value covers the whole grid.
        presentationMaterial.SetFloat("_SeaTime", (float)Seconds); presentationMaterial.SetFloat("_Roughness", Amplitude(state && state.ship ? state.ship.transform.position : Vector3.zero));
        presentationMaterial.SetVector("_WaveA", WaveA); presentationMaterial.SetVector("_WaveB", WaveB); presentationMaterial.SetVector("_ShelterBounds", LorrenixWeather.ShelterBounds);
        presentationMaterial.SetVector("_HurricaneArea", LorrenixWeather.HurricaneArea);
        presentationMaterial.SetFloat("_WeatherPresent", LorrenixWeather.Current ? 1 : 0);
        presentationMaterial.SetFloat("_CalmAmplitude", config ? config.calmAmplitude : .18f);
        presentationMaterial.SetFloat("_RoughAmplitude", config ? config.roughAmplitude : .65f);
        presentationMaterial.SetFloat("_WeatherWaves", LorrenixWeather.Current ? LorrenixWeather.Current.State.waves : 1);
        presentationMaterial.SetFloat("_PhysicsTest", physicsTest ? 1 : 0);
        // This phase test matches the one in LorrenixWeather.Shelter, so the shader and the CPU
        // height agree on when mission waves apply.
        presentationMaterial.SetFloat("_MissionActive", state && state.phase.value is not (LorrenixPhase.AtNassau or LorrenixPhase.Loading or LorrenixPhase.Returning) ? 1 : 0);
    }
    void OnDestroy() { if (Current == this) Current = null; if (mesh) Destroy(mesh); if (presentationMaterial) Destroy(presentationMaterial); }
}
/// <summary>
/// Blend interpolates every field linearly, sky colour included. PurrEquals compares all fields
/// exactly, with no tolerance.
/// </summary>
[Serializable] public struct LorrenixWeatherState : global::PurrNet.Packing.IPurrEquatable<LorrenixWeatherState> { public float waves, wind, rain, snow, mist, visibility, cold; public Color sky; public static LorrenixWeatherState Blend(LorrenixWeatherState a, LorrenixWeatherState b, float t) => new() { waves = Mathf.Lerp(a.waves, b.waves, t), wind = Mathf.Lerp(a.wind, b.wind, t), rain = Mathf.Lerp(a.rain, b.rain, t), snow = Mathf.Lerp(a.snow, b.snow, t), mist = Mathf.Lerp(a.mist, b.mist, t), visibility = Mathf.Lerp(a.visibility, b.visibility, t), cold = Mathf.Lerp(a.cold, b.cold, t), sky = Color.Lerp(a.sky, b.sky, t) }; public bool PurrEquals(LorrenixWeatherState other) => other.waves == waves && other.wind == wind && other.rain == rain && other.snow == snow && other.mist == mist && other.visibility == visibility && other.cold == cold && other.sky == sky; }
/// <summary>
/// The server writes from, to, started and kind as SyncVars. Every peer evaluates the current blend
/// itself from those values and the shared clock, so no per-frame weather values are sent.
/// </summary>
[PreserveAttribute]
public sealed class LorrenixWeather : NetworkBehaviour
{
    public static LorrenixWeather Current { get; private set; }
    public LorrenixWeatherProfile[] profiles;
    public float transitionSeconds = 12;
    public SyncVar<LorrenixWeatherState> from = new(); public SyncVar<LorrenixWeatherState> to = new(); public SyncVar<double> started = new(); public SyncVar<LorrenixWeatherKind> kind = new();
    /// <summary>
    /// priorPhase detects phase edges. nextChange is the clock time of the next random change.
    /// sequence counts changes since entering Sailing and feeds the seed.
    /// </summary>
    LorrenixPhase priorPhase; double nextChange; int sequence;
    public LorrenixWeatherState State => Evaluate(from.value, to.value, started.value, LorrenixWater.Seconds, transitionSeconds);
    /// <summary>
    /// Smoothstep blend: t is elapsed time over duration, clamped to 0..1, then mapped to t²(3−2t).
    /// With duration 12, 3 s gives t .25 → .156, and 6 s gives .5 → .5. The .01 floor stops a zero
    /// duration from dividing by zero and makes the change effectively instant.
    /// </summary>
    public static LorrenixWeatherState Evaluate(LorrenixWeatherState a, LorrenixWeatherState b, double start, double now, float duration) { var t = Mathf.Clamp01((float)(now - start) / Mathf.Max(.01f, duration)); t = t * t * (3 - 2 * t); return LorrenixWeatherState.Blend(a, b, t); }
    /// <summary>
    /// On the server both ends start at the first profile's state, so State stays steady until the
    /// first Change.
    /// </summary>
    void Awake() => Current = this; protected override void OnSpawned() { if (isServer && profiles is { Length: > 0 } && profiles[0]) { from.value = to.value = profiles[0].state; started.value = LorrenixWater.Seconds; } }
    /// <summary>
    /// The new blend starts from the currently evaluated State, so a change mid-transition carries
    /// on from the present weather. Returns false off the server, with no profiles, or when no
    /// profile has the target kind; the first match wins. Picking the current kind again restarts a
    /// blend toward the same state.
    /// </summary>
    public bool Change(LorrenixWeatherKind target) { if (!isServer || profiles == null) return false; var profile = Array.Find(profiles, p => p && p.kind == target); if (!profile) return false; from.value = State; to.value = profile.state; started.value = LorrenixWater.Seconds; kind.value = target; return true; }
    void Update()
    {
        // Runs only on a spawned server outside transitions. A phase change that happens during a
        // transition is therefore noticed after the transition ends.
        var state = LorrenixSessionState.Current; if (!isSpawned || !isServer || !state || state.IsTransitioning) return;
        // Only phase changes trigger this. Entering AtNassau forces clear weather, and entering
        // Sailing resets the sequence and waits 25 seconds before the first change.
        if (priorPhase != state.phase.value) { priorPhase = state.phase.value; if (priorPhase == LorrenixPhase.AtNassau) Change(LorrenixWeatherKind.Clear); if (priorPhase == LorrenixPhase.Sailing) { sequence = 0; nextChange = LorrenixWater.Seconds + 25; } }
        // The seed is the board seed (731 without a board) plus 157 per change: the first pick
        // uses the seed, the second seed+157. Picks depend only on seed and count.
        if (state.phase.value != LorrenixPhase.Sailing || LorrenixWater.Seconds < nextChange) return; var board = state.GetComponent<LorrenixMissionBoard>(); var random = new System.Random((board ? board.seed.value : 731) + sequence++ * 157);
        Change(new[] { LorrenixWeatherKind.Clear, LorrenixWeatherKind.Rain, LorrenixWeatherKind.Storm, LorrenixWeatherKind.Mist, LorrenixWeatherKind.Hurricane }[random.Next(5)]);
        // After the first change at 25 s, changes follow every 65 s while Sailing.
        nextChange = LorrenixWater.Seconds + 65;
    }
    /// <summary>
    /// x and y make shelter ramp from 0 at z=25 to 1 at z=80. z and w make it ramp back from 1 at
    /// z=730 to 0 at z=800.
    /// </summary>
    public static readonly Vector4 ShelterBounds = new(25, 55, 800, 70);
    /// <summary>
    /// Hurricane centre at xz (115, 430) with radius 65; w is not read here.
    /// </summary>
    public static readonly Vector4 HurricaneArea = new(115, 430, 65, 0);
    /// <summary>
    /// Zero with no session state or during AtNassau, Loading and Returning, which gives calm water
    /// and no wind in those phases.
    /// </summary>
    public static float Shelter(Vector3 point) => LorrenixSessionState.Current && LorrenixSessionState.Current.phase.value is not (LorrenixPhase.AtNassau or LorrenixPhase.Loading or LorrenixPhase.Returning) ? DockShelter(point) : 0;
    /// <summary>
    /// Product of two clamped ramps along z only: z=52.5 gives .5 × 1 = .5, and z=400 gives 1.
    /// </summary>
    public static float DockShelter(Vector3 point) => Mathf.Clamp01((point.z - ShelterBounds.x) / ShelterBounds.y) * Mathf.Clamp01((ShelterBounds.z - point.z) / ShelterBounds.w);
    /// <summary>
    /// Linear falloff from 1 at the centre to 0 at 65 units, times shelter. A point 32.5 units away
    /// with shelter 1 gives .5. It depends on position and phase only, not on the current weather
    /// kind.
    /// </summary>
    public float HurricaneWeight(Vector3 point)
    {
        var shelter = Shelter(point);
        if (shelter <= 0) return 0;
        return Mathf.Clamp01(1 - Vector2.Distance(new Vector2(point.x, point.z), new Vector2(HurricaneArea.x, HurricaneArea.y)) / HurricaneArea.z) * shelter;
    }
    public Vector3 WindAt(Vector3 point)
    {
        var shelter = Shelter(point);
        var hurricane = HurricaneWeight(point);
        var swirl = point - new Vector3(HurricaneArea.x, 0, HurricaneArea.y); swirl.y = 0;
        // Cross(up, r) turns the radial (x,0,z) into (z,0,−x), which is clockwise seen from above.
        // Within .1 units of the centre, where r can't be normalised, it falls back to +x.
        var tangent = swirl.sqrMagnitude > .01f ? Vector3.Cross(Vector3.up, swirl.normalized) : Vector3.right;
        // Base wind blows along (.65, 0, .35) normalised, scaled by weather wind and shelter, with
        // a ±20% sine gust on the clock. The hurricane swirl adds up to 10 units along the
        // tangent.
        return new Vector3(.65f, 0, .35f).normalized * State.wind * shelter * (1 + .2f * Mathf.Sin((float)LorrenixWater.Seconds * .7f)) + tangent * hurricane * 10;
    }
    protected override void OnDestroy() { if (Current == this) Current = null; base.OnDestroy(); }
}
/// <summary>
/// Server-side populator. It spawns content once per Sailing transition id, restocks missing
/// starter tools at Nassau once a second, and removes tracked enemies and guards whenever a
/// transition runs.
/// </summary>
[PreserveAttribute]
public sealed class LorrenixVoyageWorld : NetworkBehaviour
{
    public GameObject[] navigationPrefabs; public GameObject treasurePrefab; public GameObject enemyShipPrefab; public GameObject enemyActorPrefab; public LorrenixItemDefinition powderSupply, ballSupply;
    readonly List<LorrenixEnemyShip> enemies = new();
    readonly List<LorrenixEnemyActor> guards = new();
    /// <summary>
    /// Starts at -1 so the first Sailing transition id counts as new. It then holds the last
    /// populated id so each phase is populated once.
    /// </summary>
    int populatedTransition = -1;
    float nextStarterToolCheck;
    void Update()
    {
        // Only the tracked enemies and guards are removed here; treasure is not in these lists.
        var state = LorrenixSessionState.Current; if (isServer && isSpawned && state && state.IsTransitioning && enemies.Count + guards.Count > 0) ClearEncounters();
        if (isServer && isSpawned && state && state.phase.value == LorrenixPhase.Sailing && !state.IsTransitioning && populatedTransition != state.transitionId.value)
        {
            populatedTransition = state.transitionId.value;
            // Three treasures go to the first three detour points, 2 units up, each worth 15 to 30
            // because Random.Next excludes its upper bound. Values come from the board seed, or
            // the transition id without a board. Each treasure is moved into this object's scene
            // before Spawn.
            if (treasurePrefab) { var board = state.Board; var random = new System.Random(board ? board.seed.value : populatedTransition); for (int i = 0; i < 3; i++) { var p = LorrenixNavigationRules.Detours[i]; var t = Instantiate(treasurePrefab, new(p.x, 2, p.y), Quaternion.identity); SceneManager.MoveGameObjectToScene(t, gameObject.scene); t.GetComponent<LorrenixLoot>().value.value = random.Next(15, 31); networkManager.Spawn(t); t.GetComponent<LorrenixItem>().purchased.value = true; } }
            PopulateEncounters(state); return;
        }
        // Restocking at Nassau runs at most once per second of local time.
        if (!isServer || !isSpawned || !state || state.phase.value != LorrenixPhase.AtNassau || state.IsTransitioning || Time.time < nextStarterToolCheck) return;
        nextStarterToolCheck = Time.time + 1;
        if (navigationPrefabs == null) return;
        for (int index = 0; index < navigationPrefabs.Length; index++)
        {
            var prefab = navigationPrefabs[index]; var data = prefab ? prefab.GetComponent<LorrenixItem>() : null;
            // Respawns a starter prefab only when no live item in this scene shares its
            // definition. Spares sit .8 apart starting at x=10.5.
            if (data && data.definition && !LorrenixItem.Live.Any(item => item && item.gameObject.scene == gameObject.scene && item.definition == data.definition)) { var stock = Instantiate(prefab, new Vector3(10.5f + index * .8f, 1.05f, -1), Quaternion.identity); SceneManager.MoveGameObjectToScene(stock, gameObject.scene); networkManager.Spawn(stock); stock.GetComponent<LorrenixItem>().purchased.value = true; }
        }
    }
    void PopulateEncounters(LorrenixSessionState state)
    {
        if (!enemyShipPrefab || !enemyActorPrefab || !powderSupply || !ballSupply) return;
        // The XOR gives a different random sequence from the treasure's Random, even with the same
        // seed.
        var rng = new System.Random((state.Board ? state.Board.seed.value : populatedTransition) ^ 0x6FA9);
        // Only the first mission in the first period gets a single British ship. Otherwise there
        // are two ships with random factions.
        var baseline = state.Board && state.Board.selected.value == 0 && state.Run && state.Run.period.value == 0;
        for (int i = 0, count = baseline ? 1 : 2; i < count; i++)
        {
            // The first ship sits at (-145, 330) facing 40°, the second at (140, 600) facing -40°.
            // The faction is set before Spawn; a random faction is enum value 0 to 3.
            var ship = Instantiate(enemyShipPrefab, new(i == 0 ? -145 : 140, 0, i == 0 ? 330 : 600), Quaternion.Euler(0, i == 0 ? 40 : -40, 0)); SceneManager.MoveGameObjectToScene(ship, gameObject.scene); var enemy = ship.GetComponent<LorrenixEnemyShip>(); enemy.SetFaction(baseline ? LorrenixEnemyFaction.British : (LorrenixEnemyFaction)rng.Next(4)); networkManager.Spawn(ship); enemies.Add(enemy); var vessel = ship.GetComponent<LorrenixShip>();

            for (int crew = 0; crew < 3; crew++)
            {
                // Crew stand in ship space: two at ±0.8 across and 2 back, one centred 2.8
                // forward, all 0.9 up. SpawnVessel ties each one to the ship.
                var offset = crew switch { 0 => -0.8f, 1 => 0.8f, _ => 0 }; var actor = Actor(vessel.transform.TransformPoint(new Vector3(offset, .9f, crew == 2 ? 2.8f : -2)), vessel); enemy.crew.Add(actor);
            }
            // Ammunition and loot value come from the profile matching the ship's faction, falling
            // back to 3 units and 35.
            var profile = enemy.profiles?.FirstOrDefault(p => p && p.faction == enemy.faction.value); int ammunition = profile ? profile.ammunition : 3;
            enemy.merchandise.Add(SpawnSupply(powderSupply, vessel, new Vector3(-.7f, 1.3f, 0), ammunition));
            enemy.merchandise.Add(SpawnSupply(ballSupply, vessel, new Vector3(.7f, 1.3f, 0), ammunition));
            if (treasurePrefab) { var loot = Instantiate(treasurePrefab, vessel.transform.TransformPoint(new Vector3(0, 1.4f, 2)), vessel.transform.rotation); SceneManager.MoveGameObjectToScene(loot, gameObject.scene); loot.GetComponent<LorrenixLoot>().enemyMerchandise.value = true; loot.GetComponent<LorrenixLoot>().value.value = profile ? profile.merchandiseValue : 35; networkManager.Spawn(loot); loot.GetComponent<LorrenixItem>().purchased.value = true; enemy.merchandise.Add(loot.GetComponent<LorrenixItem>()); }
        }
        // Two shore guards per detour, 4 units either side on x, with no vessel.
        foreach (var d in LorrenixNavigationRules.Detours) for (int side = 0; side < 2; side++) guards.Add(Actor(new(d.x + (side == 0 ? -4 : 4), 2, d.y), null));
    }
    /// <summary>
    /// SpawnVessel is assigned before Spawn; a null ship marks a guard on land.
    /// </summary>
    LorrenixEnemyActor Actor(Vector3 position, LorrenixShip ship)
    {
        var actorObject = Instantiate(enemyActorPrefab, position, Quaternion.identity); SceneManager.MoveGameObjectToScene(actorObject, gameObject.scene); var actor = actorObject.GetComponent<LorrenixEnemyActor>(); actor.SpawnVessel = ship; networkManager.Spawn(actorObject); return actor;
    }
    /// <summary>
    /// Places the supply at a ship-local offset with the ship's rotation, then sets its units after
    /// Spawn.
    /// </summary>
    LorrenixItem SpawnSupply(LorrenixItemDefinition definition, LorrenixShip ship, Vector3 local, int units) { var world = ship.transform.TransformPoint(local); var stock = Instantiate(definition.prefab, world, ship.transform.rotation); SceneManager.MoveGameObjectToScene(stock, gameObject.scene); networkManager.Spawn(stock); var item = stock.GetComponent<LorrenixItem>(); item.purchased.value = true; item.units.value = units; return item; }
    /// <summary>
    /// Server only. It iterates over copies, skips destroyed or unspawned entries, and empties both
    /// lists either way.
    /// </summary>
    public void ClearEncounters()
    {
        if (!isServer) return;
        foreach (var enemy in enemies.ToArray()) if (enemy && enemy.isSpawned) enemy.Clear(); enemies.Clear();
        foreach (var guard in guards.ToArray()) if (guard && guard.isSpawned) guard.Despawn(); guards.Clear();
    }
}
}
