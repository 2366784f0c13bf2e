// Stand-in for Unity's uGUI package (UnityEngine.UI): mesh effects (BaseMeshEffect, Shadow, Outline) and the
// vertex stream they edit (VertexHelper). Nothing builds or draws a mesh here; the effects only hold their settings.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public abstract class BaseMeshEffect : UIBehaviour
	{
		public abstract void ModifyMesh(VertexHelper vh);
	}

	public class Shadow : BaseMeshEffect
	{
		public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
		public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);

		public override void ModifyMesh(VertexHelper vh) { }

		/// <summary>Appends a copy of verts[start..end) moved by (x, y) and tinted with color.</summary>
		protected void ApplyShadow(List<UIVertex> verts, Color32 color, int start, int end, float x, float y)
		{
			for (int i = start; i < end; i++)
			{
				UIVertex v = verts[i];
				v.position += new Vector3(x, y, 0f);
				v.color = color;
				verts.Add(v);
			}
		}
	}

	public class Outline : Shadow { }

	/// <summary>A triangle stream of UI vertices.</summary>
	public class VertexHelper
	{
		readonly List<UIVertex> stream = new List<UIVertex>();

		public void Clear() => stream.Clear();

		public void GetUIVertexStream(List<UIVertex> output)
		{
			output.Clear();
			output.AddRange(stream);
		}

		public void AddUIVertexTriangleStream(List<UIVertex> verts) => stream.AddRange(verts);
	}
}
