/*
 * Walks a character along a path, either to a fixed position or to an IPathingTarget that may
 * move. Each Tick checks for arrival within withinDist with line of sight, and requests a path
 * from the PathingFacet when needPath is set. It then spends accumulated distance in a loop that
 * pops waypoints, waits at doors, follows cell links and tolerates a few blocked frames before
 * failing. Work trips reroll a skill-based speed and grant experience at intervals. Door
 * reservations are released when walking resumes, on replanning and on unassignment, which also
 * cancels the path.
 */
using System;
using UnityEngine;
using UnityEngine.Assertions;

public class GotoVerb : Verb
{
  // making this public because some systems need to know if this isn't finished pathing
  public bool needPath { get; private set; }
  /// <summary>
  /// Null when heading for a plain position; when set, targetPos is rewritten from it on every
  /// Tick.
  /// </summary>
  private IPathingTarget target;
  private Vector3 targetPos;
  /// <summary>
  /// True while idling at a door or without a path; the next move step uses it to restart the run
  /// or strafe animation.
  /// </summary>
  protected bool waiting;
  /// <summary>
  /// Door this verb holds a reservation on; CancelDoorReservation clears it if the reservation is
  /// cancelled.
  /// </summary>
  private DoorPropActor reservedDoor;
  private TilePos fromTile;
  private TilePos toTile;
  private INavigationCellLinker linker;
  private Vector3 to;
  private Actor blocker;
  /// <summary>
  /// Distance still to walk; it grows by dt times speed and is used up waypoint by waypoint.
  /// </summary>
  private float delta;
  private bool strafing;
  private bool forWork;
  private string skill;
  private string interaction;
  private TimeStamp nextRate;
  /// <summary>
  /// Multiplier on MoveSpeed: 2 for ordinary trips, rerolled by RollRate for work trips.
  /// </summary>
  private float rate;
  /// <summary>
  /// Set when a large or walk-through character bumps a prop, foliage or gatherable; the next Tick
  /// reads it as wasBlocked and strafes.
  /// </summary>
  private bool blocked;

  private float withinDist = 0.25f;

  /// <summary>
  /// The target's tile when the current path was requested, used to detect that a target actor has
  /// moved.
  /// </summary>
  private TilePos prevTargetActorTile = TilePos.Invalid;
  /// <summary>
  /// Number of consecutive failed move or link attempts allowed before the verb fails; a successful
  /// move resets it to 5.
  /// </summary>
  private int timeoutFrames = 5;

  // making this public so i can test the param
  public GotoVerb(IPathingTarget target, Vector3 targetPos, bool forWork = false, string skill = null, float withinDist = 0.25f, string interaction = null)
  {
    this.target = target;
    // With a target, its reference position seeds targetPos; without one, the given position is
    // snapped to the navigation grid.
    this.targetPos = target != null ? target.GetPathingTargetRefPos() : Manager<PathingManager>.Instance.ResolveNavPos(targetPos, (Actor) null);
    this.forWork = forWork;
    this.skill = skill;
    this.withinDist = withinDist;
    this.interaction = interaction;
  }

  public GotoVerb(OctSaveInitializer initializer)
    : base(initializer)
  {
  }

  public virtual float GetMoveSpeed()
  {
    StatFacet facet = ((Character) executor.actor).GetFacet<StatFacet>();
    // Example: rate 2, MoveSpeed 1 and strafing give 0.75 × 2 × 1 = 1.5.
    return ((!this.strafing ? 1f : 0.75f) * rate) * facet.GetStatValue("MoveSpeed");
  }

  private void RollRate()
  {
    {
      Character character = (Character)executor.actor;
      // If the roll returns 1, rate is 1.5 and the next reroll is 2 / 1.5 ≈ 1.33 seconds away; the
      // rate then becomes 3.
      this.rate = 0.5f + character.DistributedRoll(skill, 1f, 1f);
      this.nextRate = Manager<TimeManager>.Instance.seconds + 2f / rate;
      this.rate += 1.5f;
    }
  }

