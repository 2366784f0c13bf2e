/*
 * Defines the base world object, Actor, and the small types around it: ability target filters,
 * interaction records and timed animations that drive an ActorBehavior. An Actor keeps its own
 * position and rotation and pushes each change to its behavior and then to every actor attached to
 * it, so a parent's move carries its children along. Actors can reserve one another through cancel
 * callbacks, hold facets that are ticked at their own rates, and track projectiles stuck in them.
 * Destroy tears all of this down in a fixed order and fires onDestroy before the actor is marked
 * destroyed. While a save is loading, SetPos skips surface snapping, so PostLoad must run to place
 * snapping actors on the floor.
 */
using System.Collections.Generic;
using UnityEngine;

#region AbilityTargetTypes

public class SelectedCharacterAbilityTargetType : SelectedAbilityTargetType
{

	public bool selfIfNoTarget = false;
	public bool autoAllies = false;
	public bool autoEnemies = false;

	/// <summary>
	/// A target passes only if the base check passes and it is a Character that is not dead; any
	/// other actor type is rejected.
	/// </summary>
	public override bool TargetIsValid(Actor target)
	{
		if (!base.TargetIsValid(target))
		{
			return false;
		}

		Character targetCharacter = target as Character;
		if (targetCharacter != null)
		{
			return !targetCharacter.dead;
		}

		return false;
	}

	/// <summary>
	/// When not manual, the owning character's current target is added first: an enemy only with
	/// autoEnemies set, and any non-enemy only with autoAllies set. The base collection then runs
	/// in every case, and its result is returned.
	/// </summary>
	public override bool CollectTargets(Ability ability, bool manual = false)
	{
		if (!manual)
		{
			Character chosen = ability.abilities.character.target as Character;
			if(chosen != null)
			{
				if (ability.abilities.character.AreEnemies(chosen, true))
				{
					if (autoEnemies)
					{
						ability.AddTarget(chosen);
					}
				}
				else
				{
					if (autoAllies)
					{
						ability.AddTarget(chosen);
					}
				}
			}
		}

		return base.CollectTargets(ability, manual);
	}

}

public class SelectedFoliageAbilityTargetType : SelectedAbilityTargetType
{
	/// <summary>
	/// Accepts only targets that pass the base check and are Foliage.
	/// </summary>
	public override bool TargetIsValid(Actor target)
	{
		if (!base.TargetIsValid(target))
		{
			return false;
		}

		
		return (target as Foliage) != null;
	}
}

public class SelfAbilityTargetType : AbilityTargetType
{
	/// <summary>
	/// Always targets the actor that owns the ability and reports success.
	/// </summary>
	public override bool CollectTargets(Ability ability, bool manual = false)
	{
		ability.AddTarget(ability.abilities.actor);
		return true;
	}
}

#endregion

#region ThirdPersonInteractions

/// <summary>
/// Immutable record of one interaction that runs an Action. Priority defaults to 50 and available
/// to true.
/// </summary>
public struct GenericThirdPersonInteraction : IThirdPersonInteraction, IOctSaveIgnore
{
	public ThirdPersonInteractionType type { get; private set; }
	public string name { get; private set; }
	public Actor target { get; private set; }
	public System.Action interact { get; private set; }
	public float priority { get; private set; }
	public bool available { get; private set; }

	public GenericThirdPersonInteraction(ThirdPersonInteractionType type, Actor target, string name, System.Action interact, float priority = 50f, bool available=true)
	{
		this.type = type;
		this.name = name;
		this.target = target;
		this.interact = interact;
		this.priority = priority;
		this.available = available;
	}
}

/// <summary>
/// Like GenericThirdPersonInteraction, but holds a delegate that creates a verb instead of an
/// Action to run.
/// </summary>
public struct VerbThirdPersonInteraction : IThirdPersonInteraction, IOctSaveIgnore
{
	public ThirdPersonInteractionType type { get; private set; }
	public string name { get; private set; }
	public Actor target { get; private set; }
	public CreateVerbDelegate createVerb { get; private set; }
	public float priority { get; private set; }
	public bool available { get; private set; }

	public VerbThirdPersonInteraction(ThirdPersonInteractionType type, Actor target, string name, CreateVerbDelegate createVerb, float priority = 50f, bool available=true)
	{
		this.type = type;
		this.name = name;
		this.target = target;
		this.createVerb = createVerb;
		this.priority = priority;
		this.available = available;
	}
}

#endregion

public class Actor : IOctSaveLoaded, IOctSavePostLoad, IPathingTarget
{

	#region Core
	public bool destroying
	{
		get;
		private set;
	}

	[OctSaveIgnoreField]
	bool updatedAttached = false;

	public bool destroyed
	{
		get;
		private set;
	}

	public bool offMap
	{
		get;
		private set;
	}

	public System.Action onDestroy
	{
		get;
		private set;
	}

	public void AddOnDestroy(System.Action onDestroy)
	{
		this.onDestroy += onDestroy;
	}

	public void RemoveOnDestroy(System.Action onDestroy)
	{
		this.onDestroy -= onDestroy;
	}

