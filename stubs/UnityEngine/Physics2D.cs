// Stand-in for UnityEngine's 2D physics: colliders, Rigidbody2D, joints, queries over the enabled colliders with real geometry, and contact messages each fixed step.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum ForceMode2D { Force, Impulse }
    public enum CapsuleDirection2D { Vertical, Horizontal }
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode2D { Discrete, Continuous }
    public enum RigidbodySleepMode2D { NeverSleep, StartAwake, StartAsleep }
    [Flags]
    public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezeRotation = 4, FreezePosition = 3, FreezeAll = 7 }

    public class PhysicsMaterial2D : Object
    {
        public float friction { get; set; } = 0.4f;
        public float bounciness { get; set; }
    }

    public struct ContactFilter2D
    {
        public bool useTriggers, useLayerMask, useDepth, useOutsideDepth, useNormalAngle, useOutsideNormalAngle;
        public LayerMask layerMask;
        public float minDepth, maxDepth, minNormalAngle, maxNormalAngle;
        public bool isFiltering => !useTriggers || useLayerMask || useDepth || useNormalAngle;
        public static ContactFilter2D noFilter => new ContactFilter2D().NoFilter();
        public ContactFilter2D NoFilter()
        {
            useTriggers = true; useLayerMask = false; useDepth = false; useNormalAngle = false; useOutsideDepth = false; useOutsideNormalAngle = false;
            layerMask = -1; minDepth = float.NegativeInfinity; maxDepth = float.PositiveInfinity;
            return this;
        }
        public void SetLayerMask(LayerMask mask) { layerMask = mask; useLayerMask = true; }
        public void ClearLayerMask() => useLayerMask = false;
        public void SetDepth(float minDepth, float maxDepth) { this.minDepth = minDepth; this.maxDepth = maxDepth; useDepth = true; }
        public bool IsFilteringTrigger(Collider2D collider) => !useTriggers && collider.isTrigger;
        public bool IsFilteringLayerMask(GameObject obj) => useLayerMask && (layerMask & (1 << obj.layer)) == 0;
        public bool IsFilteringDepth(GameObject obj)
        {
            if (!useDepth) return false;
            float z = obj.transform.position.z;
            bool inside = z >= Math.Min(minDepth, maxDepth) && z <= Math.Max(minDepth, maxDepth);
            return useOutsideDepth ? inside : !inside;
        }
        /// <summary>
        /// The normal angle settings (useNormalAngle, the min and max angles and
        /// useOutsideNormalAngle) take no part in this test, so a query here never drops a hit by
        /// its normal. Unity filters hits by those settings.
        /// </summary>
        internal bool Accepts(Collider2D c) => !IsFilteringTrigger(c) && !IsFilteringLayerMask(c.gameObject) && !IsFilteringDepth(c.gameObject);
        internal static ContactFilter2D FromMask(int layerMask, float minDepth = float.NegativeInfinity, float maxDepth = float.PositiveInfinity) => new()
        {
            useTriggers = Physics2D.queriesHitTriggers, useLayerMask = true, layerMask = layerMask,
            useDepth = !float.IsNegativeInfinity(minDepth) || !float.IsPositiveInfinity(maxDepth), minDepth = minDepth, maxDepth = maxDepth,
        };
    }

    public struct RaycastHit2D
    {
        public Vector2 centroid { get; set; }
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
        public float fraction { get; set; }
        public Collider2D collider { get; internal set; }
        public Rigidbody2D rigidbody => collider ? collider.attachedRigidbody : null;
        public Transform transform => collider ? collider.transform : null;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public struct ContactPoint2D
    {
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public float separation { get; internal set; }
        public Collider2D collider { get; internal set; }
        public Collider2D otherCollider { get; internal set; }
        public Rigidbody2D rigidbody => collider ? collider.attachedRigidbody : null;
        public Rigidbody2D otherRigidbody => otherCollider ? otherCollider.attachedRigidbody : null;
        public Vector2 relativeVelocity { get; internal set; }
    }

    public class Collision2D
    {
        internal ContactPoint2D[] m_Contacts = Array.Empty<ContactPoint2D>();
        public Collider2D collider { get; internal set; }
        public Collider2D otherCollider { get; internal set; }
        public Rigidbody2D rigidbody => collider ? collider.attachedRigidbody : null;
        public Rigidbody2D otherRigidbody => otherCollider ? otherCollider.attachedRigidbody : null;
        public GameObject gameObject => collider ? collider.gameObject : null;
        public Transform transform => collider ? collider.transform : null;
        public Vector2 relativeVelocity { get; internal set; }
        /// <summary>
        /// Always true in this stub. In Unity this reports whether the contact is enabled, which an
        /// effector can switch off.
        /// </summary>
        public bool enabled => true;
        public int contactCount => m_Contacts.Length;
        public ContactPoint2D[] contacts => (ContactPoint2D[])m_Contacts.Clone();
        public ContactPoint2D GetContact(int index) => m_Contacts[index];
        public int GetContacts(ContactPoint2D[] contacts) { int n = Math.Min(contacts.Length, m_Contacts.Length); Array.Copy(m_Contacts, contacts, n); return n; }
    }

    // ---- Colliders ----
    public class Collider2D : Behaviour
    {
        internal static readonly List<Collider2D> s_All = new();
        public Collider2D() => s_All.Add(this);
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }
        public float density { get; set; } = 1f;
        public bool usedByEffector { get; set; }
        public bool usedByComposite { get; set; }
        /// <summary>
        /// When the collider has no material, this falls straight back to 0.4 friction (and 0
        /// bounciness below). Unity first tries the attached Rigidbody2D's sharedMaterial, which
        /// this stub never reads.
        /// </summary>
        public float friction => sharedMaterial ? sharedMaterial.friction : 0.4f;
        public float bounciness => sharedMaterial ? sharedMaterial.bounciness : 0f;
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>(true);
        public Bounds bounds => Physics2D.ShapeOf(this).Bounds(transform.position.z);
        internal virtual Physics2D.Shape LocalShape() => new();
        public bool OverlapPoint(Vector2 point) => Physics2D.ShapeOf(this).Contains(point);
        public Vector2 ClosestPoint(Vector2 position) => Physics2D.ShapeOf(this).Closest(position);
        /// <summary>
        /// This tests the current world shapes on every call. Unity answers from the contacts found
        /// in the last simulation step, so the two differ for objects moved since that step and for
        /// pairs that get no contact, such as two colliders without bodies.
        /// </summary>
        public bool IsTouching(Collider2D collider) => Physics2D.Overlaps(Physics2D.ShapeOf(this), Physics2D.ShapeOf(collider));
        public bool IsTouchingLayers(int layerMask = -1) => Physics2D.All.Any(c => c != this && (layerMask & (1 << c.gameObject.layer)) != 0 && IsTouching(c));
        public int OverlapCollider(ContactFilter2D contactFilter, Collider2D[] results) => Physics2D.OverlapCollider(this, contactFilter, results);
        public int OverlapCollider(ContactFilter2D contactFilter, List<Collider2D> results) => Physics2D.OverlapCollider(this, contactFilter, results);
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public float edgeRadius { get; set; }
        public bool autoTiling { get; set; }
        internal override Physics2D.Shape LocalShape()
        {
            Vector2 h = size / 2f, o = offset;
            return Physics2D.Shape.Polygon(new[] { o + new Vector2(-h.x, -h.y), o + new Vector2(h.x, -h.y), o + new Vector2(h.x, h.y), o + new Vector2(-h.x, h.y) }, edgeRadius);
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        internal override Physics2D.Shape LocalShape() => Physics2D.Shape.Capsule(offset, offset, radius);
    }

    public class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new(0.5f, 1f);
        public CapsuleDirection2D direction { get; set; }
        internal override Physics2D.Shape LocalShape()
        {
            bool v = direction == CapsuleDirection2D.Vertical;
            float r = (v ? size.x : size.y) / 2f, half = Math.Max(0, (v ? size.y : size.x) / 2f - r);
            var d = v ? new Vector2(0, half) : new Vector2(half, 0);
            return Physics2D.Shape.Capsule(offset - d, offset + d, r);
        }
    }

    public class PolygonCollider2D : Collider2D
    {
        [SerializeField] List<Vector2[]> m_Paths = new() { new[] { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f) } };
        public Vector2[] points { get => (Vector2[])m_Paths[0].Clone(); set => SetPath(0, value); }
        public int pathCount { get => m_Paths.Count; set { while (m_Paths.Count < value) m_Paths.Add(Array.Empty<Vector2>()); if (m_Paths.Count > value) m_Paths.RemoveRange(value, m_Paths.Count - value); } }
        public Vector2[] GetPath(int index) => (Vector2[])m_Paths[index].Clone();
        public int GetPath(int index, List<Vector2> points) { points.Clear(); points.AddRange(m_Paths[index]); return points.Count; }
        public void SetPath(int index, Vector2[] points) { if (index >= pathCount) pathCount = index + 1; m_Paths[index] = (Vector2[])points.Clone(); }
        public void SetPath(int index, List<Vector2> points) => SetPath(index, points.ToArray());
        public int GetTotalPointCount() => m_Paths.Sum(p => p.Length);
        internal override Physics2D.Shape LocalShape() => Physics2D.Shape.Polygons(m_Paths.Select(p => p.Select(x => x + offset).ToArray()), 0);
    }

    public class EdgeCollider2D : Collider2D
    {
        [SerializeField] Vector2[] m_Points = { new(-0.5f, 0), new(0.5f, 0) };
        public float edgeRadius { get; set; }
        public Vector2[] points { get => (Vector2[])m_Points.Clone(); set => m_Points = (Vector2[])value.Clone(); }
        public int pointCount => m_Points.Length;
        public int edgeCount => Math.Max(0, m_Points.Length - 1);
        public bool SetPoints(List<Vector2> points) { m_Points = points.ToArray(); return true; }
        public int GetPoints(List<Vector2> points) { points.Clear(); points.AddRange(m_Points); return m_Points.Length; }
        internal override Physics2D.Shape LocalShape() => Physics2D.Shape.Polyline(m_Points.Select(x => x + offset).ToArray(), edgeRadius);
    }

    public class CompositeCollider2D : Collider2D
    {
        public enum GeometryType { Outlines, Polygons }
        public enum GenerationType { Synchronous, Manual }
        public GeometryType geometryType { get; set; }
        /// <summary>
        /// Neither geometryType nor generationType changes anything, and GenerateGeometry does
        /// nothing. Paths rebuilds the shape from the child colliders on every access and always as
        /// filled polygons. Unity regenerates only on request in Manual mode and builds edges for
        /// Outlines.
        /// </summary>
        public GenerationType generationType { get; set; }
        public float edgeRadius { get; set; }
        List<Vector2[]> Paths()
        {
            var paths = new List<Vector2[]>();
            foreach (var c in GetComponentsInChildren<Collider2D>())
            {
                if (c == this || !c.usedByComposite || !c.isActiveAndEnabled) continue;
                var s = Physics2D.ShapeOf(c);
                paths.AddRange(s.Solids.Select(p => p.Select(w => (Vector2)transform.InverseTransformPoint(w) - offset).ToArray()));
            }
            return paths;
        }
        public int pathCount => Paths().Count;
        public int pointCount => Paths().Sum(p => p.Length);
        public int GetPathPointCount(int index) => Paths()[index].Length;
        public int GetPath(int index, Vector2[] points) { var p = Paths()[index]; Array.Copy(p, points, Math.Min(p.Length, points.Length)); return p.Length; }
        public int GetPath(int index, List<Vector2> points) { points.Clear(); points.AddRange(Paths()[index]); return points.Count; }
        public void GenerateGeometry() { }
        internal override Physics2D.Shape LocalShape() => Physics2D.Shape.Polygons(Paths().Select(p => p.Select(x => x + offset).ToArray()), edgeRadius);
    }

    // ---- Bodies and joints ----
    public class Rigidbody2D : Component
    {
        internal static readonly List<Rigidbody2D> s_All = new();
        public Rigidbody2D() => s_All.Add(this);
        internal Vector2? m_MoveTo;
        internal float? m_RotateTo;
        public RigidbodyType2D bodyType { get; set; }
        public bool isKinematic { get => bodyType == RigidbodyType2D.Kinematic; set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; }
        public bool simulated { get; set; } = true;
        public Vector2 linearVelocity { get; set; }
        public Vector2 velocity { get => linearVelocity; set => linearVelocity = value; }
        public float linearVelocityX { get => linearVelocity.x; set => linearVelocity = new Vector2(value, linearVelocity.y); }
        public float linearVelocityY { get => linearVelocity.y; set => linearVelocity = new Vector2(linearVelocity.x, value); }
        public float angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool useAutoMass { get; set; }
        public float linearDamping { get; set; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDamping { get; set; } = 0.05f;
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public float gravityScale { get; set; } = 1f;
        public RigidbodyConstraints2D constraints { get; set; }
        public bool freezeRotation { get => (constraints & RigidbodyConstraints2D.FreezeRotation) != 0; set => constraints = value ? constraints | RigidbodyConstraints2D.FreezeRotation : constraints & ~RigidbodyConstraints2D.FreezeRotation; }
        public RigidbodyInterpolation2D interpolation { get; set; }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        /// <summary>
        /// StartAsleep has no effect, since m_Sleeping starts false and every body begins awake. In
        /// Unity that mode makes the body start asleep.
        /// </summary>
        public RigidbodySleepMode2D sleepMode { get; set; } = RigidbodySleepMode2D.StartAwake;
        public bool useFullKinematicContacts { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }
        public Vector2 centerOfMass { get; set; }
        public Vector2 worldCenterOfMass => position + centerOfMass;
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
        public float rotation { get => transform.eulerAngles.z; set { var e = transform.eulerAngles; transform.eulerAngles = new Vector3(e.x, e.y, value); } }
        public Vector2 totalForce { get; set; }
        public float totalTorque { get; set; }
        bool m_Sleeping;

        public void MovePosition(Vector2 position) => m_MoveTo = position;
        public void MoveRotation(float angle) => m_RotateTo = angle;
        public void MoveRotation(Quaternion rotation) => m_RotateTo = rotation.eulerAngles.z;
        public void AddForce(Vector2 force) => AddForce(force, ForceMode2D.Force);
        public void AddForce(Vector2 force, ForceMode2D mode)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Impulse) linearVelocity += force / Math.Max(mass, 1e-4f);
            else totalForce += force;
            m_Sleeping = false;
        }
        /// <summary>
        /// The position is ignored, so no torque results. Unity adds torque when the point is away
        /// from the center of mass.
        /// </summary>
        public void AddForceAtPosition(Vector2 force, Vector2 position, ForceMode2D mode = ForceMode2D.Force) => AddForce(force, mode);
        public void AddRelativeForce(Vector2 relativeForce, ForceMode2D mode = ForceMode2D.Force) => AddForce(transform.TransformDirection(relativeForce), mode);
        /// <summary>
        /// Torque here, both as an impulse below and as a force in Step, is divided by mass. Unity
        /// divides by the body's rotational inertia.
        /// </summary>
        public void AddTorque(float torque, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Impulse) angularVelocity += torque / Math.Max(mass, 1e-4f) * Mathf.Rad2Deg; else totalTorque += torque;
        }
        public void Sleep() { m_Sleeping = true; linearVelocity = Vector2.zero; angularVelocity = 0; }
        public void WakeUp() => m_Sleeping = false;
        public bool IsSleeping() => m_Sleeping;
        public bool IsAwake() => !m_Sleeping;
        public Vector2 GetPoint(Vector2 point) => transform.InverseTransformPoint(point);
        public Vector2 GetRelativePoint(Vector2 relativePoint) => transform.TransformPoint(relativePoint);

        /// <summary>
        /// collisionDetectionMode and interpolation play no part here, and a body sleeps only when
        /// Sleep is called. Unity also puts bodies to sleep on its own once they come to rest.
        /// </summary>
        internal void Step(float dt)
        {
            if (!simulated || bodyType == RigidbodyType2D.Static) return;
            if (bodyType == RigidbodyType2D.Dynamic && !m_Sleeping)
            {
                var v = linearVelocity + (Physics2D.gravity * gravityScale + totalForce / Math.Max(mass, 1e-4f)) * dt;
                v *= 1f / (1f + dt * linearDamping);
                if ((constraints & RigidbodyConstraints2D.FreezePositionX) != 0) v.x = 0;
                if ((constraints & RigidbodyConstraints2D.FreezePositionY) != 0) v.y = 0;
                linearVelocity = v;
                angularVelocity = (angularVelocity + totalTorque / Math.Max(mass, 1e-4f) * Mathf.Rad2Deg * dt) / (1f + dt * angularDamping);
                if (freezeRotation) angularVelocity = 0;
            }
            totalForce = Vector2.zero; totalTorque = 0;
            if (m_MoveTo.HasValue) { position = m_MoveTo.Value; m_MoveTo = null; }
            else if (!m_Sleeping && linearVelocity != Vector2.zero) position += linearVelocity * dt;
            if (m_RotateTo.HasValue) { rotation = m_RotateTo.Value; m_RotateTo = null; }
            else if (!m_Sleeping && angularVelocity != 0) rotation += angularVelocity * dt;
        }
    }

    /// <summary>
    /// breakForce, breakTorque and enableCollision are never read, so no joint breaks.
    /// UpdateContacts still makes contacts between the two joined bodies, which Unity skips unless
    /// enableCollision is true. A joint type that does not override Solve does nothing at all.
    /// </summary>
    public class Joint2D : Behaviour
    {
        internal static readonly List<Joint2D> s_All = new();
        public Joint2D() => s_All.Add(this);
        public Rigidbody2D connectedBody { get; set; }
        public bool enableCollision { get; set; }
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public Rigidbody2D attachedRigidbody => GetComponent<Rigidbody2D>();
        internal virtual void Solve() { }
    }

    public class AnchoredJoint2D : Joint2D
    {
        public Vector2 anchor { get; set; }
        public Vector2 connectedAnchor { get; set; }
        /// <summary>
        /// Never read, so connectedAnchor stays as set. Unity fills it in from the anchor's world
        /// position while this is true.
        /// </summary>
        public bool autoConfigureConnectedAnchor { get; set; } = true;
    }

    public class DistanceJoint2D : AnchoredJoint2D
    {
        public float distance { get; set; } = 1f;
        public bool autoConfigureDistance { get; set; } = true;
        public bool maxDistanceOnly { get; set; }
        bool m_Configured;
        internal override void Solve()
        {
            var rb = attachedRigidbody;
            if (!rb || !rb.simulated || rb.bodyType != RigidbodyType2D.Dynamic) return;
            Vector2 other = connectedBody ? (Vector2)connectedBody.transform.TransformPoint(connectedAnchor) : connectedAnchor;
            Vector2 self = rb.transform.TransformPoint(anchor);
            var d = self - other;
            float len = d.magnitude;
            if (autoConfigureDistance && !m_Configured) { distance = len; m_Configured = true; }
            if (len < 1e-6f || (maxDistanceOnly && len <= distance)) return;
            var n = d / len;
            // The attached body is moved straight to the allowed distance, and the velocity along
            // the joint is removed; the connectedBody is never moved. Unity solves the joint
            // inside its solver and moves both bodies when both are dynamic.
            rb.position += -n * (len - distance);
            float vn = Vector2.Dot(rb.linearVelocity, n);
            if (len > distance ? vn > 0 : vn < 0) rb.linearVelocity -= n * vn;
        }
    }

    // ---- Queries and simulation ----
    public static class Physics2D
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector2 gravity { get; set; } = new(0, -9.81f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesStartInColliders { get; set; } = true;
        /// <summary>
        /// Never read. A disabled collider leaves All, so its pairs get Exit messages on the next
        /// step either way, whereas Unity sends those only while this is true.
        /// </summary>
        public static bool callbacksOnDisable { get; set; } = true;
        public static bool autoSyncTransforms { get; set; }
        public static SimulationMode2D simulationMode { get; set; }
        public static void SyncTransforms() { }


        internal static List<Collider2D> All
        {
            get
            {
                Collider2D.s_All.RemoveAll(c => c.m_Destroyed);
                return Collider2D.s_All.Where(c => c.isActiveAndEnabled && !c.usedByComposite).ToList();
            }
        }

        // Shapes in world space: segments with a radius, and filled polygons.
        internal sealed class Shape
        {
            public readonly List<(Vector2 a, Vector2 b)> Segs = new();
            public readonly List<Vector2[]> Solids = new();
            public float Radius;

            public static Shape Capsule(Vector2 a, Vector2 b, float r) { var s = new Shape { Radius = r }; s.Segs.Add((a, b)); return s; }
            public static Shape Polygon(Vector2[] pts, float r) => Polygons(new[] { pts }, r);
            public static Shape Polygons(IEnumerable<Vector2[]> paths, float r)
            {
                var s = new Shape { Radius = r };
                foreach (var p in paths)
                {
                    if (p.Length == 0) continue;
                    for (int i = 0; i < p.Length; i++) s.Segs.Add((p[i], p[(i + 1) % p.Length]));
                    if (p.Length >= 3) s.Solids.Add(p);
                }
                return s;
            }
            public static Shape Polyline(Vector2[] pts, float r)
            {
                var s = new Shape { Radius = r };
                for (int i = 0; i + 1 < pts.Length; i++) s.Segs.Add((pts[i], pts[i + 1]));
                if (pts.Length == 1) s.Segs.Add((pts[0], pts[0]));
                return s;
            }
            public Shape Transformed(Transform t)
            {
                var s = new Shape();
                var sc = t.lossyScale;
                s.Radius = Radius * Math.Max(Math.Abs(sc.x), Math.Abs(sc.y));
                foreach (var (a, b) in Segs) s.Segs.Add((t.TransformPoint(a), t.TransformPoint(b)));
                foreach (var p in Solids) s.Solids.Add(p.Select(x => (Vector2)t.TransformPoint(x)).ToArray());
                return s;
            }
            public bool InSolid(Vector2 p)
            {
                bool inside = false;
                foreach (var poly in Solids)
                    for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                        if ((poly[i].y > p.y) != (poly[j].y > p.y) && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                            inside = !inside;
                return inside;
            }
            public float Distance(Vector2 p)
            {
                float d = float.PositiveInfinity;
                foreach (var (a, b) in Segs) d = Math.Min(d, (ClosestOnSeg(p, a, b) - p).magnitude);
                return d - Radius;
            }
            public bool Contains(Vector2 p) => InSolid(p) || Distance(p) <= 1e-5f;
            public Vector2 Closest(Vector2 p)
            {
                if (Contains(p)) return p;
                Vector2 best = p; float bd = float.PositiveInfinity;
                foreach (var (a, b) in Segs)
                {
                    var c = ClosestOnSeg(p, a, b);
                    float d = (c - p).sqrMagnitude;
                    if (d < bd) { bd = d; best = c; }
                }
                return Radius > 0 && bd > 0 ? best + (p - best).normalized * Radius : best;
            }
            public Bounds Bounds(float z)
            {
                if (Segs.Count == 0) return new Bounds(new Vector3(0, 0, z), Vector3.zero);
                Vector2 min = Segs[0].a, max = min;
                foreach (var (a, b) in Segs) { min = Vector2.Min(min, Vector2.Min(a, b)); max = Vector2.Max(max, Vector2.Max(a, b)); }
                var r = new Vector2(Radius, Radius);
                min -= r; max += r;
                return new Bounds((Vector3)((min + max) / 2f) + new Vector3(0, 0, z), max - min);
            }
            public Vector2 Center
            {
                get
                {
                    if (Segs.Count == 0) return Vector2.zero;
                    var sum = Vector2.zero;
                    foreach (var (a, b) in Segs) sum += a + b;
                    return sum / (2f * Segs.Count);
                }
            }
        }

        internal static Shape ShapeOf(Collider2D c) => c.LocalShape().Transformed(c.transform);

        static Vector2 ClosestOnSeg(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float l = ab.sqrMagnitude;
            if (l < 1e-12f) return a;
            return a + ab * Math.Clamp(Vector2.Dot(p - a, ab) / l, 0f, 1f);
        }

        static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        static float SegSegDistance(Vector2 p1, Vector2 q1, Vector2 p2, Vector2 q2)
        {
            var d1 = q1 - p1; var d2 = q2 - p2; var r = p2 - p1;
            float den = Cross(d1, d2);
            if (Math.Abs(den) > 1e-12f)
            {
                float t = Cross(r, d2) / den, u = Cross(r, d1) / den;
                if (t >= 0 && t <= 1 && u >= 0 && u <= 1) return 0;
            }
            return Math.Min(Math.Min((ClosestOnSeg(p1, p2, q2) - p1).magnitude, (ClosestOnSeg(q1, p2, q2) - q1).magnitude),
                Math.Min((ClosestOnSeg(p2, p1, q1) - p2).magnitude, (ClosestOnSeg(q2, p1, q1) - q2).magnitude));
        }

        internal static bool Overlaps(Shape x, Shape y)
        {
            float r = x.Radius + y.Radius;
            foreach (var (a, b) in x.Segs)
                foreach (var (c, d) in y.Segs)
                    if (SegSegDistance(a, b, c, d) <= r + 1e-5f) return true;
            if (x.Segs.Count > 0 && y.InSolid(x.Segs[0].a)) return true;
            if (y.Segs.Count > 0 && x.InSolid(y.Segs[0].a)) return true;
            return false;
        }

        // Ray against a shape grown by extra: the first distance along the ray, with the normal there.
        static bool RayShape(Vector2 o, Vector2 dir, float maxDist, Shape s, float extra, out float t, out Vector2 normal)
        {
            t = float.PositiveInfinity; normal = -dir;
            float R = s.Radius + extra;
            if (queriesStartInColliders && (s.InSolid(o) || s.Distance(o) <= extra)) { t = 0; return true; }
            foreach (var (a, b) in s.Segs)
            {
                if (R <= 0)
                {
                    var e = b - a;
                    float den = Cross(dir, e);
                    if (Math.Abs(den) < 1e-12f) continue;
                    float tt = Cross(a - o, e) / den, u = Cross(a - o, dir) / den;
                    if (tt >= 0 && u >= 0 && u <= 1 && tt < t) { t = tt; var n = new Vector2(-e.y, e.x).normalized; normal = Vector2.Dot(n, dir) > 0 ? -n : n; }
                    continue;
                }
                foreach (var c in new[] { a, b })
                {
                    var oc = o - c;
                    float bq = Vector2.Dot(oc, dir), cq = oc.sqrMagnitude - R * R, disc = bq * bq - cq;
                    if (disc < 0) continue;
                    float tt = -bq - MathF.Sqrt(disc);
                    if (tt >= 0 && tt < t) { t = tt; normal = (o + dir * tt - c).normalized; }
                }
                var ed = b - a;
                if (ed.sqrMagnitude < 1e-12f) continue;
                var nrm = new Vector2(-ed.y, ed.x).normalized;
                foreach (var side in new[] { nrm, -nrm })
                {
                    Vector2 a2 = a + side * R, e2 = ed;
                    float den = Cross(dir, e2);
                    if (Math.Abs(den) < 1e-12f) continue;
                    float tt = Cross(a2 - o, e2) / den, u = Cross(a2 - o, dir) / den;
                    if (tt >= 0 && u >= 0 && u <= 1 && tt < t && Vector2.Dot(side, dir) < 0) { t = tt; normal = side; }
                }
            }
            return t <= maxDist;
        }

        static List<RaycastHit2D> Cast(Vector2 origin, Vector2 direction, float distance, float radius, ContactFilter2D filter)
        {
            var hits = new List<RaycastHit2D>();
            var dir = direction.normalized;
            if (float.IsInfinity(distance) || distance > 1e6f) distance = 1e6f;
            foreach (var c in All)
            {
                if (!filter.Accepts(c)) continue;
                var s = ShapeOf(c);
                if (!RayShape(origin, dir, distance, s, radius, out var t, out var n)) continue;
                var centroid = origin + dir * t;
                var point = t == 0 ? (radius > 0 ? s.Closest(origin) : origin) : centroid - n * radius;
                hits.Add(new RaycastHit2D { collider = c, point = point, normal = n, distance = t, fraction = distance > 0 ? t / distance : 0, centroid = centroid });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static List<Collider2D> Overlap(Shape shape, ContactFilter2D filter) => All.Where(c => filter.Accepts(c) && Overlaps(shape, ShapeOf(c))).ToList();
        static Shape Circle(Vector2 p, float r) => Shape.Capsule(p, p, r);
        static Shape Box(Vector2 p, Vector2 size, float angle)
        {
            var q = Quaternion.Euler(0, 0, angle); var h = size / 2f;
            return Shape.Polygon(new[] { new Vector2(-h.x, -h.y), new Vector2(h.x, -h.y), new Vector2(h.x, h.y), new Vector2(-h.x, h.y) }.Select(v => p + (Vector2)(q * v)).ToArray(), 0);
        }
        static Shape Point(Vector2 p) => Circle(p, 0);

        static int Fill<T>(List<T> found, T[] results) { int n = Math.Min(found.Count, results.Length); for (int i = 0; i < n; i++) results[i] = found[i]; return n; }
        static int Fill<T>(List<T> found, List<T> results) { results.Clear(); results.AddRange(found); return found.Count; }
        static RaycastHit2D First(List<RaycastHit2D> hits) => hits.Count > 0 ? hits[0] : default;

        // Raycast
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            First(Cast(origin, direction, distance, 0, ContactFilter2D.FromMask(layerMask)));
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask, float minDepth, float maxDepth = float.PositiveInfinity) =>
            First(Cast(origin, direction, distance, 0, ContactFilter2D.FromMask(layerMask, minDepth, maxDepth)));
        public static int Raycast(Vector2 origin, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity) =>
            Fill(Cast(origin, direction, distance, 0, contactFilter), results);
        public static int Raycast(Vector2 origin, Vector2 direction, ContactFilter2D contactFilter, List<RaycastHit2D> results, float distance = float.PositiveInfinity) =>
            Fill(Cast(origin, direction, distance, 0, contactFilter), results);
        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Cast(origin, direction, distance, 0, ContactFilter2D.FromMask(layerMask)).ToArray();
        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Fill(Cast(origin, direction, distance, 0, ContactFilter2D.FromMask(layerMask)), results);

        // Linecast
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers) => Raycast(start, end - start, (end - start).magnitude, layerMask);
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask, float minDepth, float maxDepth = float.PositiveInfinity) => Raycast(start, end - start, (end - start).magnitude, layerMask, minDepth, maxDepth);
        public static int Linecast(Vector2 start, Vector2 end, ContactFilter2D contactFilter, RaycastHit2D[] results) => Raycast(start, end - start, contactFilter, results, (end - start).magnitude);
        public static int Linecast(Vector2 start, Vector2 end, ContactFilter2D contactFilter, List<RaycastHit2D> results) => Raycast(start, end - start, contactFilter, results, (end - start).magnitude);
        public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers) => RaycastAll(start, end - start, (end - start).magnitude, layerMask);
        public static int LinecastNonAlloc(Vector2 start, Vector2 end, RaycastHit2D[] results, int layerMask = DefaultRaycastLayers) => RaycastNonAlloc(start, end - start, results, (end - start).magnitude, layerMask);

        // CircleCast and BoxCast
        public static RaycastHit2D CircleCast(Vector2 origin, float radius, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            First(Cast(origin, direction, distance, radius, ContactFilter2D.FromMask(layerMask)));
        public static int CircleCast(Vector2 origin, float radius, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity) =>
            Fill(Cast(origin, direction, distance, radius, contactFilter), results);
        public static int CircleCast(Vector2 origin, float radius, Vector2 direction, ContactFilter2D contactFilter, List<RaycastHit2D> results, float distance = float.PositiveInfinity) =>
            Fill(Cast(origin, direction, distance, radius, contactFilter), results);
        public static RaycastHit2D[] CircleCastAll(Vector2 origin, float radius, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Cast(origin, direction, distance, radius, ContactFilter2D.FromMask(layerMask)).ToArray();
        public static int CircleCastNonAlloc(Vector2 origin, float radius, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Fill(Cast(origin, direction, distance, radius, ContactFilter2D.FromMask(layerMask)), results);

        /// <summary>
        /// Unity sweeps the box continuously. Here the box is tested at steps of half its smaller
        /// side (at least 0.01), and the path is capped at 10000. A hit's distance is the first
        /// sampled step that overlaps, its point is the collider's closest point to the box center,
        /// and its normal is approximate. For example, a 1 by 2 box steps by 0.5, so a collider
        /// whose face is 1.2 ahead along x is first caught at t = 1.0 and reported there, instead
        /// of at 0.7.
        /// </summary>
        static List<RaycastHit2D> BoxSweep(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance, ContactFilter2D filter)
        {
            var dir = direction.normalized;
            if (float.IsInfinity(distance) || distance > 1e4f) distance = 1e4f;
            float step = Math.Max(0.01f, Math.Min(size.x, size.y) / 2f);
            var hits = new List<RaycastHit2D>();
            var seen = new HashSet<Collider2D>();
            for (float t = 0; ; t = Math.Min(distance, t + step))
            {
                var at = origin + dir * t;
                foreach (var c in Overlap(Box(at, size, angle), filter))
                    if (seen.Add(c))
                    {
                        var p = ShapeOf(c).Closest(at);
                        hits.Add(new RaycastHit2D { collider = c, point = p, normal = (at - p).sqrMagnitude > 0 ? (at - p).normalized : -dir, distance = t, fraction = distance > 0 ? t / distance : 0, centroid = at });
                    }
                if (t >= distance) break;
            }
            return hits;
        }
        public static RaycastHit2D BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            First(BoxSweep(origin, size, angle, direction, distance, ContactFilter2D.FromMask(layerMask)));
        public static RaycastHit2D[] BoxCastAll(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            BoxSweep(origin, size, angle, direction, distance, ContactFilter2D.FromMask(layerMask)).ToArray();
        public static int BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity) =>
            Fill(BoxSweep(origin, size, angle, direction, distance, contactFilter), results);

        // Overlaps
        public static Collider2D OverlapPoint(Vector2 point, int layerMask = DefaultRaycastLayers) => Overlap(Point(point), ContactFilter2D.FromMask(layerMask)).FirstOrDefault();
        public static Collider2D OverlapPoint(Vector2 point, int layerMask, float minDepth, float maxDepth = float.PositiveInfinity) => Overlap(Point(point), ContactFilter2D.FromMask(layerMask, minDepth, maxDepth)).FirstOrDefault();
        public static Collider2D[] OverlapPointAll(Vector2 point, int layerMask = DefaultRaycastLayers) => Overlap(Point(point), ContactFilter2D.FromMask(layerMask)).ToArray();
        public static int OverlapPoint(Vector2 point, ContactFilter2D contactFilter, Collider2D[] results) => Fill(Overlap(Point(point), contactFilter), results);
        public static int OverlapPoint(Vector2 point, ContactFilter2D contactFilter, List<Collider2D> results) => Fill(Overlap(Point(point), contactFilter), results);
        public static int OverlapPointNonAlloc(Vector2 point, Collider2D[] results, int layerMask = DefaultRaycastLayers) => Fill(Overlap(Point(point), ContactFilter2D.FromMask(layerMask)), results);

        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => Overlap(Circle(point, radius), ContactFilter2D.FromMask(layerMask)).FirstOrDefault();
        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask, float minDepth, float maxDepth = float.PositiveInfinity) => Overlap(Circle(point, radius), ContactFilter2D.FromMask(layerMask, minDepth, maxDepth)).FirstOrDefault();
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => Overlap(Circle(point, radius), ContactFilter2D.FromMask(layerMask)).ToArray();
        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, Collider2D[] results) => Fill(Overlap(Circle(point, radius), contactFilter), results);
        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, List<Collider2D> results) => Fill(Overlap(Circle(point, radius), contactFilter), results);
        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers) => Fill(Overlap(Circle(point, radius), ContactFilter2D.FromMask(layerMask)), results);

        public static Collider2D OverlapBox(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers) => Overlap(Box(point, size, angle), ContactFilter2D.FromMask(layerMask)).FirstOrDefault();
        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers) => Overlap(Box(point, size, angle), ContactFilter2D.FromMask(layerMask)).ToArray();
        public static int OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D contactFilter, Collider2D[] results) => Fill(Overlap(Box(point, size, angle), contactFilter), results);
        public static int OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D contactFilter, List<Collider2D> results) => Fill(Overlap(Box(point, size, angle), contactFilter), results);
        public static int OverlapBoxNonAlloc(Vector2 point, Vector2 size, float angle, Collider2D[] results, int layerMask = DefaultRaycastLayers) => Fill(Overlap(Box(point, size, angle), ContactFilter2D.FromMask(layerMask)), results);

        public static Collider2D OverlapArea(Vector2 pointA, Vector2 pointB, int layerMask = DefaultRaycastLayers) => OverlapBox((pointA + pointB) / 2f, Vector2.Max(pointA, pointB) - Vector2.Min(pointA, pointB), 0, layerMask);
        public static Collider2D[] OverlapAreaAll(Vector2 pointA, Vector2 pointB, int layerMask = DefaultRaycastLayers) => OverlapBoxAll((pointA + pointB) / 2f, Vector2.Max(pointA, pointB) - Vector2.Min(pointA, pointB), 0, layerMask);

        public static int OverlapCollider(Collider2D collider, ContactFilter2D contactFilter, Collider2D[] results) => Fill(Overlap(ShapeOf(collider), contactFilter).Where(c => c != collider).ToList(), results);
        public static int OverlapCollider(Collider2D collider, ContactFilter2D contactFilter, List<Collider2D> results) => Fill(Overlap(ShapeOf(collider), contactFilter).Where(c => c != collider).ToList(), results);

        static readonly HashSet<(Collider2D, Collider2D)> s_Ignored = new();
        static readonly HashSet<(int, int)> s_IgnoredLayers = new();
        public static void IgnoreCollision(Collider2D a, Collider2D b, bool ignore = true) { if (ignore) { s_Ignored.Add((a, b)); s_Ignored.Add((b, a)); } else { s_Ignored.Remove((a, b)); s_Ignored.Remove((b, a)); } }
        public static bool GetIgnoreCollision(Collider2D a, Collider2D b) => s_Ignored.Contains((a, b));
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { if (ignore) { s_IgnoredLayers.Add((a, b)); s_IgnoredLayers.Add((b, a)); } else { s_IgnoredLayers.Remove((a, b)); s_IgnoredLayers.Remove((b, a)); } }
        public static bool GetIgnoreLayerCollision(int a, int b) => s_IgnoredLayers.Contains((a, b));

        // ---- Simulation: one fixed step ----
        sealed class Contact { public bool trigger; public Collision2D ab, ba; }
        static Dictionary<(Collider2D, Collider2D), Contact> s_Contacts = new();

        public static bool Simulate(float step) { Step(step); return true; }

        internal static void FixedStep() => Step(Time.fixedDeltaTime);

        static void Step(float dt)
        {
            Rigidbody2D.s_All.RemoveAll(b => b.m_Destroyed);
            Joint2D.s_All.RemoveAll(j => j.m_Destroyed);
            foreach (var b in Rigidbody2D.s_All.Where(b => b.m_GameObject != null && b.gameObject.activeInHierarchy).ToList()) b.Step(dt);
            foreach (var j in Joint2D.s_All.Where(j => j.isActiveAndEnabled).ToList()) j.Solve();
            UpdateContacts();
        }

        static void UpdateContacts()
        {
            var cols = All;
            if (cols.Count < 2 && s_Contacts.Count == 0) return;
            var shapes = cols.ToDictionary(c => c, ShapeOf);
            var bounds = cols.ToDictionary(c => c, c => shapes[c].Bounds(0));
            var bodies = cols.ToDictionary(c => c, c => c.attachedRigidbody);
            var now = new Dictionary<(Collider2D, Collider2D), Contact>();
            for (int i = 0; i < cols.Count; i++)
            {
                var a = cols[i];
                var ra = bodies[a];
                for (int k = i + 1; k < cols.Count; k++)
                {
                    var b = cols[k];
                    var rb = bodies[b];
                    if (!ra && !rb) continue;
                    if (ra && ra == (object)rb) continue;
                    if ((ra && !ra.simulated) || (rb && !rb.simulated)) continue;
                    bool trigger = a.isTrigger || b.isTrigger;
                    if (!trigger && !(ra && ra.bodyType == RigidbodyType2D.Dynamic) && !(rb && rb.bodyType == RigidbodyType2D.Dynamic)
                        && !(ra && ra.useFullKinematicContacts) && !(rb && rb.useFullKinematicContacts)) continue;
                    if (s_Ignored.Contains((a, b)) || s_IgnoredLayers.Contains((a.gameObject.layer, b.gameObject.layer))) continue;
                    Bounds ba = bounds[a], bb = bounds[b];
                    if (ba.min.x > bb.max.x || bb.min.x > ba.max.x || ba.min.y > bb.max.y || bb.min.y > ba.max.y) continue;
                    if (!Overlaps(shapes[a], shapes[b])) continue;
                    var key = (a, b);
                    var c = s_Contacts.TryGetValue(key, out var old) ? old : new Contact { trigger = trigger };
                    if (!trigger) { c.ab = MakeCollision(a, b, shapes); c.ba = MakeCollision(b, a, shapes); Separate(a, ra, b, rb, shapes); }
                    now[key] = c;
                }
            }
            var before = s_Contacts;
            s_Contacts = now;
            foreach (var (key, c) in now)
                if (!before.ContainsKey(key)) Notify(key.Item1, key.Item2, c, "Enter");
                else Notify(key.Item1, key.Item2, c, "Stay");
            foreach (var (key, c) in before)
                if (!now.ContainsKey(key)) Notify(key.Item1, key.Item2, c, "Exit");
        }

        // Pushes the dynamic side(s) of an overlapping solid pair apart, and stops their velocity into each other.
        static void Separate(Collider2D a, Rigidbody2D ra, Collider2D b, Rigidbody2D rb, Dictionary<Collider2D, Shape> shapes)
        {
            bool da = ra && ra.bodyType == RigidbodyType2D.Dynamic, db = rb && rb.bodyType == RigidbodyType2D.Dynamic;
            if (!da && !db) return;
            if (!da) { (a, ra, b, rb) = (b, rb, a, ra); (da, db) = (db, da); }
            Shape sa = shapes[a], sb = shapes[b];
            var pt = sa.Center;
            Vector2 q = pt; float qd = float.PositiveInfinity;
            foreach (var (x, y) in sb.Segs) { var c = ClosestOnSeg(pt, x, y); float d = (c - pt).sqrMagnitude; if (d < qd) { qd = d; q = c; } }
            if (float.IsInfinity(qd)) return;
            bool inside = sb.InSolid(pt);
            var dir = inside ? q - pt : pt - q;
            if (dir.sqrMagnitude < 1e-12f) dir = (Vector2)(a.transform.position - b.transform.position);
            if (dir.sqrMagnitude < 1e-12f) dir = Vector2.up;
            var n = dir.normalized;
            float extent = sa.Radius;
            float sup = 0;
            foreach (var (x, y) in sa.Segs) sup = Math.Max(sup, Math.Max(Vector2.Dot(x - pt, -n), Vector2.Dot(y - pt, -n)));
            extent += sup;
            float depth = inside ? (q - pt).magnitude + extent + sb.Radius : extent + sb.Radius - (pt - q).magnitude;
            if (depth <= 1e-4f) return;
            // Two dynamic bodies each take half the depth whatever their masses, and no friction,
            // bounciness or spin is applied. Unity's solver weighs the push by mass and uses both
            // materials.
            float share = db ? 0.5f : 1f;
            ra.position += n * (depth * share);
            float va = Vector2.Dot(ra.linearVelocity, n);
            if (va < 0) ra.linearVelocity -= n * va;
            if (db)
            {
                rb.position -= n * (depth * share);
                float vb = Vector2.Dot(rb.linearVelocity, n);
                if (vb > 0) rb.linearVelocity -= n * vb;
            }
        }

        /// <summary>
        /// This always builds one contact with separation 0, placed at the other shape's closest
        /// point to this shape's center. Unity reports up to two contact points per pair, each with
        /// its real separation.
        /// </summary>
        static Collision2D MakeCollision(Collider2D self, Collider2D other, Dictionary<Collider2D, Shape> shapes)
        {
            var so = shapes[other]; var ss = shapes[self];
            var p = so.Closest(ss.Center);
            var n = ss.Center - p;
            Vector2 vs = self.attachedRigidbody ? self.attachedRigidbody.linearVelocity : Vector2.zero, vo = other.attachedRigidbody ? other.attachedRigidbody.linearVelocity : Vector2.zero;
            var contact = new ContactPoint2D { point = p, normal = n.sqrMagnitude > 0 ? n.normalized : Vector2.up, collider = other, otherCollider = self, relativeVelocity = vo - vs };
            return new Collision2D { collider = other, otherCollider = self, relativeVelocity = vo - vs, m_Contacts = new[] { contact } };
        }

        static void Notify(Collider2D a, Collider2D b, Contact c, string phase)
        {
            if (c.trigger)
            {
                Send(a, "OnTrigger" + phase + "2D", b);
                Send(b, "OnTrigger" + phase + "2D", a);
            }
            else
            {
                Send(a, "OnCollision" + phase + "2D", c.ab);
                Send(b, "OnCollision" + phase + "2D", c.ba);
            }
        }

        static void Send(Collider2D target, string message, object arg)
        {
            if (!target || !target.gameObject) return;
            var gos = new List<GameObject> { target.gameObject };
            var rb = target.attachedRigidbody;
            if (rb && rb.gameObject != target.gameObject) gos.Add(rb.gameObject);
            foreach (var go in gos)
                foreach (var mb in go.m_Components.OfType<MonoBehaviour>().ToList())
                    if (mb.m_Awoken && !mb.m_Destroyed && go.activeInHierarchy) Engine.SendArg(mb, message, arg);
        }
    }

    public enum SimulationMode2D { FixedUpdate, Update, Script }
}
