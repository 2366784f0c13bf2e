/*
 * Keeps a registry of outline actors and their behaviors, plus a per-tile lookup, and keeps each
 * actor's scene object in step with prop visibility. After a load or level change, RefreshVisible
 * runs every actor through RefreshBehavior, which destroys, updates or creates its behavior.
 * FloorShifted updates only the actor mapped to the shifted tile. Subclasses supply the concrete
 * behavior through InstanceBehavior.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class OutlineManager<T> : Manager<T>, IOutlineManager where T : OutlineManager<T>
{
	public List<OutlineActor> outlineActors { get; private set; } = new List<OutlineActor>();
	public List<OutlineBehavior> outlineBehaviors { get; private set; } = new List<OutlineBehavior>();
	
	/// <summary>
	/// Holds at most one actor per tile, and SetTileActor overwrites any earlier entry for that
	/// tile.
	/// </summary>
	public Dictionary<TilePos, OutlineActor> tileOutlineActors = new Dictionary<TilePos, OutlineActor>();
	
	public override void ResetGame() {
		// Walks from the end so the loop stays valid if Destroy removes the actor from
		// outlineActors.
		for(int i = outlineActors.Count-1; i >= 0; i--) {
			outlineActors[i].Destroy();
		}
		base.ResetGame();
	}

	public virtual void AddOutlineActor(OutlineActor outline) {
		outlineActors.Add(outline);
	}
	public virtual void RemoveOutlineActor(OutlineActor outline) {
		outlineActors.Remove(outline);
	}

	public void AddOutlineBehavior(OutlineBehavior outlineBeh) {
		outlineBehaviors.Add(outlineBeh);
	}
	public void RemoveOutlineBehavior(OutlineBehavior behavior) {
		outlineBehaviors.Remove(behavior);
	}

	public override void PostLoad() {
		base.PostLoad();
		RefreshVisible();
	}
	public override void LevelChanged() {
		base.LevelChanged();
		RefreshVisible();
	}
	public override void FloorShifted(TilePos tile) {
		base.FloorShifted(tile);
		if(tileOutlineActors.TryGetValue(tile, out OutlineActor actor)) {
			if(actor.behavior is OutlineBehavior outlineBeh) {
				outlineBeh.UpdateMesh();
			}
		}
	}

	/// <summary>
	/// The base returns null, so RefreshBehavior discards its new object unless a subclass
	/// overrides this.
	/// </summary>
	public virtual OutlineBehavior InstanceBehavior(GameObject go) {
		return null;
	}
	
	public virtual void RefreshVisible() {
		foreach(OutlineActor outline in outlineActors) {
			RefreshBehavior(outline);
		}
	}
	public void RefreshBehavior(OutlineActor actor) {
		// A hidden category tears down any existing behavior and stops, so nothing is created for
		// it.
		if(!Manager<PropManager>.Instance.IsVisible(actor.VisibilityCategory)) {
			if(actor.behavior != null) {
				Object.Destroy(actor.behavior.gameObject);
				actor.SetBehavior(null);
			}
			return;
		}

		if(actor.behavior is OutlineBehavior outlineBeh) {
			outlineBeh.UpdateMesh();
			return;
		}

		// If InstanceBehavior returns null, this object is destroyed again below.
		GameObject behGo = Object.Instantiate(ManagerBehavior.Instance.prefabs[14]);
		behGo.transform.position = Vector3.zero;
		behGo.transform.parent = ManagerBehavior.Instance.transform;
		
		OutlineBehavior newInstance = InstanceBehavior(behGo);
		if(newInstance != null) {
			actor.SetBehavior(newInstance);
		} else {
			Object.Destroy(behGo);
		}
	}

	public virtual void SetTileActor(TilePos tile, OutlineActor actor) {
		tileOutlineActors[tile] = actor;
	}
	public virtual void ClearTileActor(TilePos tile) {
		tileOutlineActors.Remove(tile);
	}
	public OutlineActor GetActorAt(TilePos tile) {
		return tileOutlineActors.TryGetValue(tile, out var actor) ? actor : null;
	}
}