	#endregion

	#region FacetAccess

	public AudioFacet audio
	{
		get;
		protected set;
	}

	#endregion

	#region Behavior

	public ActorBehavior behavior
	{
		get;
		private set;
	}

	/// <summary>
	/// Unlinks the old behavior before linking the new one, so a behavior never stays pointed at
	/// this actor after being replaced. Every facet gets InitBehavior even when the new behavior is
	/// null. The truth tests use Unity's object conversion, so a destroyed behavior counts as
	/// absent.
	/// </summary>
	public virtual void SetBehavior(ActorBehavior behavior)
	{
		if (this.behavior)
		{
			this.behavior.SetActor(null);
		}

		this.behavior = behavior;

		if (this.behavior)
		{
			this.behavior.SetActor(this);
		}

		foreach (Facet facet in facets)
		{
			facet.InitBehavior(behavior);
		}
	}

	public virtual void BehaviorActiveChanged(bool active)
	{
		foreach (Facet facet in facets)
		{
			facet.BehaviorActiveChanged(active);
		}
	}

	public bool highlighted
	{
		get;
		private set;
	}

	/// <summary>
	/// Only stores the flag; the behavior reads it when RefreshUI redraws.
	/// </summary>
	public void SetHighlighted(bool highlighted)
	{
		this.highlighted = highlighted;

		if (behavior != null)
		{
			behavior.RefreshUI();
		}
	}

	#endregion

	#region Time

	public TimeStamp lastTick
	{
		get;
		private set;
	}

	public void SetLastTick(TimeStamp lastTick)
	{
		this.lastTick = lastTick;
	}

	#endregion

	#region Attachment

	public Actor attachedTo
	{
		get;
		private set;
	}

	public string attachedToTransform
	{
		get;
		private set;
	}

	public List<Actor> attached
	{
		get;
		private set;
	} = new List<Actor>();

	public Vector3 attachmentOffset
	{
		get;
		private set;
	} = Vector3.zero;

	public Rotator attachmentRotOffset
	{
		get;
		private set;
	} = Rotator.Zero;

	public bool attachmentRotYawOnly
	{
		get;
		private set;
	}

	/// <summary>
	/// Links child to this actor, or to one of its behavior's named child transforms. With
	/// maintainPosRot the offsets are computed in the parent's local frame so the child stays where
	/// it is. For example, a parent at (10,0,0) with no rotation and a child at (12,0,0) gives an
	/// offset of (2,0,0). With rotYawOnly only the parent's yaw is undone, so a parent's pitch or
	/// roll will not tilt the child. Without maintainPosRot the offsets are zero and the child
	/// snaps onto the parent or transform.
	/// </summary>
	public virtual void Attach(Actor child, string toTransform = null, bool maintainPosRot=true, bool rotYawOnly=false)
	{
		if (child == this)
		{
			return;
		}

		if (attached.Contains(child))
		{
			Debug.LogWarning("Attaching Multiple Times!");
			return;
		}

		// The child is removed straight from its old parent's list before being relinked here.
		if (child.attachedTo != null)
		{
			Debug.LogWarning("Attaching Something Attached To Someone Else!");
			child.attachedTo.attached.Remove(child);
		}

		attached.Add(child);

		child.attachedTo = this;
		child.attachmentRotYawOnly = rotYawOnly;

		if (maintainPosRot)
		{
			child.attachedToTransform = null;
			Transform childTransform;
			// If the named transform cannot be found, attachedToTransform stays null and the
			// branch below uses the parent's own frame instead.
			if (behavior != null && toTransform != null && behavior.GetChildTransform(toTransform, out childTransform))
			{
				child.attachedToTransform = toTransform;

				Quaternion inverseChildTransform = Quaternion.Inverse(childTransform.rotation);
				child.attachmentOffset = inverseChildTransform * (child.pos - childTransform.position);
				child.attachmentRotOffset = inverseChildTransform * child.rot;

				child.Attached();
			}

			// This also catches a child that was attached to a named transform before, as that
			// name is cleared above; its offset is then recomputed against the parent's own pos and rot.
			if (child.attachedToTransform == null)
			{
				Quaternion inverseRot = Quaternion.Inverse(rot);
				child.attachmentOffset = inverseRot * (child.pos - pos);
				Quaternion inverseRotOffset = Quaternion.Inverse(child.attachmentRotYawOnly ? new Rotator(rot.iyaw, 0, 0) : rot);
				child.attachmentRotOffset = inverseRotOffset * child.rot;

				child.Attached();
			}
		}
		else
		{
			child.attachedToTransform = toTransform;
			child.attachmentOffset = Vector3.zero;
			child.attachmentRotOffset = Rotator.Zero;

			child.Attached();
		}

		// Re-applies the offsets just computed, so with maintainPosRot the child ends where it
		// started and otherwise it moves onto the anchor.
		child.UpdatePosRotFromAttachedTo();
	}

	public virtual void Attached()
	{
	}

