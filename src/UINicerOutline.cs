/*
 * Draws an outline around a UI graphic by running the inherited shadow step eight times, once for
 * each diagonal, horizontal and vertical offset of effectDistance. All the results are then
 * written back into the mesh in a single pass.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UINicerOutline : UINicerShadow {

	public override void ModifyMesh(VertexHelper vh) {
		if (!this.IsActive()) {
			return;
		}

		vh.GetUIVertexStream(verts);

		// Makes room ahead of time for five times the original vertex count, so the list grows
		// less often while the offset copies are added.
		int neededCpacity = verts.Count * 5;
		if (verts.Capacity < neededCpacity) {
			verts.Capacity = neededCpacity;
		}

		float effectX = this.effectDistance.x;
		float effectY = this.effectDistance.y;

		int start = 0;
		int end = verts.Count;
		ApplyShadow(verts, this.effectColor, start, verts.Count, effectX, effectY);
		
		start = end;
		end = verts.Count;
		ApplyShadow(verts, this.effectColor, start, verts.Count, effectX, -effectY);
		
		start = end;
		end = verts.Count;
		ApplyShadow(verts, this.effectColor, start, verts.Count, -effectX, effectY);
		
		start = end;
		end = verts.Count;
		ApplyShadow(verts, this.effectColor, start, verts.Count, -effectX, -effectY);

		start = end;
		end = verts.Count;
		ApplyShadow(verts, this.effectColor, start, verts.Count, effectX, 0);
		
		start = end;
		end = verts.Count;
		ApplyShadow(verts, this.effectColor, start, verts.Count, -effectX, 0);
		
		start = end;
		end = verts.Count;
		ApplyShadow(verts, this.effectColor, start, verts.Count, 0, effectY);

		start = end;
		end = verts.Count;
		ApplyShadow(verts, this.effectColor, start, verts.Count, 0, -effectY);

		// Swaps the helper's contents for the expanded stream, then empties the shared list so the
		// next rebuild starts from nothing.
		vh.Clear();
		vh.AddUIVertexTriangleStream(verts);
		verts.Clear();
	}
}
