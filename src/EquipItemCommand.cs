/*
 * Makes a character walk to an item actor that it or its faction owns, reserve it and equip it.
 * CanExecute rejects items that are reserved or owned by someone else. Assigned reserves the item
 * and, for micro commands on personal items, makes it the forced choice for its slot. Tick
 * completes once EquipItemVerb finishes, or earlier if the item is gone or ownership changes.
 * Unassigned releases the reservation.
 */
using System;
using UnityEngine;

public class EquipItemCommand : Command
{
	public const int EQUIP_COMMAND_BLOCKED_OWNED_BY_ANOTHER = 5000;

	public EquipItemCommand(Actor owner, ItemActor targetItemActor) : base(owner)
	{
		this.targetItemActor = targetItemActor;
		base.persistOnUnassign = true;
	}

	public EquipItemCommand(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, Action<Vector3> visitor)
	{
		visitor(this.targetItemActor.pos);
	}

	public override string ToString()
	{
		if (this.targetItemActor != null)
		{
			return "Equipping " + this.targetItemActor.item.GetName();
		}
		return "Equipping item";
	}

	public override bool Valid()
	{
		return base.Valid() && !(this.targetItemActor == null) && !this.targetItemActor.destroyed;
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
	{
		if (!base.CanExecute(forExecutor, castingContext, parent, micro))
		{
			return false;
		}
		if (this.targetItemActor != null && this.targetItemActor.reservedBy != null)
		{
			this.BlockedFor(forExecutor, Command.COMMAND_BLOCKED_RESERVED, "Reserved By " + this.targetItemActor.reservedBy.GetName());
			return false;
		}
		Character character = (Character)forExecutor.actor;
		// Faction-owned items must belong to the executor's faction, and personal items to the
		// character; otherwise the command is blocked with code 5000 and the owner's name.
		if (this.targetItemActor.item.belonging.factionOwnership)
		{
			if (this.targetItemActor.item.belonging.owner != character.faction.belongings)
			{
				this.BlockedFor(forExecutor, 5000, "Owned by " + this.targetItemActor.item.belonging.owner.actor.GetName());
				return false;
			}
		}
		else if (this.targetItemActor.item.belonging.owner != character.belongings)
		{
			this.BlockedFor(forExecutor, 5000, "Owned by " + this.targetItemActor.item.belonging.owner.actor.GetName());
			return false;
		}
		return true;
	}

	protected override bool Assigned(OctScriptContext castingContext)
	{
		if (!base.Assigned(castingContext))
		{
			return false;
		}
		// BlockToCancelReservation is registered as the reservation callback; if the item cannot
		// be reserved, assignment fails.
		if (!this.executor.actor.TryReserve(this.targetItemActor, new Action<Actor>(this.BlockToCancelReservation)))
		{
			return false;
		}
		// For a micro order on a personal item, force-equip is cleared on every owned item sharing
		// its equipment slot, then set on the target only if the character owns it.
		if (this.executor.micro && !this.targetItemActor.item.belonging.factionOwnership)
		{
			foreach (BelongingFacet belongingFacet in this.executor.character.belongings.belongings)
			{
				ItemBelongingFacet itemBelongingFacet = belongingFacet as ItemBelongingFacet;
				if (itemBelongingFacet != null && itemBelongingFacet.item.type.definition.equipmentSlot == this.targetItemActor.item.type.definition.equipmentSlot)
				{
					itemBelongingFacet.SetForceEquip(false);
				}
			}
			if (this.targetItemActor.item.belonging.owner == this.executor.character.belongings)
			{
				this.targetItemActor.item.belonging.SetForceEquip(true);
			}
		}
		return true;
	}

	protected override void Unassigned(CommandCharacterFacet fromExecutor)
	{
		if (this.targetItemActor != null)
		{
			fromExecutor.actor.ReleaseIfReserved(this.targetItemActor, new Action<Actor>(this.BlockToCancelReservation));
		}
		base.Unassigned(fromExecutor);
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		Character character = (Character)this.executor.actor;
		// A vanished item or lost ownership ends the command as complete, not blocked.
		if (this.targetItemActor == null || this.targetItemActor.destroyed)
		{
			this.Complete();
			return;
		}
		if (this.targetItemActor.item.belonging.factionOwnership)
		{
			if (this.targetItemActor.item.belonging.owner != character.faction.belongings)
			{
				this.Complete();
				return;
			}
		}
		else if (this.targetItemActor.item.belonging.owner != character.belongings)
		{
			this.Complete();
			return;
		}
		if (this.bodyVerb != null)
		{
			if (this.bodyVerb.complete)
			{
				// Only a finished EquipItemVerb ends the command; a finished GotoVerb is cleared
				// so the step below decides again.
				if (this.bodyVerb is EquipItemVerb)
				{
					this.Complete();
					return;
				}
				this.bodyVerb = null;
			}
			else
			{
				if (this.bodyVerb.interrupted)
				{
					this.Blocked(0, null);
					return;
				}
				if (this.bodyVerb.failed)
				{
					this.Blocked((this.bodyVerb is GotoVerb) ? Command.COMMAND_BLOCKED_PATH_FAILED : 0, null);
					return;
				}
			}
		}
		if (this.bodyVerb == null)
		{
			// Within 0.25 the item is equipped; otherwise the character walks there.
			if (this.targetItemActor.GetPathingTargetDistance(this.executor.actor, null) <= 0.25f)
			{
				this.AttemptTransitionToVerb(new EquipItemVerb(this.targetItemActor));
				return;
			}
			this.AttemptTransitionToVerb(new GotoVerb(this.targetItemActor, this.targetItemActor.pos, false, null, 0.25f, null));
		}
	}

	private ItemActor targetItemActor;
}
