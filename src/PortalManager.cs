/*
 * Owns every live portal. It ticks them each frame and destroys them on reset. It also keeps each
 * portal's visual GameObject matched to whether its tile's layer is hidden. The visual is checked
 * when a portal is added, after loading and whenever the level changes. It is instantiated from
 * the prefab on first need and is deactivated, not destroyed, while hidden.
 */
using System.Collections.Generic;
using UnityEngine;

public class PortalManager : Manager<PortalManager>
{
	List<PortalActor> portals = new List<PortalActor>();

	public void AddPortal(PortalActor actor)
	{
		portals.Add(actor);
		RefreshPortalBehavior(actor);
	}

	public void RemovePortal(PortalActor actor)
	{
		portals.Remove(actor);
	}

	List<PortalBehavior> behaviors = new List<PortalBehavior>();

	public void AddBehavior(PortalBehavior behavior)
	{
		behaviors.Add(behavior);
	}

	public void RemoveBehavior(PortalBehavior behavior)
	{
		behaviors.Remove(behavior);
	}

	GameObject prefab;

	public override void ResetGame()
	{
		base.ResetGame();
		// Iterates backward because each Destroy calls RemovePortal, which shrinks the list.
		for (var i = portals.Count - 1; i >= 0; i--)
		{
			portals[i].Destroy();
		}
	}

	public override void PostLoad()
	{
		base.PostLoad();
		RefreshVisible();
	}

	public override void LevelChanged()
	{
		base.LevelChanged();
		RefreshVisible();
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		// Backward for the same reason: a portal's Tick may destroy it and remove it from the
		// list.
		for (var i = portals.Count - 1; i >= 0; i--)
		{
			portals[i].Tick(dt);
		}
	}

	void RefreshPortalBehavior(PortalActor portal)
	{
		if (!Manager<PropManager>.Instance.LayerHidden(portal.tilePos))
		{
			if (portal.behavior == null)
			{
				// The visual is created only once per portal; later refreshes just toggle its
				// active state.
				var gameObject = Object.Instantiate(prefab);
				portal.SetBehavior(gameObject.AddComponent<PortalBehavior>());
				gameObject.transform.position = portal.pos;
				gameObject.transform.rotation = portal.rot;
				if (portal.actor is Character character)
				{
					// Character portals scale their visual on x and z by the character type's
					// scale, leaving height at 1.
					gameObject.transform.localScale = new Vector3(character.type.scale, 1f, character.type.scale);
				}
				gameObject.transform.parent = ManagerBehavior.Instance.transform;
			}
			else
			{
				if (!portal.behavior.gameObject.activeSelf)
				{
					portal.behavior.gameObject.SetActive(true);
				}
			}
		}
		else if (portal.behavior && portal.behavior.gameObject.activeSelf)
		{
			portal.behavior.gameObject.SetActive(false);
		}
	}

	void RefreshVisible()
	{
		foreach (PortalActor portal in portals)
		{
			RefreshPortalBehavior(portal);
		}
	}
}
