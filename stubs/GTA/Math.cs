// Stand-in for the game scripting API's GTA.Math vectors (Vector2, Vector3) with real vector arithmetic.
using System;
using System.Globalization;

namespace GTA.Math
{
	public struct Vector2
	{
		public float X;
		public float Y;

		public Vector2(float x, float y)
		{
			X = x;
			Y = y;
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "X:{0} Y:{1}", X, Y);
		}
	}

	public struct Vector3 : IEquatable<Vector3>
	{
		public float X;
		public float Y;
		public float Z;

		public Vector3(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public static Vector3 Zero => new Vector3(0f, 0f, 0f);
		public static Vector3 WorldUp => new Vector3(0f, 0f, 1f);

		public float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);
		public float LengthSquared() => X * X + Y * Y + Z * Z;

		public void Normalize()
		{
			float len = Length();
			if (len == 0f)
			{
				return;
			}
			X /= len;
			Y /= len;
			Z /= len;
		}

		public Vector3 Normalized => Normalize(this);

		public float DistanceTo(Vector3 position) => (position - this).Length();
		public float DistanceToSquared(Vector3 position) => (position - this).LengthSquared();

		/// <summary>A random point at the given distance from this one, on the horizontal plane.</summary>
		public Vector3 Around(float distance)
		{
			double angle = Rng.NextDouble() * 2.0 * System.Math.PI;
			return this + new Vector3((float)System.Math.Cos(angle) * distance, (float)System.Math.Sin(angle) * distance, 0f);
		}

		private static readonly Random Rng = new Random();

		public static Vector3 Normalize(Vector3 vector)
		{
			vector.Normalize();
			return vector;
		}

		public static float Dot(Vector3 left, Vector3 right) => left.X * right.X + left.Y * right.Y + left.Z * right.Z;

		public static Vector3 Cross(Vector3 left, Vector3 right)
		{
			return new Vector3(
				left.Y * right.Z - left.Z * right.Y,
				left.Z * right.X - left.X * right.Z,
				left.X * right.Y - left.Y * right.X);
		}

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
		public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
		public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.X / s, a.Y / s, a.Z / s);
		public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
		public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

		public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
		public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
		public override int GetHashCode()
		{
			unchecked
			{
				int h = X.GetHashCode();
				h = (h * 397) ^ Y.GetHashCode();
				return (h * 397) ^ Z.GetHashCode();
			}
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "X:{0} Y:{1} Z:{2}", X, Y, Z);
		}
	}
}
