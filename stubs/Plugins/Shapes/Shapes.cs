// Stand-in for the Shapes plug-in (Shapes): line, polyline and sphere components that hold their settings; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

namespace Shapes
{
	public enum LineGeometry { Flat2D, Billboard }
	public enum PolylineGeometry { Flat2D, Billboard }

	public class ShapeRenderer : MonoBehaviour
	{
		public Color Color { get; set; }
	}

	public class Line : ShapeRenderer
	{
		public Vector3 Start { get; set; }
		public Vector3 End { get; set; }
		public LineGeometry Geometry { get; set; }
		public float Thickness { get; set; }
	}

	public class Polyline : ShapeRenderer
	{
		public bool Closed { get; set; }
		public PolylineGeometry Geometry { get; set; }
		public float Thickness { get; set; }

		public void SetPoints(IReadOnlyCollection<Vector3> points, IReadOnlyCollection<Color> colors = null) { }
		public void UpdateMesh(bool force = false) { }
	}

	public class Sphere : ShapeRenderer
	{
		public float Radius { get; set; }
	}
}
