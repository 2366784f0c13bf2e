/*
 * Drives a character to eat or drink until the stat named by eatFor ("Food" or "Comfort") reaches
 * a threshold. Each Tick first checks whether the character is satisfied, then drops a tracked
 * item that is gone, held by someone else or no longer scores as food, and reacts to finished or
 * failed verbs. When no verb is running, it picks the best food among carried actors, the
 * inventory and the tracked item, then walks to it, withdraws it, unpacks it or eats it. Buying
 * from another faction pays, records a deal, takes ownership and adds a bonus to itemWeight. Seat
 * reservations for the eating spot are released through CancelSeatReservation and in Unassigned.
 */
using System;
using UnityEngine;

public class EatCommand : Command
{
	/// <summary>
	/// Code that CanExecute passes to BlockedFor when the eat instinct reports no food access;
	/// GetBlockedReason turns it into "No Food".
	/// </summary>
	public const int EAT_COMMAND_BLOCKED_NO_FOOD = 5000;


	/// <summary>
	/// Spot where the character eats, or RelaxSpot.None when none is chosen; it is reset to None
	/// whenever its seat reservation is lost or a move to it cannot start.
	/// </summary>
	public RelaxSpot targetSpot { get; private set; }

	/// <summary>
	/// Also used as the WithdrawItemsVerb callback, so the withdrawn actor's item becomes the
	/// tracked item; a null actor clears it.
	/// </summary>
	public void SetItem(ItemActor itemActor)
	{
		if (itemActor != null)
		{
			this.item = itemActor.item;
		}
		else
		{
			this.item = null;
		}
		// Resetting the weight drops any purchase bonus, so a newly set item competes on its own
		// score.
		this.itemWeight = 0f;
	}

	public void SetItem(Item item)
	{
		this.item = item;
		this.itemWeight = 0f;
	}

	public void ClearItem()
	{
		this.item = null;
		this.itemWeight = 0f;
	}

	public EatCommand(Actor owner, string eatFor = "Food") : base(owner)
	{
		this.eatFor = eatFor;
	}

	public EatCommand(Actor owner, Item item, string eatFor = "Food") : base(owner)
	{
		this.item = item;
		this.eatFor = eatFor;
		// Snapshot of the stat at construction; Tick completes only once the stat rises strictly
		// above it. The other constructors leave it at float.MinValue, so there only the threshold
		// counts.
		this.minSatisfied = this.assignee.character.stats.GetStatValue(eatFor);
		this.itemWeight = 0f;
	}