	/// <summary>
	/// Clears the child's links and then calls its Detached hook. Position and rotation are left as
	/// they were.
	/// </summary>
	public virtual void Detach(Actor target)
	{
		attached.Remove(target);

		target.attachedTo = null;
		target.attachedToTransform = null;

		target.Detached(this);
	}

	public virtual void Detached(Actor from)
	{
	}

	public Actor GetFirstAttachedByPred(ActorPred pred)
	{
		foreach (Actor attachee in attached)
		{
			if (pred(attachee))
			{
				return attachee;
			}
		}

		return null;
	}

	/// <summary>
	/// Called from SetPos and SetRot, so any move or turn of this actor moves every attached child
	/// at once.
	/// </summary>
	public void UpdateAttached()
	{
		updatedAttached = true;

		foreach (Actor attache in attached)
		{
			attache.UpdatePosRotFromAttachedTo();
		}
	}

	public void UpdateAttachmentOffset(Vector3 offset, Rotator rotOffset)
	{
		attachmentOffset = offset;
		attachmentRotOffset = rotOffset;

		UpdatePosRotFromAttachedTo();
	}

	/// <summary>
	/// Inverse of the offset math in Attach: the stored local offset is rotated by the anchor's
	/// rotation and added to its position. It falls back to the parent's pos and rot when the named
	/// transform is missing or the parent has no behavior.
	/// </summary>
	public virtual void UpdatePosRotFromAttachedTo()
	{
		if (attachedTo != null)
		{
			Transform attachedToTransform;
			if (this.attachedToTransform != null && attachedTo.behavior != null && attachedTo.behavior.GetChildTransform(this.attachedToTransform, out attachedToTransform))
			{
				SetPos(attachedToTransform.position + attachedToTransform.rotation * attachmentOffset);
				SetRot(attachedToTransform.rotation * attachmentRotOffset);
			}
			else
			{
				SetPos(attachedTo.pos + (Quaternion)attachedTo.rot * attachmentOffset);
				SetRot((Quaternion)(attachmentRotYawOnly ? new Rotator(attachedTo.rot.iyaw, 0, 0) : attachedTo.rot) * attachmentRotOffset);
			}
		}
	}

	#endregion

	#region Reservation

	/// <summary>
	/// Held on the reserved actor: one callback for each reservation its holder made. It is null
	/// whenever reservedBy is null.
	/// </summary>
	List<System.Action<Actor>> reservationCancels;

	public List<Actor> reserved
	{
		get;
		private set;
	}

	public Actor reservedBy
	{
		get;
		private set;
	}

	/// <summary>
	/// Succeeds when target is unreserved and either unattached or attached to this actor.
	/// Reserving again from the same holder adds another cancel, like a reference count. A cancel
	/// already present, a destroyed target, a target held by another actor or reserving oneself all
	/// fail.
	/// </summary>
	public bool TryReserve(Actor target, System.Action<Actor> cancel)
	{
		if (target == this)
		{
			return false;
		}

		if (target.destroyed)
		{
			Debug.LogError("Trying to reserve a destroyed actor!");
			return false;
		}

		if (target.reservedBy == this) 
		{
			if (target.reservationCancels.Contains(cancel))
			{
				Debug.LogError("Trying to reserve an actor twice with the same cancel!");
				return false;
			}

			target.reservationCancels.Add(cancel);
			return true;
		}

		if (target.reservedBy != null)
		{
			Debug.LogError("Trying to reserve an actor reserved by someone else!");
			return false;
		}

		if (target.attachedTo != null && target.attachedTo != this)
		{
			Debug.LogError("Trying to reserve an actor attached to something else!");
			return false;
		}

		if (reserved == null)
		{
			reserved = new List<Actor>();
		}

		reserved.Add(target);
		target.reservedBy = this;
		target.reservationCancels = new List<System.Action<Actor>>();
		target.reservationCancels.Add(cancel);

		target.Reserved();

		return true;
	}

	/// <summary>
	/// Removes one cancel. The target is freed only when its last cancel goes: Releasing runs
	/// first, while reservedBy still names this actor. For example, two TryReserve calls need two
	/// matching releases. The reserved list is dropped to null when it empties.
	/// </summary>
	public void ReleaseIfReserved(Actor target, System.Action<Actor> cancel)
	{
		if (target.destroyed)
		{
			return;
		}

		if (reserved == null)
		{
			return;
		}

		if (!reserved.Contains(target))
		{
			return;
		}

		if (target.reservedBy != this)
		{
			return;
		}

		int cancelIndex = target.reservationCancels.IndexOf(cancel);

		if (cancelIndex == -1)
		{
			return;
		}

		target.reservationCancels.RemoveAt(cancelIndex);

		if (target.reservationCancels.Count == 0)
		{
			target.Releasing();

			reserved.Remove(target);
			if (reserved.Count == 0)
			{
				reserved = null;
			}

			target.reservedBy = null;
			target.reservationCancels = null;
		}
	}

