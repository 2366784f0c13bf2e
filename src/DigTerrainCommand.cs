/*
 * Mines one terrain tile until its type equals a goal type. The command is its own pathing target,
 * and it forwards each pathing query to TerrainManager with a flag that is true only when the goal
 * is Empty. The constructor makes a DigTerrainCommandActor half a unit above the tile, which
 * serves as the target of the third-person dig interaction; Destroy removes it. Tick completes
 * when the goal is reached. For an Empty goal, it first cuts solid foliage standing on the tile
 * above, then walks to the tile's nav position and runs DigTerrainVerb. The command also reports
 * digging yield and tile health for selection and property display.
 */
using UnityEngine;

using System.Collections.Generic;

public class DigTerrainCommand : Command, IPathingTarget {
	public const int DIG_TERRAIN_COMMAND_BLOCKED_ENDANGERS = 5000;

	public TilePos tile { get; private set; }
	public TerrainTileType goal { get; private set; }

	/// <summary>
	/// Valid and Tick compare against the current goal, so changing it changes when the command
	/// ends.
	/// </summary>
	public void SetGoal(TerrainTileType goal) {
		this.goal = goal;
	}
	
	CommandActor actor;
	
	public override string RelevantSkill() {
		return "Mining";
	}

	public DigTerrainCommand(OctSaveInitializer initializer) : base(initializer) {
	}

	public DigTerrainCommand( Actor owner, TilePos tile, TerrainTileType goal ) : base( owner ) {
		this.tile = tile;
		this.goal = goal;

		// The helper actor sits half a unit above the tile's converted position.
		Vector3 actorPos = tile;
		actorPos.y += 0.5f;
		actor = new DigTerrainCommandActor(this, actorPos);
	}

