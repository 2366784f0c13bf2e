/*
 * Keeps a tannery's slots filled with hides that pass the command's filter and empties the slots
 * this command has finished. Each Tick scans the slots. A finished slot tagged with this command
 * is handled first: the tanner walks to within 0.25 of the tannery and runs FinishTanningHideVerb.
 * Otherwise, when a slot is empty and the rule is not yet satisfied, the tanner withdraws hides,
 * deposits them on the tannery, then starts tanning the first tannable into the first empty slot.
 * The tannery is reserved from Assigned to Unassigned, and CanExecute checks that reservation
 * against the current executor.
 */
using System;
using System.Linq;
using UnityEngine;

public class TanHidesCommand : ProductionCommand
{
	public override ItemRecipe recipe {
		get {return null;}
	}

	public override bool canFilterIngredients {
		get {return true;}
	}

	public override string RelevantSkill()
	{
		return "Crafting";
	}

	public TanHidesCommand(OctSaveInitializer initializer) : base(initializer) {}

	TanneryPropActor tannery;
	public TanHidesCommand(Actor owner, TanneryPropActor tannery) : base (owner)
	{
		this.tannery = tannery;
	}

	public override void VisitFuturePathTargets (CommandCharacterFacet forExecutor, Action<UnityEngine.Vector3> visitor)
	{
		visitor(tannery.pos);
	}

	public override string ToString ()
	{
		return "Tanning Hides";
	}

	public override string GetCommandNoun(string defaultNoun)
	{
		if (ingredientFilter != null)
		{
			return ingredientFilter.GetName();
		}
		return "Hides";
	}

