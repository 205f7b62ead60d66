// Stand-in for the game engine's math types (the engine cannot be had here): the members the
// game calls, with the engine's conventions (left-handed, Y up, Euler angles applied Z, X, Y,
// column vectors). System.Numerics does the work underneath.
using System;
using SN = System.Numerics;

namespace UnityEngine
{
	public enum Space { World, Self }

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public Vector3(float x, float y) : this(x, y, 0) {}
		public static Vector3 zero => new Vector3(0, 0, 0);
		public static Vector3 one => new Vector3(1, 1, 1);
		public static Vector3 up => new Vector3(0, 1, 0);
		public static Vector3 forward => new Vector3(0, 0, 1);
		public static Vector3 right => new Vector3(1, 0, 0);
		internal SN.Vector3 N => new SN.Vector3(x, y, z);
		internal static Vector3 U(SN.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
		public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
		public float sqrMagnitude => x * x + y * y + z * z;
		public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
		public void Scale(Vector3 s) { x *= s.x; y *= s.y; z *= s.z; }
		public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
		public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
		public static Vector3 Cross(Vector3 a, Vector3 b) => U(SN.Vector3.Cross(a.N, b.N));
		public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
		public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
		public static float Angle(Vector3 a, Vector3 b)
		{
			float d = MathF.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
			return d < 1e-15f ? 0 : MathF.Acos(Mathf.Clamp(Dot(a, b) / d, -1, 1)) * Mathf.Rad2Deg;
		}
		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
		public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
		public static Vector3 operator *(float d, Vector3 a) => a * d;
		public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
		public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
		public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
		public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
		public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
		public override bool Equals(object o) => o is Vector3 v && this == v;
		public override int GetHashCode() => N.GetHashCode();
		public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
	}

	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public static Vector2 zero => new Vector2(0, 0);
		public override string ToString() => $"({x:F1}, {y:F1})";
	}

	public struct Quaternion
	{
		public float x, y, z, w;
		public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
		internal SN.Quaternion N => new SN.Quaternion(x, y, z, w);
		internal static Quaternion U(SN.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
		public static Quaternion identity => new Quaternion(0, 0, 0, 1);
		public static Quaternion AngleAxis(float angle, Vector3 axis) =>
			U(SN.Quaternion.CreateFromAxisAngle(SN.Vector3.Normalize(axis.N), angle * Mathf.Deg2Rad));
		public static Quaternion Euler(float x, float y, float z) =>
			AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
		public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
		public static Quaternion Inverse(Quaternion q) => U(SN.Quaternion.Inverse(q.N));
		public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => U(SN.Quaternion.Normalize(SN.Quaternion.Slerp(a.N, b.N, Mathf.Clamp01(t))));
		public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
		public static Quaternion LookRotation(Vector3 forward, Vector3 up)
		{
			// A zero forward vector gives identity here with no message; Unity also returns
			// identity but logs that the look rotation viewing vector is zero.
			if (forward.sqrMagnitude < 1e-12f) return identity;
			Vector3 f = forward.normalized, r = Vector3.Cross(up, f).normalized;
			if (r.sqrMagnitude < 0.5f) r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : Vector3.forward, f).normalized;
			Vector3 u = Vector3.Cross(f, r);
			var m = new SN.Matrix4x4(r.x, r.y, r.z, 0, u.x, u.y, u.z, 0, f.x, f.y, f.z, 0, 0, 0, 0, 1);
			return U(SN.Quaternion.Normalize(SN.Quaternion.CreateFromRotationMatrix(m)));
		}
		public Vector3 eulerAngles
		{
			get
			{
				var m = SN.Matrix4x4.CreateFromQuaternion(N);
				float ex, ey, ez;
				if (Math.Abs(m.M32) < 0.99999f)
				{
					ex = MathF.Asin(-m.M32); ey = MathF.Atan2(m.M31, m.M33); ez = MathF.Atan2(m.M21, m.M22);
				}
				else
				{
					ex = m.M32 < 0 ? MathF.PI / 2 : -MathF.PI / 2; ey = MathF.Atan2(-m.M13, m.M11); ez = 0;
				}
				return new Vector3(Wrap(ex), Wrap(ey), Wrap(ez));
			}
		}
		static float Wrap(float rad) { float d = rad * Mathf.Rad2Deg % 360; return d < 0 ? d + 360 : d; }
		public static Quaternion operator *(Quaternion a, Quaternion b) => U(SN.Quaternion.Multiply(a.N, b.N));
		public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.U(SN.Vector3.Transform(v.N, q.N));
		/// <summary>
		/// This prints the Euler angles in degrees, unlike Unity, whose Quaternion.ToString prints
		/// the four x, y, z, w components.
		/// </summary>
		public override string ToString() => eulerAngles.ToString();
	}

	public struct Matrix4x4
	{
		// Held transposed: System.Numerics multiplies row vectors.
		internal SN.Matrix4x4 n;
		Matrix4x4(SN.Matrix4x4 n) { this.n = n; }
		public static Matrix4x4 identity => new Matrix4x4(SN.Matrix4x4.Identity);
		public static Matrix4x4 TRS(Vector3 t, Quaternion r, Vector3 s) =>
			new Matrix4x4(SN.Matrix4x4.CreateScale(s.N) * SN.Matrix4x4.CreateFromQuaternion(r.N) * SN.Matrix4x4.CreateTranslation(t.N));
		public Matrix4x4 inverse { get { SN.Matrix4x4.Invert(n, out var i); return new Matrix4x4(i); } }
		public Vector3 MultiplyPoint(Vector3 v) => Vector3.U(SN.Vector3.Transform(v.N, n));
		public Vector3 MultiplyVector(Vector3 v) => Vector3.U(SN.Vector3.TransformNormal(v.N, n));
		public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(b.n * a.n);
	}

	public static class Mathf
	{
		public const float Deg2Rad = MathF.PI / 180, Rad2Deg = 180 / MathF.PI, Infinity = float.PositiveInfinity;
		public static float Abs(float f) => Math.Abs(f);
		public static int Abs(int i) => Math.Abs(i);
		public static float Min(float a, float b) => Math.Min(a, b);
		public static float Max(float a, float b) => Math.Max(a, b);
		public static float Atan2(float y, float x) => MathF.Atan2(y, x);
		public static int RoundToInt(float f) => (int)Math.Round(f);
		public static int FloorToInt(float f) => (int)Math.Floor(f);
		public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
		public static float Clamp01(float v) => Clamp(v, 0, 1);
		public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
		public static float SmoothStep(float from, float to, float t)
		{
			t = Clamp01(t);
			t = -2 * t * t * t + 3 * t * t;
			return to * t + from * (1 - t);
		}
		public static float SmoothDamp(float current, float target, ref float velocity, float smoothTime) =>
			SmoothDamp(current, target, ref velocity, smoothTime, Infinity, Time.deltaTime);
		public static float SmoothDamp(float current, float target, ref float velocity, float smoothTime, float maxSpeed, float deltaTime)
		{
			// A critically damped spring, solved for one step.
			smoothTime = Max(0.0001f, smoothTime);
			float omega = 2 / smoothTime, x = omega * deltaTime;
			float exp = 1 / (1 + x + 0.48f * x * x + 0.235f * x * x * x);
			float change = Clamp(current - target, -maxSpeed * smoothTime, maxSpeed * smoothTime);
			float goal = target;
			target = current - change;
			float temp = (velocity + omega * change) * deltaTime;
			velocity = (velocity - omega * temp) * exp;
			float output = target + (change + temp) * exp;
			if (goal - current > 0 == output > goal)
			{
				output = goal;
				velocity = deltaTime > 0 ? (output - goal) / deltaTime : 0;
			}
			return output;
		}
	}

	public static class Random
	{
		static readonly System.Random rng = new System.Random();
		/// <summary>
		/// NextDouble stays below 1, while Unity's Random.value can also return exactly 1.
		/// </summary>
		public static float value => (float)rng.NextDouble();
		public static int Range(int min, int max) => max > min ? rng.Next(min, max) : min;
	}

	public struct Color
	{
		public float r, g, b, a;
		public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public Color(float r, float g, float b) : this(r, g, b, 1) {}
		public static Color white => new Color(1, 1, 1, 1);
		public static Color red => new Color(1, 0, 0, 1);
		public static Color clear => new Color(0, 0, 0, 0);
		public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
		public static Color Lerp(Color a, Color b, float t)
		{
			t = Mathf.Clamp01(t);
			return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
		}
		public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
	}

	public struct Rect
	{
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}

	public struct Keyframe
	{
		public float time, value;
		public Keyframe(float time, float value) { this.time = time; this.value = value; }
	}

	public class AnimationCurve
	{
		public Keyframe[] keys;
		public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
		public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
		/// <summary>
		/// Unity interpolates each segment as a cubic curve shaped by the keys' tangents, and
		/// Keyframe(time, value) there has zero tangents. A curve through (0, 0) and (1, 1)
		/// therefore gives 0.15625 at 0.25 in Unity but 0.25 here. Only curves with linear
		/// tangents, such as those made by Linear, agree.
		/// </summary>
		public float Evaluate(float t)
		{
			// Linear between keys, held at the ends.
			if (keys.Length == 0) return 0;
			if (t <= keys[0].time) return keys[0].value;
			for (int i = 1; i < keys.Length; i++)
				if (t <= keys[i].time)
				{
					Keyframe a = keys[i - 1], b = keys[i];
					return b.time > a.time ? a.value + (b.value - a.value) * (t - a.time) / (b.time - a.time) : b.value;
				}
			return keys[keys.Length - 1].value;
		}
	}
}
