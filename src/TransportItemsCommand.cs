/*
 * Hauling command that bundles several store-item commands, starting from a seed command, into one
 * trip. Each tick, while under the character's carry limit, it claims the nearest unassigned store
 * command of compatible priority. It then picks the closest next pickup or delivery across all
 * combinees and runs it as a child command. The seed supplies priority, prioritization and
 * executability checks, and the first remaining combinee replaces it when it is removed. Path
 * previews order all pickup and drop points greedily by nearness, starting from the current action
 * or the character.
 */
using System.Collections.Generic;
using UnityEngine;

public class TransportItemsCommand : Command {
	/// <summary>
	/// Store command this haul began from. It drives GetPriority, Valid and CanExecute, and is
	/// reassigned from the combinees when removed.
	/// </summary>
	private StoreItemCommand seedCommand = null;
	/// <summary>
	/// Action currently delegated to a child. It is reset to None at the start of every Tick and
	/// set only when a child actually starts.
	/// </summary>
	private StoreItemCommand.StoreItemAction currentAction;
	
	public override string RelevantSkill() {
		return "Hauling";
	}

	public TransportItemsCommand(Actor owner, StoreItemCommand seedCommand) : base(owner) {
		this.seedCommand = seedCommand;
		this.SetPrioritized(seedCommand.prioritized);
	}

	public TransportItemsCommand(OctSaveInitializer initializer) : base(initializer) { }
	
