// Stand-in for the Unity engine's physics queries (UnityEngine: Physics, RaycastHit, BoxCollider,
// QueryTriggerInteraction), which can't be had here. Rays hit axis-aligned boxes (the object's
// position plus center, of size) on active objects whose layer is in the mask.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1, 1, 1);
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var d = end - start;
            return Raycast(start, d, out _, d.magnitude, layerMask, queryTriggerInteraction);
        }

        /// <summary>The nearest box the ray enters within maxDistance; a box holding the origin is not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            bool found = false;
            float best = maxDistance;
            foreach (var box in Engine.Find<BoxCollider>(false))
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                var c = box.transform.position + box.center;
                var h = box.size * 0.5f;
                if (!Enter(origin, dir, c - h, c + h, out float t, out Vector3 n) || t > best) continue;
                best = t;
                found = true;
                hitInfo = new RaycastHit { point = origin + dir * t, normal = n, distance = t, collider = box };
            }
            return found;
        }

        /// <summary>Slab test: the distance at which the ray enters the box and the face's outward normal.</summary>
        static bool Enter(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tEnter, out Vector3 normal)
        {
            tEnter = float.NegativeInfinity;
            normal = default;
            float tExit = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            for (int a = 0; a < 3; a++)
            {
                if (Math.Abs(ds[a]) < 1e-9f)
                {
                    if (os[a] < mins[a] || os[a] > maxs[a]) return false;
                    continue;
                }
                float t1 = (mins[a] - os[a]) / ds[a], t2 = (maxs[a] - os[a]) / ds[a];
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    normal = new Vector3(a == 0 ? sign : 0, a == 1 ? sign : 0, a == 2 ? sign : 0);
                }
                tExit = Math.Min(tExit, t2);
            }
            return tEnter >= 0f && tEnter <= tExit;
        }
    }
}