	/// <summary>
	/// Frees target at once, whatever cancels it holds, and calls none of them.
	/// </summary>
	public void ForceRelease(Actor target)
	{
		if (target.destroyed)
		{
			return;
		}

		if (reserved == null)
		{
			return;
		}

		if (!reserved.Contains(target))
		{
			return;
		}

		if (target.reservedBy != this)
		{
			return;
		}

		target.Releasing();

		target.reservationCancels = null;
		target.reservedBy = null;

		reserved.Remove(target);
		if (reserved.Count == 0)
		{
			reserved = null;
		}
	}

	/// <summary>
	/// Calls each cancel from last to first; each is expected to release this actor, usually
	/// through ReleaseIfReserved. Returns false if the actor is still reserved afterwards.
	/// </summary>
	public bool CancelReservations()
	{
		if (reservedBy != null)
		{
			int i = reservationCancels.Count - 1;
			while (i >= 0)
			{
				reservationCancels[i](this);

				// A cancel may shrink the list or null it, so the index is clamped. For example,
				// with 3 cancels, calling cancel[2] that releases itself leaves 2, so i becomes 1.
				// If the last release nulls the list, i becomes -1 and the loop ends.
				i = Mathf.Min(i - 1, reservationCancels != null ? reservationCancels.Count - 1 : -1);
			}

			if (reservedBy != null)
			{
				Debug.LogError("Cancel failed to release actor!");
				return false;
			}
		}

		return true;
	}

	public virtual void Reserved()
	{
	}

	public virtual void Releasing()
	{
	}

	#endregion

	#region Pos

	public Vector3 pos
	{
		get;
		private set;
	}

	[field: OctSaveIgnoreField] public TilePos tilePos { get; private set; }

	/// <summary>
	/// Snapping actors are dropped onto the floor under them unless a save is loading; the result
	/// then goes to the behavior and to every attached child. tilePos is always rederived from the
	/// final pos.
	/// </summary>
	public virtual void SetPos(Vector3 pos)
	{
		if (!Manager<OctSaveManager>.Instance.isLoading && this.SnapToSurface)
		{
			int floorHeight = OctoberMath.FloorToInt(pos.y);
			// Starts the floor query just under the top of the current tile: y 3.4 becomes 3.9999,
			// so a floor within that tile is still found.
			pos.y = floorHeight + 1 - 0.0001f;

			BlockingResult result;
			pos.y = Manager<PathingManager>.Instance.GetFloorAt(this, pos, out result, this.SurfaceQuery);

			if(OctoberMath.FloorToInt(pos.y) == -16)
			{
				Debug.LogError("Fell out of world!");
			}

			pos.y += this.SurfaceOffset;
		}

		this.pos = pos;
		tilePos = (TilePos)pos;

		if(behavior)
		{
			behavior.SetPos(pos);

			if (this.SnapToSurface)
			{
				// Rotation depends on the floor normal at pos when snapping, so it is pushed again
				// after moving.
				behavior.SetRot(rot);
			}
		}

		UpdateAttached();
	}

	public virtual bool SnapToSurface => false;
	public Zone allowedZone { get; private set; }

	public virtual bool FloorHeightIncludeBlockers => false;
	public virtual bool FloorHeightIncludeQtrProps => false;
	public virtual bool FloorHeightIncludeProps => true;

	public virtual float SurfaceUpStrength
	{
		get
		{
			if(!this.SnapToSurface)
			{
				return 0f;
			}

			return 1f;
		}
	}

	public virtual BlockingQuery SurfaceQuery
	{
		get
		{
			return BlockingQuery.Movement;
		}
	}

	public virtual float SurfaceOffset => 0f;

	#endregion

	#region Rot

	protected Rotator rawRot
	{
		get;
		private set;
	}

	/// <summary>
	/// Stores the raw rotation. The behavior gets the surface-adjusted rot, not rawRot. The snap
	/// argument is not read here.
	/// </summary>
	public virtual void SetRot(Rotator rawRot, bool snap=false)
	{
		this.rawRot = rawRot;
		if (behavior != null)
		{
			behavior.SetRot(this.rot);
		}

		UpdateAttached();
	}

	/// <summary>
	/// Tilts the stored rotation toward the floor: at strength 1 up is the floor normal, between 0
	/// and 1 it blends from world up toward the normal, and at 0 rawRot is returned. Facing keeps
	/// rawRot's forward. For example, 0.5 gives the normalized halfway vector.
	/// </summary>
	public Rotator rot
	{
		get
		{
			if(this.SurfaceUpStrength == 1f)
			{
				return OctoberUtils.UpLook(Manager<PathingManager>.Instance.FloorNormalAt(pos), rawRot.forward);
			}
			else if (this.SurfaceUpStrength > 0f)
			{
				return OctoberUtils.UpLook(Vector3.Lerp(Vector3.up, Manager<PathingManager>.Instance.FloorNormalAt(pos), this.SurfaceUpStrength).normalized, rawRot.forward);
			}

			return rawRot;
		}
	}

	#endregion

	#region Projectiles

	public CollectActorProjectilesCommand collectProjectiles
	{
		get;
		private set;
	}


	List<ProjectileActor> projectiles;

