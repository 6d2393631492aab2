/*
 * Places blackjack tables for each scene and keeps players in step. PlaceForScene clears the
 * previous scene's tables, then either builds the fixed airport spots or, in "Level_" scenes,
 * polls for campfires. The authority finds a spot beside each new campfire, builds the table
 * through Create, records it in Layout and sends that layout out. Other clients request the layout
 * and rebuild it with ApplyLayout. Both sides check BlackjackTable.Registry by id, so a table that
 * already stands is not built twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using PeakBlackjack.Net;
using PeakBlackjack.Table;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakBlackjack.Placement;

/// <summary>
/// Platziert Blackjack-Tische: fester Aufbau am Flughafen, in Level-Szenen an
/// den Lagerfeuern. Die Authority stellt die Tische auf und verteilt den Aufbau,
/// die anderen Clients fragen ihn an und bauen ihn nach.
/// </summary>
public static class TablePlacer
{
    /// <summary>A placed table: ground point + rotation.</summary>
    public readonly struct Placement
    {
        /// <summary>
        /// Id is what both sides look up in BlackjackTable.Registry. Point and Rotation give the
        /// exact pose, so ApplyLayout rebuilds the table without raycasting.
        /// </summary>
        public readonly int Id;
        public readonly Vector3 Point;
        public readonly Quaternion Rotation;
        public Placement(int id, Vector3 point, Quaternion rotation)
        { Id = id; Point = point; Rotation = rotation; }
    }

    /// <summary>A fixed airport table: position + yaw.</summary>
    public readonly struct AirportSpot
    {
        /// <summary>
        /// This is only an approximate position: PlaceAirport snaps it to the ground before
        /// building. Yaw is in degrees about the vertical axis.
        /// </summary>
        public readonly float X;
        public readonly float Y;
        public readonly float Z;
        public readonly float Yaw;
        public AirportSpot(float x, float y, float z, float yaw)
        { X = x; Y = y; Z = z; Yaw = yaw; }
    }

    /// <summary>
    /// Holds every table built through Create, ad-hoc ones included, so ClearAll can destroy them
    /// on a scene change.
    /// </summary>
    static readonly List<BlackjackTable> Spawned = new();
    /// <summary>
    /// Holds the placements that are shared with clients. The authority appends in PlaceAtCampfire
    /// and a client appends in ApplyLayout, and only successfully built tables are added. Airport
    /// and ad-hoc tables never enter it.
    /// </summary>
    static readonly List<Placement> Layout = new();
    /// <summary>
    /// The scene the current tables belong to. Layout requests and replies for any other scene are
    /// dropped.
    /// </summary>
    static string _scene;
    /// <summary>
    /// Reset on every scene load. While it is false, each campfire pass on a client requests the
    /// layout again.
    /// </summary>
    static bool _gotLayout;  // client: Aufbau vom Master erhalten
    /// <summary>
    /// Ad-hoc ids count up from here. This stays below 100000, the lowest campfire id, and airport
    /// ids are array indices.
    /// </summary>
    static int _nextDevId = 10000;

    /// <summary>
    /// Each entry's id is its array index, so this single entry becomes table 0. SpotLine prints
    /// new entries in exactly this form.
    /// </summary>
    static readonly AirportSpot[] AirportLayout = new AirportSpot[]
    {
        new AirportSpot(-3f, 0.55f, 81.67f, 270f),
    };

    /// <summary>
    /// Tables themselves are put on Default by TableBuilder, so an existing table also counts as
    /// ground for these raycasts.
    /// </summary>
    static int GroundMask => LayerMask.GetMask("Terrain", "Map", "Default");
    /// <summary>
    /// Adding Character means a player standing in the clearance box blocks that spot.
    /// </summary>
    static int ClearanceMask => LayerMask.GetMask("Terrain", "Map", "Default", "Character");

    // ------------------------------------------------------------------ instantiieren

    public static IReadOnlyList<BlackjackTable> All => Spawned;

    /// <summary>Entfernt alle Tische der aktuellen Szene.</summary>
    public static void ClearAll()
    {
        foreach (var t in Spawned) if (t != null) UnityEngine.Object.Destroy(t.gameObject);
        Spawned.Clear();
        Layout.Clear();
        // Clearing the registry lets the next scene place ids that were used before.
        BlackjackTable.Registry.Clear();
    }

    // ------------------------------------------------------------------ placement

    /// <summary>
    /// Runs (as coroutine) after every scene load.
    /// </summary>
    public static IEnumerator PlaceForScene(string sceneName)
    {
        // Clearing first means every scene starts with no tables and an empty Layout, even when
        // placement is switched off for it.
        ClearAll();
        _scene = sceneName;
        _gotLayout = false;
        if (sceneName == "Airport")
        {
            if (Plugin.EnableAtAirport.Value) yield return PlaceAirport();
            yield break;
        }
        // Scenes without the "Level_" prefix get no tables, and the ordinal comparison ignores
        // culture rules.
        if (!sceneName.StartsWith("Level_", StringComparison.Ordinal)) yield break;
        if (Plugin.EnableAtCampfires.Value) yield return PlaceCampfires(sceneName);
    }

    // ------------------------------------------------------------------ airport: fester Aufbau

    static IEnumerator PlaceAirport()
    {
        yield return null;
        yield return null;
        int n = 0;
        foreach (var s in AirportLayout)
        {
            var p = SnapToGround(new Vector3(s.X, s.Y, s.Z));
            // Airport tables use the loop index as id and are built on every client directly,
            // never through Layout.
            Create(n, p, Quaternion.Euler(0f, s.Yaw, 0f), airport: true);
            n++;
        }
        BlackjackLog.Info($"[Placer] {n} Tisch(e) im Flughafen (fester Aufbau).");
    }

    /// <summary>Snaps a point onto the ground below it; keeps it if nothing is hit.</summary>
    static Vector3 SnapToGround(Vector3 pos)
    {
        // The ray starts 2 m above the point and runs 8 m, so it finds ground up to 6 m below. If
        // nothing is hit, the unsnapped point is used.
        if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down,
                out var hit, 8f, GroundMask, QueryTriggerInteraction.Ignore))
            return hit.point;
        return pos;
    }

    /// <summary>Formats a spot as a line for the airport layout.</summary>
    public static string SpotLine(Vector3 p, float yaw)
        => string.Format(CultureInfo.InvariantCulture, "new AirportSpot({0:F2}f, {1:F2}f, {2:F2}f, {3:F0}f),",
            p.x, p.y, p.z, Mathf.Repeat(yaw, 360f));

    // ------------------------------------------------------------------ campfires

    /// <summary>Seed from scene, room name and current ascent.</summary>
    static int SeedFor(string sceneName)
    {
        // Offline or on failure the room part is "solo", so every solo game of the same scene and
        // ascent gets the same seed.
        string room = "solo";
        try
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                room = PhotonNetwork.CurrentRoom.Name ?? "solo";
        }
        catch { }
        // For example, scene "Level_1" in room "R" at ascent 2 hashes "Level_1|R|2". A different
        // room or ascent changes every table's starting angle.
        return Fnv($"{sceneName}|{room}|{Ascents.currentAscent}");
    }

    /// <summary>
    /// Computes 32-bit FNV-1a over the UTF-16 chars, using the standard offset basis and prime.
    /// unchecked lets the multiply wrap instead of throwing, and equal text gives the same int on
    /// every client.
    /// </summary>
    static int Fnv(string text)
    {
        unchecked
        {
            // FNV-1a
            int h = (int)2166136261;
            foreach (char c in text) h = (h ^ c) * 16777619;
            return h;
        }
    }

    /// <summary>
    /// Rescans every two seconds for as long as this scene stays active, so campfires that become
    /// active later are still picked up.
    /// </summary>
    static IEnumerator PlaceCampfires(string sceneName)
    {
        BlackjackLog.Info($"[Placer] Beobachte Lagerfeuer in '{sceneName}' ...");
        // Each campfire is handled once on every client: one placement on the authority, or one
        // extra layout request on a client.
        var handled = new HashSet<Campfire>();
        int sceneSeed = SeedFor(sceneName);
        int placedTotal = 0;
        while (SceneManager.GetActiveScene().name == sceneName)
        {
            if (Character.localCharacter != null)
            {
                // Read once per pass, so a whole pass acts either as authority or as client.
                var authority = BlackjackNet.IsAuthority;
                bool somethingNew = false;
                foreach (var c in UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None))
                {
                    if (c == null || handled.Contains(c)) continue;
                    // Inactive campfires are not marked handled, so they get another chance in a
                    // later pass.
                    if (!c.gameObject.activeInHierarchy) continue;
                    if (c.gameObject.scene.name != sceneName) continue;
                    handled.Add(c);
                    somethingNew = true;
                    if (authority) placedTotal += PlaceAtCampfire(c, sceneSeed);
                    // Waits one frame per new campfire so the placement raycasts are spread over
                    // frames.
                    yield return null;
                }
                if (authority)
                {
                    // Resends the whole Layout, with actor 0, whenever the pass found a new
                    // campfire.
                    if (somethingNew) BlackjackNet.SendLayout(sceneName, Layout, 0);
                }
                else if (somethingNew || !_gotLayout)
                {
                    // A client keeps asking after each new campfire and until ApplyLayout accepts
                    // a reply for this scene.
                    BlackjackNet.RequestLayout(sceneName);
                }
            }
            yield return new WaitForSeconds(2f);
        }
        BlackjackLog.Info($"[Placer] '{sceneName}' verlassen - {placedTotal} Tische an {handled.Count} Lagerfeuern.");
    }

    /// <summary>
    /// Authority only: places one table next to a campfire. The id is derived from
    /// the campfire position.
    /// </summary>
    static int PlaceAtCampfire(Campfire campfire, int sceneSeed)
    {
        var cp = campfire.transform.position;
        // The position is rounded to half-metre steps, for example x 12.3 becomes 24.6 and then
        // 25. The scene seed is not mixed in, so the id depends on position alone.
        int seed = Fnv($"blackjack|{Mathf.RoundToInt(cp.x * 2f)}|{Mathf.RoundToInt(cp.y * 2f)}|{Mathf.RoundToInt(cp.z * 2f)}");
        // The mask keeps 0..1073741823, and modulo plus offset give 100000..900099999. For
        // example, a masked value of 1000000000 becomes 100000000, giving id 100100000.
        int id = (seed & 0x3FFFFFFF) % 900000000 + 100000;  // stable id
        // A campfire rescanned at the same place, or a second one in the same half-metre cell,
        // finds its id taken and places nothing.
        if (BlackjackTable.Registry.ContainsKey(id)) return 0;

        // XOR with the scene seed makes the starting direction change with room and ascent but
        // stay the same for the same inputs.
        System.Random rng = new System.Random(sceneSeed ^ seed);
        if (!TryFindSpotNear(cp, campfire.transform.forward, 4.2f,
                rng.Next(), out var point, out var rotation))
        {
            BlackjackLog.Info($"[Placer] Kein Platz fuer einen Tisch an Lagerfeuer '{campfire.name}' bei {Fmt(cp)}.");
            return 0;
        }

        var t = Create(id, point, rotation, airport: false);
        // Recording only tables that were built means clients never receive an entry the authority
        // failed to build.
        if (t != null) Layout.Add(new Placement(id, point, rotation));
        BlackjackLog.Info($"[Placer] Lagerfeuer '{campfire.name}' bei {Fmt(cp)}: {(t != null ? "Tisch bei " + Fmt(point) : "kein Tisch")}.");
        return t != null ? 1 : 0;
    }

    /// <summary>Searches flat, free ground around the center, facing the center.
    /// Falls back to the first ground hit if no spot is level and free.</summary>
    static bool TryFindSpotNear(Vector3 center, Vector3 forward, float distance, int seed,
        out Vector3 point, out Quaternion rotation)
    {
        point = default;
        rotation = Quaternion.identity;

        // Flattens forward onto the ground plane. If its horizontal part is shorter than 0.1,
        // world forward is used instead.
        Vector3 dir = new Vector3(forward.x, 0f, forward.z);
        if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
        dir.Normalize();
        // A starting angle from 0 to 359 is drawn from the seed and added to every step.
        int baseAngle = new System.Random(seed).Next(0, 360);

        // Lists 16 turns from the starting angle: the nearest ones first, then the far side, then
        // the 22/67/112/157 gaps between them.
        int[] steps = { 0, 45, -45, 90, -90, 135, -135, 180, 22, -22, 67, -67, 112, -112, 157, -157 };
        // Probes near the corners of a 1.7 by 0.9 m footprint, which lies inside the 1.9 by 1.1 m
        // body collider TableBuilder adds.
        Vector3[] corners =
        {
            new Vector3(0.85f, 0f, 0.45f), new Vector3(-0.85f, 0f, 0.45f),
            new Vector3(0.85f, 0f, -0.45f), new Vector3(-0.85f, 0f, -0.45f),
        };
        // Remembers the first hit that passed the slope and height tests, whether or not it is
        // level or clear.
        Vector3? fallback = null;
        Quaternion fallbackRot = Quaternion.identity;
        foreach (int step in steps)
        {
            var d = Quaternion.Euler(0f, baseAngle + step, 0f) * dir;
            // Every distance, from roughly 4.2 out to 6.6 m for a distance of 4.2, is tried in one
            // direction before turning to the next.
            for (float offset = distance; offset <= distance + 2.4f; offset += 0.8f)
            {
                var desired = center + d * offset;
                // The ray starts 3 m above the probe and runs 9 m, reaching 6 m below it.
                if (!Physics.Raycast(desired + Vector3.up * 3f, Vector3.down,
                        out var hit, 9f, GroundMask, QueryTriggerInteraction.Ignore)) continue;
                // A normal.y below 0.85 means a slope steeper than about 32 degrees.
                if (hit.normal.y < 0.85f) continue;  // zu steil
                if (Mathf.Abs(hit.point.y - center.y) > 2f) continue;  // andere Ebene

                var toCamp = center - hit.point;
                toCamp.y = 0f;
                // Facing is horizontal, toward the centre. A hit within 0.1 m of the centre falls
                // back to facing back along the probe direction.
                if (toCamp.sqrMagnitude < 0.01f) toCamp = -d;
                var rot = Quaternion.LookRotation(toCamp.normalized, Vector3.up);
                if (!fallback.HasValue)
                {
                    fallback = hit.point;
                    fallbackRot = rot;
                }

                // Ecken des Tisches muessen auf etwa gleicher Hoehe liegen
                bool level = true;
                // Each corner is rotated with the table and cast from 1.5 m above over 3 m. A
                // miss, or a height difference over 0.35 m, makes the spot not level.
                foreach (var corner in corners)
                {
                    if (!Physics.Raycast(hit.point + rot * corner + Vector3.up * 1.5f, Vector3.down,
                            out var cornerHit, 3f, GroundMask, QueryTriggerInteraction.Ignore)
                        || Mathf.Abs(cornerHit.point.y - hit.point.y) > 0.35f)
                    {
                        level = false;
                        break;
                    }
                }
                // The box is 2 m wide, 1.9 m tall and 1.2 m deep, and spans about 0.15 to 2.05 m
                // above the hit. Small bumps therefore pass, but walls and players fail the test.
                if (level && !Physics.CheckBox(hit.point + Vector3.up * 1.1f, new Vector3(1f, 0.95f, 0.6f),
                        rot, ClearanceMask, QueryTriggerInteraction.Ignore))
                {
                    point = hit.point;
                    rotation = rot;
                    return true;
                }
            }
        }
        // The fallback may be uneven or occupied. False comes back only when no probe found
        // acceptable ground at all.
        if (fallback.HasValue) { point = fallback.Value; rotation = fallbackRot; return true; }
        return false;
    }

    /// <summary>Host: sends the current layout to one actor.</summary>
    public static void SendLayoutTo(string sceneName, int actor)
    {
        // A request for a scene other than the one placed here gets no reply.
        if (sceneName != _scene) { BlackjackLog.Debug($"[Placer] Anfrage fuer '{sceneName}', hier laeuft '{_scene}' - ignoriert."); return; }
        BlackjackNet.SendLayout(_scene, Layout, actor);
    }

    /// <summary>
    /// Client: builds every table of a received layout that does not exist yet.
    /// </summary>
    public static void ApplyLayout(string sceneName, IReadOnlyList<Placement> layout)
    {
        if (layout == null) return;
        if (sceneName != _scene)
        {
            BlackjackLog.Debug($"[Placer] Aufbau fuer '{sceneName}' erhalten, hier laeuft '{_scene}' - verworfen.");
            return;
        }
        // Set even when every table already exists, which ends a client's repeated requests.
        _gotLayout = true;
        int added = 0;
        foreach (var p in layout)
        {
            // Tables already standing are skipped, so a repeated reply only adds what is missing.
            if (BlackjackTable.Registry.ContainsKey(p.Id)) continue;
            if (Create(p.Id, p.Point, p.Rotation, airport: false) != null)
            {
                Layout.Add(p);
                added++;
            }
        }
        if (added > 0)
            BlackjackLog.Info($"[Placer] Aufbau vom Master: {added} Tisch(e) dazu ({Layout.Count} insgesamt).");
    }

    // ------------------------------------------------------------------ building

    static BlackjackTable Create(int id, Vector3 point, Quaternion rotation, bool airport = false)
    {
        // A failed build, such as a missing prefab or prefab child, is logged and returns null, so
        // one bad table does not stop the placement coroutine.
        try
        {
            var table = TableBuilder.Build(id, point, rotation, airport);
            Spawned.Add(table);
            BlackjackLog.Debug($"[Placer] Tisch #{id} bei {Fmt(point)} yaw {rotation.eulerAngles.y:F0}");
            return table;
        }
        catch (Exception ex)
        {
            BlackjackLog.Error($"[Placer] Tisch #{id} konnte nicht gebaut werden: {ex}");
            return null;
        }
    }

    /// <summary>Test tool in-game: places a table at the given point, without
    /// adding it to the layout.</summary>
    public static BlackjackTable CreateAdHoc(Vector3 point, Quaternion rotation, bool airport)
        => Create(_nextDevId++, point, rotation, airport);

    /// <summary>
    /// Drops the table from Spawned so ClearAll will not touch it again, then destroys its
    /// GameObject.
    /// </summary>
    public static void Remove(BlackjackTable table)
    {
        if (table == null) return;
        Spawned.Remove(table);
        UnityEngine.Object.Destroy(table.gameObject);
    }

    /// <summary>
    /// Invariant culture keeps dots as decimal separators whatever the system locale.
    /// </summary>
    public static string Fmt(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "{0:F2},{1:F2},{2:F2}", v.x, v.y, v.z);
}
