/*
 * Contract for something actors path to. It reports whether it is destroyed, whether an actor can
 * reach it, a reference position, candidate tiles, a chosen interaction position and a distance,
 * most taking an optional interaction string.
 */
using System.Collections.Generic;
using UnityEngine;

public interface IPathingTarget
{
	bool destroyed { get; }

	bool CanPathTo(Actor actor, string interaction = null);

	Vector3 GetPathingTargetRefPos();

	/// <summary>
	/// Fills the caller's list rather than returning a new one.
	/// </summary>
	void GetPathingTargetPositions(Actor actor, List<TilePos> positions, string interaction = null);

	/// <summary>
	/// Reports success as a bool and the position through the out parameter; firstValid defaults to
	/// false.
	/// </summary>
	bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false);

	float GetPathingTargetDistance(Actor actor, string interaction = null);
}