	public EatCommand(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public override string ToString()
	{
		string text = "Eating";
		// Any other stat name shows as "Eating".
		if (this.eatFor == "Comfort")
		{
			text = "Drinking";
		}
		EatUpperVerb eatUpperVerb = this.upperVerb as EatUpperVerb;
		if (eatUpperVerb != null)
		{
			return text + " " + eatUpperVerb.item.GetName();
		}
		return text;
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
		// With no preset item, the command is blocked only if an eat instinct exists and reports
		// no food access; a character without that instinct passes.
		if (this.item == null)
		{
			EatInstinct eatInstinct = forExecutor.character.instincts.GetInstinctOfType<EatInstinct>();
			if (eatInstinct != null && !eatInstinct.hasFoodAccess)
			{
				this.BlockedFor(forExecutor, 5000, null);
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Reservation callback, called with the reserved actor; it acts only if that actor is the
	/// current seat, releasing it and forgetting the spot.
	/// </summary>
	private void CancelSeatReservation(Actor actor)
	{
		if (actor == this.targetSpot.seat)
		{
			if (this.executor != null)
			{
				this.executor.actor.ReleaseIfReserved(actor, new Action<Actor>(this.CancelSeatReservation));
			}
			this.targetSpot = RelaxSpot.None;
		}
	}

	protected override bool Assigned(OctScriptContext castingContext)
	{
		if (!base.Assigned(castingContext))
		{
			return false;
		}
		if (this.item == null)
		{
			EatInstinct instinctOfType = this.executor.character.instincts.GetInstinctOfType<EatInstinct>();
			if (instinctOfType != null)
			{
				// Preselects the instinct's nearby food so the first Tick has an item to compare
				// against.
				this.SetItem(instinctOfType.nearbyFood);
			}
		}
		return true;
	}

	protected override void Unassigned(CommandCharacterFacet fromExecutor)
	{
		if (this.targetSpot.seat != null)
		{
			fromExecutor.actor.ReleaseIfReserved(this.targetSpot.seat, new Action<Actor>(this.CancelSeatReservation));
		}
		// Whatever the character carries is dropped or stored when the command leaves it.
		fromExecutor.character.DropOrStoreAll(null);
		base.Unassigned(fromExecutor);
	}

	public override bool ContinueSitting()
	{
		// Sitting continues only while the character is at the spot this command chose.
		return this.executor.character.relaxSpot == this.targetSpot;
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		// The scope is built with the executor as both eater and target, plus the Comfort flag,
		// before any FoodItemScorePred call below; the object itself is not kept.
		new ItemPreds.Scope(this.executor.character, this.executor.character, this.eatFor == "Comfort", this.executor.micro);
		float statValue = this.executor.character.stats.GetStatValue(this.eatFor);
		// The default of 25 is raised to 75 for micro commands, during a feast, for non-player
		// factions, during the "eat" schedule when eating Food, or during "relax" when drinking.
		// Example: a player character at Food 40 outside those cases completes, but during "eat"
		// it keeps eating until 75.
		float threshold = 25f;
		FeastMoment moment = this.executor.character.GetMoment<FeastMoment>();
		string scheduleAt = this.executor.character.GetScheduleAt(-1);
		if (this.executor.micro)
		{
			threshold = 75f;
		}
		else if (moment != null)
		{
			threshold = 75f;
		}
		else if (!Manager<FactionManager>.Instance.IsPlayerFaction(this.executor.character.faction))
		{
			threshold = 75f;
		}
		else if (scheduleAt == "eat")
		{
			if (this.eatFor == "Food")
			{
				threshold = 75f;
			}
		}
		else if (scheduleAt == "relax" && this.eatFor == "Comfort")
		{
			threshold = 75f;
		}
		// While a feast is gathering, the stat check is skipped and the command never completes
		// here.
		if (moment == null || moment.state != FeastMoment.State.Gathering)
		{
			if (statValue > this.minSatisfied && statValue >= threshold)
			{
				this.Complete();
				return;
			}
		}
		if (this.item != null)
		{
			// A destroyed item ends a micro command; otherwise the choice below searches for other
			// food.
			if (this.item.destroyed)
			{
				this.ClearItem();
				if (this.executor.micro)
				{
					this.Complete();
					return;
				}
			}
			else
			{
				ItemActor inActor = this.item.inActor;
				// An item attached to another actor is lost to this character; a micro command
				// cancels instead of completing.
				if (inActor != null && inActor.attachedTo != null && inActor.attachedTo != this.executor.actor)
				{
					this.ClearItem();
					if (this.executor.micro)
					{
						this.Cancel();
						return;
					}
				}
			}
			if (this.item != null && ItemPreds.FoodItemScorePred(this.item) <= 0f)
			{
				this.ClearItem();
				if (this.executor.micro)
				{
					this.Complete();
					return;
				}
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
					// A failed GotoVerb reports a path failure; any other failure blocks with code
					// 0.
					this.Blocked((this.bodyVerb is GotoVerb) ? Command.COMMAND_BLOCKED_PATH_FAILED : 0, null);
					return;
				}
			}
		}
		if (this.upperVerb != null)
		{
			if (this.upperVerb.complete)
			{
				this.upperVerb = null;
			}
			else
			{
				if (this.upperVerb.interrupted)
				{
					this.Blocked(0, null);
					return;
				}
				if (this.upperVerb.failed)
				{
					this.Blocked(0, null);
					return;
				}
			}
		}
		// A new step is chosen only when neither verb is running.
		if (this.bodyVerb == null && this.upperVerb == null)
		{
			RelaxInstinct relaxInstinct = this.executor.character.instincts.GetInstinctOfType<RelaxInstinct>();
			Item item = null;
			// A micro command eats only the item it was given and never searches.
			if (this.executor.micro)
			{
				item = this.item;
			}
			else
			{
				Item inventoryItem = this.executor.actor.GetFacet<InventoryFacet>().BestByItemScorePred(new ItemScorePred(ItemPreds.FoodItemScorePred));
				ItemActor bestCarried = null;
				float inventoryScore = (inventoryItem != null) ? ItemPreds.FoodItemScorePred(inventoryItem) : 0f;
				// After a purchase itemWeight is 25, which favours the bought item over equal or
				// slightly better food.
				float currentScore = (this.item != null) ? (ItemPreds.FoodItemScorePred(this.item) + this.itemWeight) : 0f;
				float carriedScore = 0f;
				// Keeps the highest-scoring carried item, with the first one winning ties. The
				// bonus is added only when the current best is the tracked item, and it then
				// raises the bar for later carried items.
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
							if (bestCarried.item == this.item)
							{
								carriedScore += this.itemWeight;
							}
						}
					}
				}
				if (carriedScore > 0f)
				{
					// Carried food wins ties. Otherwise it is stored and the tick ends, so the
					// next tick compares again; for example, carried 10 against inventory 20 puts
					// the carried item away.
					if (carriedScore >= currentScore && carriedScore >= inventoryScore)
					{
						item = bestCarried.item;
					}
					else
					{
						bestCarried.item.SetInInventory(this.executor.character.inventory);
						return;
					}
				}
				else if (inventoryScore > 0f && inventoryScore >= currentScore)
				{
					item = inventoryItem;
				}
				else
				{
					if (this.item == null)
					{
						EatInstinct eatInstinct = this.executor.character.instincts.GetInstinctOfType<EatInstinct>();
						if (eatInstinct != null)
						{
							this.SetItem(eatInstinct.nearbyFood);
						}
					}
					if (this.item != null)
					{
						item = this.item;
					}
					else
					{
						this.Blocked(0, null);
						return;
					}
				}
			}
			if (item == null)
			{
				this.Blocked(0, null);
			}
			else if (item.inActor != null)
			{
				// Units to withdraw from a stack; 1 for single items.
				int amount = 1;
				StackedItem stackedItem = item as StackedItem;
				if (stackedItem != null)
				{
					foreach (StackedConsumableStatModifier stackedConsumableStatModifier in stackedItem.stackedType.consumableModifiers)
					{
						if (stackedConsumableStatModifier.name == this.eatFor)
						{
							// Units needed to reach the threshold, at least 1. Example: threshold
							// 75, stat 40, delta 10 gives ceil(3.5) = 4.
							amount = Mathf.Max(OctoberMath.CeilToInt((threshold - statValue) / stackedConsumableStatModifier.delta), 1);
							break;
						}
					}
					INutrition nutrition = stackedItem.type.definition as INutrition;
					// Food owned by another faction is capped at a quarter of the pawn's budget
					// over the unit price. Example: budget 100, price 5 gives floor(25 / 5) = 5,
					// so an amount of 4 stays 4.
					if (nutrition != null && stackedItem.belonging.owner != null)
					{
						Faction seller = stackedItem.belonging.owner.actor as Faction;
						if (seller != null && seller != this.executor.character.faction)
						{
							float itemMarkup = seller.GetItemMarkup(stackedItem.type);
							float nutritionValue = nutrition.Value();
							float price = nutritionValue * itemMarkup;
							if (price > 0f)
							{
								amount = Mathf.Min(amount, Mathf.FloorToInt(this.executor.character.pawn.budget * 0.25f / price));
								amount = StackedItemType.MaintainMultiplier(amount, nutritionValue, itemMarkup);
							}
						}
					}
				}
				// Attached to the character means it is being carried, so the purchase settles
				// here before eating.
				if (item.inActor.attachedTo == this.executor.character)
				{
					INutrition soldNutrition = item.type.definition as INutrition;
					if (soldNutrition != null && item.belonging.owner != null)
					{
						Faction sellerFaction = item.belonging.owner.actor as Faction;
						if (sellerFaction != null && sellerFaction != this.executor.character.faction)
						{
							StackedItem stack = item as StackedItem;
							if (stack != null)
							{
								// Units beyond amount are split into a new stack and dropped where
								// the stack lies. Example: 6 units with an amount of 4 drops 2.
								if (stack.instances.Count > amount)
								{
									StackedItem surplus = (StackedItem)stack.type.NewItem();
									stack.TransferInstances(surplus, stack.instances.Count - amount);
									Manager<ItemManager>.Instance.DropItem(stack.pos, surplus, Ignored.No, Log.None, null);
								}
								else if (stack.instances.Count < amount)
								{
									// A shortfall is taken from the seller, then amount is set to
									// whatever the stack now holds.
									sellerFaction.Transfer(stack.type, amount - stack.instances.Count, stack);
									amount = stack.instances.Count;
								}
							}
							float value = soldNutrition.Value();
							float markup = sellerFaction.GetItemMarkup(item.type);
							// Payment is amount × value × markup, rounded. Example: 4 × 2 × 1.5 =
							// 12.
							int payment = Mathf.RoundToInt((float)amount * value * markup);
							if (payment > 0)
							{
								this.executor.character.PayPlayer(payment, "sales");
							}
							Kingdom kingdom = sellerFaction.kingdom;
							if (kingdom != null)
							{
								Pawn pawn = this.executor.character.pawn;
								if (pawn != null)
								{
									int dealAmount = Mathf.RoundToInt((float)amount * value);
									if (dealAmount > 0f)
									{
										pawn.AddDeal(kingdom.ruler, item.type, dealAmount, payment, false, 1f);
									}
								}
							}
							Manager<ItemManager>.Instance.ItemRemoved("sold", item.type, amount, sellerFaction.belongings);
							// The item now belongs to the eater's faction, and the weight keeps it
							// preferred on later ticks.
							item.belonging.SetOwner(this.executor.character.faction.belongings, BelongingFacet.OwnerChangeReason.General, true);
							this.itemWeight = 25f;
						}
					}
					// A spot is searched for only once; if its seat cannot be reserved, eating
					// goes ahead without a spot.
					if (this.targetSpot == RelaxSpot.None && relaxInstinct != null)
					{
						this.targetSpot = relaxInstinct.FindRelaxingSpot(true);
						if (this.targetSpot.seat != null && !this.executor.character.TryReserve(this.targetSpot.seat, new Action<Actor>(this.CancelSeatReservation)))
						{
							this.targetSpot = RelaxSpot.None;
						}
					}
					if (this.targetSpot != RelaxSpot.None)
					{
						if (this.targetSpot.sit)
						{
							// A child SitDownCommand moves the character to the seat; if it cannot
							// start, the seat is released and the spot forgotten. The tick ends
							// either way.
							if (this.executor.character.relaxSpot != this.targetSpot)
							{
								if (!this.AttemptExecuteChild(new SitDownCommand(this.executor.actor, this.targetSpot)))
								{
									if (this.targetSpot.seat != null)
									{
										this.executor.character.ReleaseIfReserved(this.targetSpot.seat, new Action<Actor>(this.CancelSeatReservation));
									}
									this.targetSpot = RelaxSpot.None;
								}
								return;
							}
						}
						else if (OctoberMath.DiffIgnoreFloorHeight(this.targetSpot.qtr, this.executor.actor.pos).magnitude > 0.25f)
						{
							if (!this.AttemptExecuteChild(new GotoCommand(this.executor.actor, null, this.targetSpot.qtr, false, null, 0.25f)))
							{
								if (this.targetSpot.seat != null)
								{
									this.executor.character.ReleaseIfReserved(this.targetSpot.seat, new Action<Actor>(this.CancelSeatReservation));
								}
								this.targetSpot = RelaxSpot.None;
							}
							return;
						}
						// A fuel-burning prop at the spot is lit before eating.
						PropActor propActor = this.targetSpot.poi as PropActor;
						if (propActor != null)
						{
							FuelBurnerPropFacet facet = propActor.GetFacet<FuelBurnerPropFacet>();
							if (facet != null)
							{
								facet.TryUse();
							}
						}
					}
					// During feast gathering the character waits at the spot without starting to
					// eat.
					if (moment != null && moment.state == FeastMoment.State.Gathering)
					{
						return;
					}
					this.AttemptTransitionToVerb(new EatUpperVerb(item));
				}
				else if (item.inActor.GetPathingTargetDistance(this.executor.actor, null) <= 0.375f)
				{
					this.AttemptTransitionToVerb(new WithdrawItemsVerb(item.inActor, amount, true, new Action<ItemActor>(this.SetItem)));
				}
				else
				{
					this.AttemptTransitionToVerb(new GotoVerb(item.inActor, item.inActor.pos, false, null, 0.375f, null));
				}
			}
			else if (item.inInventory == this.executor.character.inventory)
			{
				item.SetInInventory(null);
				ItemActor unpackedActor = new ItemActor(item, this.executor.character.pos);
				unpackedActor.SetIgnored(false);
				Manager<ItemManager>.Instance.RefreshItemBehavior(unpackedActor);
				if (!this.executor.character.Carry(unpackedActor))
				{
					item.SetInInventory(this.executor.character.inventory);
					this.Blocked(0, null);
				}
			}
			else
			{
				this.Blocked(0, null);
			}
		}
	}

	/// <summary>
	/// Tracked food item; it may lie in the world, in an inventory or be carried.
	/// </summary>
	private Item item;

	/// <summary>
	/// Score bonus for the tracked item: 0 normally and 25 after buying it.
	/// </summary>
	private float itemWeight;

	private float minSatisfied = float.MinValue;

	/// <summary>
	/// Stat to satisfy; "Comfort" also makes ToString say "Drinking".
	/// </summary>
	private string eatFor = "Food";
}
