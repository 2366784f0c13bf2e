/*
 * Wine press prop that processes one batch at a time. EnqueueCommand swaps in a MakeWineCommand,
 * and StartWine moves the state from Empty to InProgress. Tick advances progress to Complete after
 * 5760 seconds, and FinishWine consumes ingredients, drops the product and resets to Empty. Tick
 * clears all brewing state whenever there is no live command, so brewing requires one. The slot
 * and queue methods expose this single slot and single command to the processing window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class WineryPropActor : ProductionPropActor, IProcessingProp
{
	public enum State
	{
		Empty,
		InProgress,
		Complete
	}

	public int slotCount => 1;

	public int maxQueueLength => 1;

	public ItemRecipe recipe { get; private set; }

	public State state { get; private set; }

	public float progress { get; private set; }

	/// <summary>
	/// Starts at the value given to StartWine and is multiplied by the finisher's precision.
	/// </summary>
	public float precision { get; private set; }

	public MakeWineCommand command { get; private set; }

	public WineryPropActor(PropType type, int prefab, Vector3 pos, int rot, Faction faction)
		: base(type, prefab, pos, rot, faction)
	{
	}

	public WineryPropActor(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	protected override void Destroyed()
	{
		// The pending command is cancelled before the base teardown.
		if (command != null)
		{
			command.Cancel();
		}
		base.Destroyed();
	}

	public void FinishWine(Character character, float precision)
	{
		if (state == State.Complete)
		{
			// For example, a start precision of 30 finished with 0.5 gives 15.
			this.precision *= precision;
			int num = 0;
			List<IItemType> list = new List<IItemType>();
			// Consumes as many whole batches as the stored ingredients cover, stopping at the first
			// short ingredient and never exceeding recipe.batch.
			for (int i = 0; i < recipe.batch; i++)
			{
				bool flag = true;
				foreach (RecipeIngredient ingredient in recipe.ingredients)
				{
					if (ingredient is ItemRecipeIngredient itemRecipeIngredient2 && inventory.CountByFilter(itemRecipeIngredient2.filter) < itemRecipeIngredient2.count)
					{
						flag = false;
						break;
					}
				}
				if (!flag)
				{
					break;
				}
				foreach (RecipeIngredient ingredient2 in recipe.ingredients)
				{
					// Availability was checked just above, so a count mismatch here is only
					// logged.
					if (ingredient2 is ItemRecipeIngredient itemRecipeIngredient3 && inventory.ConsumeByFilter(itemRecipeIngredient3.filter, itemRecipeIngredient3.count, list) != itemRecipeIngredient3.count)
					{
						Debug.LogError("Failed to consume based on assumption!");
					}
				}
				num++;
			}
			Action<ItemActor> onSpawn = null;
			if (command != null)
			{
				onSpawn = command.rule.Crafted;
			}
			// At least one batch's yield is produced even when no full batch of ingredients was
			// present.
			num = Mathf.Max(num, 1);
			int num2 = (recipe.researchEntry != null) ? recipe.researchEntry.requiredSkill : 0;
			// The amount of precision above the recipe's required skill, divided by 20, feeds the
			// roll. For example, precision 27 and skill 7 give 1.0. The durability result is
			// clamped to the range 0.5 to 1.
			float durability = Mathf.Clamp(0.5f + Character.DistributedRoll(Mathf.Max(this.precision - (float)num2, 0f) / 20f, recipe.durabilityDifficulty + 0.5f, 2f, 1f), 0.5f, 1f);
			// The quantity is yield times batches, scaled by a random yield result and rounded;
			// the command rule's Crafted callback runs on the spawned stack.
			Manager<ItemManager>.Instance.DropStack(pos, recipe.type, Mathf.RoundToInt((float)(recipe.yield * num) * Character.DistributedYieldResult(UnityEngine.Random.value, this.precision)), durability, Ignored.No, Log.Added, "produced", onSpawn);
			recipe = null;
			state = State.Empty;
			progress = 0f;
			precision = 0f;
		}
	}

	public void StartWine(ItemRecipe recipe, float precision)
	{
		// Ignored unless the press is empty.
		if (state == State.Empty)
		{
			this.recipe = recipe;
			state = State.InProgress;
			progress = 0f;
			this.precision = precision;
		}
	}

	public override int InProgress(ProductionCommand command)
	{
		if (state != State.Empty)
		{
			if (command is MakeWineCommand)
			{
				// Reports a full batch for MakeWineCommand queries even if fewer ingredients get
				// consumed. For example, yield 4 and batch 3 give 12.
				return recipe.yield * recipe.batch;
			}
			return 0;
		}
		return 0;
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		bool flag = false;
		// A missing or destroyed command empties the press and discards any progress.
		if (command == null)
		{
			flag = true;
		}
		else if (command.destroyed)
		{
			command = null;
			flag = true;
		}
		if (flag)
		{
			recipe = null;
			state = State.Empty;
			progress = 0f;
			precision = 0f;
			command = null;
		}
		if (state == State.InProgress)
		{
			// Progress fills over 5760 seconds of dt, so 2880 seconds gives 0.5. Completion needs
			// progress above 1, after which it is clamped.
			progress += dt / 5760f;
			if (progress > 1f)
			{
				progress = 1f;
				state = State.Complete;
			}
		}
	}

	public override bool UseCustomPropertiesWindow()
	{
		// The custom window is used only for a single selection owned by the player's faction.
		if (Manager<SelectionManager>.Instance.selected.Count == 1 && belonging.owner != null && Manager<FactionManager>.Instance.IsPlayerFaction(belonging.owner.Faction()))
		{
			return true;
		}
		return false;
	}

	public override UIWindowBehavior ShowCustomPropertiesWindow(UIElementBaseBehavior parent)
	{
		UIWindowBehavior uIWindowBehavior = Manager<UIManager>.Instance.AddWindow(parent);
		uIWindowBehavior.InstanceContents<UIProcessingPropWindowContents>().SetProcessingProp(this);
		return uIWindowBehavior;
	}

	public bool SlotFull(int slot)
	{
		return state != State.Empty;
	}

	public string SlotName(int slot)
	{
		return recipe?.name;
	}

	public float SlotProgress(int slot)
	{
		return progress;
	}

	public int QueueLength()
	{
		if (command != null)
		{
			return 1;
		}
		return 0;
	}

	public ProductionCommand QueuedCommand(int index)
	{
		return command;
	}

	public void EnqueueCommand(UIProcessingPropWindowContents processingWindow)
	{
		// Any existing command is cancelled first, because the press holds only one.
		if (command != null)
		{
			command.Cancel();
			command = null;
		}
		command = new MakeWineCommand(faction, this, Manager<ItemManager>.Instance.GetItemRecipe("Wine"));
		QueueCommand(command);
		// Unity's bool conversion skips a missing or destroyed window.
		if ((bool)processingWindow)
		{
			processingWindow.JobDetails(command);
		}
	}
}