	/// <summary>
	/// Leather counts as product when no filter is set, or when the filter includes the hide type
	/// of the corpse the leather came from.
	/// </summary>
	public override bool IsProduct (IItemType type)
	{
		if (type is LeatherGeneratedItemType leatherType)
		{
			if (ingredientFilter == null) {
				return true;
			} else if (ingredientFilter.Includes(leatherType.corpseType.hideType)) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Counts every slot tagged with this command, whatever its progress, so slots that are still
	/// tanning and slots already finished are both included.
	/// </summary>
	public override int InProgress ()
	{
		int inProgress = 0;
		foreach (var slot in tannery.slots)
		{
			if (slot.command == (Command)this)
			{
				++inProgress;
			}
		}
		return inProgress;
	}

	/// <summary>
	/// With a user filter set, that filter's inclusion is narrowed to what the tannery type can
	/// tan, so it is changed on every call. Without a user filter, the tannery type's own tannable
	/// filter is returned.
	/// </summary>
	public IItemFilter GetFilter()
	{
		IItemFilter filter = tannery.tanneryType.tannableFilter;
		if (ingredientFilter != null)
		{
			ingredientFilter.SetIncluded(filter.Includes);
			filter = ingredientFilter;
		}

		return filter;
	}

	public override bool Valid ()
	{
		if (!base.Valid()) {
			return false;
		}
		if (tannery == null) {
			return false;
		}
		if (tannery.destroyed) {
			return false;
		}
		return true;
	}

	public override bool CanExecute (CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
	{
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}
		if (tannery.inCrate != null) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}
		if (!tannery.CanPathTo(forExecutor.actor)) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}
		// Before assignment the tanner is null, so the check passes only for an unreserved
		// tannery. After assignment the tannery must be reserved by this executor.
		Character tanner = null;
		if (executor != null) {
			tanner = executor.character;
		}
		if (tannery.reservedBy != tanner) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, tannery.type.name + " Reserved By " + (tannery.reservedBy != null ? tannery.reservedBy.GetName() : "Nobody"));
			return false;
		}
		// Same slot scan as in Tick: it notes whether any slot is empty and whether this command
		// owns a finished slot.
		bool hasEmptySlot = false;
		bool hasCompleteSlotWithCommand = false;
		foreach (var slot in tannery.slots)
		{
			if (slot.item == null) {
				hasEmptySlot = true;
				continue;
			}
			if (slot.command == (Command)this && slot.progress >= 1f) {
				hasCompleteSlotWithCommand = true;
				continue;
			}
		}
		// A finished slot of this command always makes the command executable, even when the rule
		// is satisfied or no hides are left.
		if (!hasCompleteSlotWithCommand)
		{
			// Block code 100 is used when the tanning rule reports it is satisfied, so no more
			// hides are submitted.
			if (rule.IsSatisfied(true)) {
				BlockedFor(forExecutor, 100);
				return false;
			}
			if (hasEmptySlot)
			{
				IItemFilter filter = GetFilter();
				// The command blocks for missing hides only when neither the tannery nor the
				// tanner holds any. It then blocks if the player faction has none available, or if
				// the item manager finds none for this character.
				if (tannery.TannableCount(filter) == 0 && forExecutor.character.inventory.CountByFilter(filter) == 0)
				{
					if (Manager<FactionManager>.Instance.playerFaction.GetAvailableItemCountByFilter(filter) == 0)
					{
						BlockedFor(forExecutor, COMMAND_BLOCKED_RESOURCES, "Insufficient Hides");
						return false;
					}
					else if (!Manager<ItemManager>.Instance.HasActorOfFilter(forExecutor.character, filter))
					{
						BlockedFor(forExecutor, COMMAND_BLOCKED_RESOURCES, "Insufficient Hides");
						return false;
					}
				}
			}
		}
		return true;
	}

	public override bool IngredientRelevant (IItemType type)
	{
		return tannery.tanneryType.tannableFilter.Includes(type);
	}

	protected override bool Assigned(OctScriptContext castingContext)
	{
		if (!base.Assigned(castingContext)) {
			return false;
		}
		
		if (!executor.actor.TryReserve(tannery, BlockToCancelReservation)) {
			return false;
		}

		return true;
	}

	protected override void Unassigned(CommandCharacterFacet fromExecutor)
	{
		fromExecutor.actor.ReleaseIfReserved(tannery, BlockToCancelReservation);
		base.Unassigned(fromExecutor);
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		// The command finishes once the rule reports it is complete, before any slot work is done.
		if (rule.IsComplete()) {
			Complete();
			return;
		}

		Character tanner = (Character)executor.actor;
		
		if (bodyVerb != null) {
			if (bodyVerb.complete) {
				bodyVerb = null;
			} else if (bodyVerb.interrupted) {
				bodyVerb = null;
			} else if (bodyVerb.failed) {
				if (bodyVerb is GotoVerb) {
					Blocked(COMMAND_BLOCKED_PATH_FAILED);
					return;
				} else {
					bodyVerb = null;
				}
			}
		}
		
		if (bodyVerb == null) {
			IItemFilter filter = GetFilter();
			int firstEmptySlot = -1;
			int emptySlots = 0;
			int firstCompleteSlot = -1;
			bool hasCompleteSlotWithCommand = false;
			// Records the first empty slot, the number of empty slots, and the first finished slot
			// owned by this command; slots holding other commands' hides are skipped.
			for (int i = 0; i < tannery.slots.Length; ++i)
			{
				if (tannery.slots[i].item == null) {
					if (firstEmptySlot == -1) {
						firstEmptySlot = i;
					}
					++emptySlots;
					continue;
				}
				if (tannery.slots[i].command == (Command)this && tannery.slots[i].progress >= 1f) {
					if (firstCompleteSlot == -1) {
						firstCompleteSlot = i;
					}
					hasCompleteSlotWithCommand = true;
					continue;
				}
			}
			if (hasCompleteSlotWithCommand) {
				if (tannery.GetPathingTargetDistance(tanner) > 0.25f)
				{
					AttemptTransitionToVerb(new GotoVerb(tannery, tannery.pos, true, RelevantSkill(), 0.25f));
				} else {
					AttemptTransitionToVerb(new FinishTanningHideVerb(tannery, firstCompleteSlot));
				}
			} else if (emptySlots > 0) {
				// Buffer submission according to the tanning rule.
				if (rule.IsSatisfied(true)) {
					Blocked(100);
					return;
				}
				// Submit tannable to tannery machine
				int batch = Mathf.Min(emptySlots, rule.MaxBatch());

				int tannableCount = tannery.TannableCount(filter);
				int tannerTannableCount = executor.character.inventory.CountByFilter(filter);
				// The remaining number of hides to withdraw. When it is zero or less, the branches
				// below deposit carried hides or start tanning instead.
				int tannerTannableCapacity = batch - tannableCount - tannerTannableCount - executor.character.inventory.CountByFilter(filter);

				// Character has capacity to withdraw items.
				if (tannerTannableCapacity > 0 && Manager<ItemManager>.Instance.HasActorOfFilter(executor.character, filter)) {
					if (!AttemptExecuteChild(new WithdrawItemsCommand(executor.character, filter, tannerTannableCapacity, tannerTannableCapacity, RelevantSkill()))) {
						Blocked();
					}
				// Character has tannable loaded, deposit from inventory onto tannery.
				} else if (tannerTannableCount > 0) {
					if (!AttemptExecuteChild(new DepositItemsCommand(executor.character, tannery, filter, tannerTannableCount, tannerTannableCount))) {
						Blocked();
					}
				} else if (tannableCount > 0) {
					if (tannery.GetPathingTargetDistance(tanner) > 0.25f)
					{
						AttemptTransitionToVerb(new GotoVerb(tannery, tannery.pos, true, RelevantSkill(), 0.25f));
					} else {
						StackedItem tannableStackedItem;
						StackedItemInstance tannableStackedItemInstance;
						if (!tannery.GetFirstTannable(filter, out tannableStackedItem, out tannableStackedItemInstance)) {
							Blocked();
						} else {
							// This command is passed along with the slot index. The slot scans
							// above and InProgress match slots by comparing slot.command with this
							// command.
							AttemptTransitionToVerb(new BeginTanningHideVerb(tannery, firstEmptySlot, tannableStackedItem, tannableStackedItemInstance, this));
						}
					}
				} else {
					Blocked();
				}
			} else {
				// No slot is empty and none is finished by this command, so every slot is busy.
				Blocked();
			}
		}
	}
}
