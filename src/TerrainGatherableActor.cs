/*
 * A gatherable terrain object holding a remaining item quantity. Damage builds up until whole
 * items' worth of health is lost. Those items are removed, some are dropped as a stack, and the
 * actor is destroyed at zero quantity. Visual scale follows quantity. For variants with collision,
 * each change re-blocks the pathing cells the collider actually overlaps. Gatherers approach
 * through a fixed set of offsets around the object. The gather command is created on demand and
 * forgotten when it is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainGatherableActor : Actor
{
	/// <summary>
	/// Cells this actor marked blocked in PathingManager, kept so they can be unblocked on
	/// recompute or destruction. This field is not saved; UpdateCollision rebuilds it once a
	/// behavior is set.
	/// </summary>
	[OctSaveIgnoreField]
	private HashSet<TilePos> blockedCells;

	/// <summary>
	/// Local offsets: the centre, eight points 0.51 out (just past half a tile), and eight points 1
	/// out. The order matters when firstValid stops at the first usable one.
	/// </summary>
	public static Vector3[] InteractPositions = new Vector3[17]
	{
		new Vector3(0f, 0f, 0f),
		new Vector3(0.51f, 0f, 0f),
		new Vector3(-0.51f, 0f, 0f),
		new Vector3(0f, 0f, 0.51f),
		new Vector3(0f, 0f, -0.51f),
		new Vector3(0.51f, 0f, 0.51f),
		new Vector3(0.51f, 0f, -0.51f),
		new Vector3(-0.51f, 0f, 0.51f),
		new Vector3(-0.51f, 0f, -0.51f),
		new Vector3(1f, 0f, 0f),
		new Vector3(-1f, 0f, 0f),
		new Vector3(0f, 0f, 1f),
		new Vector3(0f, 0f, -1f),
		new Vector3(1f, 0f, 1f),
		new Vector3(1f, 0f, -1f),
		new Vector3(-1f, 0f, 1f),
		new Vector3(-1f, 0f, -1f)
	};

	/// <summary>
	/// A shared buffer for OverlapSphereNonAlloc, so a query reports at most 10 colliders.
	/// </summary>
	private static Collider[] collisionWorkspace = new Collider[10];

	public TerrainGatherableBehavior gatherableBeh => behavior as TerrainGatherableBehavior;

	public TerrainGatherableType type { get; private set; }

	public TerrainGatherableTypeVariant variant { get; private set; }

	public int quantity { get; private set; }

	public float partialDamage { get; private set; }

	public GatherGatherableCommand gatherCommand { get; private set; }

	/// <summary>
	/// Visuals and collision are updated only when a behavior exists. Otherwise SetBehavior applies
	/// collision later.
	/// </summary>
	public void SetQuantity(int quantity)
	{
		this.quantity = quantity;
		if ((bool)(UnityEngine.Object)gatherableBeh)
		{
			gatherableBeh.UpdateQuantity();
			UpdateCollision();
		}
	}

	/// <summary>
	/// The command is built by reflection from the type's gatherCommandType with the player faction
	/// and this actor. Hooking onDestroy means the next call issues a fresh command.
	/// </summary>
	public Command GetOrIssueGatherCommand()
	{
		if (gatherCommand == null)
		{
			gatherCommand = (GatherGatherableCommand)Activator.CreateInstance(type.gatherCommandType, Manager<FactionManager>.Instance.playerFaction, this);
			gatherCommand.onDestroy += ClearGatherCommand;
		}
		return gatherCommand;
	}

	private void ClearGatherCommand(Command command)
	{
		gatherCommand = null;
	}

	public TerrainGatherableActor(TerrainGatherableType type, TerrainGatherableTypeVariant variant, Vector3 pos, Rotator rot, int quantity)
		: base(pos)
	{
		this.type = type;
		this.variant = variant;
		SetRot(rot, true);
		SetQuantity(quantity);
		Manager<TerrainManager>.Instance.AddGatherableActor(this);
	}

	public TerrainGatherableActor(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	/// <summary>
	/// Lerp clamps t to 0..1, so scale stops growing at maxScale. With the defaults 1, 1.5 and 2
	/// per scale, quantity 1 gives 1.25 and any quantity of 2 or more gives 1.5.
	/// </summary>
	public float Scale()
	{
		return Mathf.Lerp(variant.minScale, variant.maxScale, (float)quantity * 1f / (float)variant.quantityPerScale);
	}

	protected override void Destroyed()
	{
		// Cells are unblocked before base teardown so no blocks remain that point to this actor.
		Manager<TerrainManager>.Instance.RemoveGatherableActor(this);
		if (blockedCells != null)
		{
			foreach (TilePos blockedCell in blockedCells)
			{
				Manager<PathingManager>.Instance.SetCellBlocked(blockedCell, this, blocked: false);
			}
			blockedCells = null;
		}
		base.Destroyed();
	}

	public override void SetBehavior(ActorBehavior behavior)
	{
		base.SetBehavior(behavior);
		if ((bool)(UnityEngine.Object)behavior)
		{
			UpdateCollision();
		}
	}

	private void UpdateCollision()
	{
		// Variants without collision never block cells.
		if (!variant.collision)
		{
			return;
		}
		if (blockedCells != null)
		{
			foreach (TilePos blockedCell in blockedCells)
			{
				Manager<PathingManager>.Instance.SetCellBlocked(blockedCell, this, blocked: false);
			}
			blockedCells.Clear();
		}
		else
		{
			blockedCells = new HashSet<TilePos>();
		}
		// Only yaw is used, so the footprint stays flat.
		Rotator rotator = new Rotator(rot.iyaw, 0f, 0f);
		float num = Scale();
		Vector3 vector = pos + rotator * variant.bounds.center * num;
		// The tile range starts at the scaled, rotated bounds centre and grows to cover the four
		// points below.
		TilePos min = (TilePos)vector;
		TilePos max = (TilePos)vector;
		Vector3[] array = new Vector3[4];
		for (int i = 0; i < 4; i++)
		{
			// The four points are the scaled extents vector rotated by 0, 90, 180 and 270 degrees
			// about y.
			array[i] = vector + rotator * Quaternion.Euler(0f, 90 * i, 0f) * variant.bounds.extents * num;
			TilePos tilePos3 = (TilePos)array[i];
			if (tilePos3.x < min.x)
			{
				min.x = tilePos3.x;
			}
			else if (tilePos3.x >= max.x)
			{
				max.x = tilePos3.x + 1;
			}
			if (tilePos3.z < min.z)
			{
				min.z = tilePos3.z;
			}
			else if (tilePos3.z >= max.z)
			{
				max.z = tilePos3.z + 1;
			}
		}
		for (int j = 0; j < 4; j++)
		{
			Debug.DrawLine(array[j], array[(j + 1) % 4], Color.yellow, 100000f);
		}
		Collider componentInChildren = behavior.GetComponentInChildren<Collider>();
		// Without a collider, no cells are blocked; the earlier ones were already cleared.
		if (!(componentInChildren != null))
		{
			return;
		}
		for (int k = min.x; k <= max.x; k++)
		{
			for (int l = min.z; l <= max.z; l++)
			{
				// Only the actor's own tile row is tested.
				TilePos tilePos4 = new TilePos(k, tilePos.y, l);
				if (!tilePos4.IsInBounds())
				{
					continue;
				}
				Vector3 vector2 = (Vector3)tilePos4 + Vector3.up * 0.5f;
				// A 0.25 sphere at half a tile up from the cell. The cell is blocked only if this
				// actor's own collider is among the hits.
				int num2 = Physics.OverlapSphereNonAlloc(vector2, 0.25f, collisionWorkspace);
				if (num2 <= 0)
				{
					continue;
				}
				for (int m = 0; m < num2; m++)
				{
					if (collisionWorkspace[m] == componentInChildren)
					{
						Debug.DrawLine(vector2 + new Vector3(0.5f, 0f, 0.5f), vector2 + new Vector3(0.5f, 0f, -0.5f), Color.red, 100000f);
						Debug.DrawLine(vector2 + new Vector3(0.5f, 0f, -0.5f), vector2 + new Vector3(-0.5f, 0f, -0.5f), Color.red, 100000f);
						Debug.DrawLine(vector2 + new Vector3(-0.5f, 0f, -0.5f), vector2 + new Vector3(-0.5f, 0f, 0.5f), Color.red, 100000f);
						Debug.DrawLine(vector2 + new Vector3(-0.5f, 0f, 0.5f), vector2 + new Vector3(0.5f, 0f, 0.5f), Color.red, 100000f);
						Manager<PathingManager>.Instance.SetCellBlocked(tilePos4, this, blocked: true);
						blockedCells.Add(tilePos4);
						break;
					}
				}
			}
		}
	}

	public override BlockingResult IsBlocking(Actor actor, BlockingQuery query, TilePos from, TilePos delta)
	{
		// Outline, room boundary and indoors queries never see this object as blocking. Other
		// queries defer to the base class.
		if (query == BlockingQuery.Outlines || query == BlockingQuery.RoomBoundary || query == BlockingQuery.Indoors)
		{
			return BlockingResult.Clear;
		}
		return base.IsBlocking(actor, query, from, delta);
	}

	public override bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false)
	{
		// Distances are measured from the resolved nav position of the caller.
		from = Manager<PathingManager>.Instance.ResolveNavPos(from, null, BlockingQuery.Pathing);
		float num = float.MaxValue;
		interactPos = Vector3.negativeInfinity;
		for (int i = 0; i < InteractPositions.Length; i++)
		{
			// Each offset is rotated by the actor's full rotation and placed around a point at the
			// actor's x and z, with y rounded plus 0.5. It is then resolved to a nav position.
			Vector3 vector = Manager<PathingManager>.Instance.ResolveNavPos(new Vector3(pos.x, Mathf.Round(pos.y) + 0.5f, pos.z) + rot * InteractPositions[i], null, BlockingQuery.Pathing);
			TilePos tilePos = (TilePos)vector;
			if (Manager<PathingManager>.Instance.IsWalkableAndReachable(actor, tilePos))
			{
				// A candidate must be walkable, reachable and in line of sight. The nearest one
				// wins, with distance ignoring floor height. With firstValid, the first accepted
				// candidate is taken.
				float magnitude = OctoberMath.DiffIgnoreFloorHeight(vector, from).magnitude;
				if (magnitude < num && Manager<PathingManager>.Instance.LineOfSight(actor, vector, pos, this))
				{
					interactPos = vector;
					num = magnitude;
					if (firstValid)
					{
						break;
					}
				}
			}
		}
		// With no valid candidate, false is returned and interactPos stays negative infinity.
		return num < float.MaxValue;
	}

	public override void GetPathingTargetPositions(Actor actor, List<TilePos> positions, string interaction = null)
	{
		for (int i = 0; i < InteractPositions.Length; i++)
		{
			// Unlike GetPathingTargetPos, this uses LocalToWorld and checks line of sight from the
			// unresolved point. Several offsets may resolve to the same tile, so positions can
			// repeat.
			Vector3 p = LocalToWorld(InteractPositions[i]);
			TilePos tilePos = (TilePos)Manager<PathingManager>.Instance.ResolveNavPos(p, null, BlockingQuery.Pathing);
			if (Manager<PathingManager>.Instance.IsWalkableAndReachable(actor, tilePos) && Manager<PathingManager>.Instance.LineOfSight(actor, p, pos, this))
			{
				positions.Add(tilePos);
			}
		}
	}

	public override void VisitProperties(IActorPropertyVisitor visitor)
	{
		base.VisitProperties(visitor);
		// For example, quantity 3 at 10 health per item with 4 partial damage shows 26.
		visitor.VisitSingleIntProperty("Health", Mathf.CeilToInt((float)quantity * type.healthPerItem - partialDamage));
		visitor.VisitSummedIntProperty(type.itemType.name, Mathf.RoundToInt((float)quantity * Manager<FactionManager>.Instance.GetAverageYield(type.attribute, variant.difficulty)), true);
		// The gather command is offered only outside tactical selection.
		if (!Manager<SelectionManager>.Instance.IsTactical())
		{
			visitor.VisitSharedCommandProperty("Gather", GetOrIssueGatherCommand, gatherCommand, true, Manager<CommandManager>.Instance.GetCommandType(type.gatherCommandType), 0, true, "Primary");
		}
	}

	public override void VisitThirdPersonInteractions(Character forCharacter, Action<IThirdPersonInteraction> visitor)
	{
		base.VisitThirdPersonInteractions(forCharacter, visitor);
		visitor(new VerbThirdPersonInteraction(ThirdPersonInteractionType.Attack, this, "Gather", () => new GatherGatherableVerb(this, "Mining"), 50f, true));
	}

	public override void Damage(Actor causer, float damage)
	{
		base.Damage(causer, damage);
		partialDamage += damage;
		// Removed items are capped at quantity. For example, with 10 health per item, existing
		// partial damage 4 plus 17 gives 21, so 2 items are removed and 1 damage carries over.
		int num = Mathf.Min(Mathf.FloorToInt(partialDamage / type.healthPerItem), quantity);
		if (num <= 0)
		{
			return;
		}
		partialDamage -= type.healthPerItem * (float)num;
		// Without a causer, nothing drops but quantity still falls.
		if (causer != null)
		{
			float num2 = 0.25f;
			bool flag = false;
			// A humanoid using a gather verb rolls yield from its skill and the variant
			// difficulty, and its drop is logged as gathered. Other causers keep the 0.25 yield.
			if (causer is Character character && character.type.genus == CharacterType.Genus.Humanoid && character.bodyVerbs.verb is GatherGatherableVerb gatherGatherableVerb)
			{
				num2 = character.DistributedYieldRoll(gatherGatherableVerb.skill, variant.difficulty);
				flag = true;
			}
			// RoundToInt rounds halves to even, so 2 items at 0.25 drop nothing and 4 items drop
			// 1.
			int num3 = Mathf.RoundToInt((float)num * num2);
			if (num3 > 0)
			{
				if (flag)
				{
					Manager<ItemManager>.Instance.DropStack(pos, type.itemType, num3, 1f, Ignored.No, Log.Added, "gathered", null);
				}
				else
				{
					Manager<ItemManager>.Instance.DropStack(pos, type.itemType, num3, 1f, Ignored.AwayFromHome, Log.None, null, null);
				}
			}
		}
		quantity -= num;
		if (quantity <= 0)
		{
			Destroy();
			return;
		}
		if (gatherableBeh != null)
		{
			gatherableBeh.UpdateQuantity();
			UpdateCollision();
		}
		// Projectiles are ejected only if the object survives the hit.
		EjectProjectiles();
	}

	public override bool CanAddToSelection(Actor selected)
	{
		if (!base.CanAddToSelection(selected))
		{
			return false;
		}
		// Other gatherables can join the selection only if they share this type. Non-gatherable
		// actors pass this check.
		if (selected is TerrainGatherableActor terrainGatherableActor && terrainGatherableActor.type != type)
		{
			return false;
		}
		return true;
	}

	public override string GetName()
	{
		return type.name;
	}
}
