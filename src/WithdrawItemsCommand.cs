/*
 * Command that gathers items matching a filter into the executor's inventory, aiming to hold
 * between min and max items. Player-faction characters walk to the closest matching item actor and
 * withdraw from it. They stop at min when a detour to the next item would be too long compared
 * with heading to the destination. Other characters stop at min. Below min, they remember a
 * source, either a loose item or a foliage that yields the item, chosen by pathing distance with
 * random jitter, and then withdraw from it or cut it down.
 */
using System;
using UnityEngine;

public class WithdrawItemsCommand : Command {
	private IItemFilter filter;
	/// <summary>
	/// Bounds on how many matching items the inventory should hold. Reaching max always ends the
	/// command, while min allows stopping early.
	/// </summary>
	private int min;
	private int max;
	private string skill;
	private Actor source;
	private TilePos destination;

	public WithdrawItemsCommand(Actor owner, IItemFilter filter, int min, int max, string skill, TilePos? destination = null) : base(owner) {
		this.filter = filter;
		this.min = min;
		this.max = max;
		this.skill = skill;
		if(destination.HasValue) {
			this.destination = destination.Value;
		}
		else {
			// TilePos.Invalid means there is no destination, which disables the detour check.
			this.destination = TilePos.Invalid;
		}
	}

	public WithdrawItemsCommand(OctSaveInitializer initializer) : base(initializer) { }

	public override string ToString() {
		if(this.filter != null) {
			return "Withdrawing " + this.filter.GetName();
		}
		return "Withdrawing Items";
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		Character character = (Character)this.executor.actor;

		if(this.bodyVerb != null) {
			if(this.bodyVerb.complete) {
				this.bodyVerb = null;
			}
			else if(this.bodyVerb.interrupted) {
				this.bodyVerb = null;
			}
			else if(this.bodyVerb.failed) {
				if(this.bodyVerb is GotoVerb) {
					this.Blocked(COMMAND_BLOCKED_PATH_FAILED);
					return;
				}
				else {
					this.bodyVerb = null;
				}
			}
		}

		if(this.bodyVerb == null) {
			int itemCount = this.executor.character.inventory.CountByFilter(this.filter);
			if(itemCount >= this.max) {
				this.Complete();
				return;
			}

			if(Manager<FactionManager>.Instance.IsPlayerFaction(executor.character.faction)) {
				ItemActor itemActor = Manager<ItemManager>.Instance.ClosestActorOfFilter(executor.actor, this.executor.actor.pos, filter);
				if(itemActor != null) {
					if(itemCount >= this.min && this.destination != TilePos.Invalid) {
						Vector3 destinationPos = (Vector3)this.destination;
						Vector3 thisToDest = destinationPos - this.executor.character.pos;
						Vector3 destToOther = itemActor.pos - destinationPos;
						Vector3 thisToOther = itemActor.pos - this.executor.character.pos;
						// Stops when going via the item is more than 1.25 times the direct path.
						// For example, with a direct distance of 8 and item legs of 4 and 7, 10 is
						// less than 11, so the command completes.
						if(thisToDest.magnitude*1.25f < thisToOther.magnitude + destToOther.magnitude) {
							this.Complete();
							return;
						}
					}
					if(itemActor.GetPathingTargetDistance(executor.character) <= 0.25f) {
						// Requests only the remaining amount, max minus what is already held.
						this.AttemptTransitionToVerb(new WithdrawItemsVerb(itemActor, this.max - itemCount, false));
					}
					else {
						this.AttemptTransitionToVerb(new GotoVerb(itemActor, itemActor.pos, true, this.skill, 0.25f));
					}
				}
				else {
					// With no matching item anywhere, reaching min is enough to finish; otherwise
					// the command is blocked.
					if(itemCount >= this.min) {
						this.Complete();
						return;
					}
					else {
						this.Blocked();
					}
				}
			}
			else {
				if(itemCount >= this.min) {
					this.Complete();
					return;
				}

				// A remembered source that has since been destroyed is forgotten so that a new
				// search runs.
				if(source != null && source.destroyed) {
					source = null;
				}
				
				if(source == null) {
					// Search for a source, given the filter

					float bestScore = float.MinValue;
					// bestScore is shared across all item types and both source kinds, so the
					// single highest score wins overall. Loose items get a +5 bonus: at distance
					// 10 with no jitter, a loose item scores -5 and a foliage scores -10.
					filter.Visit((IItemType type) => {
						Manager<ItemManager>.Instance.VisitActorsNear(executor.actor.pos, (ItemActor potItem) => {
							if(potItem.storageState == ItemActor.StorageState.Loose && potItem.item.type == type) {
								float score = -(potItem.GetPathingTargetDistance(this.executor.character) + UnityEngine.Random.Range(-5f, 5f)) + 5f;
								if(score > bestScore) {
									this.source = potItem;
									bestScore = score;
								}
							}
						}, 32);

						foreach(object potSource in type.definition.sources) {
							if(potSource is FoliageType) {
								Manager<FoliageManager>.Instance.VisitFoliage(this.executor.character.pos, (Foliage potFoliage) => {
									if(potFoliage.type == potSource) {
										float score = -potFoliage.GetPathingTargetDistance(this.executor.character) + UnityEngine.Random.Range(-5f, 5f);
										if(score > bestScore) {
											this.source = potFoliage;
											bestScore = score;
										}
									}
								}, 32);
							}
						}
					});
				}
				
				if(source is ItemActor) {
					// Pick up a specific item
					ItemActor targetItem = (ItemActor)this.source;
					
					if(targetItem.GetPathingTargetDistance(this.executor.character) <= 0.25f) {
						// Non-player characters withdraw only up to min, not max.
						if(this.AttemptTransitionToVerb(new WithdrawItemsVerb(targetItem, this.min - itemCount, false))) {
							return;
						}
					}
					else {
						if(this.AttemptTransitionToVerb(new GotoVerb(targetItem, targetItem.pos, true, this.skill, 0.25f))) {
							return;
						}
					}
				}
				else if(source is Foliage) {
					// Cut down a foliage
					Foliage targetFoliage = (Foliage)this.source;
					if(this.AttemptExecuteChild(new CutFoliageCommand(this.executor.character, targetFoliage))) {
						return;
					}
				}

				// Reached when no source was found or the chosen verb or child could not start.
				Blocked();
				return;
			}
		}
	}
}