	/// <summary>
	/// The collect command is created once, when the first projectile without explicitCollection
	/// arrives. Its onDestroy hook clears the reference when the command ends.
	/// </summary>
	public void AddProjectile(ProjectileActor projectile)
	{
		if (projectiles == null)
		{
			projectiles = new List<ProjectileActor>();
		}

		projectiles.Add(projectile);

		if(GetFirstCollectProjectile() != null && collectProjectiles == null)
		{
			collectProjectiles = new CollectActorProjectilesCommand(Manager<FactionManager>.Instance.playerFaction, this);
			collectProjectiles.onDestroy += ClearCollectProjectiles;
		}
	}

	public void RemoveProjectile(ProjectileActor projectile)
	{
		if (projectiles != null)
		{
			projectiles.Remove(projectile);

			// Cancels the command once only explicit-collection projectiles remain.
			// ClearCollectProjectiles is then expected to drop the reference through the onDestroy
			// hook.
			if(GetFirstCollectProjectile() == null && collectProjectiles != null)
			{
				collectProjectiles.Cancel();
			}

			if (projectiles.Count == 0)
			{
				projectiles = null;
			}
		}
	}

	public void EjectProjectiles()
	{
		if (projectiles != null)
		{
			// Runs backwards because each DropItemAndDestroy may remove its projectile from this
			// list.
			for (int i = projectiles.Count - 1; i >= 0; i--)
			{
				projectiles[i].DropItemAndDestroy(pos);
			}
		}
	}

	public ProjectileActor GetFirstCollectProjectile()
	{
		if (projectiles != null)
		{
			foreach (ProjectileActor projectile in projectiles)
			{
				if (!projectile.type.explicitCollection)
				{
					return projectile;
				}
			}
		}

		return null;
	}

	/// <summary>
	/// Compares the command so a callback from an older command cannot clear a newer one.
	/// </summary>
	public void ClearCollectProjectiles(Command command)
	{
		if(this.collectProjectiles == command)
		{
			this.collectProjectiles = null;
		}
	}

	#endregion

	#region Facet

	public List<Facet> facets
	{
		get;
		protected set;
	} = new List<Facet>();

	/// <summary>
	/// Returns the first facet in list order that is a T, or default(T), which is null for
	/// reference types, when none matches. The cast goes through object because T has no
	/// constraint.
	/// </summary>
	public T GetFacet<T>()
	{
		foreach (Facet facet in facets)
		{
			if (facet is T)
			{
				return (T)(object)facet;
			}
		}
		return default(T);
	}

	public Facet GetFacet(System.Type type)
	{
		foreach (Facet facet in facets)
		{
			if (type.IsAssignableFrom(facet.GetType()))
			{
				return facet;
			}
		}
		return null;
	}

	public void AddFacet<T>() where T : new()
	{
		Facet facet = (Facet)(object)new T();
		AddFacet(facet);
	}

	/// <summary>
	/// If no behavior exists yet, InitBehavior runs later when SetBehavior is called.
	/// </summary>
	public void AddFacet(Facet facet)
	{
		facets.Add(facet);
		if (this.behavior != null)
		{
			facet.InitBehavior(this.behavior);
		}
	}

	public void RemoveFacet(Facet facet)
	{
		if (this.facets.Contains(facet))
		{
			this.facets.Remove(facet);
		}
	}

	#endregion

	#region Portals

	public PortalActor portal
	{
		get;
		private set;
	}

	/// <summary>
	/// A previous portal still alive is destroyed before the new one replaces it.
	/// </summary>
	public void SetPortal(PortalActor portal)
	{
		if(this.portal != null && !this.portal.destroyed && !this.portal.destroying)
		{
			this.portal.Destroy();
			this.portal = null;
		}

		this.portal = portal;
	}

	public void PortalIn(Vector3 pos, float begin, float end, bool visible=true)
	{
		new PortalActor((TilePos)pos, this, PortalActor.Type.In, begin, end, visible);
	}

	public void PortalOut(float begin, float end)
	{
		new PortalActor((TilePos)pos, this, PortalActor.Type.Out, begin, end);
	}

	#endregion

	#region Constructor

	/// <summary>
	/// Starts off map at negative infinity and with no behavior, so it is not placed until
	/// PlaceOnMap.
	/// </summary>
	public Actor()
	{
		SetOffMap();
		pos = Vector3.negativeInfinity;
		SetLastTick(Manager<TimeManager>.Instance.seconds);
	}

	public Actor(Vector3 pos)
	{
		// SetPos is virtual, so a derived override runs here before the derived constructor body.
		SetPos(pos);
		SetLastTick(Manager<TimeManager>.Instance.seconds);
	}

	/// <summary>
	/// Leaves every field to the loader; Loaded and PostLoad then restore position.
	/// </summary>
	public Actor(OctSaveInitializer initializer)
	{
	}

	~Actor()
	{
	}

	#endregion

	#region Loaded

