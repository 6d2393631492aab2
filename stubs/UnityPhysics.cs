// Stand-in fuer die Unity-Engine (UnityEngine): Box-Collider, Strahl- und Box-Abfragen nach Ebenen
// und feste Ebenennamen - nur was PEAK BLACKJACK aufruft.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal IEnumerable<Vector3> WorldCorners() => Physics.Corners(p => transform.TransformPoint(center + p), size * 0.5f);
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class LayerMask
    {
        /// <summary>
        /// The layer names are a fixed table in this stub, while Unity reads them from the
        /// project's layer settings.
        /// </summary>
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "Terrain", "Water", "UI", "Map", "Character" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
    }

    public static class Physics
    {
        static IEnumerable<BoxCollider> Colliders(int layerMask) => Object.Live.OfType<BoxCollider>()
            .Where(b => Object.InScene(b) && (layerMask & 1 << b.gameObject.layer) != 0).ToArray();

        /// <summary>Strahl gegen gedrehte Box-Collider; der naechste Treffer mit Punkt und Flaechennormale.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            direction = direction.normalized;
            bool hit = false;
            // Only box colliders are tested and the trigger argument is ignored, unlike Unity,
            // which hits every collider type and filters triggers by that argument.
            foreach (var box in Colliders(layerMask))
            {
                var t = box.transform;
                var o = t.InverseTransformPoint(origin) - box.center;
                var d = t.InverseTransformPoint(origin + direction) - t.InverseTransformPoint(origin);
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int axis = -1;
                float side = 0f;
                for (int a = 0; a < 3 && enter <= exit; a++)
                {
                    float half = box.size[a] * 0.5f;
                    if (Math.Abs(d[a]) < 1e-8f)
                    {
                        if (Math.Abs(o[a]) > half) exit = float.NegativeInfinity;
                        continue;
                    }
                    float t1 = (-half - o[a]) / d[a], t2 = (half - o[a]) / d[a];
                    if (Math.Min(t1, t2) > enter) { enter = Math.Min(t1, t2); axis = a; side = t1 < t2 ? -1f : 1f; }
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (axis < 0 || enter < 0f || enter > exit || enter > maxDistance || (hit && enter >= hitInfo.distance)) continue;
                var local = new Vector3(axis == 0 ? side : 0f, axis == 1 ? side : 0f, axis == 2 ? side : 0f);
                hitInfo = new RaycastHit { point = origin + direction * enter, normal = (t.rotation * local).normalized, distance = enter, collider = box };
                hit = true;
            }
            return hit;
        }

        /// <summary>Ueberschneidet die Box einen Collider der Ebenen? Verglichen werden die umschliessenden Quader.</summary>
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var (min, max) = Bounds(Corners(p => center + orientation * p, halfExtents));
            foreach (var box in Colliders(layerMask))
            {
                var (bmin, bmax) = Bounds(box.WorldCorners());
                if (Enumerable.Range(0, 3).All(a => min[a] <= bmax[a] && bmin[a] <= max[a])) return true;
            }
            return false;
        }

        internal static IEnumerable<Vector3> Corners(Func<Vector3, Vector3> map, Vector3 half)
        {
            for (int i = 0; i < 8; i++)
                yield return map(new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z));
        }

        static (Vector3 min, Vector3 max) Bounds(IEnumerable<Vector3> points)
        {
            var list = points.ToList();
            return (new Vector3(list.Min(p => p.x), list.Min(p => p.y), list.Min(p => p.z)),
                new Vector3(list.Max(p => p.x), list.Max(p => p.y), list.Max(p => p.z)));
        }
    }
}
