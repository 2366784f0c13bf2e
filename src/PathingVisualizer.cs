/*
 * Draws a yellow billboard polyline from an actor's position along its remaining path and any
 * queued command targets, with a sphere on the last point. SetPather attaches or detaches a
 * PathingFacet. MarkDirty registers this visualizer with PathingManager. Update marks it dirty
 * again once the actor drifts more than 1/16 from where the last rebuild started. Awake must run
 * first because every other method uses the line and sphere it creates.
 */
using Shapes;
using System;
using System.Collections.Generic;
using UnityEngine;

public class PathingVisualizer : MonoBehaviour
{
	Polyline line;
	Sphere end;

	public void SetPather(PathingFacet pather)
	{
		this.pather = pather;
		// Detaching hides the object and empties the line so no stale path remains.
		if (pather == null)
		{
			gameObject.SetActive(false);
			positions.Clear();
			line.SetPoints(positions);
			return;
		}
		MarkDirty();
		gameObject.SetActive(true);
	}

	public void MarkDirty()
	{
		Manager<PathingManager>.Instance.DirtyVisualizer(this);
	}

	public void Awake()
	{
		line = gameObject.AddComponent<Polyline>();
		line.Geometry = PolylineGeometry.Billboard;
		line.Closed = false;
		line.Color = Color.yellow;
		line.Thickness = 1f / 16;

		GameObject endObj = new GameObject();
		endObj.transform.parent = transform;
		end = endObj.AddComponent<Sphere>();
		end.Color = Color.yellow;
		end.Radius = 1f / 8;
	}

	readonly List<Vector3> positions = new List<Vector3>();

	void Add(Vector3 pos)
	{
		// Each point is lifted 0.25 plus the manager's offset for that tile.
		pos.y += 0.25f + Manager<PathingManager>.Instance.GetOffset((TilePos)pos);
		positions.Add(pos);
	}

	public void UpdateLine()
	{
		positions.Clear();
		// Recorded so Update can tell when the actor has moved since this rebuild.
		lastStart = pather.actor.pos;

		Vector3 start = pather.actor.pos;
		// The first point keeps the actor's horizontal position but uses its tile height.
		start.y = pather.actor.tilePos.y;
		Add(start);

		if (pather.PathRemaining() > 0)
		{
			pather.VisitPath((tile, linker) => {
				Add((Vector3)tile);
			});
		}

		if (pather.actor is Character c)
		{
			if (c.commands.command != null)
				c.commands.command.VisitFuturePathTargets(c.commands, Add);
			if (c.commands.queue != null)
				foreach (Command cmd in c.commands.queue)
					cmd.VisitFuturePathTargets(c.commands, Add);
		}

		if (positions.Count > 1)
		{
			// Walks backwards so removals do not shift unvisited indices, keeping the first and
			// last points; e.g. x = 0, 1, 1.3, 3 becomes 0, 1.3, 3.
			for (int i = positions.Count - 2; i >= 1; i--)
			{

				if ((positions[i + 1] - positions[i]).magnitude <= 0.5f)
				{
					positions.RemoveAt(i);
				}
			}

			// Nudges the start 1/8 toward the next point; coincident points normalize to zero and
			// leave it in place.
			Vector3 dir = positions[1] - positions[0];
			dir.Normalize();
			positions[0] += dir * 1f / 8;
		}
		else
		{
			// A lone start point means no path, so nothing is drawn and the sphere is hidden.
			positions.Clear();
		}

		line.SetPoints(positions);
		line.UpdateMesh(true);

		if (positions.Count > 0)
		{
			end.enabled = true;
			end.transform.position = positions[positions.Count - 1];
		}
		else
		{
			end.enabled = false;
		}
	}

	Vector3 lastStart;

	public void Update()
	{
		if ((pather.actor.pos - lastStart).magnitude > 1f / 16)
		{
			MarkDirty();
		}
	}

	public PathingFacet pather { get; private set; }
}