	/// <summary>
	/// Any character on the tile above adds 100000 to the score: with a base of 12 the result is
	/// 100012, so such tiles score far above clear ones.
	/// </summary>
	public override float GetHeuristic(CommandCharacterFacet forExecutor) {
		TilePos tilePlus = tile + TilePos.StepYPos;
		float h = 0f;
		if (Manager<CharacterManager>.Instance.CharactersAt(tilePlus)) {
			h += 100000;
		}
		h += base.GetHeuristic(forExecutor);
		return h;
	}

	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor) {
		visitor(tile);
	}

	public override string ToString() {
		return "Mining";
	}

	/// <summary>
	/// The helper actor is destroyed and cleared before base cleanup runs.
	/// </summary>
	protected override void Destroy() {
		actor.Destroy();
		actor = null;
		base.Destroy();
	}

	public override bool Valid() {
		if (!base.Valid()) {
			return false;
		}
		// A tile that already matches the goal leaves nothing to dig, so the command is invalid.
		if (Manager<TerrainManager>.Instance.TileType(tile) == goal) {
			return false;
		}

		return true;
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}
		if (!CanPathTo(forExecutor.actor)) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}
		InstancedItem weapon = forExecutor.character.inventory.GetEquipped("Primary") as InstancedItem;
		if (weapon == null) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
			return false;
		}
		if (!weapon.HasStat("Damage")) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
			return false;
		}
		return true;
	}

	protected override bool Assigned(OctScriptContext castingContext) {
		if (!base.Assigned(castingContext)) {
			return false;
		}
		return true;
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		if (Manager<TerrainManager>.Instance.TileType(tile) == goal) {
			Complete();
			return;
		}
		if (bodyVerb != null) {
			if (bodyVerb.complete) {
				bodyVerb = null;
			} else if (bodyVerb.interrupted) {
				bodyVerb = null;
			} else if (bodyVerb.failed) {
				if (bodyVerb is GotoVerb) {
					Blocked(Command.COMMAND_BLOCKED_PATH_FAILED);
					return;
				} else {
					bodyVerb = null;
				}
			}
		}
		if (bodyVerb == null) {
			// Only when digging out to Empty: foliage on the tile above is cut first if it
			// collides and the character stands at that tile's height. The method returns after
			// the attempt, and it blocks if the child cannot start.
			if (goal == TerrainTileType.Empty) {
				TilePos tilePlus = tile + TilePos.StepYPos;
				Foliage foliage = Manager<FoliageManager>.Instance.FoliageAt(tilePlus);
				if (foliage != null && !foliage.type.noCollision && executor.character.tilePos.y == tilePlus.y) {
					if (!AttemptExecuteChild(new CutFoliageCommand(executor.character, foliage))) {
						Blocked();
					}
					return;
				}
			}
			// Distance and walk target come from this command's own IPathingTarget methods, so
			// they follow the same goal-dependent TerrainManager rules.
			if (GetPathingTargetDistance(executor.character) > 0.25f) {
				AttemptTransitionToVerb(new GotoVerb(this, GetPathingTargetRefPos(), true, "Mining"));
			} else {
				AttemptTransitionToVerb(new DigTerrainVerb(tile, goal));
			}
		}
	}

	public override void RefreshSelectedProperties() {
		base.RefreshSelectedProperties();
		TerrainSubstance substance = Manager<TerrainManager>.Instance.TileSubstance(tile);
		if (substance != null) {
			float health = Manager<TerrainManager>.Instance.TileHealth(tile);
			IItemType itemType = Manager<ItemManager>.Instance.GetItemType(substance.digItemTypeName);
			if (itemType != null) {
				// Example: health 25 with healthPerDigItem 10 shows ceil(2.5) = 3 items.
				Manager<SelectionManager>.Instance.AddSelectedSummedIntProperty(itemType.GetName(), OctoberMath.CeilToInt(health / substance.healthPerDigItem));
			}
			Manager<SelectionManager>.Instance.AddSelectedSingleIntProperty("Health", OctoberMath.CeilToInt(health));
		}
	}

    /// <summary>
    /// Like every pathing method below, this one passes goal == Empty as the same flag, keeping
    /// reachability, positions and distance consistent.
    /// </summary>
    public bool CanPathTo(Actor actor, string interaction = null) {
		return Manager<TerrainManager>.Instance.CanPathTo(tile, actor, goal == TerrainTileType.Empty, true);
    }

	public Vector3 GetPathingTargetRefPos() {
		return Manager<PathingManager>.Instance.ResolveNavPos(tile, null, BlockingQuery.Pathing);
	}

    public void GetPathingTargetPositions(Actor actor, List<TilePos> positions, string interaction = null) {
		Manager<TerrainManager>.Instance.GetPathingTargetPositions(tile, actor, positions, goal == TerrainTileType.Empty, true);
    }

    public bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false) {
		return Manager<TerrainManager>.Instance.GetPathingTargetPos(tile, actor, from, out interactPos, goal == TerrainTileType.Empty, true, firstValid);
    }

	public float GetPathingTargetDistance(Actor actor, string interaction = null) {
		return Manager<TerrainManager>.Instance.GetPathingTargetDistance(tile, actor, goal == TerrainTileType.Empty, true);
	}

	public override void VisitProperties(IActorPropertyVisitor visitor) {
		base.VisitProperties(visitor);
		TerrainSubstance substance = Manager<TerrainManager>.Instance.TileSubstance(tile);
		if (substance != null) {
			if (Manager<TerrainManager>.Instance.TileVisible(tile)) {
				float tileHealth = Manager<TerrainManager>.Instance.TileHealth(tile);
				float excessHealth = 0f;
				// A Hollow goal leaves half the substance health in place, so that part yields
				// nothing.
				if (goal == TerrainTileType.Hollow) {
					excessHealth = substance.health * 0.5f;
				}
				if (substance.digItemTypeName != null) {
					// Example: tile health 40 and substance health 60 under Hollow leave 40 - 30 =
					// 10. With healthPerDigItem 5, that gives 2, and an average yield of 1.5 makes
					// 3. Unlike RefreshSelectedProperties, this applies yield, rounds to nearest
					// and needs a visible tile.
					visitor.VisitSummedIntProperty(substance.digItemTypeName, Mathf.RoundToInt(Mathf.Max(tileHealth - excessHealth, 0f) / substance.healthPerDigItem * Manager<FactionManager>.Instance.GetAverageYield("Mining", 1f)));
				}
			}
		}
	}

	public override void VisitThirdPersonInteractions(Character forCharacter, System.Action<IThirdPersonInteraction> visitor) {
		base.VisitThirdPersonInteractions(forCharacter, visitor);
		// Each use of the interaction builds a new DigTerrainVerb for the current tile and goal,
		// aimed at the helper actor.
		visitor(new VerbThirdPersonInteraction(ThirdPersonInteractionType.Attack, actor, "Dig", delegate() {
			return new DigTerrainVerb(tile, goal);
		}, 50f));
	}

	public override bool CanAddToSelection(Command selected) {
		if (!base.CanAddToSelection(selected)) {
			return false;
		}
		DigTerrainCommand digTerrainCommand;
		// Dig commands on different y levels cannot share a selection; other command types pass on
		// to the base result.
		if ((digTerrainCommand = (selected as DigTerrainCommand)) != null && tile.y != digTerrainCommand.tile.y) {
			return false;
		}
		return true;
	}
}