	/// <summary>
	/// Re-applies the loaded pos so the behavior and children follow it. Snapping is skipped here
	/// because loading is still in progress.
	/// </summary>
	public virtual void Loaded()
	{
		if(!offMap)
		{
			SetPos(pos);
		}
	}

	/// <summary>
	/// Runs the snap that SetPos skipped while the save was loading.
	/// </summary>
	public virtual void PostLoad()
	{
		if(this.SnapToSurface)
		{
			SetPos(pos);
		}
	}

	#endregion

	#region Update

	public virtual bool AlwaysTickFacets()
	{
		return false;
	}

	/// <summary>
	/// Ticks facets and removes destroyed ones, then refreshes children bound to named transforms
	/// unless something already moved them this tick.
	/// </summary>
	public virtual void Tick(float dt)
	{
		updatedAttached = false;

		bool alwaysTickFacets = AlwaysTickFacets();

		int i = 0;
		while (i < facets.Count)
		{
			Facet facet = facets[i];

			if (facet.destroyed)
			{
				// Not advancing i after RemoveAt keeps the next facet from being skipped.
				facets.RemoveAt(i);
			}
			else
			{
				bool tick = true;
				if (!alwaysTickFacets)
				{
					if (facet.type != null)
					{
						// A facet ticks only when the current time enters a new interval. For
						// example, at 4 ticks per second the interval is 0.25: a last tick at 1.1
						// and now at 1.2 both floor to 4, so it waits, while now at 1.3 floors to
						// 5 and it ticks. tickOffset shifts each facet's boundaries.
						if (facet.type.ticksPerSecond != int.MaxValue)
						{
							float interval = 1.0f / facet.type.ticksPerSecond;
							int lastTick = System.Convert.ToInt32(System.Math.Floor(((facet.lastTick + facet.tickOffset) / interval).value));
							tick = System.Convert.ToInt32(System.Math.Floor(((Manager<TimeManager>.Instance.seconds + facet.tickOffset) / interval).value)) != lastTick;
						}
					}
				}

				if (tick)
				{
	                // The delta passed is the real time since this facet last ticked, not the dt
	                // given to the actor.
	                facet.Tick((float)(Manager<TimeManager>.Instance.seconds - facet.lastTick));
					facet.SetLastTick(Manager<TimeManager>.Instance.seconds);
				}

				// A facet that destroyed itself while ticking keeps i in place, so the next pass
				// removes it.
				if (!facet.destroyed)
				{
					++i;
				}
			}
		}

		if(!updatedAttached && behavior != null)
		{
			foreach (Actor attache in attached)
			{
				if (attache.attachedToTransform != null)
				{
					attache.UpdatePosRotFromAttachedTo();
				}
			}
		}
	}

	#endregion

	#region Pathing

	/// <summary>
	/// Reachability is checked against the target actor's current position, stopping at the first
	/// valid spot.
	/// </summary>
	public virtual bool CanPathTo(Actor actor, string interaction=null)
	{
		Vector3 dummy;
		return this.GetPathingTargetPos(actor, actor.pos, out dummy, interaction, true);
	}

	public virtual Vector3 GetPathingTargetRefPos()
	{
		return Manager<PathingManager>.Instance.ResolveNavPos(pos);
	}

