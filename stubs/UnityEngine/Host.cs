// Stand-in for the game engine's player loop (the engine cannot be had here): scenes, messages,
// coroutines, time, input and the commands a start program or a test drives it with.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	public static class Host
	{
		internal static List<GameObject> all = new List<GameObject>();
		internal static List<Object> destroyQueue = new List<Object>();
		internal static List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<(string name, Action build)> scenes = new List<(string, Action)>();
		static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
		static List<Component> held;
		static string pendingLevel, lastGui;
		static float fixedTime, waitUntil, frameTime;
		internal static int frame;
		internal static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

		/// <summary>Where print and the host's own lines go.</summary>
		public static TextWriter Out = Console.Out;
		/// <summary>Exceptions the game's code threw; the engine logs them and goes on.</summary>
		public static readonly List<Exception> Errors = new List<Exception>();
		public static bool Quitting { get; private set; }

		public static void AddScene(string name, Action build) => scenes.Add((name, build));

		/// <summary>Marks a built object as an asset: out of the scene, kept, found by name.</summary>
		public static GameObject Prefab(GameObject go)
		{
			foreach (Transform t in go.transform.Descendants()) t.gameObject.asset = true;
			prefabs[go.name] = go;
			return go;
		}

		internal static IEnumerable<GameObject> SceneObjects() => all.Where(g => !g.asset && !g.destroyed);
		internal static void Log(object line) { lock (Out) Out.WriteLine(line); }
		internal static void Error(Exception e)
		{
			while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
			Errors.Add(e);
			Console.Error.WriteLine(e);
		}

		/// <summary>Clears every object, scene and state, for a fresh start in the same process.</summary>
		public static void Reset()
		{
			Network.Reset();
			all.Clear(); destroyQueue.Clear(); coroutines.Clear(); scenes.Clear(); prefabs.Clear(); Errors.Clear();
			pendingLevel = lastGui = null;
			Time.time = fixedTime = waitUntil = Time.levelLoadTime = frame = 0;
			Time.captureFramerate = 0;
			Application.targetFrameRate = -1;
			AudioListener.volume = 1;
			Input.Clear();
			GUI.Clear();
			Quitting = false;
		}

		public static void Start(string scene) => LoadScene(scene, false);

		static void LoadScene(string name, bool notify)
		{
			int index = scenes.FindIndex(s => s.name == name);
			if (index < 0) { Log("no scene " + name); return; }
			foreach (GameObject g in SceneObjects().Where(g => !g.transform.root.gameObject.keep).ToList()) DestroyNow(g);
			Application.loadedLevel = index;
			Time.levelLoadTime = Time.time;
			Network.sceneViews = 0;
			held = new List<Component>();
			scenes[index].build();
			List<Component> woken = held;
			held = null;
			Awaken(woken);
			if (notify) Broadcast("OnLevelWasLoaded", index);
		}

		internal static void LoadLevel(string name) => pendingLevel = name;

		internal static void Awaken(IEnumerable<Component> components)
		{
			if (held != null) { held.AddRange(components); return; }
			foreach (Component c in components.ToList())
			{
				if (!c || c.go.asset) continue;
				if (c is NetworkView v && v.viewID.id == 0) v.viewID = new NetworkViewID(++Network.sceneViews);
				if (c is MonoBehaviour) Send(c, "Awake");
			}
		}

		internal static MethodInfo Method(Type type, string name)
		{
			lock (methods)
			{
				if (methods.TryGetValue((type, name), out MethodInfo m)) return m;
				for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
					m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name);
				return methods[(type, name)] = m;
			}
		}

		/// <summary>Sends a message to one behaviour, if it has the method.</summary>
		internal static void Send(Component c, string name, params object[] args)
		{
			MethodInfo m = Method(c.GetType(), name);
			if (m == null) return;
			try
			{
				object r = m.Invoke(c, m.GetParameters().Length == args.Length ? args : null);
				if (r is IEnumerator e) ((MonoBehaviour)c).StartCoroutine(e);
			}
			catch (Exception e) { Error(e); }
		}

		internal static IEnumerable<MonoBehaviour> Behaviours() =>
			SceneObjects().ToList().SelectMany(g => g.components.OfType<MonoBehaviour>().ToList());

		// The frame's own messages reach only enabled behaviours; the others reach every one.
		static readonly HashSet<string> frameMessages = new HashSet<string> { "FixedUpdate", "Update", "OnRenderObject", "OnGUI" };

		internal static void Broadcast(string name, params object[] args)
		{
			foreach (MonoBehaviour b in Behaviours())
				if (b && (b.enabled || !frameMessages.Contains(name))) Send(b, name, args);
		}

		/// <summary>Start for each new behaviour, also for those the others' Start makes.</summary>
		static void StartAll()
		{
			for (List<MonoBehaviour> fresh; (fresh = Behaviours().Where(b => b && b.enabled && !b.started).ToList()).Count > 0;)
				foreach (MonoBehaviour b in fresh) { b.started = true; Send(b, "Start"); }
		}

		/// <summary>Runs one coroutine to its next yield; false once it has ended.</summary>
		internal static bool Step(Coroutine co)
		{
			try { if (!co.routine.MoveNext()) return false; }
			catch (Exception e) { Error(e); return false; }
			object y = co.routine.Current;
			co.frame = frame + 1;
			co.until = y is WaitForSeconds w ? Time.time + w.seconds : 0;
			co.www = y as WWW;
			return true;
		}

		/// <summary>One frame: fixed steps with physics, Start, Update, coroutines, rendering, GUI, then the end of the frame.</summary>
		public static void Frame()
		{
			frame++;
			float dt = Time.captureFramerate > 0 ? 1f / Time.captureFramerate : frameTime > 0 ? frameTime : 1 / 60f;
			Time.time += dt;
			Network.Poll();
			StartAll();
			while (fixedTime + Time.fixedDeltaTime <= Time.time)
			{
				fixedTime += Time.fixedDeltaTime;
				Time.deltaTime = Time.fixedDeltaTime;
				Broadcast("FixedUpdate");
				Physics.Step(Time.fixedDeltaTime);
			}
			Time.deltaTime = dt;
			StartAll();
			Broadcast("Update");
			foreach (Coroutine co in coroutines.ToList())
				if (!co.owner || !co.owner.go) coroutines.Remove(co);
				else if (frame >= co.frame && Time.time >= co.until && (co.www == null || co.www.isDone) && coroutines.Contains(co) && !Step(co))
					coroutines.Remove(co);
			GL.vertexCount = 0;
			Broadcast("OnRenderObject");
			GUI.Begin();
			Broadcast("OnGUI");
			string gui = GUI.End();
			if (gui != lastGui) Log("gui: " + (lastGui = gui));
			// Queued objects go at the very end of the frame, after OnRenderObject and OnGUI.
			// Unity destroys them after the Update loop but before rendering, so here a destroyed
			// object still renders and draws its GUI that frame.
			foreach (Object o in destroyQueue.ToList()) DestroyNow(o);
			destroyQueue.Clear();
			if (pendingLevel != null) { string level = pendingLevel; pendingLevel = null; LoadScene(level, true); }
			Network.Flush();
			Input.EndFrame();
		}

		static void DestroyNow(Object o)
		{
			if (!o) return;
			if (o is GameObject g)
			{
				foreach (Transform t in g.transform.Descendants().ToList())
				{
					foreach (Component c in t.go.components.ToList()) DestroyNow(c);
					t.go.destroyed = true;
					all.Remove(t.go);
				}
				g.transform.parent?.children.Remove(g.transform);
			}
			else if (o is Component c)
			{
				if (c is MonoBehaviour && !c.go.asset) Send(c, "OnDestroy");
				c.destroyed = true;
				if (!(c is Transform)) c.go.components.Remove(c);
			}
		}

		/// <summary>Applies one command line; see the README for the commands.</summary>
		public static void Exec(string line)
		{
			string[] parts = line.Trim().Split(' ', 2);
			string arg = parts.Length > 1 ? parts[1].Trim() : "";
			switch (parts[0])
			{
				case "": case "#": break;
				case "press": Input.Press(arg); break;
				case "release": Input.Release(arg); break;
				case "tap": Input.Press(arg); Input.taps.Add(arg); break;
				case "axis":
					int space = arg.LastIndexOf(' ');
					Input.axes[arg.Substring(0, space)] = float.Parse(arg.Substring(space + 1), System.Globalization.CultureInfo.InvariantCulture);
					break;
				case "click": GUI.click = arg; break;
				case "type":
					string[] field = arg.Split(' ', 2);
					GUI.typed[int.Parse(field[0])] = field.Length > 1 ? field[1] : "";
					break;
				case "wait": waitUntil = Time.time + float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture); break;
				case "texts":
					foreach (GUIText t in SceneObjects().SelectMany(g => g.components.OfType<GUIText>()).Where(t => t.enabled))
						Log($"text {t.name}: \"{t.text}\"");
					break;
				case "find":
					List<GameObject> found = SceneObjects().Where(g => g.name == arg).ToList();
					if (found.Count == 0) Log("no " + arg);
					foreach (GameObject g in found) Log($"found {arg} at {g.transform.position}");
					break;
				case "quit": Quit(); break;
				default: Log("unknown command: " + line); break;
			}
		}

		/// <summary>Applies commands as the program would, running frames through each wait.</summary>
		public static void Do(params string[] lines)
		{
			foreach (string line in lines)
			{
				Exec(line);
				while (!Quitting && Time.time < waitUntil) Frame();
			}
		}

		public static void Quit()
		{
			if (Quitting) return;
			Broadcast("OnApplicationQuit");
			Network.Disconnect();
			Quitting = true;
		}

		/// <summary>The program's loop: real frame times paced by targetFrameRate, commands read from input.</summary>
		public static void Run(TextReader input)
		{
			var lines = new BlockingCollection<string>();
			new Thread(() =>
			{
				for (string l; (l = input.ReadLine()) != null;) lines.Add(l);
				lines.CompleteAdding();
			}) { IsBackground = true }.Start();
			var clock = Stopwatch.StartNew();
			double last = 0;
			while (!Quitting)
			{
				while (!Quitting && Time.time >= waitUntil && lines.TryTake(out string line)) Exec(line);
				if (!Quitting && lines.IsCompleted && Time.time >= waitUntil) Quit();
				if (Quitting) break;
				double step = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
				double wait = last + step - clock.Elapsed.TotalSeconds;
				if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
				double now = clock.Elapsed.TotalSeconds;
				frameTime = (float)Math.Min(now - last, 0.1);
				last = now;
				Frame();
			}
		}
	}

	public static class Time
	{
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; } = 1 / 60f;
		/// <summary>
		/// This is fixed at 0.02 and read-only here; in Unity the default is the same, but scripts
		/// can set it.
		/// </summary>
		public static float fixedDeltaTime => 0.02f;
		public static int captureFramerate { get; set; }
		internal static float levelLoadTime;
		public static float timeSinceLevelLoad => time - levelLoadTime;
	}

	public static class Application
	{
		public static int targetFrameRate { get; set; } = -1;
		public static int loadedLevel { get; internal set; }
		/// <summary>
		/// This is always false in this stub, while Unity reports true when running inside its
		/// editor.
		/// </summary>
		public static bool isEditor => false;
		public static void LoadLevel(string name) => Host.LoadLevel(name);
	}

	public static class Screen
	{
		/// <summary>
		/// The size is a fixed 1024 by 768 whatever the window, while Unity reports the real screen
		/// or window size.
		/// </summary>
		public static int width => 1024;
		public static int height => 768;
	}

	public static class Debug
	{
		public static void Log(object message) => Host.Log(message);
		/// <summary>
		/// This draws nothing here, while Unity draws the line in the Scene view.
		/// </summary>
		public static void DrawLine(Vector3 start, Vector3 end, Color color) {}
	}

	public enum KeyCode
	{
		/// <summary>
		/// Only the names matter here, since keys are looked up by lower-cased name. The numbers
		/// differ from Unity's, where Backspace is 8 and Alpha0 is 48, and many Unity keys are
		/// missing.
		/// </summary>
		None, Backspace, Tab, Return, Escape, Space, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		UpArrow, DownArrow, RightArrow, LeftArrow, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
		RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
	}

	public static class Input
	{
		static readonly HashSet<string> held = new HashSet<string>(), down = new HashSet<string>(), up = new HashSet<string>();
		internal static readonly List<string> taps = new List<string>();
		internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
		// The input settings' virtual buttons, with the keys the game's hints name.
		static readonly Dictionary<string, string> buttonKeys = new Dictionary<string, string> { ["button a"] = "a", ["button b"] = "space" };

		internal static void Press(string name) { if (held.Add(name.ToLowerInvariant())) down.Add(name.ToLowerInvariant()); }
		internal static void Release(string name) { if (held.Remove(name.ToLowerInvariant())) up.Add(name.ToLowerInvariant()); }
		internal static void EndFrame()
		{
			down.Clear();
			up.Clear();
			foreach (string t in taps) Release(t);
			taps.Clear();
		}
		internal static void Clear() { held.Clear(); down.Clear(); up.Clear(); taps.Clear(); axes.Clear(); }

		static bool Button(HashSet<string> set, string name) =>
			set.Contains(name.ToLowerInvariant()) || buttonKeys.TryGetValue(name.ToLowerInvariant(), out string key) && set.Contains(key);
		public static bool GetKey(KeyCode key) => held.Contains(key.ToString().ToLowerInvariant());
		public static bool GetKeyDown(KeyCode key) => down.Contains(key.ToString().ToLowerInvariant());
		public static bool GetKeyDown(string name) => down.Contains(name.ToLowerInvariant());
		public static bool GetKeyUp(KeyCode key) => up.Contains(key.ToString().ToLowerInvariant());
		public static bool GetButton(string name) => Button(held, name);
		public static bool GetButtonUp(string name) => Button(up, name);
		/// <summary>
		/// An axis that was never set reads 0 here, while Unity throws for an axis missing from its
		/// input settings.
		/// </summary>
		public static float GetAxis(string name) => axes.TryGetValue(name, out float v) ? v : 0;
	}
}
