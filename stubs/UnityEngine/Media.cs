// Stand-in for the game engine's sound, graphics, GUI and web members (the engine cannot be had
// here): values are kept so the game can read them back; nothing is drawn and nothing is heard.
// The GUI lists the controls each pass draws, and a host command can click a button or type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace UnityEngine
{
	public class AudioClip : Object {}

	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public float volume = 1, pitch = 1, minDistance = 1, dopplerLevel = 1;
		public int priority = 128;
		public bool loop;
		public bool isPlaying { get; private set; }
		/// <summary>
		/// isPlaying stays true until Stop, whatever the clip or loop setting. In Unity it turns
		/// false when a non-looping clip ends, and Play with no clip does not start playback.
		/// </summary>
		public void Play() => isPlaying = true;
		public void Stop() => isPlaying = false;
	}

	public class AudioHighPassFilter : Behaviour { public float cutoffFrequency = 5000; }
	public class AudioLowPassFilter : Behaviour { public float cutoffFrequency = 5000; }
	public class AudioListener : Behaviour { public static float volume { get; set; } = 1; }

	public class AnimationClip : Object {}
	public class AnimationState { public float speed = 1, normalizedTime; }
	public class Animation : Behaviour
	{
		public List<string> clips = new List<string>();
		[NonSerialized] Dictionary<string, AnimationState> states;
		public bool isPlaying { get; private set; }
		public void AddClip(AnimationClip clip, string name) => clips.Add(name);
		public AnimationState this[string name] =>
			!clips.Contains(name) ? null : (states ??= new Dictionary<string, AnimationState>()).TryGetValue(name, out var s) ? s : states[name] = new AnimationState();
		public void Play() => isPlaying = true;
	}

	public class Material : Object
	{
		readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
		public Material() {}
		public Material(Material source) { name = source.name; colors = new Dictionary<string, Color>(source.colors); }
		public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
		public Color GetColor(string property) => colors.TryGetValue(property, out Color c) ? c : Color.white;
		public void SetColor(string property, Color c) => colors[property] = c;
	}

	public class Renderer : Component
	{
		public Material sharedMaterial;
		[NonSerialized] bool instanced;
		/// <summary>The renderer's own copy of its material, made on first use.</summary>
		public Material material
		{
			get
			{
				if (!instanced) { sharedMaterial = sharedMaterial ? new Material(sharedMaterial) : new Material(); instanced = true; }
				return sharedMaterial;
			}
			set { sharedMaterial = value; instanced = false; }
		}
	}
	public class MeshRenderer : Renderer {}
	public class TrailRenderer : Renderer { public float endWidth = 1; }

	public class ParticleEmitter : Component
	{
		public Vector3 worldVelocity;
		public float minEmission, maxEmission;
		public bool emit;
	}

	public class Camera : Behaviour
	{
		public float fieldOfView = 60;
		public static Camera main => Host.SceneObjects().Where(g => g.tag == "MainCamera").Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c && c.enabled);
		public Vector3 WorldToScreenPoint(Vector3 p)
		{
			Vector3 v = transform.InverseTransformDirection(p - transform.position);
			float f = Screen.height / 2f / MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);
			// This assumes a perspective camera that covers the whole screen; Unity also honours
			// the camera's viewport rect and orthographic mode, which this stub does not have.
			return new Vector3(Screen.width / 2f + v.x / v.z * f, Screen.height / 2f + v.y / v.z * f, v.z);
		}
	}

	public class Texture : Object {}
	public class TextAsset : Object { public string text = ""; }
	public class GUISkin : Object {}

	public class GUIText : Behaviour
	{
		public string text = "";
		public Vector2 pixelOffset;
		[NonSerialized] Material _material;
		public Material material { get => _material ??= new Material(); set => _material = value; }
	}

	public class GUITexture : Behaviour { public Rect pixelInset; }

	/// <summary>Draws nothing: counts the vertices given to it in the current frame.</summary>
	public static class GL
	{
		public const int LINES = 1;
		public static int vertexCount { get; internal set; }
		public static void Begin(int mode) {}
		public static void Color(Color c) {}
		public static void Vertex(Vector3 v) => vertexCount++;
		public static void End() {}
	}

	public static class GUI
	{
		public static GUISkin skin;
		internal static string click;
		internal static readonly Dictionary<int, string> typed = new Dictionary<int, string>();
		static readonly List<string> drawn = new List<string>();
		static int fields;

		internal static void Clear() { click = null; typed.Clear(); drawn.Clear(); }
		internal static void Begin() { drawn.Clear(); fields = 0; }
		internal static string End()
		{
			if (click != null) { Host.Log($"gui: no button \"{click}\""); click = null; }
			typed.Clear();
			return string.Join(" | ", drawn);
		}
		internal static void Add(string kind, string text) => drawn.Add($"{kind} \"{text}\"");
		internal static bool Button(string text)
		{
			Add("button", text);
			if (click != text) return false;
			click = null;
			return true;
		}
		internal static string TextField(string text)
		{
			int n = fields++;
			if (typed.Remove(n, out string value)) text = value;
			Add("field " + n, text);
			return text;
		}
	}

	public static class GUILayout
	{
		public static void BeginArea(Rect area) {}
		public static void EndArea() {}
		public static void BeginHorizontal() {}
		public static void EndHorizontal() {}
		public static void BeginVertical() {}
		public static void EndVertical() {}
		public static void FlexibleSpace() {}
		public static void Label(string text) => GUI.Add("label", text);
		public static void Label(Texture image) => GUI.Add("texture", image ? image.name : "");
		public static bool Button(string text) => GUI.Button(text);
		public static string TextField(string text) => GUI.TextField(text);
	}

	/// <summary>A real HTTP GET, done in the background.</summary>
	public class WWW
	{
		static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
		public string error, text = "";
		public bool isDone { get; private set; }

		public WWW(string url)
		{
			System.Threading.Tasks.Task.Run(async () =>
			{
				try
				{
					HttpResponseMessage r = await client.GetAsync(url);
					text = await r.Content.ReadAsStringAsync();
					if (!r.IsSuccessStatusCode) error = (int)r.StatusCode + " " + r.ReasonPhrase;
				}
				catch (Exception e) { error = e.Message; }
				isDone = true;
			});
		}

		public static string EscapeURL(string s) => System.Net.WebUtility.UrlEncode(s);
	}
}