	public Command GetSeedCommand() {
		return this.seedCommand;
	}
	
	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor) {
		List<Vector3> allPoints = new List<Vector3>();

		foreach(Command combinee in this.combinees) {
			StoreItemCommand storeCommand = combinee as StoreItemCommand;
			if(storeCommand != null) {
				// The first target item is skipped when it is already attached to the executor,
				// since no trip is needed to fetch it.
				if(storeCommand.targetItems[0].attachedTo != this.executor.actor) {
					allPoints.Add(storeCommand.targetItems[0].pos);
				}

				for(int i = 1; i < storeCommand.targetItems.Count; i++) {
					allPoints.Add(storeCommand.targetItems[i].pos);
				}
				
				StorageSlot targetSlot = storeCommand.targetSlot;
				allPoints.Add(targetSlot.Pos());
			}
		}

		Vector3 point = forExecutor.character.pos;
		if(this.currentAction.type != StoreItemCommand.StoreItemActionType.None) {
			point = this.currentAction.actionPos.qtr;
		}
		
		// Greedy ordering: each step visits the remaining point nearest to the last visited one.
		// For example, starting at 0 with points at 5, 2 and 9, the order is 2, 5, 9.
		while(allPoints.Count > 0) {
			int closest = -1;
			float dist = float.MaxValue;
			for(int i = 0; i < allPoints.Count; i++) {
				float d = (allPoints[i] - point).magnitude;
				if(d < dist) {
					closest = i;
					dist = d;
				}
			}
			
			point = allPoints[closest];
			allPoints.RemoveAt(closest);
			
			visitor(point);
		} 
	}

	public override string ToString() {
		if(this.currentAction.command != null) {
			return this.currentAction.command.ToString();
		}
		return "Hauling Items";
	}

	public override float GetPriority(CommandCharacterFacet forExecutor) {
		if(this.seedCommand != null) {
			return this.seedCommand.GetPriority(forExecutor);
		}
		return 5f;
	}
	
	public override bool Valid() {
		if(!base.Valid()) {
			return false;
		}
		if(this.seedCommand == null) {
			return false;
		}
		if(this.seedCommand.destroyed) {
			return false;
		}
		return true;
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if(!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}
		if(!this.seedCommand.CanExecute(forExecutor, null, parent, micro)) {
			return false;
		}
		return true;
	}

	public bool CheckForNewCombinee(Vector3 from) {
		float myPriority = this.GetPriority(this.executor);
		
		Command closestCommand = null;
		float closestDist = float.MaxValue;
		
		foreach(Command other in Manager<CommandManager>.Instance.commands) {				
			StoreItemCommand storeCommand = other as StoreItemCommand;
			// Candidates must be unassigned, not blocked for this executor, and have a priority
			// value no greater than the seed's.
			if(storeCommand != null && other.executor == null && !other.IsBlockedFor(this.executor) && other.priority <= (float)this.seedCommand.priority) {
				// A prioritized seed accepts only prioritized commands, while an unprioritized
				// seed accepts either kind.
				if(!this.seedCommand.prioritized || other.prioritized) {
					float otherDist = storeCommand.TotalDist(from);
					if(otherDist < closestDist) {
						closestDist = otherDist;
						closestCommand = other;
					}
				}
			}
		}
		
		if(closestCommand != null) {
			return this.AttemptExecuteCombinee(closestCommand);
		}
		
		return false;
	}

	protected override void RemoveCombinee(Command combinee) {
		// The running child is cancelled if it is working on the combinee being removed, so it
		// does not keep acting for a dropped command.
		if(this.currentAction.command == combinee && this.child != null) {
			this.child.Cancel();
		}
		base.RemoveCombinee(combinee);
		if(seedCommand == combinee) {
			seedCommand = null;

			// The first remaining combinee is promoted to seed. If none remain, the seed stays
			// null and Valid returns false.
			if(this.combinees != null && this.combinees.Count > 0) {
				this.seedCommand = this.combinees[0] as StoreItemCommand;
				this.SetPrioritized(this.seedCommand.prioritized);
			}
		}
	}

	protected override bool Assigned(OctScriptContext castingContext) {
		if(!base.Assigned(castingContext)) {
			return false;
		}
		if(this.seedCommand != null) {
			// Assignment fails if the seed itself cannot be taken on as a combinee.
			if(!this.AttemptExecuteCombinee(this.seedCommand)) {
				return false;
			}
		}

		return true;
	}

	protected override void Unassigned(CommandCharacterFacet from) {
		// Anything still carried is dropped or stored when the haul loses its executor.
		from.character.DropOrStoreAll();
		base.Unassigned(from);
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		Character character = (Character)this.executor.actor;

		// More work is searched for only while the combinee count is below the carry limit. For
		// example, with a limit of 3 and 2 combinees, the search still runs.
		if(this.combinees == null || this.combinees.Count < character.GetCarryLimit()) {
			this.CheckForNewCombinee(this.executor.actor.pos);
		}
			
		// If no combinees remain after the search, the haul is finished.
		if(this.combinees == null || this.combinees.Count == 0) {
			this.Complete();
			return;
		}

		// Reset if the seed command has been destroyed
		if(seedCommand == null && combinees.Count > 0) {
			seedCommand = combinees[0] as StoreItemCommand;
		}

		this.currentAction = StoreItemCommand.StoreItemAction.None;

		StoreItemCommand.StoreItemAction closestAction = StoreItemCommand.StoreItemAction.None;
		float closestDist = float.MaxValue;
		// Among combinees that have an executor, this chooses the next action whose position is
		// nearest to the character, ignoring floor height.
		for(int i = this.combinees.Count - 1; i >= 0; i--) {
			StoreItemCommand storeCommand = this.combinees[i] as StoreItemCommand;
			if(storeCommand != null) {
				storeCommand.UpdateState();
				if(storeCommand.executor != null) {
					storeCommand.EnsureReserved();
					
					StoreItemCommand.StoreItemAction a = storeCommand.NextAction();
					if(a.type != StoreItemCommand.StoreItemActionType.None) {
						// Can pick items up directly but don't carry too much
						if(a.type != StoreItemCommand.StoreItemActionType.PickUp || storeCommand.targetItems[0].attachedTo == executor.character || executor.character.carrying.Count < executor.character.GetCarryLimit()) {
							float dist = OctoberMath.DiffIgnoreFloorHeight(character.pos, a.actionPos.qtr).magnitude;

							if(dist < closestDist) {
								closestAction = a;
								closestDist = dist;
							}
						}
					}
				}
			}
		}

		if(closestAction.type == StoreItemCommand.StoreItemActionType.PickUp) {
			// When picking up an item other than the command's first target item, that first item
			// is passed along; otherwise null is passed.
			if(this.AttemptExecuteChild(new PickUpActorCommand(executor.character, closestAction.item, "Hauling", closestAction.item == closestAction.command.targetItems[0] ? null : closestAction.command.targetItems[0]))) {
				this.currentAction = closestAction;
			}
			else {
				// A child that fails to start blocks only the store command that owned the action,
				// not the haul.
				closestAction.command.Blocked(0, null);
			}
		}
		else if(closestAction.type == StoreItemCommand.StoreItemActionType.Deliver) {
			if(this.AttemptExecuteChild(new HaulItemCommand(executor.character, closestAction.item, closestAction.actionPos, "Hauling"))) {
				this.currentAction = closestAction;
			}
			else {
				closestAction.command.Blocked(0, null);
			}
		}
		else {
			// When no combinee offers a usable action, the haul itself is blocked.
			this.Blocked(0, null);
		}
	}

	public override void ChildBlocked(int code = COMMAND_BLOCKED_SOFT, string reason = null) {
		// Child blocks are forwarded to the store command whose action the child was running.
		this.currentAction.command.ChildBlocked(code, reason);
	}
}
