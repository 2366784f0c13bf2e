/*
 * Simulates a thrown or fired projectile from spawn through flight and impact to rest, and keeps
 * track of any item it carries. The constructor registers it with the projectile manager and may
 * land it at once if something lies between the owner's head and the spawn point. Tick then moves
 * it under gravity and hit-tests each step, calling Land, or for pass-through types Stopped and
 * PunchedThrough. Land damages what was hit, wears the carried item, and then attaches the
 * projectile to an actor or tile, drops the item, or decays. Decayed ends flight and clears audio,
 * effect, injury and item, then destroys the actor at once or after the trail time. While resting,
 * Tick wears the item over time, and the projectile can be picked up, stacked or equipped.
 */
using Ara;
using System;

using UnityEngine;

public class ProjectileActor : Actor
{

	/// <summary>
	/// Null when the bound behavior is not a ProjectileBehavior, so every caller checks it first.
	/// </summary>
	public ProjectileBehavior projBeh
	{
		get
		{
			return behavior as ProjectileBehavior;
		}
	}

	public Actor owner { get; private set; }
	public Actor target { get; private set; }
	public ProjectileType type { get; private set; }
	public Vector3 velocity { get; private set; }

	public float damage { get; private set; }

	public ProjectileItemSource itemSource { get; private set; }

	/// <summary>
	/// Game time of the last wear applied to a resting stacked item; Tick measures elapsed time
	/// from it, Land resets it, and PostLoad seeds it when it is zero.
	/// </summary>
	TimeStamp lastDecay;

	public CharacterInjury injury { get; private set; }
	/// <summary>
	/// Keeps a two-way link: the old injury is told to drop this projectile before the new injury
	/// is told to hold it, so an injury never keeps pointing at a projectile that has let it go.
	/// </summary>
	public void SetInjury(CharacterInjury injury)
	{
		// disconnect old one
		if (this.injury != null)
		{
			this.injury.SetProjectile(null);
		}
		this.injury = injury;
		// connect new one
		if (this.injury != null)
		{
			this.injury.SetProjectile(this);
		}
	}

	/// <summary>
	/// Zero means no trail delay; Decayed sets it so the trail can fade, Tick destroys the actor
	/// once game time passes it, and SetBehavior keeps the mesh hidden while it is set.
	/// </summary>
	TimeStamp killTime;
	/// <summary>
	/// Not saved, so after a load Tick switches trail emission off again once.
	/// </summary>
	[OctSaveIgnoreField]
	bool killedTrail;

	public TimeStamp inFlightAt { get; private set; }

	public Actor scriptedHitActor { get; private set; }
	public TimeStamp scriptedLandAt { get; private set; }

	/// <summary>
	/// Forces a landing on the given actor after a delay in game seconds; for example, called at
	/// time 100 with after 2, Tick lands it on the first tick past 102 if nothing was hit first.
	/// </summary>
	public void ScriptedLand(Actor hit, float after)
	{
		this.scriptedHitActor = hit;
		this.scriptedLandAt = Manager<TimeManager>.Instance.seconds + after;
	}

	public EffectActor effect { get; private set; }

	public Rotator rotateFrom { get; private set; }
	public Rotator rotateTo { get; protected set; }
	public float rotateOver { get; private set; }

	/// <summary>
	/// While rotateOver is positive, Tick blends the rotation from from to to over that many
	/// seconds of flight instead of facing along the velocity, and Land snaps it to to.
	/// </summary>
	public void RotateTo(Rotator from, Rotator to, float over)
	{
		this.rotateFrom = from;
		this.rotateTo = to;
		this.rotateOver = over;
	}

	public bool inFlight { get; private set; }
	public bool decaying { get; private set; }
	public bool decayed { get; private set; }

	public TilePos attachTile { get; private set; }
	public ProjectileTile tile { get; private set; }

	/// <summary>
	/// Same two-way pattern as SetInjury; removing the last actor from the old tile can destroy
	/// that tile.
	/// </summary>
	public void SetTile(ProjectileTile tile)
	{
		// disconnect old one
		if (this.tile != null)
		{
			this.tile.RemoveActor(this);
		}
		this.tile = tile;
		// connect new one
		if (this.tile != null)
		{
			this.tile.AddActor(this);
		}
	}

