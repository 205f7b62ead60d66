// Stand-in for the game engine's physics (the engine cannot be had here), kept plain: rays
// against boxes and meshes, bodies that integrate their forces, wheels that touch the ground by
// a ray, and triggers. There are no collisions between solid bodies.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public static class LayerMask
	{
		static readonly Dictionary<string, int> layers = new Dictionary<string, int> { ["Default"] = 0 };
		public static int NameToLayer(string name)
		{
			// An unknown name gets a new number here and is remembered, unlike Unity, which
			// returns -1 for a layer that is not defined.
			lock (layers) return layers.TryGetValue(name, out int l) ? l : layers[name] = layers.Count + 7;
		}
	}

	public class Mesh : Object
	{
		Vector3[] _vertices = new Vector3[0];
		internal Vector3 min, max;
		public int[] triangles = new int[0];
		public Vector3[] vertices
		{
			get => _vertices;
			set
			{
				_vertices = value;
				min = value.Aggregate(new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), (a, v) => new Vector3(Math.Min(a.x, v.x), Math.Min(a.y, v.y), Math.Min(a.z, v.z)));
				max = value.Aggregate(new Vector3(float.MinValue, float.MinValue, float.MinValue), (a, v) => new Vector3(Math.Max(a.x, v.x), Math.Max(a.y, v.y), Math.Max(a.z, v.z)));
			}
		}
		public void Clear() { triangles = new int[0]; vertices = new Vector3[0]; }
	}

	public class MeshFilter : Component
	{
		public Mesh mesh;
	}

	public struct Ray
	{
		public Vector3 origin, direction;
		public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
	}

	public struct RaycastHit
	{
		public Vector3 point, normal;
		public float distance;
		public Collider collider;
	}

	public abstract class Collider : Component
	{
		public bool enabled = true, isTrigger;
		public Rigidbody attachedRigidbody
		{
			get
			{
				for (Transform t = transform; t; t = t.parent) if (t.GetComponent<Rigidbody>() is Rigidbody b) return b;
				return null;
			}
		}

		/// <summary>Where a ray first meets the collider, as a distance along the ray, with the surface normal.</summary>
		internal bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
		{
			Matrix4x4 toLocal = transform.localToWorldMatrix.inverse;
			bool hit = Intersect(toLocal.MultiplyPoint(origin), toLocal.MultiplyVector(direction), maxDistance, out distance, out normal);
			normal = transform.localToWorldMatrix.MultiplyVector(normal).normalized;
			return hit;
		}
		internal abstract bool Intersect(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal);

		/// <summary>Ray against an axis-aligned box; a ray starting inside does not hit it.</summary>
		internal static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, float maxT, bool fromInside, out float t, out Vector3 normal)
		{
			float near = float.MinValue, far = float.MaxValue;
			normal = Vector3.zero;
			for (int i = 0; i < 3; i++)
			{
				float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
				float lo = i == 0 ? min.x : i == 1 ? min.y : min.z, hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
				if (Math.Abs(di) < 1e-9f) { if (oi < lo || oi > hi) { t = 0; return false; } continue; }
				float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
				if (t1 > t2) (t1, t2) = (t2, t1);
				if (t1 > near)
				{
					near = t1;
					normal = new Vector3(i == 0 ? -Math.Sign(di) : 0, i == 1 ? -Math.Sign(di) : 0, i == 2 ? -Math.Sign(di) : 0);
				}
				far = Math.Min(far, t2);
			}
			t = near;
			if (near < 0) return fromInside && far >= 0;
			return near <= far && near <= maxT;
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 center, size = Vector3.one;
		internal override bool Intersect(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal) =>
			Slab(o, d, center - size / 2, center + size / 2, max, false, out t, out normal);
		internal bool Contains(Vector3 p)
		{
			Vector3 l = transform.InverseTransformPoint(p) - center;
			return Math.Abs(l.x) <= size.x / 2 && Math.Abs(l.y) <= size.y / 2 && Math.Abs(l.z) <= size.z / 2;
		}
	}

	public class MeshCollider : Collider
	{
		public Mesh sharedMesh;
		internal override bool Intersect(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
		{
			t = max;
			normal = Vector3.zero;
			if (!sharedMesh || !Slab(o, d, sharedMesh.min, sharedMesh.max, max, true, out _, out _)) return false;
			Vector3[] v = sharedMesh.vertices;
			int[] tri = sharedMesh.triangles;
			bool hit = false;
			// Back faces are hit here too, unlike Unity, whose ray queries skip the back faces of
			// a mesh by default.
			for (int i = 0; i + 2 < tri.Length; i += 3)
			{
				// Both faces of each triangle are hit.
				Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a, p = Vector3.Cross(d, e2);
				float det = Vector3.Dot(e1, p);
				if (Math.Abs(det) < 1e-9f) continue;
				Vector3 s = o - a, q = Vector3.Cross(s, e1);
				float u = Vector3.Dot(s, p) / det, w = Vector3.Dot(d, q) / det, dist = Vector3.Dot(e2, q) / det;
				if (u < 0 || w < 0 || u + w > 1 || dist <= 1e-4f || dist >= t) continue;
				t = dist;
				normal = Vector3.Cross(e1, e2);
				if (Vector3.Dot(normal, d) > 0) normal = -normal;
				hit = true;
			}
			return hit;
		}
	}

	public static class Physics
	{
		static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

		static IEnumerable<Collider> Colliders() =>
			Host.SceneObjects().SelectMany(g => g.components.OfType<Collider>()).Where(c => c && c.enabled);

		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
			Cast(origin, direction, maxDistance, layerMask, null, out _);
		/// <summary>
		/// Tests every layer, while Unity's overload without a mask uses the default raycast
		/// layers, which leave out the Ignore Raycast layer.
		/// </summary>
		public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) =>
			Cast(ray.origin, ray.direction, maxDistance, ~0, null, out hit);

		internal static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, Func<Collider, bool> skip, out RaycastHit hit)
		{
			hit = default;
			direction = direction.normalized;
			float best = maxDistance;
			foreach (Collider c in Colliders())
				if ((layerMask & 1 << c.gameObject.layer) != 0 && (skip == null || !skip(c)) && c.Raycast(origin, direction, best, out float t, out Vector3 n))
				{
					best = t;
					hit = new RaycastHit { point = origin + direction * t, normal = n, distance = t, collider = c };
				}
			return hit.collider != null;
		}

		/// <summary>One fixed step: wheels, then bodies, then triggers.</summary>
		internal static void Step(float dt)
		{
			foreach (WheelCollider w in Host.SceneObjects().SelectMany(g => g.components.OfType<WheelCollider>()).ToList()) w.Step(dt);
			List<Rigidbody> bodies = Host.SceneObjects().SelectMany(g => g.components.OfType<Rigidbody>()).ToList();
			foreach (Rigidbody b in bodies) b.Step(dt);

			var now = new HashSet<(Collider, Collider)>();
			List<BoxCollider> triggers = Colliders().OfType<BoxCollider>().Where(c => c.isTrigger).ToList();
			foreach (Rigidbody b in bodies)
				foreach (Collider own in b.Colliders())
					foreach (BoxCollider trigger in triggers)
						if (trigger.attachedRigidbody != b && own && trigger && trigger.Contains(own.transform.position))
						{
							now.Add((own, trigger));
							string message = touching.Contains((own, trigger)) ? "OnTriggerStay" : "OnTriggerEnter";
							foreach (MonoBehaviour m in b.gameObject.components.OfType<MonoBehaviour>().ToList()) Host.Send(m, message, trigger);
							foreach (MonoBehaviour m in trigger.gameObject.components.OfType<MonoBehaviour>().ToList()) Host.Send(m, message, own);
						}
			touching.Clear();
			touching.UnionWith(now);
		}
	}

	public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

	public class Rigidbody : Component
	{
		public float mass = 1, drag, angularDrag = 0.05f;
		public bool useGravity = true, isKinematic;
		public RigidbodyInterpolation interpolation;
		public Vector3 velocity, angularVelocity, centerOfMass;
		[NonSerialized] Vector3 force, torque;

		public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
		public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
		public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;
		public void AddForceAtPosition(Vector3 f, Vector3 position)
		{
			force += f;
			torque += Vector3.Cross(position - worldCenterOfMass, f);
		}
		internal Collider[] Colliders() => gameObject.components.OfType<Collider>().Where(c => !c.isTrigger).ToArray();
		internal Vector3 PointVelocity(Vector3 p) => velocity + Vector3.Cross(angularVelocity, p - worldCenterOfMass);

		internal void Step(float dt)
		{
			if (isKinematic) { force = torque = Vector3.zero; return; }
			if (GetComponent<ConstantForce>() is ConstantForce cf) force += cf.force;
			velocity += (force / mass + (useGravity ? new Vector3(0, -9.81f, 0) : Vector3.zero)) * dt;
			velocity /= 1 + drag * dt;

			// Inertia of the body's box, or of a unit cube.
			Vector3 s = GetComponent<BoxCollider>() is BoxCollider box ? box.size : Vector3.one;
			Vector3 inertia = new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y) * (mass / 12);
			Vector3 local = transform.InverseTransformDirection(torque);
			angularVelocity += transform.TransformDirection(new Vector3(local.x / inertia.x, local.y / inertia.y, local.z / inertia.z)) * dt;
			angularVelocity /= 1 + angularDrag * dt;
			force = torque = Vector3.zero;

			// The wheels hold the body up: no sinking into the ground they touch, and the body
			// leans to the ground's slope.
			WheelCollider[] wheels = gameObject.GetComponentsInChildren<WheelCollider>().Where(w => w.grounded).ToArray();
			if (wheels.Length > 0)
			{
				Vector3 n = wheels.Aggregate(Vector3.zero, (a, w) => a + w.hit.normal).normalized;
				float sink = wheels.Max(w => w.radius - w.hit.distance);
				if (sink > 0) transform.position += n * sink;
				float into = Vector3.Dot(velocity, n);
				if (into < 0) velocity -= n * into;
				angularVelocity = n * Vector3.Dot(angularVelocity, n);
				if (wheels.Length > 1)
				{
					Vector3 axis = Vector3.Cross(transform.up, n);
					float angle = Vector3.Angle(transform.up, n);
					if (angle > 0.01f && axis.sqrMagnitude > 1e-12f) transform.rotation = Quaternion.AngleAxis(angle * 0.2f, axis) * transform.rotation;
				}
			}
			transform.position += velocity * dt;
			float turn = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
			if (turn > 1e-4f) transform.rotation = Quaternion.AngleAxis(turn, angularVelocity) * transform.rotation;
		}
	}

	public class ConstantForce : Component { public Vector3 force; }

	public struct JointSpring { public float spring, damper, targetPosition; }
	public struct WheelFrictionCurve { public float extremumSlip, extremumValue, asymptoteSlip, asymptoteValue, stiffness; }
	public struct WheelHit
	{
		public Vector3 point, normal;
		public Collider collider;
		public float force, forwardSlip, sidewaysSlip;
	}

	public class WheelCollider : Collider
	{
		public float radius = 0.5f, suspensionDistance = 0.1f, mass = 1, motorTorque, brakeTorque, steerAngle;
		public JointSpring suspensionSpring;
		public WheelFrictionCurve forwardFriction, sidewaysFriction;
		[NonSerialized] internal RaycastHit hit;
		[NonSerialized] WheelHit wheelHit;
		[NonSerialized] float spin;
		internal bool grounded => hit.collider;
		public float rpm => spin * 60 / (2 * MathF.PI);

		internal override bool Intersect(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal) { t = 0; normal = default; return false; }

		public bool GetGroundHit(out WheelHit h)
		{
			h = wheelHit;
			return grounded;
		}

		/// <summary>
		/// A ray down finds the ground. While grounded the spring pushes the body up, the tyre's
		/// grip along the heading (turned by steerAngle) turns the wheel's spin into force, and
		/// sideways grip resists sliding, both in proportion to the friction stiffness.
		/// </summary>
		internal void Step(float dt)
		{
			Rigidbody body = attachedRigidbody;
			Transform root = transform.root;
			Vector3 down = -transform.up;
			Physics.Cast(transform.position, down, suspensionDistance + radius, ~0, c => c.isTrigger || c.transform.root == root, out hit);
			float inertia = Math.Max(mass * radius * radius / 2, 1e-3f);
			float drive = motorTorque, brake = brakeTorque * dt / inertia;
			wheelHit = grounded ? new WheelHit { point = hit.point, normal = hit.normal, collider = hit.collider } : default;
			if (grounded && body && !body.isKinematic)
			{
				Vector3 n = hit.normal;
				Vector3 heading = Quaternion.AngleAxis(steerAngle, transform.up) * transform.forward;
				heading = (heading - n * Vector3.Dot(heading, n)).normalized;
				Vector3 side = Vector3.Cross(n, heading);
				Vector3 v = body.PointVelocity(hit.point);
				// Gives each wheel a quarter of the body's mass whatever the number of wheels,
				// where Unity works out each wheel's sprung mass from the centre of mass.
				float share = body.mass / 4;

				float compression = Mathf.Clamp(suspensionDistance + radius - hit.distance, 0, suspensionDistance);
				// The spring's damper and targetPosition are ignored, unlike Unity, which uses
				// both for the suspension force.
				float up = suspensionSpring.spring * compression;

				float slip = spin * radius - Vector3.Dot(v, heading);
				float forward = Grip(slip, forwardFriction, dt, radius * radius / inertia + 1 / share);
				float sideSlip = Vector3.Dot(v, side);
				float sideways = -Grip(sideSlip, sidewaysFriction, dt, 1 / share);
				body.AddForceAtPosition(n * up + heading * forward + side * sideways, hit.point);

				drive -= forward * radius;
				wheelHit.force = up;
				wheelHit.forwardSlip = slip;
				wheelHit.sidewaysSlip = sideSlip;
			}
			spin += drive / inertia * dt;
			spin = Math.Abs(spin) <= brake ? 0 : spin - Math.Sign(spin) * brake;
		}

		/// <summary>The friction force for a slip: rising to the extremum, then held there, never more than undoes the slip in one step.</summary>
		static float Grip(float slip, WheelFrictionCurve curve, float dt, float response)
		{
			float limit = curve.extremumValue * curve.stiffness;
			// asymptoteSlip and asymptoteValue are ignored, so grip stays at the extremum beyond
			// it, unlike Unity, where it falls towards the asymptote value.
			float f = Math.Min(Math.Abs(slip) / Math.Max(curve.extremumSlip, 1e-3f), 1) * limit;
			return Math.Sign(slip) * Math.Min(f, Math.Abs(slip) / (dt * response));
		}
	}
}
