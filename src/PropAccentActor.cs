/*
 * Stands in for a group of props sharing one spot and routes pathing, fire and burn queries to a
 * key prop chosen among them. Both world constructors register the accent with PropManager, and
 * Destroyed unregisters it and detaches it from each prop. AddProp and RemoveProp pick the key
 * prop again, and removing the last prop destroys the accent. When the key prop's type changes,
 * the accent's Unity behavior is destroyed, and PropManager is asked to refresh the behavior
 * whenever the key prop has one.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An accent corresponding to one or more props of a type.
/// 
/// Used to group props at the same location together to 
/// select one to represent them (roof for a wall, wood pile front for a pile, etc.)
/// 
/// Refreshes its behavior when the key prop changes.
/// 
/// Not disambiguatable by selection -- selecting an accent selects the underlying prop
/// </summary>
public class PropAccentActor : Actor
{
	public PropAccentActor(PropAccentType type, Vector3 pos)
	{
		this.type = type;
		SetPos(pos);

		Manager<PropManager>.Instance.AddAccent(this);
	}

	public PropAccentActor(PropAccentType type, Vector3 pos, float scale, Rotator rot)
	{
		this.type = type;
		SetPos(pos);
		
		SetScale(scale);
		SetRot(rot, true);

		Manager<PropManager>.Instance.AddAccent(this);
	}

	public PropAccentActor(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	protected override void Destroyed()
	{
		Manager<PropManager>.Instance.RemoveAccent(this);

		// Walks from the end so the loop stays valid if a prop drops out of this list while it is
		// being detached.
		for(int i = props.Count - 1; i >= 0; i--)
		{
			props[i].RemoveAccent(this);
		}

		base.Destroyed();
	}

	public override bool SnapToSurface
	{
		get
		{
			return false;
		}
	}

	public PropAccentType type
	{
		get;
		private set;
	}
	
	public List<PropActor> props
	{
		get;
		private set;
	} = new List<PropActor>();
	
	public PropActor keyProp
	{
		get;
		private set;
	}

	public void AddProp(PropActor prop)
	{
		props.Add(prop);
		UpdateKeyProp();
	}

	public void RemoveProp(PropActor prop)
	{
		props.Remove(prop);

		if(props.Count == 0)
		{
			Destroy();
		}
		else
		{
			UpdateKeyProp();
		}
	}

	public void UpdateKeyProp()
	{
		PropActor prevKeyProp = this.keyProp;

		// A completed prop weighs 100 plus its health, a preview 0.1 and anything still being
		// built its build progress, so a built prop at 20 health scores 120 and beats one at 0.7
		// progress. The strict comparison keeps the earlier prop when two scores tie.
		float maxWeight = -1;
		foreach(PropActor prop in props)
		{
			float weight = 0;
			if(prop.buildComplete)
			{
				weight = 100 + prop.health;
			}
			else if(prop.preview)
			{
				weight = 0.1f;
			}
			else
			{
				weight = prop.buildProgress;
			}

			if(weight > maxWeight)
			{
				maxWeight = weight;
				this.keyProp = prop;
			}
		}

		// rebuild behavior on key setting, but destroy outdated behavior always
		if(this.keyProp != prevKeyProp && behavior != null)
		{
			// A new key prop of the same type keeps the current behavior; it is thrown away only
			// on a type change or when either key is null.
			if(this.keyProp == null ||
				prevKeyProp == null ||
				this.keyProp.type != prevKeyProp.type)
			{
				GameObject.Destroy(behavior.gameObject);
				SetBehavior(null);
			}
		}

		if(this.keyProp.behavior != null)
		{
			Manager<PropManager>.Instance.RefreshPropAccentBehavior(this);
		}
	}

	#region pathing

	/// <summary>
	/// Actors are sent to the key prop's interaction spots, so walking to the accent reaches the
	/// prop it represents; without a key prop the Actor defaults apply.
	/// </summary>
	public override bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false)
	{
		if(keyProp != null)
		{
			return keyProp.GetPathingTargetPos(actor, from, out interactPos, interaction, firstValid);
		}
		else
		{
			return base.GetPathingTargetPos(actor, from, out interactPos, interaction, firstValid);
		}
	}

	public override void GetPathingTargetPositions(Actor actor, List<TilePos> positions, string interaction = null)
	{
		if(keyProp != null)
		{
			keyProp.GetPathingTargetPositions(actor, positions, interaction);
		}
		else
		{
			base.GetPathingTargetPositions(actor, positions, interaction);
		}
	}

	#endregion

	#region damage

	public override bool CanFireHit()
	{
		// With no key prop the accent can neither be hit by fire nor burn.
		return keyProp != null && keyProp.CanFireHit();
	}

	public override bool CanBurn()
	{
		return keyProp != null && keyProp.CanBurn();
	}

	public override void Burn(float delta)
	{
		if(keyProp != null)
		{
			// Burn damage goes to the key prop with no instigator, and the accent itself takes
			// none.
			keyProp.Damage(null, delta);
		}
	}

	#endregion

	public float scale
	{
		get;
		private set;
	} = 1f;

	/// <summary>
	/// Only the stored value changes here; unless the behavior is animating, it is handed unit
	/// scale, which PropAccentBehavior.SetScale multiplies by this stored scale.
	/// </summary>
	public void SetScale(float scale)
	{
		this.scale = scale;
		if(accentBeh != null && !accentBeh.IsAnimating())
		{
			accentBeh.SetScale(Vector3.one);
		}
	}

	public PropAccentBehavior accentBeh
	{
		get
		{
			return behavior as PropAccentBehavior;
		}
	}
}
