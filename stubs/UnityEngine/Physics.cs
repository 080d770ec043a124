// Stand-in for the Unity engine (UnityEngine): Rigidbody, colliders, renderers, Camera, Physics.Raycast.
// Physics is plain: each fixed step a non-kinematic, awake Rigidbody moves by its velocity (damped by drag,
// masked by constraints); no gravity and no collisions. Raycasts hit BoxColliders and TerrainColliders.
using System;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
    }

    public class Rigidbody : Component
    {
        private const float SleepEnergy = 0.005f, SleepDelay = 0.4f;
        internal Vector3 v, av;
        internal bool sleeping;
        internal float stillTime;

        public Vector3 velocity { get => v; set { v = value; if (value != Vector3.zero) WakeUp(); } }
        public Vector3 angularVelocity { get => av; set { av = value; if (value != Vector3.zero) WakeUp(); } }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public RigidbodyConstraints constraints { get; set; }

        public bool IsSleeping() => sleeping;
        public void Sleep() { sleeping = true; stillTime = 0f; v = av = Vector3.zero; }
        public void WakeUp() { sleeping = false; stillTime = 0f; }
        public void MovePosition(Vector3 p) { transform.position = p; WakeUp(); }
        public void MoveRotation(Quaternion r) { transform.rotation = r; WakeUp(); }

        internal void Simulate(float dt)
        {
            if (isKinematic || sleeping) return;
            v *= Math.Max(0f, 1f - drag * dt);
            av *= Math.Max(0f, 1f - angularDrag * dt);
            var c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) av.x = 0;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) av.y = 0;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) av.z = 0;
            var t = transform;
            t.position += v * dt;
            float w = av.magnitude;
            if (w > 0f) t.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, av) * t.rotation;
            if (0.5f * (v.sqrMagnitude + av.sqrMagnitude) < SleepEnergy)
            {
                stillTime += dt;
                if (stillTime >= SleepDelay) Sleep();
            }
            else stillTime = 0f;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        internal virtual bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit) { hit = default; return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var t = transform;
            Vector3 o = t.InverseTransformPoint(origin), d = t.InverseTransformPoint(origin + dir) - o;
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float lo = i == 0 ? min.x : i == 1 ? min.y : min.z, hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                if (Math.Abs(di) < 1e-12f) { if (oi < lo || oi > hi) return false; continue; }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di, s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmin < 0f || tmin > maxDistance || axis < 0) return false;
            var n = new Vector3(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0);
            hit = new RaycastHit { point = origin + dir * tmin, distance = tmin, normal = (t.rotation * n).normalized, collider = this };
            return true;
        }
    }

    /// <summary>A horizontal plane at the transform's height; when size.x/size.z are positive it spans
    /// [position.x, position.x + size.x] x [position.z, position.z + size.z] like a terrain, else it is unbounded.</summary>
    public class TerrainCollider : Collider
    {
        public Vector3 size { get; set; }

        internal override bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var p = transform.position;
            if (Math.Abs(dir.y) < 1e-12f) return false;
            float t = (p.y - origin.y) / dir.y;
            if (t < 0f || t > maxDistance) return false;
            var point = origin + dir * t;
            if (size.x > 0f && (point.x < p.x || point.x > p.x + size.x)) return false;
            if (size.z > 0f && (point.z < p.z || point.z > p.z + size.z)) return false;
            hit = new RaycastHit { point = point, distance = t, normal = Vector3.up, collider = this };
            return true;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    /// <summary>Camera.main: the first enabled Camera on an active object tagged "MainCamera".
    /// ScreenToWorldPoint maps like a perspective camera (fieldOfView, rect) on a Screen of 1920x1080:
    /// the screen point's z is the distance in front of the camera, so z = 0 gives the camera position.</summary>
    public class Camera : Behaviour
    {
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public float fieldOfView { get; set; } = 60f;

        public static Camera main
        {
            get
            {
                foreach (var g in Engine.objects)
                {
                    if (g.destroyed || g.tag != "MainCamera" || !g.activeInHierarchy) continue;
                    foreach (var c in g.components) if (c is Camera cam && !c.destroyed && cam.enabled) return cam;
                }
                return null;
            }
        }

        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            float pw = Screen.width * rect.width, ph = Screen.height * rect.height;
            float nx = pw > 0 ? (p.x - Screen.width * rect.x) / pw * 2f - 1f : 0f;
            float ny = ph > 0 ? (p.y - Screen.height * rect.y) / ph * 2f - 1f : 0f;
            float halfH = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * p.z, halfW = ph > 0 ? halfH * pw / ph : halfH;
            var t = transform;
            return t.position + t.forward * p.z + t.right * (nx * halfW) + t.up * (ny * halfH);
        }

        /// <summary>The ray from the camera through the screen point.</summary>
        public Ray ScreenPointToRay(Vector3 p) =>
            new Ray(transform.position, ScreenToWorldPoint(new Vector3(p.x, p.y, 1f)) - transform.position);
    }

    public struct Ray
    {
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public class Collision
    {
        public Rigidbody rigidbody { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// This is always the collider's own transform, unlike Unity, which gives the transform of
        /// the attached Rigidbody when the collider has one.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) =>
            Raycast(origin, direction, out hitInfo, Mathf.Infinity);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo) =>
            Raycast(ray.origin, ray.direction, out hitInfo, Mathf.Infinity);

        /// <summary>
        /// Every enabled collider on an active object is tested whatever its layer, unlike Unity,
        /// whose overloads without a layer mask skip the Ignore Raycast layer.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            bool found = false;
            foreach (var g in Engine.objects)
            {
                if (g.destroyed || !g.activeInHierarchy) continue;
                foreach (var c in g.components)
                {
                    if (!(c is Collider col) || c.destroyed || !col.enabled) continue;
                    if (col.Raycast(origin, dir, maxDistance, out var h) && (!found || h.distance < hitInfo.distance)) { hitInfo = h; found = true; }
                }
            }
            return found;
        }

        internal static void Simulate(float dt)
        {
            foreach (var g in Engine.objects.ToArray())
            {
                if (g.destroyed || !g.activeInHierarchy) continue;
                foreach (var c in g.components) if (c is Rigidbody rb && !c.destroyed) rb.Simulate(dt);
            }
        }
    }
}