	/// <summary>
	/// By default only this actor's own tile is a valid spot, and only if the querying actor can
	/// walk to it. On failure interactPos is negative infinity.
	/// </summary>
	public virtual bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, string interaction=null, bool firstValid = false)
	{
		if(Manager<PathingManager>.Instance.IsWalkableAndReachable(actor, tilePos))
		{
			interactPos = Manager<PathingManager>.Instance.ResolveNavPos(pos);
			return true;
		}

		interactPos = Vector3.negativeInfinity;
		return false;
	}

	public virtual void GetPathingTargetPositions(Actor actor, List<TilePos> positions, string interaction=null)
	{
		if (Manager<PathingManager>.Instance.IsWalkableAndReachable(actor, tilePos))
		{
			positions.Add(tilePos);
		}
	}

	/// <summary>
	/// float.MaxValue means unreachable. Otherwise it is the distance from the querying actor's nav
	/// position to the interaction spot, with floor height left out.
	/// </summary>
	public virtual float GetPathingTargetDistance(Actor actor, string interaction=null)
	{
		Vector3 refPos = Manager<PathingManager>.Instance.ResolveNavPos(actor.pos);

		Vector3 interactPos;
		if (!GetPathingTargetPos(actor, actor.pos, out interactPos, interaction))
		{
			return float.MaxValue;
		}

		return (OctoberMath.DiffIgnoreFloorHeight(interactPos, refPos)).magnitude;
	}

	#endregion

	#region Property Window

	public virtual bool UseCustomPropertiesWindow()
	{
		return false;
	}

	public virtual UIWindowBehavior ShowCustomPropertiesWindow(UIElementBaseBehavior parent)
	{
		return null;
	}

	#endregion

	#region Blocking

	/// <summary>
	/// By default an actor blocks every query and names itself as the blocker.
	/// </summary>
	public virtual BlockingResult IsBlocking(Actor actor, BlockingQuery query, TilePos pos, TilePos delta)
	{
		// Default to Blocking
		return new BlockingResult(true, this);
	}

	#endregion

	#region Placed / Destroying

	/// <summary>
	/// Destroys only the view, not the actor, and marks it off map.
	/// </summary>
	public virtual void SetOffMap()
	{
		if (this.behavior != null)
		{
			Object.Destroy(this.behavior.gameObject);
			this.behavior = null;
		}

		offMap = true;
	}

	protected virtual void PlaceOnMap(Vector3 pos)
	{
		SetPos(pos);

		offMap = false;
	}

	public virtual bool TryPlaceOnMap(Vector3 pos, float radius)
	{
		return false;
	}

	/// <summary>
	/// destroying is set before Destroyed runs, so a second Destroy made during teardown returns at
	/// once.
	/// </summary>
	public void Destroy()
	{
		if (destroyed)
		{
			return;
		}

		if (destroying)
		{
			return;
		}

		this.destroying = true;

		Destroyed();
	}

	/// <summary>
	/// Order matters. Facets are destroyed and attachments cut before reservations are released
	/// both ways, so release hooks see a detached actor. The behavior's GameObject is destroyed,
	/// and onDestroy listeners run before destroyed is set. Fires and projectiles are ejected only
	/// when the game is not quitting.
	/// </summary>
	protected virtual void Destroyed()
	{
		if (!ManagerBehavior.Instance.quitting)
		{
			Manager<FireManager>.Instance.EjectActorFires(this, 0f);

			EjectProjectiles();
		}

		for (int i = facets.Count - 1; i >= 0; i--)
		{
			facets[i].Destroy();
		}

		if(this.attachedTo != null)
		{
			this.attachedTo.Detach(this);
		}

		for (int i = attached.Count - 1; i >= 0; i--)
		{
			Detach(attached[i]);
		}

		if (this.reservedBy != null)
		{
			this.reservedBy.ForceRelease(this);
		}

		if(this.reserved != null)
		{
			for (int i = reserved.Count - 1; i >= 0; i--)
			{
				ForceRelease(reserved[i]);
			}
		}

		if (behavior != null)
		{
			Object.Destroy(this.behavior.gameObject);
			this.behavior = null;
		}

		if (this.onDestroy != null)
		{
			this.onDestroy();
		}

		this.destroyed = true;
	}

	#endregion

	#region Floor

	public virtual float FloorHeight(Vector3 pos)
	{
		return tilePos.y;
	}

	#endregion
	
	#region TargetPosition

	public virtual Vector3 GetTargetPos()
	{
		// Aims half a unit above the base position.
		return pos + (Vector3.up * 0.5f);
	}

	#endregion

	#region Rain

	public virtual void RainHit()
	{
		Manager<FireManager>.Instance.RainHit(this);
	}

	public virtual float Wetness()
	{
		return 0f;
	}

	#endregion

	#region Inventory

	public virtual void InventoryChanged()
	{
	}

	#endregion

	#region LocalToWorld

	public Vector3 LocalToWorld(Vector3 local)
	{
		// Rotates the local offset by rot, including any surface tilt, and then adds pos.
		return this.pos + (Quaternion)this.rot * local;
	}

	#endregion

	#region INameable

	public virtual string GetName()
	{
		return "";
	}

	#endregion

	#region Fire

	public virtual bool CanFireHit()
	{
		return false;
	}

	public virtual bool CanBurn()
	{
		return false;
	}

	public virtual void Burn(float delta)
	{
		return;
	}

	public virtual bool CanTransferFireTo()
	{
		return true;
	}

	public virtual bool UseDynamicFire()
	{
		return false;
	}

	public virtual int DynamicFireLimit()
	{
		return -1;
	}


	public virtual Vector3 DynamicFireOffset()
	{
		return Vector3.zero;
	}

	public virtual float DynamicFireRange()
	{
		return 0f;
	}

	#endregion

	#region AreaSelect

	public virtual string GetMarqueeSelectName()
	{
		return GetName();
	}

	#endregion

	#region Multiselect

	public virtual string GetMultiselectName()
	{
		return GetName();
	}

	public virtual bool CanAddToSelection(Actor selected)
	{
		// Needs the exact same runtime type, so a subclass and its base cannot be selected
		// together.
		return this.GetType() == selected.GetType();
	}

	#endregion

	#region Properties

	public virtual void VisitProperties(IActorPropertyVisitor visitor)
	{
		foreach (Facet facet in this.facets)
		{
			facet.VisitProperties(visitor);
		}
	}

	public virtual void PropertyTooltip(UIWindowBehavior popup, string property)
	{
	}

	#endregion

	#region MicroInteractions

	public Command IssueFightFireCommand(Character owner)
	{
		return new FightActorFireCommand(owner, this);
	}

	/// <summary>
	/// Facet interactions come first; fighting the fire is offered only while the fire manager
	/// reports this actor burning.
	/// </summary>
	public virtual void VisitMicroInteractions(IMicroInteractionVisitor visitor)
	{
		foreach (Facet facet in this.facets)
		{
			facet.VisitMicroInteractions(visitor);
		}

		if (Manager<FireManager>.Instance.OnFire(this))
		{
			visitor.VisitMicroInteraction("Fight Fire On", IssueFightFireCommand, null);
		}
	}

	#endregion

	#region ContextFunctions

	public virtual void VisitContextFunctions(IContextFunctionVisitor visitor)
	{
		foreach (Facet facet in this.facets)
		{
			facet.VisitContextFunctions(visitor);
		}
	}

	#endregion

	#region ThirdPersonInteractions

	public virtual void VisitThirdPersonInteractions(Character forCharacter, System.Action<IThirdPersonInteraction> visitor)
	{
		foreach (Facet facet in this.facets)
		{
			facet.VisitThirdPersonInteractions(forCharacter, visitor);
		}
	}

	#endregion

	#region Damage

	public virtual void Damage(Actor causer, float damage)
	{
	}

	#endregion

	#region Heal

	public virtual void Heal(float amount)
	{
	}

	#endregion

	#region Notifiable

	public virtual void Notify(string message)
	{
	}

	#endregion
}

