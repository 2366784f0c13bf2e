/*
 * Has a character feed another until the target's Food reaches 90. CanExecute succeeds if food is
 * in the inventory, is carried, or exists anywhere as an item actor; it passes a world actor
 * through the casting context as "target", and Assigned stores it in targetItem. Tick prefers
 * inventory or carried food, otherwise fetches targetItem by withdrawing from a stack or picking
 * it up. It then walks to the target and runs FeedCharacterVerb. Unassigned drops targetItem if it
 * is still carried.
 */
using System;
using UnityEngine;

public class FeedCharacterCommand : Command
{
	public const int FEED_COMMAND_BLOCKED_NO_FOOD = 5000;

	public override string RelevantSkill()
	{
		return "Nursing";
	}

	public FeedCharacterCommand(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public FeedCharacterCommand(Actor owner, Character targetCharacter) : base(owner)
	{
		this.targetCharacter = targetCharacter;
	}

	public override string ToString()
	{
		if (this.targetCharacter != null)
		{
			return "Feeding " + this.targetCharacter.GetName();
		}
		return "Feeding character";
	}

	public override string GetBlockedReason(int code)
	{
		if (code == 5000)
		{
			return "No Food";
		}
		return base.GetBlockedReason(code);
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
	{
		if (!base.CanExecute(forExecutor, castingContext, parent, micro))
		{
			return false;
		}
		InventoryFacet facet = forExecutor.actor.GetFacet<InventoryFacet>();
		// The scope is built with the feeder and the target character before any food is scored.
		new ItemPreds.Scope(forExecutor.character, this.targetCharacter, false, false);
		if (facet.BestByItemScorePred(new ItemScorePred(ItemPreds.FoodItemScorePred)) != null)
		{
			return true;
		}
		foreach (Actor actor in forExecutor.character.carrying)
		{
			ItemActor itemActor = actor as ItemActor;
			if (itemActor != null && ItemPreds.FoodItemScorePred(itemActor.item) > 0f)
			{
				return true;
			}
		}
		// Fallback search over world item actors; finding none blocks the command with "No Food".
		ItemActor foodActor = Manager<ItemManager>.Instance.BestActorByItemScorePred(new ItemScorePred(ItemPreds.FoodItemScorePred));
		if (foodActor == null)
		{
			this.BlockedFor(forExecutor, 5000, null);
			return false;
		}
		if (castingContext != null)
		{
			castingContext.SetValue("target", foodActor);
		}
		return true;
	}

	protected override bool Assigned(OctScriptContext castingContext)
	{
		if (!base.Assigned(castingContext))
		{
			return false;
		}
		if (castingContext != null)
		{
			this.targetItem = castingContext.GetValue<ItemActor>("target");
		}
		return true;
	}

	protected override void Unassigned(CommandCharacterFacet fromExecutor)
	{
		if (this.targetItem != null)
		{
			if (fromExecutor.character.carrying.Contains(this.targetItem))
			{
				fromExecutor.character.Drop(this.targetItem);
			}
			this.targetItem = null;
		}
		base.Unassigned(fromExecutor);
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		new ItemPreds.Scope(this.executor.character, this.targetCharacter, false, false);
		float food = this.targetCharacter.stats.GetStatValue("Food");
		// Feeding stops at 90 Food, not at a full stat.
		if (food >= 90f)
		{
			this.Complete();
			return;
		}
		if (this.targetItem != null)
		{
			// A stale targetItem is forgotten: destroyed, held by another actor, or no longer
			// food, in which case it is dropped first if carried.
			if (this.targetItem.destroyed)
			{
				this.targetItem = null;
			}
			else if (this.targetItem.attachedTo != null && this.targetItem.attachedTo != this.executor.actor)
			{
				this.targetItem = null;
			}
			else if (ItemPreds.FoodItemScorePred(this.targetItem.item) <= 0f)
			{
				if (this.executor.character.carrying.Contains(this.targetItem))
				{
					this.executor.character.Drop(this.targetItem);
				}
				this.targetItem = null;
			}
		}
		if (this.bodyVerb != null)
		{
			if (this.bodyVerb.complete)
			{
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
			Item inventoryItem = this.executor.actor.GetFacet<InventoryFacet>().BestByItemScorePred(new ItemScorePred(ItemPreds.FoodItemScorePred));
			ItemActor bestCarried = null;
			float inventoryScore = (inventoryItem != null) ? ItemPreds.FoodItemScorePred(inventoryItem) : 0f;
			float targetScore = (this.targetItem != null) ? ItemPreds.FoodItemScorePred(this.targetItem.item) : 0f;
			float carriedScore = 0f;
			foreach (Actor actor in this.executor.character.carrying)
			{
				ItemActor carriedActor = actor as ItemActor;
				if (carriedActor != null)
				{
					float score = ItemPreds.FoodItemScorePred(carriedActor.item);
					if (score > carriedScore)
					{
						bestCarried = carriedActor;
						carriedScore = score;
					}
				}
			}
			Item foodItem = null;
			// Both sources must score at least as high as targetItem. Inventory is chosen only if
			// it beats carried food strictly, so carried wins a tie; for example, inventory 5,
			// carried 5 and target 0 picks the carried item.
			if (inventoryScore > 0f && inventoryScore >= targetScore && inventoryScore > carriedScore)
			{
				foodItem = inventoryItem;
			}
			else if (carriedScore > 0f && carriedScore >= targetScore)
			{
				foodItem = bestCarried.item;
			}
			if (foodItem != null)
			{
				if (this.targetCharacter.GetPathingTargetDistance(this.executor.actor, null) <= 0.25f)
				{
					this.AttemptTransitionToVerb(new FeedCharacterVerb(this.targetCharacter, foodItem));
				}
				else
				{
					this.AttemptTransitionToVerb(new GotoVerb(this.targetCharacter, this.targetCharacter.pos, true, "Nursing", 0.25f, null));
				}
			}
			else
			{
				if (this.targetItem == null)
				{
					this.targetItem = Manager<ItemManager>.Instance.BestActorByItemScorePred(new ItemScorePred(ItemPreds.FoodItemScorePred));
				}
				if (this.targetItem != null)
				{
					if (this.targetItem.GetPathingTargetDistance(this.executor.actor, null) <= 0.25f)
					{
						if (this.targetItem.item is StackedItem)
						{
							StackedItemType stackedType = ((StackedItem)this.targetItem.item).stackedType;
							float foodPerItem = 0f;
							foreach (StackedConsumableStatModifier stackedConsumableStatModifier in stackedType.consumableModifiers)
							{
								if (stackedConsumableStatModifier.name == "Food")
								{
									foodPerItem += stackedConsumableStatModifier.delta;
								}
							}
							// Withdraws enough units to reach 90, or 1 if the stack has no Food
							// modifier. Example: Food 60 and 8 per unit gives ceil(3.75) = 4.
							int amount = OctoberMath.CeilToInt((foodPerItem != 0f) ? ((90f - food) / foodPerItem) : 1f);
							this.AttemptTransitionToVerb(new WithdrawItemsVerb(this.targetItem, amount, false, null));
							return;
						}
						// Non-stacked food is picked up through a child command; if that cannot
						// start, the command is blocked.
						if (!this.AttemptExecuteChild(new PickUpActorCommand(this.executor.character, this.targetItem, "Nursing", null)))
						{
							this.Blocked(0, null);
							return;
						}
					}
					else
					{
						this.AttemptTransitionToVerb(new GotoVerb(this.targetItem, this.targetItem.pos, true, "Nursing", 0.25f, null));
					}
				}
				else
				{
					this.Blocked(0, null);
				}
			}
		}
	}

	private Character targetCharacter;

	private ItemActor targetItem;
}
