/*
 * Grappling rope projectile that anchors to a climbing path link when it lands and then answers
 * pathing queries through that link. On landing it drops its item if there is no link or the link
 * has no valid source tile. Otherwise it snaps to the link, issues a player-faction collect
 * command unless micro, and refreshes its behavior so the landed visuals appear. Collect and cut
 * commands share one slot: issuing one cancels the other, and the slot clears itself when the
 * command is destroyed. Decay, detach and destroy all release the path link.
 */
using System.Collections.Generic;
using UnityEngine;

public class ClimbingRopeProjectileActor : ProjectileActor {
	public ClimbingRopeProjectileType ropeType => type as ClimbingRopeProjectileType;
	public ClimbingRopeProjectileBehavior ropeBeh => behavior as ClimbingRopeProjectileBehavior;

	public bool micro {
		get;
		private set;
	}
	public void SetMicro(bool micro) {
		this.micro = micro;
	}

	public Command command {
		get;
		private set;
	}
	/// <summary>
	/// Subscribed to onDestroy of each issued command so the shared slot empties when that command
	/// goes away.
	/// </summary>
	private void ClearCommand(Command command) {
		this.command = null;
	}
	public CollectClimbingRopeCommand collectCommand => command as CollectClimbingRopeCommand;
	public CutClimbingRopeCommand cutCommand => command as CutClimbingRopeCommand;

	/// <summary>
	/// Returns an existing collect command as is; otherwise it cancels whatever command is pending,
	/// such as a cut, before creating a new one for the player faction.
	/// </summary>
	private Command GetOrIssueCollectCommand() {
		if (collectCommand == null) {
			if (command != null) {
				command.Cancel();
			}

			command = new CollectClimbingRopeCommand(Manager<FactionManager>.Instance.playerFaction, this);
			command.onDestroy += ClearCommand;
		}

		return command;
	}
	private Command GetOrIssueCutCommand() {
		if (cutCommand == null) {
			if (command != null) {
				command.Cancel();
			}

			command = new CutClimbingRopeCommand(Manager<FactionManager>.Instance.playerFaction, this);
			command.onDestroy += ClearCommand;
		}

		return command;
	}

	public ClimbPropPathingLinkInstance pathLink {
		get;
		private set;
	}
	/// <summary>
	/// Only unhooks the link's projectile if it still points at this rope, so a link already given
	/// to another rope is left alone.
	/// </summary>
	private void ClearPathLink() {
		if (pathLink != null) {
			if (pathLink.projectile == this) {
				pathLink.SetProjectile(null);
			}

			pathLink = null;
		}
	}

	public ClimbingRopeProjectileActor(Character owner, ClimbingRopeInstancedItemType ropeType, InstancedItem instancedItem, ClimbPropPathingLinkInstance pathLink, Vector3 pos, Vector3 velocity, float damage) : base(owner, ropeType.projectile, pos, velocity, damage, new ProjectileItemSource(instancedItem)) {
		this.pathLink = pathLink;
		pathLink.SetProjectile(this);
	}
	public ClimbingRopeProjectileActor(OctSaveInitializer initializer)
		: base(initializer) {
	}

	public void RefreshLength() {
		if (ropeBeh != null) {
			ropeBeh.RefreshLength();
		}
	}

	/// <summary>
	/// A landed rope uses the attached prefab from the rope type, which carries the
	/// segment-building behavior.
	/// </summary>
	public override ProjectileBehavior GetPrefab() {
		if (inFlight) {
			return type.prefab;
		}
		else {
			return ropeType.attachedPrefab;
		}
	}

	protected override void Land(ProjectileHitResult result, bool canCollect = true) {
		if (pathLink != null) {
			// A link with an invalid source tile cannot anchor the rope, so it falls back to
			// dropping the item at the link.
			if (pathLink.linkedFrom == TilePos.Invalid) {
				DropItemAndDestroy(pathLink.GetPosition());
				return;
			}
			else {
				Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.@global.GetHandle("GrapplingHookLand"));
				// The effect sits 0.375 units ahead along the current yaw; pitch and roll are
				// zeroed so the landed hook rests level.
				Manager<EffectsManager>.Instance.InstanceEffect("HookLand", pathLink.GetPosition() + new Rotator(rotateTo.iyaw, 0, 0).forward * 0.375f);

				SetPos(pathLink.GetPosition());
				rotateTo = new Rotator(rotateTo.iyaw, 0, 0);
			}
		}
		else {
			DropItemAndDestroy(pos);
			return;
		}

		if (!micro) {
			GetOrIssueCollectCommand();
		}
		
		base.Land(result, canCollect);

		// Refreshes only if the rope survived base Land, so the landed visuals are rebuilt only
		// for a live projectile.
		if (!decayed) {
			Manager<ProjectileManager>.Instance.RefreshProjectileBehavior(this);
		}
	}

	protected override void Decayed() {
		ClearPathLink();
		base.Decayed();
	}

	public override void Detached(Actor from) {
		ClearPathLink();
		base.Detached(from);
	}

	protected override void Destroyed() {
		ClearPathLink();
		base.Destroyed();
	}

	public override void VisitProperties(IActorPropertyVisitor visitor) {
		base.VisitProperties(visitor);

		// Both commands use the one shared slot, so the panel reflects whichever is active and
		// issuing one replaces the other.
		visitor.VisitSharedCommandProperty("Collect", GetOrIssueCollectCommand, collectCommand, true);
		visitor.VisitSharedCommandProperty("Cut", GetOrIssueCutCommand, cutCommand, true);

		itemSource.instancedItem.VisitProperties(visitor);
	}

	/// <summary>
	/// For example, a hit of 5 from any causer becomes 10, while a hit with a null causer stays 5.
	/// </summary>
	public override void Damage(Actor causer, float damage) {
		if (causer != null) {
			// 2x damage unless from environment
			damage *= 2;
		}

		base.Damage(causer, damage);
	}

	/// <summary>
	/// These pathing overrides delegate to the path link once the rope has landed and is linked;
	/// otherwise the base projectile answers.
	/// </summary>
	public override bool CanPathTo(Actor actor, string interaction = null) {
		if (!inFlight && pathLink != null) {
			return pathLink.CanPathTo(actor);
		}

		return base.CanPathTo(actor, interaction);
	}

	public override Vector3 GetPathingTargetRefPos() {
		if (!inFlight && pathLink != null) {
			return pathLink.GetPathingTargetRefPos();
		}

		return base.GetPathingTargetRefPos();
	}

	public override void GetPathingTargetPositions(Actor actor, List<TilePos> positions, string interaction = null) {
		if (!inFlight && pathLink != null) {
			pathLink.GetPathingTargetPositions(actor, positions);
			return;
		}

		base.GetPathingTargetPositions(actor, positions);
	}

	public override bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false) {
		if (!inFlight && pathLink != null) {
			return pathLink.GetPathingTargetPos(actor, from, out interactPos);
		}

		return base.GetPathingTargetPos(actor, from, out interactPos);
	}

	public override float GetPathingTargetDistance(Actor actor, string interaction = null) {
		if (!inFlight && pathLink != null) {
			return pathLink.GetPathingTargetDistance(actor);
		}

		return base.GetPathingTargetDistance(actor);
	}
}
