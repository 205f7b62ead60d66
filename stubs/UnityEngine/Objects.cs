// Stand-in for the game engine's object model (the engine cannot be had here): objects, game
// objects, components, the transform hierarchy, behaviours and coroutines, as the game calls them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Method)] public class RPC : Attribute {}
	[AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute {}
	[AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute {}
	[AttributeUsage(AttributeTargets.Class)] public class DisallowMultipleComponent : Attribute {}
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class RequireComponentAttribute : Attribute { public Type type; public RequireComponentAttribute(Type t) { type = t; } }
	public class UnityException : Exception { public UnityException(string message) : base(message) {} }

	public class Object
	{
		internal bool destroyed;
		string _name;
		public virtual string name { get => _name; set => _name = value; }

		public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
		public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
		public override int GetHashCode() => base.GetHashCode();
		/// <summary>
		/// Gives only the name, unlike Unity, whose ToString adds the object's type in parentheses
		/// after it.
		/// </summary>
		public override string ToString() => name;

		public static Object Instantiate(Object original) => Instantiate(original, null, null, null);
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Instantiate(original, position, rotation, null);
		internal static Object Instantiate(Object original, Vector3? position, Quaternion? rotation, Action<GameObject> prepare)
		{
			// Only a GameObject or a Component can be copied in this stub, and any other Object
			// fails the cast, whereas Unity can also instantiate assets such as meshes or
			// materials.
			GameObject src = original as GameObject ?? ((Component)original).gameObject;
			var map = new Dictionary<Object, Object>();
			GameObject copy = src.Clone(map, null);
			copy.name = src.name + "(Clone)";
			foreach (var pair in map) if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
			if (position.HasValue) { copy.transform.position = position.Value; copy.transform.rotation = rotation.Value; }
			prepare?.Invoke(copy);
			Host.Awaken(map.Values.OfType<Component>());
			return original is GameObject ? copy : map[original];
		}

		// Copies what the engine would serialise: for the game's scripts their public and
		// [SerializeField] fields; for the stand-in's own components all their state. References
		// into the copied hierarchy are pointed at the copies.
		static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
		{
			bool engine = from.GetType().Assembly == typeof(Object).Assembly;
			for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (!f.IsNotSerialized && (engine || f.IsPublic || f.IsDefined(typeof(SerializeField))))
						f.SetValue(to, Remap(f.GetValue(from), map));
		}

		static object Remap(object v, Dictionary<Object, Object> map)
		{
			if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
			if (v is Array a)
			{
				var copy = (Array)a.Clone();
				for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
				return copy;
			}
			if (v is IList list && v.GetType().IsGenericType)
			{
				var copy = (IList)Activator.CreateInstance(v.GetType());
				foreach (object e in list) copy.Add(Remap(e, map));
				return copy;
			}
			return v;
		}

		public static void Destroy(Object o) { if (o) Host.destroyQueue.Add(o); }
		public static void DontDestroyOnLoad(Object o) => ((o as GameObject) ?? ((Component)o).gameObject).transform.root.gameObject.keep = true;
		public static Object FindObjectOfType(Type type) =>
			Host.SceneObjects().SelectMany(g => g.components).FirstOrDefault(c => c && type.IsInstanceOfType(c));
	}

	public class GameObject : Object
	{
		internal List<Component> components = new List<Component>();
		internal bool asset, keep;
		public Transform transform;
		public string tag = "Untagged";
		public int layer;

		public GameObject(string name)
		{
			this.name = name;
			transform = (Transform)Attach(new Transform());
			Host.all.Add(this);
		}

		internal Component Attach(Component c)
		{
			c.go = this;
			components.Add(c);
			return c;
		}

		internal GameObject Clone(Dictionary<Object, Object> map, Transform parent)
		{
			var go = new GameObject(name) { tag = tag, layer = layer };
			map[this] = go;
			map[transform] = go.transform;
			go.transform.parent = parent;
			go.transform.localPosition = transform.localPosition;
			go.transform.localRotation = transform.localRotation;
			go.transform.localScale = transform.localScale;
			foreach (Component c in components)
				if (!(c is Transform) && c) map[c] = go.Attach((Component)Activator.CreateInstance(c.GetType(), true));
			foreach (Transform child in transform.children.ToArray()) child.gameObject.Clone(map, go.transform);
			return go;
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type type)
		{
			// DisallowMultipleComponent is not checked here, so a second component of such a type
			// is added, unlike Unity, which refuses it.
			foreach (RequireComponentAttribute r in type.GetCustomAttributes(typeof(RequireComponentAttribute), true))
				if (!GetComponent(r.type)) AddComponent(r.type);
			Component c = Attach((Component)Activator.CreateInstance(type, true));
			Host.Awaken(new[] { c });
			return c;
		}

		public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
		public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));
		public T[] GetComponentsInChildren<T>() where T : Component =>
			transform.Descendants().SelectMany(t => t.gameObject.components.OfType<T>()).Where(c => c).ToArray();

		/// <summary>
		/// Matches the whole name only, and a name containing '/' is not followed as a path through
		/// the hierarchy as Unity does.
		/// </summary>
		public static GameObject Find(string name) => Host.SceneObjects().FirstOrDefault(g => g.name == name);

		public Rigidbody rigidbody => GetComponent<Rigidbody>();
		public AudioSource audio => GetComponent<AudioSource>();
		public NetworkView networkView => GetComponent<NetworkView>();
		public Renderer renderer => GetComponent<Renderer>();
	}

	public class Component : Object
	{
		internal GameObject go;
		public GameObject gameObject => go;
		public Transform transform => go.transform;
		public override string name { get => go.name; set => go.name = value; }
		public string tag { get => go.tag; set => go.tag = value; }
		public Component GetComponent(Type type) => go.GetComponent(type);
		public T GetComponent<T>() where T : Component => go.GetComponent<T>();
		public T[] GetComponentsInChildren<T>() where T : Component => go.GetComponentsInChildren<T>();
		public Rigidbody rigidbody => go.rigidbody;
		public AudioSource audio => go.audio;
		public NetworkView networkView => go.networkView;
		public Renderer renderer => go.renderer;
		public ConstantForce constantForce => GetComponent<ConstantForce>();
	}

	public class Transform : Component
	{
		[NonSerialized] Transform _parent;
		[NonSerialized] internal List<Transform> children = new List<Transform>();
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;

		public Transform parent
		{
			get => _parent;
			set
			{
				// Keeps the world pose, as the engine does.
				Vector3 p = position;
				Quaternion r = rotation;
				_parent?.children.Remove(this);
				_parent = value;
				_parent?.children.Add(this);
				// Only position and rotation are kept, and localScale stays as it was, unlike
				// Unity, which also keeps the world scale when the parent changes.
				position = p;
				rotation = r;
			}
		}
		public Transform root => _parent ? _parent.root : this;
		internal IEnumerable<Transform> Descendants() => new[] { this }.Concat(children.SelectMany(c => c.Descendants()));

		public Matrix4x4 localToWorldMatrix =>
			_parent ? _parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);
		public Vector3 position
		{
			get => _parent ? _parent.TransformPoint(localPosition) : localPosition;
			set => localPosition = _parent ? _parent.InverseTransformPoint(value) : value;
		}
		public Quaternion rotation
		{
			get => _parent ? _parent.rotation * localRotation : localRotation;
			set => localRotation = _parent ? Quaternion.Inverse(_parent.rotation) * value : value;
		}
		public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 right => rotation * Vector3.right;
		public Vector3 up => rotation * Vector3.up;

		public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint(p);
		public Vector3 InverseTransformPoint(Vector3 p) => localToWorldMatrix.inverse.MultiplyPoint(p);
		public Vector3 TransformDirection(Vector3 d) => rotation * d;
		public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
		/// <summary>
		/// For Space.World the turn is applied to localRotation, so under a rotated parent it is
		/// not about world axes, as it is in Unity, where the world rotation is turned.
		/// </summary>
		public void Rotate(float x, float y, float z, Space space) =>
			localRotation = space == Space.Self ? localRotation * Quaternion.Euler(x, y, z) : Quaternion.Euler(x, y, z) * localRotation;
		public void LookAt(Transform target) => rotation = Quaternion.LookRotation(target.position - position);

		public Transform Find(string path)
		{
			Transform t = this;
			foreach (string part in path.Split('/'))
				if ((t = t.children.FirstOrDefault(c => c && c.name == part)) == null) return null;
			return t;
		}
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
	}

	public class YieldInstruction {}
	public class WaitForSeconds : YieldInstruction
	{
		internal float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}
	public class Coroutine : YieldInstruction
	{
		internal MonoBehaviour owner;
		internal IEnumerator routine;
		internal int frame;
		internal float until;
		internal WWW www;
	}

	public class MonoBehaviour : Behaviour
	{
		[NonSerialized] internal bool started;
		public Coroutine StartCoroutine(string methodName) => StartCoroutine((IEnumerator)Host.Method(GetType(), methodName).Invoke(this, null));
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var co = new Coroutine { owner = this, routine = routine };
			if (Host.Step(co)) Host.coroutines.Add(co);
			return co;
		}
		public void StopAllCoroutines() => Host.coroutines.RemoveAll(c => c.owner == (object)this);
		public static void print(object message) => Debug.Log(message);
	}
}
