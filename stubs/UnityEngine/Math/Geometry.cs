// Stand-in for the Unity engine (UnityEngine): geometry types Rect, RectOffset, Bounds, Ray.
using System;
using System.Globalization;

namespace UnityEngine
{
	public struct Rect
	{
		float m_XMin, m_YMin, m_Width, m_Height;

		public Rect(float x, float y, float width, float height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }

		/// <summary>
		/// Unlike Unity's Rect, width and height have no setters here. Resize through the xMin,
		/// yMin, xMax and yMax setters.
		/// </summary>
		public float width => m_Width;
		public float height => m_Height;
		public Vector2 min => new Vector2(xMin, yMin);
		public Vector2 max => new Vector2(xMax, yMax);

		// Setting one edge keeps the opposite edge where it is.
		public float xMin { get => m_XMin; set { float oldMax = xMax; m_XMin = value; m_Width = oldMax - value; } }
		public float yMin { get => m_YMin; set { float oldMax = yMax; m_YMin = value; m_Height = oldMax - value; } }
		public float xMax { get => m_XMin + m_Width; set => m_Width = value - m_XMin; }
		public float yMax { get => m_YMin + m_Height; set => m_Height = value - m_YMin; }

		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", m_XMin, m_YMin, m_Width, m_Height);
	}

	public class RectOffset
	{
		public RectOffset() { }
		public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

		public int left { get; set; }
		public int right { get; set; }
		public int top { get; set; }
		public int bottom { get; set; }
	}

	public struct Bounds
	{
		Vector3 m_Center, m_Extents;

		public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }

		public Vector3 center { get => m_Center; set => m_Center = value; }
		public Vector3 extents { get => m_Extents; set => m_Extents = value; }
		public Vector3 size => m_Extents * 2f;
		public Vector3 min => m_Center - m_Extents;

		// Grows to hold both boxes.
		public void Encapsulate(Bounds bounds)
		{
			Vector3 lo = min, hi = m_Center + m_Extents, blo = bounds.min, bhi = bounds.center + bounds.extents;
			Vector3 newMin = new Vector3(Math.Min(lo.x, blo.x), Math.Min(lo.y, blo.y), Math.Min(lo.z, blo.z));
			Vector3 newMax = Vector3.Max(hi, bhi);
			m_Extents = (newMax - newMin) * 0.5f;
			m_Center = newMin + m_Extents;
		}

		public override string ToString() => "Center: " + m_Center + ", Extents: " + m_Extents;
	}

	public struct Ray
	{
		Vector3 m_Origin, m_Direction;

		public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }

		public Vector3 origin { get => m_Origin; set => m_Origin = value; }
		/// <summary>
		/// Unlike Unity's Ray, whose direction setter normalises the new value, the direction here
		/// can only be set through the constructor.
		/// </summary>
		public Vector3 direction => m_Direction;

		public override string ToString() => "Origin: " + m_Origin + ", Dir: " + m_Direction;
	}
}
