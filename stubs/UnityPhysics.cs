// Stand-in for Unity's physics (UnityEngine): the world is axis-aligned BoxColliders on named layers, and
// Physics.Raycast returns the nearest face that a ray enters, as Unity does for box colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class LayerMask
    {
        private static readonly List<string> s_names = new List<string> { "Default" };

        // Layers are numbered as they are first named.
        public static int NameToLayer(string name)
        {
            // An unknown name becomes a new layer here; Unity's NameToLayer returns -1 for a layer
            // name that is not defined.
            int i = s_names.IndexOf(name);
            if (i < 0) { s_names.Add(name); i = s_names.Count - 1; }
            return i;
        }

        public static int GetMask(params string[] names) => names.Aggregate(0, (mask, n) => mask | 1 << NameToLayer(n));
    }

    public sealed class BoxCollider : Component
    {
        // Centre (from the object's position) and size, axis-aligned.
        public Vector3 center, size;

        internal Vector3 min => transform.position + center - size * 0.5f;
        internal Vector3 max => transform.position + center + size * 0.5f;

        internal bool Covers(float x, float z, float margin = 0f) =>
            x > min.x - margin && x < max.x + margin && z > min.z - margin && z < max.z + margin;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public static class Physics
    {
        internal static IEnumerable<BoxCollider> Boxes(int layerMask) =>
            GameObject.s_all.Where(g => g.activeInHierarchy && (layerMask & 1 << g.layer) != 0).SelectMany(g => g.m_components.OfType<BoxCollider>()).ToList();

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (BoxCollider box in Boxes(layerMask))
            {
                if (!Enter(origin, d, box.min, box.max, out float t, out Vector3 normal) || t > best) continue;
                best = t;
                found = true;
                hitInfo = new RaycastHit { point = origin + d * t, normal = normal, distance = t };
            }
            return found;
        }

        // Slab test: where the ray enters the box. A ray that starts inside the box does not hit it.
        private static bool Enter(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float enter, out Vector3 normal)
        {
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            enter = float.MinValue;
            float exit = float.MaxValue;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f)
                {
                    if (os[i] < mins[i] || os[i] > maxs[i]) { normal = default; return false; }
                    continue;
                }
                float t1 = (mins[i] - os[i]) / ds[i], t2 = (maxs[i] - os[i]) / ds[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                exit = Math.Min(exit, t2);
            }
            float[] n = new float[3];
            if (axis >= 0) n[axis] = ds[axis] > 0 ? -1f : 1f;
            normal = new Vector3(n[0], n[1], n[2]);
            return axis >= 0 && enter >= 0f && enter <= exit;
        }
    }
}