	/// <summary>
	/// Runs whenever a visual is bound, including after a load: an in-flight projectile restarts
	/// its flight audio and trail, and one waiting out its trail stays hidden.
	/// </summary>
	public override void SetBehavior(ActorBehavior behavior)
	{
		base.SetBehavior(behavior);

		if (projBeh != null)
		{
			if (inFlight) // reinit visual (this happens when coming back from save game)
			{
				killedTrail = false;
				if (type.inFlight != null)
				{
					projBeh.PlayAudio(type.inFlight, "inFlight");
				}
			}

			if (!killTime.IsZero())
			{
				projBeh.HideProjectile();
			}
		}
	}

	/// <summary>
	/// Returns true to ignore a hit: the owner itself, or, when both owner and hit actor are
	/// characters that are not enemies, a hit whose direction has no downward component.
	/// </summary>
	private bool HitFilter(ProjectileHitResult hit)
	{
		if (owner != null && hit.actor == owner)
		{
			return true;
		}
		// prevent allies hitting each other at low angles
		if (owner is Character ac)
		{
			if (hit.actor is Character phc)
			{
				if (!ac.AreEnemies(phc) && hit.dir.y >= 0f)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Registers the projectile as in flight before the instant-hit test, so Land, which only acts
	/// while inFlight is true, can run from inside the constructor.
	/// </summary>
	public ProjectileActor(Actor owner, ProjectileType type, Vector3 pos, Vector3 velocity, float damage, ProjectileItemSource itemSource, Actor target = null) // fires inFlight
		: base(pos)
	{
		this.owner = owner;
		this.type = type;
		this.velocity = velocity;
		this.itemSource = itemSource;
		this.damage = damage;

		this.target = target;

		if (type.fire)
		{
			// The fire is anchored to this actor; DynamicFireOffset places it at type.firePosition
			// during flight.
			Manager<FireManager>.Instance.SpawnFire(new FireAnchor(this), pos, pos, 0.25f);
		}

		inFlight = true;
		inFlightAt = Manager<TimeManager>.Instance.seconds;
		Manager<ProjectileManager>.Instance.AddActor(this);

		// check instant hit
		if (!type.noHitTest && !type.throughUntilDecay && owner is Character oc)
		{
			// line from head to projectile origin to prevent characters flinging projectile just a little bit and having it back on themselves (or whatever they have decided to cast it on)
			Vector3 from = owner.pos + Vector3.up * 0.65f;
			// The ray runs from 0.65 above the owner's position to the spawn point, so anything in
			// that gap is hit before the projectile moves.
			var hitDir = pos - from;
			if (Manager<ProjectileManager>.Instance.ProjectileHitTest(type, from, hitDir.normalized, hitDir.magnitude, out var hit, HitFilter))
			{
				SetPos(hit.at);
				SetRot(Quaternion.LookRotation(Vector3.Max(velocity.normalized, type.minForward)));
				// Landing on a character passes false for canCollect; any other hit passes true.
				Land(hit, !(hit.actor is Character));
				// Returning here skips creating the flight effect, since the projectile is no
				// longer flying.
				return;
			}
		}

		if (type.effectType != null)
		{
			this.effect = Manager<EffectsManager>.Instance.InstanceEffect(type.effectType, this);
		}
	}

	/// <summary>
	/// Same as the main constructor with no carried item.
	/// </summary>
	public ProjectileActor(Actor owner, ProjectileType type, Vector3 pos, Vector3 velocity, float damage, Actor target = null) // fires inFlight
		: this(owner, type, pos, velocity, damage, ProjectileItemSource.None, target)
	{
	}

	public ProjectileActor(OctSaveInitializer initializer)
		: base(initializer)
	{

	}

	public override void PostLoad()
	{
		// Only a resting projectile carrying a stacked item is touched here.
		base.PostLoad();

		if (!inFlight)
		{
			// set last decay as randomized "now" so it's randomized relative to when the save was made
			if (itemSource.stackedInstance != null && lastDecay.IsZero())
			{
				// Sets lastDecay to a random point up to one game year before now; with a random
				// value of 0.5, elapsed time is half a year, so the first resting Tick removes
				// half of maxDurability.
				lastDecay = Manager<TimeManager>.Instance.seconds - UnityEngine.Random.value * TimeManager.SecondsPerYear;
			}
		}
	}

	/// <summary>
	/// In bounds, a stacked item with durability left is dropped, and an instanced item that is not
	/// being destroyed is freed from the projectile and dropped; out of bounds, an instanced item
	/// is destroyed and a stacked one is discarded.
	/// </summary>
	public void DropItemAndDestroy(Vector3 at)
	{
		if (((TilePos)at).IsInBounds())
		{
			if (itemSource.stackedInstance != null)
			{
				if (itemSource.stackedInstance.durability > 0f)
				{
					Manager<ItemManager>.Instance.DropStackedItemInstance(at, this.itemSource.itemType, this.itemSource.stackedInstance, Ignored.No, Log.Added, "recovered");
				}
			}
			else if (itemSource.instancedItem != null)
			{
				if (!itemSource.instancedItem.destroying)
				{
					itemSource.instancedItem.SetInProjectile(null);
					Manager<ItemManager>.Instance.DropItem(at, itemSource.instancedItem, Ignored.No, Log.Added, "recovered");
				}
			}
		}
		else
		{
			if (itemSource.instancedItem != null)
			{
				itemSource.instancedItem.Destroy();
			}
		}
		
		// Clearing the source before Destroy means the DropItemAndDestroy call made from Destroyed
		// finds nothing left to drop.
		this.itemSource = ProjectileItemSource.None;

		Destroy();
	}

	/// <summary>
	/// Order matters: the injury link goes first, then the item is dropped at the current tile,
	/// then the effect, the tile link and the manager entry are removed.
	/// </summary>
	protected override void Destroyed()
	{
		if (injury != null)
		{
			SetInjury(null);
		}

		// Skipped during a game reset so no items are spawned while the world is being cleared.
		if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting)
		{
			DropItemAndDestroy(tilePos);
		}

		if (effect != null)
		{
			effect.Stop();
			effect = null;
		}

		if (tile != null)
		{
			SetTile(null);
		}

		Manager<ProjectileManager>.Instance.RemoveActor(this);

		base.Destroyed();
	}

	/// <summary>
	/// Called when the actor this was stuck to lets it go; removes it from that actor's list and
	/// destroys it, which drops any item at the current tile.
	/// </summary>
	public override void Detached(Actor from)
	{
		from.RemoveProjectile(this);

		Destroy();

		base.Detached(from);
	}

	/// <summary>
	/// Only acts for a stacked item: moves its instance into the given stack and clears the source
	/// so destruction drops nothing; an instanced item is left as it is.
	/// </summary>
	public void AddToStack(StackedItem item)
	{
		if (itemSource.stackedInstance != null)
		{
			item.AddInstance(itemSource.stackedInstance);

			this.itemSource = ProjectileItemSource.None;
			Destroy();
		}
	}

	/// <summary>
	/// Moves an instanced item into the character's inventory and equips it only if its slot is
	/// empty; a stacked item does nothing here.
	/// </summary>
	public void PickUp(Character character)
	{
		if (itemSource.instancedItem != null)
		{
			itemSource.instancedItem.SetInProjectile(null);
			itemSource.instancedItem.SetInInventory(character.inventory);

			if (itemSource.instancedItem.instancedType.equipmentSlot != null)
			{
				if (character.inventory.GetEquipped(itemSource.instancedItem.instancedType.equipmentSlot) == null)
				{
					character.inventory.Equip(itemSource.instancedItem.instancedType.equipmentSlot, itemSource.instancedItem);
				}
			}

			this.itemSource = ProjectileItemSource.None;
			Destroy();
		}
	}

	/// <summary>
	/// After decay, damage no longer wears the item; wear reaching zero or destroying the item
	/// decays the projectile.
	/// </summary>
	public override void Damage(Actor causer, float damage)
	{
		base.Damage(causer, damage);

		if (!decayed)
		{
			if (itemSource.stackedInstance != null)
			{
				this.itemSource.stackedInstance.durability -= damage;
				if (itemSource.stackedInstance.durability <= 0f)
				{
					Decay();
				}
			}
			else if (itemSource.instancedItem != null)
			{
				// The second argument is true only when there is no causer, as with burning.
				itemSource.instancedItem.Damage(damage, causer == null, true);
				if (itemSource.instancedItem.destroyed)
				{
					Decay();
				}
			}
		}
	}

	protected virtual void Land(ProjectileHitResult result, bool canCollect = true)
	{
		// Gives a 50% chance of breaking: decays and returns true, otherwise returns false.
		bool MaybeBreak()
		{
			if (UnityEngine.Random.value <= 0.5f)
			{
				Decay();
				return true;
			}
			return false;
		}
		
		// A projectile already landed or decayed ignores further landings, so a second hit in the
		// same tick is not processed twice.
		if (!inFlight)
		{
			return;
		}

		Stopped(result.actor);

		inFlight = false;

		if (rotateOver > 0f)
		{
			SetRot(rotateTo);
		}

		if (type.landEffectType != null)
		{
			Manager<EffectsManager>.Instance.InstanceEffect(type.landEffectType, pos);
		}

		if (!decayed)
		{
			if (itemSource.stackedInstance != null)
			{
				// Each landing removes a random 0 to 20 durability; a surviving stacked item
				// restarts resting wear from now.
				var randomDamage = OctoberMath.DistributedRandom(0f, 20f, 2f);
				itemSource.stackedInstance.durability -= randomDamage;
				if (itemSource.stackedInstance.durability <= 0f)
				{
					Decay();
				}
				else
				{
					lastDecay = Manager<TimeManager>.Instance.seconds;
				}
			}
			else if (itemSource.instancedItem != null)
			{
				var randomDamage = OctoberMath.DistributedRandom(0f, 20f, 2f);
				itemSource.instancedItem.Damage(randomDamage, false);
				// The null check guards against the item being gone after the Damage call.
				if (itemSource.instancedItem != null && itemSource.instancedItem.destroyed)
				{
					Decay();
				}
			}
		}

		// Attaching depends on the type and on the item surviving the landing wear above.
		bool attach = false;
		if (!decayed)
		{
			attach = type.attach;
		}

		if (result.actor != null)
		{
			// Props and foliage take scaled damage; every other actor takes the full amount.
			float modDamage = damage;
			if (result.actor is PropActor || result.actor is Foliage)
			{
				if (result.actor is PropActor)
				{
					modDamage *= type.propDamageScale;
				}
				else
				{
					modDamage *= type.foliageDamageScale;
				}
			}
			result.actor.Damage(this, modDamage);
			if (attach)
			{
				// A prop may break the projectile; if not, it sticks only once the prop's build
				// has started, otherwise attach is cleared and the item is dropped further down.
				if (result.actor is PropActor prop)
				{
					if (!MaybeBreak())
					{
						if (prop.buildStarted)
						{
							result.actor.Attach(this, null, true, false);
						}
						else
						{
							attach = false;
						}
					}
				}
				else if (result.actor is Character character)
				{
					// A dead character always takes the projectile; a living one takes it only
					// when an injury is linked, and then on the bone nearest the impact.
					if (character.dead)
					{
						result.actor.Attach(this, null, true, false);
					}
					else
					{
						if (character == Manager<CameraManager>.Instance.thirdPersonTarget)
						{
							Manager<CameraManager>.Instance.TriggerCameraShake(character, 0.25f, 1f);
						}

						if (injury != null)
						{
							result.actor.Attach(this, result.actor.behavior != null ? result.actor.behavior.FindClosestBone(pos) : null, true, false);
						}
						else
						{
							attach = false;
						}
					}
				}
				else if (!MaybeBreak())
				{
					result.actor.Attach(this, null, true, false);
				}
			}
		}
		else if (result.type == ProjectileHitType.Terrain)
		{
			// On terrain, the break chance is rolled first, and terrain damage within a radius of
			// 0.5 is applied only if the projectile survives and the type has a positive scale.
			if (!MaybeBreak() && type.terrainDamageScale > 0f)
			{
				Manager<TerrainManager>.Instance.Damage(result.at, 0.5f, this, damage * type.terrainDamageScale);
			}
		}
		else if (result.type == ProjectileHitType.Water)
		{
			Decay();
		}

		// Outside the bounds nothing can be collected, so a surviving projectile decays instead.
		if (tilePos.IsInBounds())
		{
			Manager<ProjectileManager>.Instance.RegisterHit(tilePos);

			if (!decayed)
			{
				if (attach)
				{
					// If nothing took the projectile, it rests on a tile; on terrain the tile is
					// taken 0.25 behind the surface along the reversed normal so it falls inside
					// the ground it hit.
					if (attachedTo == null)
					{
						attachTile = tilePos;
						if (result.type == ProjectileHitType.Terrain)
						{
							attachTile = pos + (result.normal * -0.25f);
						}
						Manager<ProjectileManager>.Instance.AddProjectileToTile(this);
					}
					else
					{
						attachedTo.AddProjectile(this);
					}
				}
				else
				{
					// Not attaching means the item is dropped where it landed and the actor goes
					// away.
					DropItemAndDestroy(pos);
				}
			}
		}
		else
		{
			if (!decayed)
			{
				Decay();
			}
		}
	}

	/// <summary>
	/// Ends flight for good and strips sound, effect and fire before the visible break.
	/// </summary>
	protected virtual void Decayed()
	{
		inFlight = false;
		inFlightAt = TimeStamp.Zero;
		
		decayed = true;

		if (audio != null)
		{
			audio.Destroy();
			audio = null;
		}

		if (effect != null)
		{
			effect.Stop();
			effect = null;
		}

		if (type.trailLength > 0f)
		{
			// With a positive trail length, destruction waits for Tick to reach killTime;
			// otherwise the Destroy at the end runs immediately.
			killTime = Manager<TimeManager>.Instance.seconds + type.trailLength;
		}

		Manager<FireManager>.Instance.EjectActorFires(this, 0f);

		// A NaN position returns here, so the debris, hiding, item cleanup and immediate Destroy
		// below do not run.
		if (float.IsNaN(pos.x))
		{
			return;
		}

		Manager<DebrisManager>.Instance.MaybeSpawnEmitter("Broken", pos + Vector3.up * 0.05f, 0.5f);

		if (injury != null)
		{
			SetInjury(null);
		}

		if (projBeh != null)
		{
			projBeh.HideProjectile();
		}

		if (itemSource.instancedItem != null)
		{
			itemSource.instancedItem.Destroy();
		}
		// Any instanced item is destroyed above; a stacked one is simply dropped from the source.
		this.itemSource = ProjectileItemSource.None;

		if (killTime.IsZero())
		{
			Destroy();
		}
	}

	public virtual float TrailThickness()
	{
		return 0.025f;
	}

	public virtual ProjectileBehavior GetPrefab()
	{
		return type.prefab;
	}

	/// <summary>
	/// Runs Decayed unless decaying is set.
	/// </summary>
	public void Decay()
	{
		if (decaying)
		{
			return;
		}
		Decayed();
	}

	/// <summary>
	/// Plays the hit sound and camera shake only; unlike Stopped, it applies no area damage and
	/// never decays, so flight continues.
	/// </summary>
	protected virtual void PunchedThrough()
	{
		if (type.hit != null)
		{
			Manager<AudioManager>.Instance.PlayOneShot(pos, type.hit, 1f, OctoberMath.DistributedRandom(0.9f, 1.1f, 2f));
		}
		if (type.hitCameraShake > 0f)
		{
			Manager<CameraManager>.Instance.TriggerCameraShake(pos, type.hitCameraShake, type.hitCameraShakeRadius);
		}
	}

	/// <summary>
	/// Applies each area-of-effect entry at the current position, passing along the actor that was
	/// hit, then plays the hit sound at a random pitch between 0.9 and 1.1.
	/// </summary>
	protected virtual void Stopped(Actor at = null)
	{
		foreach (ProjectileTypeAOE aoe in type.aoes)
		{
			Manager<ProjectileManager>.Instance.AOE(type, this.pos, aoe.range, aoe.damage, at);
		}

		if (type.hit != null)
		{
			Manager<AudioManager>.Instance.PlayOneShot(pos, type.hit, 1f, OctoberMath.DistributedRandom(0.9f, 1.1f, 2f));
		}
		if (type.hitCameraShake > 0f)
		{
			Manager<CameraManager>.Instance.TriggerCameraShake(pos, type.hitCameraShake, type.hitCameraShakeRadius);
		}

		if (projBeh != null)
		{
			projBeh.StopAllVoices();
		}

		// Pass-through types end here, so any full stop finishes them.
		if (type.throughUntilDecay)
		{
			Decay();
		}
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		if (inFlight)
		{
			// Constant-acceleration step: for example, dt 0.1, velocity (10,0,0) and an effective
			// gravity of (0,-10,0) give an offset of (1,-0.05,0), after which velocity becomes
			// (10,-1,0).
			Vector3 to = pos + velocity * dt + 0.5f * ProjectileManager.ProjectileGravity * type.gravity * dt * dt;

			if (rotateOver > 0f)
			{
				// The blend fraction is flight time divided by rotateOver, and Quaternion.Lerp
				// clamps it to 0..1, so the rotation holds at rotateTo once that time has passed.
				SetRot(Quaternion.Lerp(rotateFrom, rotateTo, (float)((Manager<TimeManager>.Instance.seconds - inFlightAt) / rotateOver)));
			}
			else
			{
				SetRot(Quaternion.LookRotation(Vector3.Max(velocity.normalized, type.minForward)));
			}

			velocity += ProjectileManager.ProjectileGravity * type.gravity * dt;

			Vector3 dir = to - pos;
			float dist = dir.magnitude;
			Vector3 dirN = dir / dist;

			if (!type.noHitTest)
			{
				// Repeats the hit test along what remains of this tick's segment so pass-through
				// types can hit several things in one step; it stops when the projectile lands or
				// decays, nothing more is hit, or no distance is left.
				do
				{
					// Leaving the bounds lands the projectile with no hit and then decays it.
					if (!ProjectileManager.IsInBounds(to))
					{
						SetPos(to);
						Land(ProjectileHitResult.None, false);
						Decay();
					}
					else
					{
						if (Manager<ProjectileManager>.Instance.ProjectileHitTest(type, pos, dirN, dist, out var hit, HitFilter))
						{
							SetPos(hit.at);
							if (type.throughUntilDecay)
							{
								// The next test starts from the hit point and covers only the
								// remaining distance.
								dist -= hit.dist;

								if (hit.actor != null)
								{
									float modDamage = damage;
									if (hit.actor is PropActor || hit.actor is Foliage)
									{
										if (hit.actor is PropActor)
										{
											modDamage *= type.propDamageScale;
										}
										else
										{
											modDamage *= type.foliageDamageScale;
										}
									}
									hit.actor.Damage(this, modDamage);
									// A prop whose build has started stops the projectile; an
									// unbuilt one is punched through. Another non-character actor
									// is punched through if the hit destroyed it and stops it
									// otherwise; characters take damage and are passed through
									// without either call.
									if (hit.actor is PropActor ppa)
									{
										if (ppa.buildStarted)
										{
											Decay();
										}
										else
										{
											PunchedThrough();
										}
									}
									else if (!(hit.actor is Character))
									{
										if (hit.actor.destroyed)
										{
											PunchedThrough();
										}
										else
										{
											Stopped(hit.actor);
										}
									}
								}
								else
								{
									// A terrain or water hit with no actor damages terrain when
									// the type allows it, then stops, which decays a pass-through
									// type.
									if (hit.type == ProjectileHitType.Terrain && type.terrainDamageScale > 0f)
									{
										Manager<TerrainManager>.Instance.Damage(hit.at, 0.5f, this, damage * type.terrainDamageScale);
									}

									Stopped();
								}
							}
							else
							{
								Land(hit, !(hit.actor is Character));
							}
						}
						else
						{
							break;
						}
					}
				} while (inFlight && dist > 0f);
			}

			if (inFlight)
			{
				// A scripted landing is checked only when the hit tests left the projectile in
				// flight.
				if (!scriptedLandAt.IsZero())
				{
					if (Manager<TimeManager>.Instance.seconds > scriptedLandAt)
					{
						Land(new ProjectileHitResult(scriptedHitActor), true);
					}
				}
			}

			if (inFlight)
			{
				// A landing has already placed the projectile at the hit point, so the step end is
				// applied only while still flying.
				SetPos(to);
			}
		}
		else
		{
			// Resting branch: trail emission is switched off once, then the item wears.
			if (!killedTrail)
			{
				if (projBeh != null && projBeh.trail != null)
				{
					projBeh.trail.emit = false;
				}
				killedTrail = true;
			}

			if (!killTime.IsZero())
			{
				if (Manager<TimeManager>.Instance.seconds > killTime)
				{
					Destroy();
					return;
				}
			}

			if (itemSource.instancedItem != null)
			{
				// The instanced item wears by the time since its own last decay tick.
				itemSource.instancedItem.TickDecay((float)(Manager<TimeManager>.Instance.seconds - itemSource.instancedItem.lastDecayTick), false);
				if (itemSource.instancedItem.destroyed)
				{
					Decay();
				}
			}
			else if (itemSource.stackedInstance != null)
			{
				if (itemSource.itemType is StackedItemType sit)
				{
					var elapsed = (float)(Manager<TimeManager>.Instance.seconds - lastDecay);
					// check for when time has skipped due to saving (say game was left over night)
					if (elapsed >= 1f)
					{
						lastDecay = Manager<TimeManager>.Instance.seconds;
						itemSource.stackedInstance.durability -= sit.maxDurability * elapsed / TimeManager.SecondsPerYear;
						if (itemSource.stackedInstance.durability <= 0f)
						{
							Decay();
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Once decayed the projectile takes no fire hits and cannot burn.
	/// </summary>
	public override bool CanFireHit()
	{
		return !decayed;
	}

	public override bool CanBurn()
	{
		return !decayed;
	}

	public override void Burn(float delta)
	{
		// Burning becomes ordinary damage with no causer at 100 per unit; a delta of 0.1 removes
		// 10 durability.
		Damage(null, delta * 100f);
	}

	public override bool UseDynamicFire()
	{
		return true;
	}

	public override int DynamicFireLimit()
	{
		return 1;
	}

	/// <summary>
	/// The fire sits at type.firePosition while flying and at the actor's origin once landed.
	/// </summary>
	public override Vector3 DynamicFireOffset()
	{
		if (type.fire)
		{
			if (inFlight)
			{
				return type.firePosition;
			}
			else
			{
				return Vector3.zero;
			}
		}
		return Vector3.zero;
	}

	public override string GetName()
	{
		return type.name;
	}

	/// <summary>
	/// Runs from the Equip interaction: needs the reservations cancelled, a stacked item, and an
	/// equipped Secondary item with a Damage stat; an empty Ammo slot gets a new stack, while
	/// another type or a full stack leaves the projectile untouched.
	/// </summary>
	void ThirdPersonCancelAndEquip(Character character)
	{
		if (CancelReservations())
		{
			if (itemSource.stackedInstance != null)
			{
				if (character.inventory.GetEquipped("Secondary") is InstancedItem w && w.HasStat("Damage"))
				{
					if (itemSource.itemType.definition.equipmentSlot != null)
					{
						var ammo = character.inventory.GetEquipped("Ammo") as StackedItem;
						if (ammo == null)
						{
							ammo = itemSource.itemType.NewItem() as StackedItem;
							ammo.SetInInventory(character.inventory);
							character.inventory.Equip("Ammo", ammo);
						}
						else if (ammo.type != itemSource.itemType)
						{
							ammo = null;
						}
						else if (ammo.instances.Count == ammo.stackedType.stackLimit)
						{
							ammo = null;
						}
						if (ammo != null)
						{
							AddToStack(ammo);
						}
					}
				}
			}
		}
	}

	public override void VisitProperties(IActorPropertyVisitor visitor)
	{
		base.VisitProperties(visitor);

		if (itemSource.stackedInstance != null)
		{
			// Durability is rounded up, so 12.3 shows as 13.
			visitor.VisitSingleIntProperty("Durability", OctoberMath.CeilToInt(itemSource.stackedInstance.durability));
		}
		else if (itemSource.instancedItem != null)
		{
			itemSource.instancedItem.VisitProperties(visitor);
		}
	}

	public override void VisitThirdPersonInteractions(Character forCharacter, Action<IThirdPersonInteraction> visitor)
	{
		base.VisitThirdPersonInteractions(forCharacter, visitor);

		// Equip is offered only for a resting stacked item with an equipment slot, to a character
		// holding a Secondary item with a Damage stat, when that slot is empty or holds the same
		// type below its stack limit.
		if (!inFlight && itemSource.stackedInstance != null)
		{
			if (itemSource.itemType.definition.equipmentSlot != null)
			{
				if (forCharacter.inventory.GetEquipped("Secondary") is InstancedItem w && w.HasStat("Damage"))
				{
					bool canEquip = true;
					if (forCharacter.inventory.GetEquipped(itemSource.itemType.definition.equipmentSlot) is StackedItem si)
					{
						if (si.type == itemSource.itemType)
						{
							if (si.instances.Count >= si.stackedType.stackLimit)
							{
								canEquip = false;
							}
						}
						else
						{
							canEquip = false;
						}
					}
					if (canEquip)
					{
						visitor(new GenericThirdPersonInteraction(ThirdPersonInteractionType.Interact, this, "Equip", () => ThirdPersonCancelAndEquip(forCharacter), 50f));
					}
				}
			}
		}
	}
}