  /// <summary>
  /// Callback passed to TryReserve and ReleaseIfReserved; it clears the field only when the
  /// cancelled actor is the door held here.
  /// </summary>
  private void CancelDoorReservation(Actor actor)
  {
    if (actor == this.reservedDoor)
    {
      executor?.character.ReleaseIfReserved(this.reservedDoor, new System.Action<Actor>(CancelDoorReservation));
      this.reservedDoor = (DoorPropActor) null;
    }
  }

  protected override void Assigned(Verb previousVerb)
  {
    base.Assigned(previousVerb);
    needPath = true;
    {
      if(forWork)
      {
        RollRate();
      }
      else
      {
        // A zero nextRate turns off the experience and reroll step in Tick.
        rate = 2f;
        nextRate = TimeStamp.Zero;
      }
    }
  }

  protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
  {
    if (this.reservedDoor != null)
    {
      from.actor.ReleaseIfReserved(this.reservedDoor, new System.Action<Actor>(this.CancelDoorReservation));
      this.reservedDoor = (DoorPropActor) null;
    }
    from.actor.GetFacet<PathingFacet>()?.CancelPath();
    base.Unassigned(from, nextVerb);
  }

  public override void Tick(float dt)
  {
    base.Tick(dt);

    // Last tick's blocked flag is kept so that a bump last tick makes this tick's movement a
    // strafe.
    bool wasBlocked = this.blocked;

    this.blocked = false;
    Character character = (Character) executor.actor;
    PathingFacet facet = character.GetFacet<PathingFacet>();
    
    // failed if the pathing manager said it failed
    if (facet.pathFailed)
    {
      // A failed path marks the target as unreachable in the character's perception before the
      // verb fails.
      if(target != null)
      {
        character.perception.MarkUnreachable(target);
      }
      Failed();
      return;
    }

    Vector3 selfPos = Manager<PathingManager>.Instance.ResolveNavPos(executor.actor.pos, (Actor) null);
    Vector3 diff = Vector3.zero;
    float diffMag = 0;

    if (target != null)
    {
      // failed if our target is destroyed
      if (target.destroyed)
      {
        Failed();
        return;
      }

      // targetPos is the actual destination tile.
      if ( target.GetPathingTargetPos(executor.actor, selfPos, out targetPos, interaction) )
      {
        diff = OctoberMath.DiffIgnoreFloorHeight(targetPos, selfPos);
        diffMag = diff.magnitude;
        // Within withinDist the trip completes only with line of sight. Otherwise diffMag is
        // clamped to withinDist, which puts the speed ramp below at its minimum.
        if (diffMag <= this.withinDist)
        {
          if (Manager<PathingManager>.Instance.LineOfSight(executor.actor, executor.actor.pos, targetPos, target as Actor))
          {
            Complete();
            return;
          }
          diffMag = this.withinDist;
        }

        // update the target tile and recalc the path if the target moves away from the previous
        if (target is Actor targetActor && facet.hasPath && !facet.isIntermediatePath)
        {
          // Replans when the target has moved far compared with the distance left: 1 tile moved
          // with 3 left gives 4 > 3 and replans, while with 5 left the path is kept. Only full
          // paths are checked.
          var tileDiff = targetActor.tilePos - prevTargetActorTile;
          if (tileDiff.magnitude * 4f > diffMag)
          {
            facet.CancelPath();
            needPath = true;
            if (!this.waiting)
            {
              character.animations.PlayAnimation(character.idleAnimation);
              this.waiting = true;
            }
            if (this.reservedDoor != null)
            {
              executor.actor.ReleaseIfReserved(this.reservedDoor, new System.Action<Actor>(this.CancelDoorReservation));
              this.reservedDoor = (DoorPropActor) null;
            }
          }
        }
      }
      else
      {
        // failed if target node is not reachable
        if(target != null)
        {
          // If GetPathingTargetPos gives no position, the target is treated as unreachable.
          character.perception.MarkUnreachable(target);
        }
        Failed();
        return;
      }
    }
    else
    {
      diff = OctoberMath.DiffIgnoreFloorHeight(targetPos, selfPos);
      diffMag = diff.magnitude;

      if (diffMag <= this.withinDist)
      {
        if (Manager<PathingManager>.Instance.LineOfSight(executor.actor, executor.actor.pos, targetPos, (Actor) null))
        {
          Complete();
          return;
        }
        diffMag = this.withinDist;
      }
    }
    // A path is requested only when none is pending or held, so replanning first needs the old
    // path cancelled.
    if (needPath && !facet.pathing && !facet.hasPath)
    {
      facet.FindPath(character.navPos, (TilePos) targetPos, this.withinDist, target, interaction);
      // Stored when the path is requested, as the baseline for the target-moved check above.
      prevTargetActorTile = (target is Actor targetActor1 ? targetActor1.tilePos : (TilePos) targetPos);
    }

    // Without a path the character counts as waiting, so the first move after a path arrives
    // restarts the run animation.
    if (facet.hasPath)
    {
      // if you have a target node 
      if (this.needPath)
      {
        // On the first tick with a path, the first waypoint is peeked and becomes the current leg,
        // starting from the character's nav tile.
        this.needPath = false;
        if (facet.PathRemaining() > 0)
        {
          this.fromTile = character.navPos;
          facet.Peek(out this.toTile, out this.linker);
          this.to = (Vector3) this.toTile;
        }
      }
      character.Moving();
      // Speed ramp: withinDist 0.25 with 0.5 left gives 0.5 + 0.5 × 0.5 = 0.75; from 0.75 left
      // onward it is 1, and at the clamp it is 0.5.
      float num1 = 0.5f + Mathf.Min((float) ((diffMag - this.withinDist) * 2.0), 1f) * 0.5f;
      // Full speed is kept while chasing a character that is itself ramping, or for a GotoCommand
      // that has a queue.
      if (this.target is Character character1 && character1.moveSpeedRamp > 0f || executor.character.commands.command is GotoCommand && executor.character.commands.queue != null)
        num1 = 1f;
      // work speed is also calculated here
      if (!this.nextRate.IsZero() && Manager<TimeManager>.Instance.seconds >= this.nextRate)
      {
        // Each elapsed work interval grants experience, 2 for Hauling and 2/3 otherwise, then
        // rerolls the rate and the next interval.
        if(skill == "Hauling")
        {
          character.AwardExperience(skill, 2.0f);
        }
        else
        {
          character.AwardExperience(skill, 2.0f / 3.0f);
        }

        RollRate();
      }
      float speed = this.GetMoveSpeed() * character.moveSpeedRamp * num1;
      this.delta += dt * speed;
      StepDirection direction;
      while (this.delta > 0f)
      {
        direction = PathingManager.StepDirectionFromDelta(this.toTile - this.fromTile, true);
        // The blocking check looks at the step from the leg's start tile in the leg's direction,
        // not at the character's exact position.
        BlockingResult blockedResult = Manager<PathingManager>.Instance.IsBlocked((Actor) executor.character, BlockingQuery.Movement, this.fromTile, direction, false, true, true);
        
        if (blockedResult.blocked)
        {
          // For monsters or under test walkthrough, a prop block only matters when walkthrough is
          // off and scale is below 2. In that case a monster with a FightInstinct records the prop
          // and direction, and the verb fails; otherwise movement continues.
          if (CharacterManager.TestWalkthrough || executor.character.type.genus == CharacterType.Genus.Monster)
          {
            if (blockedResult.actor is PropActor blockingProp && !(CharacterManager.TestWalkthrough || executor.character.type.scale >= 2f))
            {
              if (executor.character.instincts.GetInstinctOfType<FightInstinct>() is FightInstinct fightInstinct && executor.character.type.genus == CharacterType.Genus.Monster)
                fightInstinct.AddBlockingProp(fromTile, direction, blockingProp);
              Failed();
              return;
            }
          }
          else
          {
            // For other characters, only an unbarricaded door stops movement here; any other block
            // goes on to the move attempt.
            if (blockedResult.actor is DoorPropActor door && door.barricade == null)
            {
              // A prisoner who has a cell fails here instead of opening doors.
              if (character.pawn != null && character.pawn.title.type == PawnTitleType.Prisoner && character.GetCell() != null)
              {
                Failed();
                return;
              }
              if (door.state == DoorPropActor.State.Closed)
              {
                // A closed door is opened only by the character that reserved it; others wait
                // beside it.
                if (this.reservedDoor == null && door.reservedBy == null && this.reservedDoor == null && executor.actor.TryReserve((Actor) door, new System.Action<Actor>(this.CancelDoorReservation)))
                  this.reservedDoor = door;
                if (this.reservedDoor == door)
                  door.OpenIn();
              }
              if (!this.waiting)
              {
                character.animations.PlayAnimation(character.idleAnimation);
                this.waiting = true;
              }
              // Dropping the remaining distance keeps the character still until the door stops
              // blocking on a later tick.
              this.delta = 0.0f;
              return;
            }
          }
        }
        // Strafing is used after last tick's bump, or when the character itself moves by strafing.
        bool strafing = wasBlocked || character.strafeMovement;
        // Resuming after a wait frees the door reservation and restarts the run or strafe
        // animation at a rate matching the speed.
        if (this.waiting)
        {
          if (this.reservedDoor != null)
          {
            executor.actor.ReleaseIfReserved(this.reservedDoor, new System.Action<Actor>(this.CancelDoorReservation));
            this.reservedDoor = (DoorPropActor) null;
          }
          this.waiting = false;
          character.animations.PlayAnimation(strafing ? "Armature|CombatStrafeForward" : "Armature|Run", speed * character.type.runRate);
          this.strafing = strafing;
        }
        else if (this.strafing != strafing)
        {
          character.animations.PlayAnimation(strafing ? "Armature|CombatStrafeForward" : "Armature|Run", speed * character.type.runRate);
          this.strafing = strafing;
        }
        else
          character.animations.AdjustRate(speed * character.type.runRate);
        // THIS IS THE IMPORTANT PART
        float num2 = 0.25f / character.type.scale;
        // A waypoint counts as reached within 0.25 / scale (0.125 at scale 2); the last leg of a
        // full path aims at targetPos itself and uses withinDist.
        if (!facet.isIntermediatePath && facet.PathRemaining() == 0)
        {
          this.to = this.targetPos;
          num2 = withinDist;
        }
        Vector3 vector2 = OctoberMath.DiffIgnoreFloorHeight(this.to, selfPos);
        float magnitude = vector2.magnitude;
        if (magnitude <= num2)
        {
          if (facet.PathRemaining() > 0)
          {
            // THIS IS THE IMPORTANT PART AND HOW YOU POP THE PATH HEAP IN THE PathingManager 
            TilePos to;
            INavigationCellLinker linker;
            // Popping removes the reached waypoint; the next one, if any, becomes the new leg,
            // raised by the pathing offset of its tile.
            facet.Pop(out to, out linker);
            if (facet.PathRemaining() > 0)
            {
              this.fromTile = character.navPos;
              facet.Peek(out this.toTile, out this.linker);
              this.to = (Vector3) this.toTile;
              this.to.y += Manager<PathingManager>.Instance.GetOffset(this.toTile);
            }
          }
          else
          {
            // At the end of an intermediate path the path is dropped and a new one requested, with
            // the character idling until it arrives; at the end of a full path the trip completes.
            if (facet.isIntermediatePath)
            {
              facet.CancelPath();
              needPath = true;
              if (!this.waiting)
              {
                character.animations.PlayAnimation(character.idleAnimation);
                this.waiting = true;
              }
              if (this.reservedDoor != null)
              {
                executor.actor.ReleaseIfReserved(this.reservedDoor, new System.Action<Actor>(this.CancelDoorReservation));
                this.reservedDoor = (DoorPropActor) null;
                return;
              }
            }
            else
            {
              Complete();
            }
            return;
          }
        }
        else
        {
          // A link the character cannot walk through is followed instead. If following it fails,
          // that counts toward the timeout. Either way, movement stops for this tick.
          if (this.linker != null && !this.linker.CanWalkThrough(facet, this.fromTile, this.toTile))
          {
            if (!this.linker.FollowLink(facet, this.fromTile, this.toTile))
            {
              --this.timeoutFrames;
              if (this.timeoutFrames <= 0)
                Failed();
            }
            return;
          }
          else
          {
            // Moves at most up to the waypoint and keeps the rest for the next leg; delta 0.5 with
            // 0.3 to go leaves 0.2.
            float num3 = Mathf.Min(this.delta, magnitude);
            this.delta -= num3;
            Vector3 desiredMoveVec = vector2;
            desiredMoveVec.y = 0.0f;
            // A zero or nearly vertical move vector is treated as a failed move, and Move is not
            // called.
            bool hasMoved = true;
            if (magnitude == 0.0)
              hasMoved = false;
            else if (desiredMoveVec.magnitude < 0.01f)
              hasMoved = false;
            Actor blocker = (Actor) null;
            // The step is the unit direction times the distance, and num3 / speed is passed as the
            // time the step takes.
            if (hasMoved && character.Move(vector2 / magnitude * num3, num3 / speed, out blocker))
            {
              timeoutFrames = 5;
            }
            else
            {
              //  targetting a tile with an actor on top of it could break this
              //  so see if there's a tile nearby that you could target instead
              //  most of the time targetting a character happens through
              //  AI actions that use CommandTargetCharacter instead
              //  but this could be used for player co-op or something weird
              //  and i think trading does this thing lol
              if (facet.PathRemaining() == 0)
              {
                // At the path's end, a failed move re-measures from the nav position and accepts
                // arrival if the character is already within tolerance.
                selfPos = Manager<PathingManager>.Instance.ResolveNavPos(executor.actor.pos, (Actor)null);
                vector2 = OctoberMath.DiffIgnoreFloorHeight(this.to, selfPos);
                magnitude = vector2.magnitude;
                if(magnitude <= num2)
                {
                  if (facet.isIntermediatePath)
                  {
                    facet.CancelPath();
                    needPath = true;
                    if (!this.waiting)
                    {
                      character.animations.PlayAnimation(character.idleAnimation);
                      this.waiting = true;
                    }
                    if (this.reservedDoor != null)
                    {
                      executor.actor.ReleaseIfReserved(this.reservedDoor, new System.Action<Actor>(this.CancelDoorReservation));
                      this.reservedDoor = (DoorPropActor) null;
                      return;
                    }
                  }
                  else
                  {
                    Complete();
                  }
                  return;
                }
              }

              // Large or walk-through characters that bump foliage, props or gatherables do not
              // count down the timeout; they set blocked so the next tick strafes.
              if (CharacterManager.TestWalkthrough || executor.character.type.scale >= 2.0)
              {
                if(blocker != null)
                {
                  switch(blocker)
                  {
                    case Foliage _:
                    case PropActor _:
                    case TerrainGatherableActor _:
                      this.blocked = true;
                      timeoutFrames = 5;
                      return;
                  }
                }
              }
              // Any other failed move counts down the timeout, and the verb fails after five in a
              // row following a reset.
              --this.timeoutFrames;
              if (this.timeoutFrames > 0)
                return;
              Failed();
              return;
            }
            // The position is measured again after moving so the next loop pass starts from the
            // new spot; the character then faces the move direction.
            selfPos = Manager<PathingManager>.Instance.ResolveNavPos(executor.actor.pos, (Actor)null);
            character.SetForward(vector2, false);
          }
        }
      }
    }
    else
      this.waiting = true;
  }

  public override void Complete()
  {
    base.Complete();
  }
}