public class ActorBehaviorAnimation
{
	#region Core
	/// <summary>
	/// Shared by all animations and pre-incremented, so the first id is 1.
	/// </summary>
	static int nextId = 0;

	public ActorBehavior behavior
	{
		get;
		private set;
	}

	public System.Delegate method
	{
		get;
		private set;
	}

	public int id
	{
		get;
		private set;
	}

	public float start
	{
		get;
		private set;
	}

	public float end
	{
		get;
		private set;
	}

	public ActorBehaviorAnimation(ActorBehavior behavior, System.Delegate method, float start, float end)
	{
		id = ++nextId;

		this.behavior = behavior;
		this.method = method;

		this.start = start;
		this.end = end;
	}
	#endregion

	#region Updating
	public virtual void Apply(float t)
	{
	}

	/// <summary>
	/// Setting start and end to -1 makes any t count as finished. The Vector and Float subclasses
	/// then apply their final value at once, and the action subclass runs its action.
	/// </summary>
	public void Snap()
	{
		start = end = -1f;
		Apply(1.0f);
	}
	#endregion
}

public class ActionActorBehaviorAnimation : ActorBehaviorAnimation
{
	public System.Action action
	{
		get
		{
			return method as System.Action;
		}
	}

	public ActionActorBehaviorAnimation(ActorBehavior behavior, System.Action action, float at) : base(behavior, action, at, at)
	{
	}

	/// <summary>
	/// Ignores t and runs the action every time it is called.
	/// </summary>
	public override void Apply(float t)
	{
		action();
	}
}

public class VectorActorBehaviorAnimation : ActorBehaviorAnimation
{
	public System.Action<Vector3> anim
	{
		get
		{
			return method as System.Action<Vector3>;
		}
	}

	public Vector3 from
	{
		get;
		private set;
	}

	public Vector3 to
	{
		get;
		private set;
	}

	public EasingFunction.Ease function
	{
		get;
		private set;
	}

	public VectorActorBehaviorAnimation(ActorBehavior behavior, System.Action<Vector3> anim, float start, float end, Vector3 from, Vector3 to, EasingFunction.Ease function) : base(behavior, anim, start, end)
	{
		this.from = from;
		this.to = to;
		this.function = function;
	}

	/// <summary>
	/// Does nothing up to start, sets the final value after end and eases in between. For example,
	/// with start 2 and end 4, t = 3 passes 0.5 to the easing function. When start equals end, any
	/// t above start is also above end, so the division never sees zero.
	/// </summary>
	public override void Apply(float t)
	{
		if (t > end)
		{
			anim(to);
		}
		else if (t > start)
		{
			EasingFunction.Function easingFunction = EasingFunction.GetEasingFunction(function);
			anim(Vector3.Lerp(from, to, easingFunction(0f, 1f, (t - start) / (end - start))));
		}
	}
}

public class FloatActorBehaviorAnimation : ActorBehaviorAnimation
{
	public System.Action<float> anim
	{
		get
		{
			return method as System.Action<float>;
		}
	}

	public float from
	{
		get;
		private set;
	}

	public float to
	{
		get;
		private set;
	}

	public EasingFunction.Ease function
	{
		get;
		private set;
	}

	public FloatActorBehaviorAnimation(ActorBehavior behavior, System.Action<float> anim, float start, float end, float from, float to, EasingFunction.Ease function) : base(behavior, anim, start, end)
	{
		this.from = from;
		this.to = to;
		this.function = function;
	}

	/// <summary>
	/// Same timing as the vector version, with the value blended by Mathf.Lerp.
	/// </summary>
	public override void Apply(float t)
	{
		if (t > end)
		{
			anim(to);
		}
		else if (t > start)
		{
			EasingFunction.Function easingFunction = EasingFunction.GetEasingFunction(function);
			anim(Mathf.Lerp(from, to, easingFunction(0f, 1f, (t - start) / (end - start))));
		}
	}
}
