// Stand-in for Unity: rigidbodies, sphere colliders and their contacts, raycasts and flat terrain.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has ForceMode.Impulse, which this stub lacks.
    /// </summary>
    public enum ForceMode { Force, Acceleration, VelocityChange }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public bool useGravity = true;
        public bool isKinematic;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            velocity += mode == ForceMode.Force ? force * (dt / mass) : mode == ForceMode.Acceleration ? force * dt : force;
        }
        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);
        /// <summary>
        /// Torque is scaled by mass alone, where Unity uses the body's inertia tensor.
        /// </summary>
        public void AddTorque(Vector3 torque) { if (!isKinematic) angularVelocity += torque * (Time.fixedDeltaTime / mass); }
        public void AddRelativeTorque(Vector3 torque) => AddTorque(transform.TransformDirection(torque));
        public void AddForceAtPosition(Vector3 force, Vector3 position)
        {
            AddForce(force);
            AddTorque(Vector3.Cross(position - transform.position, force));
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class Collision
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
    }

    public static class Physics
    {
        static readonly Vector3 gravity = new Vector3(0, -9.81f, 0);
        internal static HashSet<(Component, Component)> contacts = new HashSet<(Component, Component)>();

        static bool Dynamic(Rigidbody rb) => rb != null && !rb.isKinematic;

        // Moves the bodies, then sends each new contact to the scripts on both colliders' GameObjects
        internal static void Step()
        {
            // Bodies move but never push each other apart or bounce as they would under Unity's
            // solver, and only Enter messages are sent, never Stay or Exit.
            float dt = Time.fixedDeltaTime;
            List<GameObject> live = Engine.Live();
            var spheres = live.SelectMany(g => g.components.OfType<SphereCollider>()).ToList();
            var before = spheres.ToDictionary(s => s, s => s.transform.position);
            var bodies = live.SelectMany(g => g.components.OfType<Rigidbody>()).Where(Dynamic)
                .OrderBy(b => Depth(b.transform)).ToList();
            var poses = bodies.Select(b =>
            {
                if (b.useGravity) b.velocity += gravity * dt;
                b.velocity *= Math.Max(0f, 1f - b.drag * dt);
                b.angularVelocity *= Math.Max(0f, 1f - b.angularDrag * dt);
                float turn = b.angularVelocity.magnitude * dt;
                return (b.transform.position + b.velocity * dt, turn > 0 ? Quaternion.AngleAxis(turn, b.angularVelocity) * b.transform.rotation : b.transform.rotation);
            }).ToList();
            for (int i = 0; i < bodies.Count; i++)
            {
                bodies[i].transform.position = poses[i].Item1;
                bodies[i].transform.rotation = poses[i].Item2;
            }

            // Every touching pair stays in contact; of the new ones, a body meets another body at its first collider only
            var body = spheres.ToDictionary(s => s, s => s.GetComponentInParent<Rigidbody>());
            var after = spheres.ToDictionary(s => s, s => s.transform.position);
            var touches = new List<(Component a, Component b, float t)>();
            Terrain[] terrains = Terrain.activeTerrains;
            for (int i = 0; i < spheres.Count; i++)
            {
                SphereCollider a = spheres[i];
                Rigidbody ra = body[a];
                for (int j = i + 1; j < spheres.Count; j++)
                {
                    SphereCollider b = spheres[j];
                    Rigidbody rb = body[b];
                    if (ra == rb || !(Dynamic(ra) || Dynamic(rb))) continue;
                    // closest approach of the two spheres over the step
                    Vector3 d0 = before[a] - before[b], d1 = after[a] - after[b], dd = d1 - d0;
                    float len = Vector3.Dot(dd, dd), t = len > 0 ? Math.Clamp(-Vector3.Dot(d0, dd) / len, 0f, 1f) : 0f;
                    if ((d0 + dd * t).magnitude <= a.radius + b.radius) touches.Add((a, b, t));
                }
                if (Dynamic(ra) && !a.isTrigger)
                    foreach (Terrain ter in terrains)
                        if (ter.Below(after[a] - new Vector3(0, a.radius, 0))) touches.Add((a, ter, 0f));
            }
            var now = new HashSet<(Component, Component)>(touches.Select(h => (h.a, h.b)));
            foreach (var hit in touches.Where(h => !contacts.Contains((h.a, h.b)))
                .GroupBy(h => (Owner(h.a), h.b is Terrain ? h.a : Owner(h.b))).Select(g => g.OrderBy(h => h.t).First()).ToList())
            {
                Send(hit.a, hit.b);
                Send(hit.b, hit.a);
            }
            contacts = now;

            Component Owner(Component c) => (Component)body[(SphereCollider)c] ?? c;
        }

        static int Depth(Transform t) => t.parent == null ? 0 : 1 + Depth(t.parent);

        static void Send(Component self, Component other)
        {
            bool trigger = self is Collider c && c.isTrigger || other is Collider o && o.isTrigger;
            foreach (MonoBehaviour m in self.gameObject.components.OfType<MonoBehaviour>().ToList())
            {
                if (trigger) Engine.Call(m, "OnTriggerEnter", other);
                else Engine.Call(m, "OnCollisionEnter", new Collision { gameObject = other.gameObject });
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance)
        {
            Vector3 dir = direction / direction.magnitude, end = origin + dir * maxDistance;
            // Terrain counts as hit only when the ray's end point lies under it, not when the ray
            // crosses it partway.
            if (Terrain.activeTerrains.Any(t => t.Below(end))) return true;
            foreach (SphereCollider s in Engine.Live().SelectMany(g => g.components.OfType<SphereCollider>()))
            {
                Vector3 c = s.transform.position - origin;
                float along = Math.Clamp(Vector3.Dot(c, dir), 0f, maxDistance);
                // A sphere that contains the origin counts as hit, whereas Unity ignores colliders
                // that a ray starts inside.
                if ((dir * along - c).magnitude <= s.radius) return true;
            }
            return false;
        }
    }

    // Flat terrain tile with its corner at its position
    public class Terrain : Behaviour
    {
        public float detailObjectDistance;
        public float detailObjectDensity;
        public float treeBillboardDistance;
        public float treeDistance;
        internal Vector3 size = new Vector3(1000, 0, 1000);

        public static Terrain[] activeTerrains => Engine.Live().SelectMany(g => g.components.OfType<Terrain>()).Where(t => t.enabled).ToArray();
        public static Terrain activeTerrain => activeTerrains.FirstOrDefault();
        /// <summary>
        /// The height is always zero, where Unity reads it from the terrain's heightmap.
        /// </summary>
        public float SampleHeight(Vector3 worldPosition) => 0f;

        internal bool Below(Vector3 p)
        {
            Vector3 corner = transform.position;
            return p.x >= corner.x && p.x <= corner.x + size.x && p.z >= corner.z && p.z <= corner.z + size.z
                && p.y <= corner.y + SampleHeight(p);
        }
    }
}
