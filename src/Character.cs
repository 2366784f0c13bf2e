/*
 * Models one creature in the simulation, living or dead: a humanoid with a pawn, an animal or a
 * monster, each an Actor with stats, inventory, verbs, commands and other facets. The constructor
 * rolls appearance and stats, and for humanoids also attribute potentials and a life history of
 * yearly birthdays. PlaceOnMap then builds the map-only facets (verbs, commands, animations,
 * perception, instincts, audio, pathing) and SetOffMap tears them down, so code that reads those
 * facets must allow them to be null off the map. Tick drives movement ramping, footsteps, turning
 * toward interpToRot, stat decay and healing, while Damage, TryToDie and the corpse methods carry
 * a character from combat through death to loot and burial. Player commands are created lazily by
 * the GetOrIssue and Issue methods and forgotten through each command's onDestroy callback, and
 * faction changes move belongings and items between owners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public class Character : Actor {
	public const bool Needs = true;
	public const bool Loot = true;
	public const bool Necessities = true;

	public const float Radius = 0.2f;
	/// <summary>
	/// A 0.5 factor used below as a height. A standing character's aim point sits this far above
	/// pos, times type.scale. A quarter of it (0.125) gives the fire offset for lying or dead
	/// bodies and the dynamic fire range.
	/// </summary>
	public const float LodgingBudget = 0.5f;
	/// <summary>
	/// A 0.25 factor reused in several roles below. It is the window after lastMove in which the
	/// character still counts as moving, the aim height of a downed or resting body, the delay and
	/// chance of a non-humanoid fire-transfer roll, the chance that a rabid animal's bite spreads
	/// rabies, the armor magnitude below which armor has no effect, and the quality passed to
	/// Crown's item.
	/// </summary>
	public const float EatingBudget = 0.25f;

    /// <summary>
    /// LevelMax stops level gains in AwardExperience, Birthday and DebugLevelUp once level reaches
    /// 20. AttributeMax enters AddLevel's award chance, where dividing by ((AttributeMax - 1) + 1)
    /// and then multiplying by 0.5 works out to dividing by 40.
    /// </summary>
    public const int LevelMax = 20;
    public const int AttributeMax = 20;
    public const float AttributeTravelXP = 2f / 3f;
    /// <summary>
    /// In Damage's parry exchange these are multiplied by 5. The winner of the exchange gets
    /// AttributeSuccessXP * 5 = 10 and the loser AttributeFailureXP * 5 ≈ 16.7, both before
    /// AwardExperience's own scaling, so losing an exchange teaches more than winning it.
    /// </summary>
    public const float AttributeSuccessXP = 2f;
    public const float AttributeFailureXP = 10f / 3f;

	public int id { get; private set; }

    public CharacterType type { get; private set; }
    public CharacterTypeVariant variant { get; private set; }

    /// <summary>
    /// Holds one entry per name in type.attributes, in the same order, so index i here matches
    /// type.attributes[i] and the stat of that name. Only humanoids get the array. The entries are
    /// values, so code that changes one must write it back into the array.
    /// </summary>
    private CharacterAttribute[] attributes;

    /// <summary>
    /// Set once the type's intro emote has been accepted in Tick, so the emote plays only the first
    /// time the character stands on a tile without a breach.
    /// </summary>
    private bool playedIntro;

    private string name;
    public Actor target;

    public float xp { get; private set; }
    public int level { get; private set; }
    public bool canLevel { get; private set; }
    public int age { get; private set; }

    /// <summary>
    /// -1 means no override, and TryToDie then falls back to type.lootValue. Any value of 0 or more
    /// replaces the type's worth, so SetLootValue(0) makes the body drop nothing.
    /// </summary>
    public float lootValue { get; private set; } = -1f;
    public void SetLootValue(float lootValue)
    {
        this.lootValue = lootValue;
    }

	/// <summary>
	/// Index into feet of the foot that printed last. Tick advances it cyclically, so a two-footed
	/// type alternates 0, 1, 0, 1.
	/// </summary>
	public int lastFoot { get; private set; }
	/// <summary>
	/// Built from type.feet in PlaceOnMap and set to null in SetOffMap, so it exists only while the
	/// character is on the map.
	/// </summary>
	public CharacterFoot[] feet { get; private set; }
	public TimeStamp lastFootstep { get; private set; }
	/// <summary>
	/// Earliest time at which CanTransferFireTo may roll again; a zero stamp allows an immediate
	/// roll.
	/// </summary>
	public TimeStamp nextFireTransferRoll { get; private set; }


	public bool generatedEquipment { get; private set; }
    public TimeStamp lastAttacked { get; private set; }
    public TimeStamp nextScatTime { get; private set; }
    public TimeStamp lastStunned { get; private set; }

    public BedPropActor inBed { get; private set; }
    /// <summary>
    /// Moves the character into a bed, or out of one when given null; passing the current bed
    /// returns at once. The old bed loses its sleeper, and the reservation taken with
    /// CancelBedReservation is released before the field changes. The new bed is reserved with that
    /// same callback, and the character snaps to the bed's rotation and position before the bed
    /// records it as the sleeper.
    /// </summary>
    public void SetInBed(BedPropActor bed)
    {
		if (bed == inBed) return;

		if (inBed != null) {
			inBed.SetSleeper(null);
			ReleaseIfReserved(inBed, CancelBedReservation);
		}
        inBed = bed;
        if (inBed != null)
        {
            TryReserve(inBed, CancelBedReservation);
            SetRot(bed.rot);
            SetPos(bed.pos);
            inBed.SetSleeper(this);
        }
    }
    /// <summary>
    /// Reservation callback. It leaves the bed only if the named actor is still the current bed, so
    /// a callback for a bed already left does nothing.
    /// </summary>
    public void CancelBedReservation(Actor actor) {
        if (actor == inBed) {
            SetInBed(null);
        }
    }

    public RelaxSpot relaxSpot { get; private set; } = RelaxSpot.None;
    /// <summary>
    /// Unlike SetInBed there is no early return, so setting the same seat again releases and
    /// re-reserves it. The old seat loses its sitter first. A new seat is reserved, the rotation
    /// snaps to it without interpolation, and the character moves onto it. A spot without a seat
    /// only changes the field. The idle animation is refreshed last because UpdateIdleAnimation
    /// reads relaxSpot.
    /// </summary>
    public void SetRelaxSpot(RelaxSpot spot)
    {
		if (relaxSpot.seat is SeatQtrTilePropActor existingSeat) {
			existingSeat.SetSitter(null);
			ReleaseIfReserved(existingSeat, CancelSeatReservation);
		}
		relaxSpot = spot;
		if (relaxSpot.seat is SeatQtrTilePropActor newSeat) {
			TryReserve(newSeat, CancelSeatReservation);
			SetRot(newSeat.rot, true);
            SetPos(newSeat.pos);
			newSeat.SetSitter(this);
		}
        UpdateIdleAnimation();
    }
	/// <summary>
	/// Any cancelled reservation clears the whole spot, whichever actor the callback names.
	/// </summary>
	public void CancelSeatReservation(Actor actor){
        SetRelaxSpot(RelaxSpot.None);
    }

    public List<CharacterCosmeticInstance> cosmetics { get; private set; } = new List<CharacterCosmeticInstance>();
    /// <summary>
    /// Applies to every cosmetic in the slot, so several instances sharing one slot are hidden or
    /// shown together.
    /// </summary>
    public void SetCosmeticSlotHidden(string slot, bool hidden) {
		foreach(CharacterCosmeticInstance cosmetic in cosmetics) {
			if(cosmetic.slot == slot) cosmetic.SetHidden(hidden);
		}
	}

    public List<CharacterMaterial> materials { get; private set; } = new List<CharacterMaterial>();

    public TimeStamp lastMove { get; private set; }
    /// <summary>
    /// Eased speed factor from 0 to 1, recomputed each Tick from moveSpeedLerp. It scales the
    /// turning speed and the horizontal velocity used when falling.
    /// </summary>
    public float moveSpeedRamp { get; private set; }
    private float moveSpeedLerp;
    /// <summary>
    /// Called by movement code to mark the character as moving. Tick treats it as moving for
    /// EatingBudget (0.25) after the last call, which keeps the speed ramp rising and lets
    /// footsteps print.
    /// </summary>
    public void Moving()
    {
        lastMove = Manager<TimeManager>.Instance.seconds;
    }

    public HerdCharacterCommand herdCommand { get; private set; }
    private TimeStamp nextHerdCheck;
    /// <summary>
    /// Creates a herd command for this animal on first use and returns the existing one afterwards.
    /// Its onDestroy clears the field, so once the command ends the next call builds a fresh one.
    /// The same pattern serves the slaughter, milk, tame, hunt, butcher, bury, loot, restrain, feed
    /// and treat-wounds commands below.
    /// </summary>
    private Command GetOrIssueHerdCommand()
    {
        if (herdCommand == null)
        {
            herdCommand = new HerdCharacterCommand(faction, this);
            herdCommand.onDestroy += ClearHerdCommand;
        }
        return herdCommand;
    }
    private void ClearHerdCommand(Command command)
    {
        herdCommand = null;
    }
	public SlaughterAnimalCommand slaughterCommand { get; private set; }
	private Command GetOrIssueSlaughterCommand() {
		if (slaughterCommand == null) {
			slaughterCommand = new SlaughterAnimalCommand(faction, this);
			slaughterCommand.onDestroy += ClearSlaughterCommand;
		}
		return slaughterCommand;
	}
	private void ClearSlaughterCommand(Command command) {
		slaughterCommand = null;
	}

    [field: OctSaveIgnoreField]
    public bool controlled { get; private set; }
    /// <summary>
    /// Sets direct control. When the current command is a SpeakToCommand that was not issued as
    /// controlled, it is cancelled, while a controlled conversation keeps running. Off the map
    /// commands is null and only the flag changes.
    /// </summary>
    public void SetControlled(bool controlled)
    {
        this.controlled = controlled;
        if (commands != null)
        {
            SpeakToCommand command = commands.command as SpeakToCommand;
            if (command != null && !command.controlled)
            {
                command.Cancel();
            }
        }
    }

	/// <summary>
	/// Fractional health change carried between Ticks. It is applied and reset only when it would
	/// move the rounded-up health by a whole point.
	/// </summary>
	public float deltaHealthAccum { get; private set; }

    public string idleAnimation { get; private set; }
    /// <summary>
    /// Stores the clip name and plays it at once only when the body verb is IdleVerb. Under any
    /// other body verb the name is only stored.
    /// </summary>
    private void SetIdleAnimation(string idleAnimation)
    {
        if (this.idleAnimation != idleAnimation)
        {
            this.idleAnimation = idleAnimation;
            if (bodyVerbs.verb is IdleVerb)
            {
                animations.PlayAnimation(idleAnimation);
            }
        }
    }
    /// <summary>
    /// Picks the idle clip in priority order. A humanoid told to sit uses the seated clip on a seat
    /// and the ground clip without one. Otherwise a strafing character uses the type's combat idle,
    /// and anything else the plain idle. Called whenever relaxSpot or strafeMovement change and
    /// when the character is placed on the map.
    /// </summary>
    public void UpdateIdleAnimation()
    {
        if (type.genus == CharacterType.Genus.Humanoid && relaxSpot.sit)
        {
            if (relaxSpot.seat != null)
            {
                SetIdleAnimation("Armature|Seated");
            }
            else
            {
                SetIdleAnimation("Armature|SeatedGround");
            }
        }
        else if (strafeMovement)
        {
            SetIdleAnimation(type.combatIdle);
        }
        else
        {
            SetIdleAnimation("Armature|Idle");
        }
    }

    public bool strafeMovement { get; private set; }
    /// <summary>
    /// Turning strafing on fails the current upper-body verb when it cannot layer over the present
    /// body verb. The idle clip is refreshed either way, since strafing selects the combat idle.
    /// </summary>
    public void SetStrafeMovement(bool strafeMovement)
    {
        this.strafeMovement = strafeMovement;
        if (strafeMovement)
        {
            if (upperVerbs != null)
            {
                UpperVerb upperVerb = upperVerbs.verb as UpperVerb;
                if (upperVerb != null && !upperVerb.CanLayerOver(bodyVerbs))
                {
                    upperVerb.Failed();
                }
            }
        }
        UpdateIdleAnimation();
    }
    public bool resting { get; private set; }
    public void SetResting(bool resting)
    {
        this.resting = resting;
    }
    public bool downed { get; private set; }
    /// <summary>
    /// Going down writes the enlisted backing field directly instead of calling SetEnlisted, so no
    /// FightCommand is cancelled and no aggro is dumped here. The character is deselected only when
    /// it is part of a multi-selection; as the sole selection it stays selected.
    /// </summary>
    public void SetDowned(bool downed)
    {
        this.downed = downed;
        if (downed)
        {
            enlisted = false;
            if(Manager<SelectionManager>.Instance.selected.Contains(behavior) && Manager<SelectionManager>.Instance.selected.Count > 1) 
                Manager<SelectionManager>.Instance.DeSelect(behavior);
        }
    }
	public bool panicing { get; private set; }
    /// <summary>
    /// Setting or clearing panic both drop enlistment, again through the field rather than
    /// SetEnlisted.
    /// </summary>
    public void SetPanicing(bool panicing)
    {
		enlisted = false;
		this.panicing = panicing;
	}

	#region Falling
	public CharacterFloor floor { get; private set; }
    public bool falling { get; private set; }
    public Vector3 fallVelocity { get; private set; }
    /// <summary>
    /// Stores the velocity only. The falling flag is changed by SetPos, Launch and the falling step
    /// in Tick.
    /// </summary>
    public void SetFallVelocity(Vector3 fallVelocity) {
		this.fallVelocity = fallVelocity;
	}
    #endregion

    #region Interping
    public bool interping { get; private set; }
    public void SetInterping(bool interping)
    {
        this.interping = interping;
    }
    #endregion

    #region Fighting
    public bool rangedAllowed { get; private set; } = true;
    public void SetRangedAllowed(bool rangedAllowed)
    {
        this.rangedAllowed = rangedAllowed;
    }
    /// <summary>
    /// Returns null when ranged fighting is switched off for an uncontrolled character. Type
    /// talents are tried in a rotated order starting at a random index: with three talents and rc =
    /// 2 the order is 2, 0, 1, so each talent is equally likely to be tried first. Humanoids then
    /// fall back to the shared mage attack, for mage pawns only, and then to the shared
    /// secondary-weapon attack. Null means no usable ranged option.
    /// </summary>
    public CharacterRangedAttackType GetRangedAttackType(bool notify = false)
    {
        if (!rangedAllowed && !controlled)
        {
            return null;
        }
        if (type.rangedAttackTalents != null)
        {
            int count = type.rangedAttackTalents.Count;
            int rc = UnityEngine.Random.Range(0, type.rangedAttackTalents.Count);
            for (int i = 0; i < count; i++)
            {
                int index = (i + rc) % count;
                CharacterRangedAttackType at = type.rangedAttackTalents[index];
                if (at.CanUse(this))
                {
                    return at;
                }
            }
        }
        if (type.genus == CharacterType.Genus.Humanoid)
        {
            if (pawn != null && pawn.mage && Manager<CharacterManager>.Instance.mageRangedAttack.CanUse(this))
            {
                return Manager<CharacterManager>.Instance.mageRangedAttack;
            }
            if (Manager<CharacterManager>.Instance.secondaryWeaponRangedAttack.CanUse(this))
            {
                return Manager<CharacterManager>.Instance.secondaryWeaponRangedAttack;
            }
        }
        return null;
    }
    public bool meleeAllowed { get; private set; } = true;
    public void SetMeleeAllowed(bool meleeAllowed)
    {
        this.meleeAllowed = meleeAllowed;
    }
    /// <summary>
    /// Refuses only when the character can be ordered right now (CanMicro) and melee is disabled; a
    /// character that can't be ordered may always melee. With notify the refusal is shown as a
    /// notice.
    /// </summary>
    public bool CanMelee(bool notify = false)
    {
        if (CanMicro(false) && !meleeAllowed)
        {
            if (notify)
            {
                Manager<SelectionManager>.Instance.DisplayNotice("Cannot comply: Melee Disallowed");
            }
            return false;
        }
        return true;
    }
    /// <summary>
    /// The UI reads this as Defend (shown as Hold) or Push. SetEnlisted picks Push for orderable
    /// allies and Defend otherwise.
    /// </summary>
    public string tactic { get; private set; } = "Defend";
    public void SetTactic(string tactic)
    {
        this.tactic = tactic;
    }
    #endregion

    #region Faction
    public bool enlisted { get; private set; }
    /// <summary>
    /// Does nothing when the value doesn't change. Enlisting records a tip for non-allies, sets the
    /// tactic and marks the current command blocked with Blocked(0, null); a micro-managed
    /// GotoCommand is left running. The enlist path reads commands without a null check, so it
    /// needs the map-only facets. Unenlisting cancels a current FightCommand and makes perception
    /// drop its aggro.
    /// </summary>
    public void SetEnlisted(bool enlisted)
    {
        if (this.enlisted == enlisted)
        {
            return;
        }
        if (enlisted)
        {
            if (!orderableAlly)
            {
                Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Combat.Enlist");
            }
            this.enlisted = true;
			SetTactic(orderableAlly ? "Push" : "Defend");

            if (commands.command != null) { 
                if(!commands.micro) {
                    commands.command.Blocked(0, null);
                } else { 
                    if(!(commands.command is GotoCommand)){
                        commands.command.Blocked(0, null); 
                    }
                }
            }
        }
        else if (this.enlisted)
        {
            this.enlisted = false;
            if (commands != null)
            {
                FightCommand fightCommand = commands.command as FightCommand;
                if (fightCommand != null)
                {
                    fightCommand.Cancel();
                }
            }
            if (perception != null)
            {
                perception.DumpAggro();
            }
        }
    }

    #region Schedule
    /// <summary>
    /// Null when no hour has an assignment; otherwise 24 slots indexed by hour of day.
    /// </summary>
    private string[] schedule;
    /// <summary>
    /// hour must be 0 to 23, and a non-null assignment creates the array on first use. A null
    /// assignment clears that hour. anySchedule stays true only when the scan finds no remaining
    /// assignment, and in that case the whole array is dropped.
    /// </summary>
    public void SetSchedule(int hour, string assignment)
    {
        if (assignment == null)
        {
            if (schedule != null)
            {
                schedule[hour] = null;
                bool anySchedule = true;
                for (int i = 0; i < 24; i++)
                {
                    if (schedule[i] != null)
                    {
                        anySchedule = false;
                        break;
                    }
                }
                if (anySchedule)
                {
                    schedule = null;
                }
            }
        }
        else
        {
            if (schedule == null)
            {
                schedule = new string[24];
            }
            schedule[hour] = assignment;
        }
    }
    public void ClearSchedule()
    {
        schedule = null;
    }
    /// <summary>
    /// -1 means the TimeManager's current hour. Returns null when there is no schedule or the slot
    /// is empty.
    /// </summary>
    public string GetScheduleAt(int hour = -1)
    {
        if (hour == -1)
        {
            hour = Manager<TimeManager>.Instance.hour;
        }
        if (schedule != null)
        {
            return schedule[hour];
        }
        return null;
    }
    #endregion
    #endregion

    #region Moment
    private List<Moment> moments = new List<Moment>();
    public void AddMoment(Moment moment)
    {
        moments.Add(moment);
    }
    public delegate void MomentVisitor(Moment moment);
    /// <summary>
    /// Returns the first moment, in insertion order, that is a T or derives from it, or null when
    /// there is none.
    /// </summary>
    public T GetMoment<T>() where T : Moment
    {
        foreach (Moment moment in moments)
        {
            T t = moment as T;
            if (t != null)
            {
                return t;
            }
        }
        return (T)null;
    }
    public void RemoveMoment(Moment moment)
    {
        moments.Remove(moment);
    }
    /// <summary>
    /// Visits from last to first, so a visitor may remove the current moment from the list without
    /// skipping another one.
    /// </summary>
    public void VisitMoments(MomentVisitor visitor)
    {
        for (int i = moments.Count - 1; i >= 0; i--)
        {
            visitor.Invoke(moments[i]);
        }
    }
    #endregion

    #region Death
    public DismissPopupNotification desertionWarning { get; private set; }
    /// <summary>
    /// A player-faction character gets at most one warning while the desertion flow gate is open: a
    /// toast plus a popup with a 24 * 60 timeout, whose expiry transfers the pawn away as deserted.
    /// Calling again while a warning exists does nothing. For any other faction an existing warning
    /// is destroyed instead.
    /// </summary>
    public void IssueDesertionWarning()
    {
        if (Manager<FactionManager>.Instance.IsPlayerFaction(faction))
        {
            if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Desertion") && desertionWarning == null)
            {
                Manager<ToastManager>.Instance.QueueToast(name + " is considering desertion", ToastStinger.Negative, 1f, null);
                desertionWarning = new DismissPopupNotification(name + " considering desertion", "Raise their opinion of you to keep them here.", this, 24 * 60);
                desertionWarning.AddOnTimeout(DesertionWarningTimeout);
            }
        }
        else if (desertionWarning != null)
        {
            desertionWarning.Destroy();
            desertionWarning = null;
        }
    }
    public void ClearDesertionWarning()
    {
        if (desertionWarning != null)
        {
            desertionWarning.Destroy();
            desertionWarning = null;
        }
    }
    /// <summary>
    /// Popup timeout handler: the pawn leaves with reason Deserted.
    /// </summary>
    private void DesertionWarningTimeout(Notification notification)
    {
        pawn.Transfer(PawnTransferReason.Deserted);
    }
    /// <summary>
    /// Player-faction members report false; every other character, factionless ones included,
    /// reports true.
    /// </summary>
    public bool CanDesert()
    {
        if (Manager<FactionManager>.Instance.IsPlayerFaction(faction))
        {
            return false;
        }
        return true;
    }
    public bool dead { get; private set; }
    public DeathHistoryEntry death { get; private set; }
    public TimeStamp timeOfDeath { get; private set; }
    /// <summary>
    /// Runs the death sequence. The character is first let go by whoever carries it or has it
    /// attached, and then the body must accept a DieVerb. If the transition is refused the method
    /// returns and nothing else changes. Afterwards the upper verb completes, party and belonging
    /// links are dropped, belongings pass to the faction, a history entry and toast may be made,
    /// carried actors fall, loot is generated and pending commands are cancelled.
    /// </summary>
    private void TryToDie(Character causer, bool blameWarden, string cause = null)
    {
        if (attachedTo != null)
        {
            if (attachedTo is Character carrier)
            {
                carrier.Drop(this);
            }
            else
            {
                attachedTo.Detach(this);
            }
        }
        if (bodyVerbs != null && !bodyVerbs.AttemptTransition(new DieVerb()))
        {
            return;
        }
        if (upperVerbs != null && upperVerbs.verb != null)
        {
            upperVerbs.verb.Complete();
        }
        if (nonPawnParty != null)
        {
            nonPawnParty.RemoveNonPawn(this);
        }
        if (belonging != null)
        {
            belonging.Destroy();
        }
        if (belongings != null)
        {
            belongings.FinishRentals(false);
            // Belongings pass to the faction's belongings facet, or to null for a factionless
            // character.
            BelongingsFacet heir = faction != null ? faction.belongings : null;
            // Backwards loop whose step clamps to the current count, so the index stays in range
            // when SetOwner removes more than one entry. With 5 entries, if handling index 4
            // leaves 3, the next index is Min(4, 3) - 1 = 2.
            for (int i = belongings.belongings.Count - 1; i >= 0; i = Mathf.Min(i, belongings.belongings.Count) - 1)
            {
                BelongingFacet b = belongings.belongings[i];
                if (b is ItemBelongingFacet itemb)
                {
                    // Items still in the body's own inventory keep their owner and stay with the
                    // corpse for looting. Items held elsewhere go to the heir, and for the player
                    // faction they are logged as returned.
                    if (itemb.item.inInventory != inventory)
                    {
                        b.SetOwner(heir, BelongingFacet.OwnerChangeReason.General, false);
                        if (Manager<FactionManager>.Instance.IsPlayerFaction(faction))
                        {
                            Manager<ItemManager>.Instance.ItemAdded("returned", itemb.item);
                        }
                    }
                }
                else if (b is PropBelongingFacet propb)
                {
                    b.SetOwner(heir, BelongingFacet.OwnerChangeReason.General, false);
                    // Props of a non-player character are also queued for dismantling.
                    if (!Manager<FactionManager>.Instance.IsPlayerFaction(faction))
                    {
                        propb.prop.IssueDismantleCommand();
                    }
                }
                else
                {
                    b.SetOwner(heir, BelongingFacet.OwnerChangeReason.General, false);
                }
            }
        }
        // A death history entry is made only for an observed character that has no pawn or whose
        // pawn's place is in play. A toast follows only for player-faction humanoids titled Serf
        // or higher.
        if (pawn == null || pawn.place != null && pawn.place.playing)
        {
            if (observed)
            {
                death = new DeathHistoryEntry(this, causer, cause);
                if (type.genus == CharacterType.Genus.Humanoid && Manager<FactionManager>.Instance.IsPlayerFaction(faction) && pawn.title.type >= PawnTitleType.Serf)
                {
                    Manager<ToastManager>.Instance.QueueToast(death.Toast() + "!", ToastStinger.Negative, 2f, null);
                }
            }
        }
        if (inBed != null)
        {
            SetInBed(null);
        }
        if (carrying.Count > 0)
        {
            DropAll();
        }
        // A lootValue of 0 or more overrides the type's worth, with 0 meaning no loot; at -1 the
        // type's own lootValue is used. Passing true puts the generated items on the ground.
        if (lootValue >= 0)
        {
            if (lootValue > 0)
            {
                GenerateLoot(lootValue, true);
            }
        }
        else if (type.lootValue > 0)
        {
            GenerateLoot(type.lootValue, true);
        }
        enlisted = false;
        // Monsters add a kill, and faction members a loss, to the endless-monster moment's stats
        // when that moment exists. The character is then taken out of the tile index by moving it
        // to TilePos.Invalid.
        if (!offMap)
        {
            EndlessMonsterMoment moment = Manager<MomentManager>.Instance.GetMoment("EndlessMonsterMoment") as EndlessMonsterMoment;
            if (moment != null)
            {
                if (type.genus == CharacterType.Genus.Monster)
                {
                    moment.stats.AddKill(type);
                }
                else if (faction != null)
                {
                    moment.stats.AddLoss(this);
                }
            }
            Manager<CharacterManager>.Instance.CharacterMovedTile(this, tilePos, TilePos.Invalid);
        }
        // dead is set only after loot and drops, so those steps still see a living character.
        dead = true;
        timeOfDeath = Manager<TimeManager>.Instance.seconds;
        if (factionTreatWoundsCommand != null)
        {
            factionTreatWoundsCommand.Cancel();
        }
        if (playerTreatWoundsCommand != null)
        {
            playerTreatWoundsCommand.Cancel();
        }
        if (abilities != null)
        {
            abilities.DumpAbilities();
        }
        if (statusEffects != null)
        {
            statusEffects.DestroyEffects();
        }
        if (pawn != null)
        {
            pawn.Die(causer != null ? causer.pawn : null, blameWarden);
            if (Manager<FactionManager>.Instance.IsPlayerFaction(faction))
            {
                new MembershipChangedResearchLogEntry(pawn, pawn.deathInformation);
                Manager<ResearchManager>.Instance.ResearchDirty();
            }
        }
        if (tameCommand != null)
        {
            tameCommand.Cancel();
        }
        if (milkCommand != null)
        {
            milkCommand.Cancel();
        }
        // Any banked level-up is forfeited, and remaining desertion warnings and personal commands
        // are removed. Job assignment is then marked dirty.
        canLevel = false;
        ClearDesertionWarning();
        CancelPersonalCommands();
        Manager<CommandManager>.Instance.AutoAssignJobsDirty();
        if (behavior != null)
        {
            charBeh.RefreshUI();
        }
    }
    #endregion

    #region Milk
    public MilkCharacterCommand milkCommand { get; private set; }
    /// <summary>
    /// Milking is always issued by the player faction, whatever faction the animal belongs to.
    /// </summary>
    private Command GetOrIssueMilkCommand()
    {
        if (milkCommand == null)
        {
            milkCommand = new MilkCharacterCommand(Manager<FactionManager>.Instance.playerFaction, this);
            milkCommand.onDestroy += ClearMilkCommand;
        }
        return milkCommand;
    }
    private void ClearMilkCommand(Command command)
    {
        milkCommand = null;
    }
    #endregion

    #region Tame
    public TameAnimalCommand tameCommand { get; private set; }
    private Command GetOrIssueTameCommand()
    {
        if (tameCommand == null)
        {
            tameCommand = new TameAnimalCommand(Manager<FactionManager>.Instance.playerFaction, this);
            tameCommand.onDestroy += ClearTameCommand;
        }
        return tameCommand;
    }
    private void ClearTameCommand(Command command)
    {
        tameCommand = null;
    }
    #endregion

    #region Butcher
    public HuntCharacterCommand huntCommand { get; private set; }
    /// <summary>
    /// A hunt is created only while there is no corpse actor on the map; otherwise the existing
    /// hunt command, possibly null, is returned.
    /// </summary>
    private Command GetOrIssueHuntCommand()
    {
        if (huntCommand == null && (corpseItem == null || corpseItem.inActor == null))
        {
            huntCommand = new HuntCharacterCommand(Manager<FactionManager>.Instance.playerFaction, this);
            huntCommand.onDestroy += ClearHuntCommand;
        }
        return huntCommand;
    }
    private void ClearHuntCommand(Command command)
    {
        huntCommand = null;
    }
    public ButcherCorpseCommand butcherCommand { get; private set; }
    /// <summary>
    /// Requires corpseItem to be set. The corpse actor is un-ignored, and the command targets that
    /// actor rather than the character.
    /// </summary>
    public Command GetOrIssueButcherCommand()
    {
        if (butcherCommand == null)
        {
            if (corpseItem.inActor != null)
            {
                corpseItem.inActor.SetIgnored(false);
            }
            butcherCommand = new ButcherCorpseCommand(Manager<FactionManager>.Instance.playerFaction, corpseItem.inActor);
            butcherCommand.onDestroy += ClearButcherCommand;
        }
        return butcherCommand;
    }
    private void ClearButcherCommand(Command command)
    {
        butcherCommand = null;
    }
    #endregion

    #region Bury
    public BuryCorpseCommand buryCommand { get; private set; }
    /// <summary>
    /// Targets the corpse item itself, issued by the player faction.
    /// </summary>
    public Command GetOrIssueBuryCommand()
    {
        if (buryCommand == null)
        {
            buryCommand = new BuryCorpseCommand(Manager<FactionManager>.Instance.playerFaction, corpseItem);
            buryCommand.onDestroy += ClearBuryCommand;
        }
        return buryCommand;
    }
    private void ClearBuryCommand(Command command)
    {
        buryCommand = null;
    }
    #endregion

    #region Loot
    public LootCharacterCommand lootCommand { get; private set; }
    /// <summary>
    /// Returns null while the character is alive; a loot command exists only for the dead.
    /// </summary>
    public Command GetOrIssueLootCommand()
    {
        if (lootCommand == null && dead)
        {
            lootCommand = new LootCharacterCommand(Manager<FactionManager>.Instance.playerFaction, this);
            lootCommand.onDestroy += ClearLootCommand;
        }
        return lootCommand;
    }
    private void ClearLootCommand(Command command)
    {
        lootCommand = null;
    }
    #endregion

    #region Equipment
    /// <summary>
    /// Item types this character may not equip. The field is null rather than an empty list, and
    /// RemoveDisallowedItemType restores null when the last entry goes.
    /// </summary>
    public List<IItemType> disallowedItemTypes;
    /// <summary>
    /// Duplicates are ignored. Each actual addition resets the inventory's equipment evaluation
    /// cooldown.
    /// </summary>
    public void AddDisallowedItemType(IItemType type)
    {
        if (disallowedItemTypes == null)
        {
            disallowedItemTypes = new List<IItemType>();
        }
        else if (disallowedItemTypes.Contains(type))
        {
            return;
        }
        disallowedItemTypes.Add(type);
        if (inventory != null)
        {
            inventory.ResetEquipmentEvaluationCooldown();
        }
    }
    /// <summary>
    /// The cooldown is reset even when the type was not in the list.
    /// </summary>
    public void RemoveDisallowedItemType(IItemType type)
    {
        if (disallowedItemTypes != null)
        {
            disallowedItemTypes.Remove(type);
            if (inventory != null)
            {
                inventory.ResetEquipmentEvaluationCooldown();
            }
            if (disallowedItemTypes.Count == 0)
            {
                disallowedItemTypes = null;
            }
        }
    }
    public void ClearDisallowedItemTypes()
    {
        disallowedItemTypes = null;
        if (inventory != null)
        {
            inventory.ResetEquipmentEvaluationCooldown();
        }
    }
    public bool IsDisallowedItemType(IItemType type)
    {
        return disallowedItemTypes != null && disallowedItemTypes.Contains(type);
    }
    #endregion

    #region Corpse
    public CorpseItem corpseItem { get; private set; }
    public bool corpseDestroyed { get; private set; }
    /// <summary>
    /// Creates the corpse item once, at full durability, only for types that have a corpse type,
    /// and places its actor on the map.
    /// </summary>
    public void SpawnCorpseItem()
    {
        if (type.corpseType != null && corpseItem == null)
        {
            corpseItem = new CorpseItem(this, type.corpseType, 1f);
            corpseItem.SetDurability(type.corpseType.maxDurability);
            SpawnCorpseItemActor();
        }
    }
    /// <summary>
    /// Places the corpse as an item actor at the character's position unless one already exists.
    /// For an animal with a running hunt, the hunt completes and a butcher command follows. An
    /// unhunted animal corpse is ignored unless it lies inside the home zone. Other corpses are
    /// never ignored, and a player-faction humanoid titled Noble or higher also gets a bury
    /// command.
    /// </summary>
    private void SpawnCorpseItemActor()
    {
        if (corpseItem != null && corpseItem.inActor == null)
        {
            ItemActor actor = new ItemActor(corpseItem, pos);
            Manager<ItemManager>.Instance.RefreshItemBehavior(actor);
            if (type.genus == CharacterType.Genus.Animal)
            {
                if (huntCommand != null)
                {
                    actor.SetIgnored(false);
                    huntCommand.Complete();
                    GetOrIssueButcherCommand();
                }
                else
                {
	                actor.SetIgnored(!Manager<ZoneManager>.Instance.home.tiles.Contains(corpseItem.tilePos));
                }
            }
            else
            {
                actor.SetIgnored(false);
                if (Manager<FactionManager>.Instance.IsPlayerFaction(faction) && type.genus == CharacterType.Genus.Humanoid && pawn != null && pawn.title.type >= PawnTitleType.Noble)
                {
                    GetOrIssueBuryCommand();
                }
            }
        }
    }
    /// <summary>
    /// Called when the corpse item is gone. Projectiles stuck in the body are destroyed, corpse
    /// commands are cancelled and the character leaves every moment. The inventory is dropped
    /// unless the game is resetting, and the behavior is refreshed last to match the new state.
    /// </summary>
    public void CorpseDestroyed()
    {
        corpseItem = null;
        corpseDestroyed = true;
        for (int i = attached.Count - 1; i >= 0; i--)
        {
            if (attached[i] is ProjectileActor)
            {
                attached[i].Destroy();
            }
        }
        if (butcherCommand != null)
        {
            butcherCommand.Cancel();
            butcherCommand = null;
        }
        if (buryCommand != null)
        {
            buryCommand.Cancel();
            buryCommand = null;
        }
        if (lootCommand != null)
        {
            lootCommand.Cancel();
            lootCommand = null;
        }
        for (int i = moments.Count - 1; i >= 0; i--)
        {
            moments[i].RemoveParticipant(this);
        }
        if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting && inventory != null)
        {
            inventory.DropAll(true);
        }
        Manager<CharacterManager>.Instance.RefreshCharacterBehavior(this);
    }
    #endregion

    #region Facets
    public CharacterLexicon lexicon { get; private set; }
    public string gender { get; private set; }
    public float weight { get; private set; }
    public float bust { get; private set; }
    public Color skinColor = Color.clear;
    public Color hairColor = Color.clear;
    public float pitch { get; private set; }
    public string voice { get; private set; }
    /// <summary>
    /// Verbs, commands, needs, instincts, perception, animations, pathing and audio are built in
    /// PlaceOnMap and nulled in SetOffMap. Stats and status effects are built in the constructor
    /// for every type. Belongings, inventory, wants, abilities and portrait are built there too,
    /// but only for humanoids.
    /// </summary>
    public VerbCharacterFacet bodyVerbs { get; private set; }
    public VerbCharacterFacet upperVerbs { get; private set; }
    public CommandCharacterFacet commands { get; private set; }
    public StatFacet stats { get; private set; }
    public BelongingsFacet belongings { get; private set; }
    public CharacterInventoryFacet inventory { get; private set; }
    public CharacterWantsFacet wants { get; private set; }
    public NeedsCharacterFacet needs { get; private set; }
    public InstinctCharacterFacet instincts { get; private set; }
    public PerceptionCharacterFacet perception { get; private set; }
    public StatusEffectFacet statusEffects { get; private set; }
    public AnimationFacet animations { get; private set; }
    public AbilityCharacterFacet abilities { get; private set; }
    public PortraitFacet portrait { get; private set; }
    public PathingFacet pather { get; private set; }
    #endregion

    #region Belonging
    public BelongingFacet belonging { get; private set; }
    public void SetBelonging(BelongingFacet belonging)
    {
        this.belonging = belonging;
    }
    #endregion

    #region Non-Pawn Party
    public Pawn pawn { get; private set; }
    public Party nonPawnParty { get; private set; }
    public void SetNonPawnParty(Party nonPawnParty)
    {
        this.nonPawnParty = nonPawnParty;
    }
    #endregion

    #region Execution
    public bool beingExecuted { get; private set; }
    public void SetBeingExecuted(bool beingExecuted)
    {
        this.beingExecuted = beingExecuted;
    }
    #endregion

    #region Capture
    public bool preventFightBackOnCapture { get; private set; }
    public void SetPreventFightBackOnCapture(bool preventFightBackOnCapture)
    {
        this.preventFightBackOnCapture = preventFightBackOnCapture;
    }
    #endregion

    #region Unity
    /// <summary>
    /// Null whenever behavior is null or is not a CharacterBehavior.
    /// </summary>
    public CharacterBehavior charBeh
    {
        get
        {
            return behavior as CharacterBehavior;
        }
    }
    #endregion

	#region Restrain
	/// <summary>
	/// Reports the intended restraint state: a pending restrain or unrestrain command's direction
	/// wins over the current status effect.
	/// </summary>
	public bool GetRestrain()
	{
		if (restrainCommand != null)
		{
			return restrainCommand.restrain;
		}
		return GetRestrained();
	}
    public RestrainCharacterCommand restrainCommand { get; private set; }
    /// <summary>
    /// Cancels a pending unrestrain command, then creates a restrain command when the field is
    /// null. A pending restrain command is returned unchanged.
    /// </summary>
    public Command IssueRestrainCommand()
    {
        if (restrainCommand != null && !restrainCommand.restrain)
        {
            restrainCommand.Cancel();
        }
        if (restrainCommand == null)
        {
            restrainCommand = new RestrainCharacterCommand(faction, this, true);
            restrainCommand.onDestroy += ClearRestrainCommand;
        }
        return restrainCommand;
    }
    /// <summary>
    /// Mirror of IssueRestrainCommand for the opposite direction; both share the one
    /// restrainCommand field.
    /// </summary>
    public Command IssueUnrestrainCommand()
    {
        if (restrainCommand != null && restrainCommand.restrain)
        {
            restrainCommand.Cancel();
        }
        if (restrainCommand == null)
        {
            restrainCommand = new RestrainCharacterCommand(faction, this, false);
            restrainCommand.onDestroy += ClearRestrainCommand;
        }
        return restrainCommand;
    }
	public void ClearRestrainCommand(Command command)
	{
		restrainCommand = null;
	}

	#region Restrained
	public StatusEffect restrainedStatus { get; private set; }
	public bool GetRestrained()
	{
		return restrainedStatus != null;
	}

	/// <summary>
	/// Creates the Restrained status effect only when it is missing and destroys it only when it is
	/// present. GetRestrained reads whether it exists.
	/// </summary>
	public void SetRestrained(bool restrained)
	{
		if (restrained)
		{
			if (restrainedStatus == null)
			{
				restrainedStatus = Manager<StatusEffectManager>.Instance.InstanceEffect(statusEffects, "Restrained");
			}
		}
		else if (restrainedStatus != null)
		{
			restrainedStatus.Destroy();
			restrainedStatus = null;
		}
	}
	#endregion
	#endregion

	#region Faction
	public Faction faction { get; private set; }
    /// <summary>
    /// Moves the character between factions. Leaving the player faction sends loose belongings back
    /// to it, then the old faction drops the character and rentals finish. Joining a faction gives
    /// animals a belonging and a herd instinct, re-owns faction-owned inventory items and moves
    /// owned props. Leaving to null removes the herd instinct from non-herd types and destroys the
    /// belonging. Aggro is dumped and the UI refreshed in every case.
    /// </summary>
    public void SetFaction(Faction faction)
    {
        if (this.faction != null)
        {
            if (belongings != null && Manager<FactionManager>.Instance.IsPlayerFaction(this.faction))
            {
                for (int i = belongings.belongings.Count - 1; i >= 0; i = Mathf.Min(i, belongings.belongings.Count) - 1)
                {
                    BelongingFacet b = belongings.belongings[i];
                    // Entries owned the same as their parent are skipped, so only top-level or
                    // separately owned belongings are handed back.
                    if (b.parent == null || b.owner != b.parent.owner)
                    {
                        if (b is ItemBelongingFacet itemb)
                        {
                            if (itemb.item.inInventory != inventory)
                            {
                                b.SetOwner(this.faction.belongings, BelongingFacet.OwnerChangeReason.General, true);
                                if (Manager<FactionManager>.Instance.IsPlayerFaction(this.faction))
                                {
                                    Manager<ItemManager>.Instance.ItemAdded("returned", itemb.item);
                                }
                            }
                        }
                        else
                        {
                            b.SetOwner(this.faction.belongings, BelongingFacet.OwnerChangeReason.General, true);
                        }
                    }
                    // Extra clamp for when handling an entry shrank the list below the index.
                    if (i > belongings.belongings.Count)
                    {
                        i = belongings.belongings.Count;
                    }
                }
            }
            this.faction.RemoveCharacter(this);
        }
        if (belongings != null)
        {
            // Rentals end on every call, including when the character had no faction before.
            belongings.FinishRentals(true);
        }
        this.faction = faction;
        if (this.faction != null)
        {
            this.faction.AddCharacter(this);
            bool isPlayerFaction = Manager<FactionManager>.Instance.IsPlayerFaction(faction);
            if (type.genus == CharacterType.Genus.Animal)
            {
                // Only a pawnless animal without a belonging gets a new CharacterBelongingFacet
                // tied to the new faction. Any animal on the instinct facet gets a herd instinct
                // if it has none.
                if (pawn == null && belonging == null)
                {
                    new CharacterBelongingFacet(this, faction.belongings);
                }
                if (instincts != null && instincts.GetInstinctOfType<HerdInstinct>() == null) {
                    (new HerdInstinct()).SetInstincts(instincts);
                }
            }
            if (inventory != null)
            {
                for (int i = inventory.items.Count - 1; i >= 0; i--)
                {
                    Item item = inventory.items[i];
                    if (item.belonging != null)
                    {
                        // Items owned by a faction, or flagged for faction ownership, switch to
                        // the new faction. When the new faction is the player's, unequipped ones
                        // are taken out and dropped at the character's position, logged as
                        // donated. Equipped items stay on the character.
                        if (item.belonging.factionOwnership || item.belonging.owner.actor is Faction)
                        {
                            item.belonging.SetOwner(faction.belongings, BelongingFacet.OwnerChangeReason.General, true);
                            if (item.equippedInSlot == -1)
                            {
                                if (isPlayerFaction)
                                {
                                    item.SetInInventory(null);
                                    Manager<ItemManager>.Instance.DropItem(pos, item, Ignored.No, Log.Added, "donated");
                                }
                            }
                        }
                    }
                }
                // Joining the player faction outside the intro destroys whatever is equipped in
                // the Back slot, where PlaceOnMap puts a traveler's pack.
                if (isPlayerFaction && !ManagerBehavior.Instance.isIntro)
                {
                    KillPack();
                }
            }
            if (belongings != null)
            {
                for (int i = belongings.belongings.Count - 1; i >= 0; i = Mathf.Min(i, belongings.belongings.Count) - 1)
                {
                    // Owned props take the new faction. The player faction queues them for
                    // dismantling; other factions hand them to the pawn's party when it has one.
                    if (belongings.belongings[i] is PropBelongingFacet pbf)
                    {
                        pbf.prop.SetFaction(this.faction);
                        if (Manager<FactionManager>.Instance.IsPlayerFaction(this.faction))
                        {
                            pbf.prop.IssueDismantleCommand();
                        }
						else if (pawn.party != null) {
							pbf.prop.SetParty(pawn.party);
						}
                    }
                }
            }
        }
        else
        {
            // Leaving to no faction: herd types keep their herd instinct, others lose it, and the
            // character's belonging is destroyed.
            if (instincts != null && !type.herd)
            {
                HerdInstinct instinct = instincts.GetInstinctOfType<HerdInstinct>();
                if (instinct != null)
                {
                    instinct.Destroy();
                }
            }
			if (belonging != null) {
				belonging.Destroy();
			}
        }
        if (perception != null)
        {
            perception.DumpAggro();
        }
        if (behavior != null)
        {
            charBeh.RefreshUI();
			charBeh.UpdateCosmetics();
        }
    }
    #endregion

    #region Observable
    public Character heardFrom { get; private set; }
    public Information heardInformation { get; private set; }
    public TimeStamp lastHeard { get; private set; }
    /// <summary>
    /// Ignored off the map. Records who spoke, what they passed on and when, and raises Social by
    /// 2. GetTopOfMindInformation reads these for 30 afterwards.
    /// </summary>
    public void Hear(Character character, Information info)
    {
		if (offMap) return;
        heardFrom = character;
        heardInformation = info;
        lastHeard = Manager<TimeManager>.Instance.seconds;
        stats.DeltaStat("Social", 2f);
    }
    public Character spokenTo { get; private set; }
    public Information spokenInformation { get; private set; }
    public TimeStamp lastSpoke { get; private set; }
    /// <summary>
    /// Has effect only while the game state is Playing. The line is shown letter by letter when a
    /// behavior exists, and lastSpoke is stamped for GetTopOfMindInformation. A thought leaves
    /// spokenTo null; a spoken line records the listener.
    /// </summary>
    public void Speak(string line, Character to = null, Information info = null, bool thought = false)
    {
        if (ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing) {
            spokenInformation = info;
            if (charBeh != null && charBeh.letterByLetter != null) { 
                charBeh.letterByLetter.SetLine(line, thought, false, true);
            }
            lastSpoke = Manager<TimeManager>.Instance.seconds;
            if (!thought) { 
                spokenTo = to;
                if (to != null && info == null && perception.GetLineOfSight(to, null, null)) {
                    // A shortcut to remove some delay in informing someone that we are speaking to them.
                    to.Hear(this, null);
                }
            } else {
                spokenTo = null;
            }
        }
    }
    public bool HasVisibleLine(){
        return charBeh != null && charBeh.letterByLetter != null && charBeh.letterByLetter.HasLine();
    }
    #endregion

    #region Feed
    public FeedCharacterCommand factionFeedCommand { get; private set; }
    public Command IssueFactionFeedCommand()
    {
        // A faction feed command is only made while no player or faction feed command exists.
        if (downed && playerFeedCommand == null && factionFeedCommand == null)
        {
            factionFeedCommand = new FeedCharacterCommand(faction, this);
            factionFeedCommand.onDestroy += ClearFactionFeedCommand;
        }
        return factionFeedCommand;
    }
    public void ClearFactionFeedCommand(Command command)
    {
        factionFeedCommand = null;
    }
    public FeedCharacterCommand playerFeedCommand { get; private set; }
    /// <summary>
    /// Works only while downed, with at most one player feed command at a time. Unlike the faction
    /// version it does not wait for an existing faction feed command to end.
    /// </summary>
    public Command IssuePlayerFeedCommand()
    {
        if (downed && playerFeedCommand == null)
        {
            playerFeedCommand = new FeedCharacterCommand(Manager<FactionManager>.Instance.playerFaction, this);
            playerFeedCommand.onDestroy += ClearPlayerFeedCommand;
        }
        return playerFeedCommand;
    }
    public void ClearPlayerFeedCommand(Command command)
    {
        playerFeedCommand = null;
    }
    #endregion

    #region Treat Wounds
    public TreatWoundsCommand factionTreatWoundsCommand { get; private set; }
    /// <summary>
    /// Needs a faction and at least one treatable injury, and at most one such command exists.
    /// Tick, AddInjury and PlaceOnMap call this whenever treatable injuries exist.
    /// </summary>
    public Command IssueFactionTreatWoundsCommand()
    {
        if (faction != null && TreatableInjuryCount() > 0 && factionTreatWoundsCommand == null)
        {
            factionTreatWoundsCommand = new TreatWoundsCommand(faction, this);
            factionTreatWoundsCommand.onDestroy += ClearFactionTreatWoundsCommand;
        }
        return factionTreatWoundsCommand;
    }
    private void ClearFactionTreatWoundsCommand(Command command)
    {
        factionTreatWoundsCommand = null;
    }
    public TreatWoundsCommand playerTreatWoundsCommand { get; private set; }
    /// <summary>
    /// Player-side version, independent of the faction one; its onDestroy handler clears
    /// playerTreatWoundsCommand.
    /// </summary>
    public Command IssuePlayerTreatWoundsCommand()
    {
        if (TreatableInjuryCount() > 0 && playerTreatWoundsCommand == null)
        {
            playerTreatWoundsCommand = new TreatWoundsCommand(Manager<FactionManager>.Instance.playerFaction, this);
            playerTreatWoundsCommand.onDestroy += ClearPlayerPullProjectilesCommand;
        }
        return playerTreatWoundsCommand;
    }
    private void ClearPlayerPullProjectilesCommand(Command command)
    {
        playerTreatWoundsCommand = null;
    }
    #endregion

    #region Health Bar
    /// <summary>
    /// Reference count of callers holding the bar open. healthBarCooldown counts down in Tick and
    /// hides the bar when it reaches zero.
    /// </summary>
    public int healthBarUsers;
    public float healthBarCooldown;
    /// <summary>
    /// The first holder shows the bar, when observed and with a behavior; later holders only add to
    /// the count. Any call cancels a pending hide.
    /// </summary>
    public void ShowHealthBar()
    {
        healthBarCooldown = 0;
        if (++healthBarUsers == 1 && observed && behavior != null)
        {
			charBeh.ShowHealthBar();
        }
    }
    /// <summary>
    /// When the last holder leaves, the bar stays for a cooldown of 3 in Tick's dt before it hides.
    /// </summary>
    public void HideHealthBar()
    {
        if (--healthBarUsers == 0)
        {
            healthBarCooldown = 3f;
        }
    }
    /// <summary>
    /// Used when damage lands. When no one holds the bar it is shown and set to hide after 3; while
    /// it is held it is left alone.
    /// </summary>
    public void PingHealthBar()
    {
        if (healthBarUsers == 0)
        {
            healthBarCooldown = 3f;
            if (observed && behavior != null)
            {
				charBeh.ShowHealthBar();
            }
        }
    }
    #endregion

    #region Special States
    public bool arrived { get; private set; }
    /// <summary>
    /// One-way flag; SetOffMap resets it.
    /// </summary>
    public void Arrived()
    {
        if (!arrived)
        {
            arrived = true;
        }
    }
    public bool rabid { get; private set; }
    /// <summary>
    /// Runs once. The character leaves its faction, is flagged rabid and gets a x2 MoveSpeed
    /// multiplier. Rabid characters perceive everyone in Tick and count as enemies of everyone in
    /// AreEnemies.
    /// </summary>
    public void BecomeRabid()
    {
        if (!rabid)
        {
            SetFaction(null);
            rabid = true;
            stats.AddStatMultiplier("MoveSpeed", "Rabid", 2);
        }
    }
    public bool observed { get; private set; }
    /// <summary>
    /// One-way until SetOffMap. The first observation shows a held health bar, refreshes the UI and
    /// marks the pawn's party observed. It also gives the player ruler the pawn's race and kingdom
    /// information and lets each moment be discovered.
    /// </summary>
    public void Observed()
    {
        if (!observed)
        {
            observed = true;
			if (behavior != null) {
				CharacterBehavior beh = (CharacterBehavior)behavior;
				if (healthBarUsers > 0) {
					beh.ShowHealthBar();
				}
				beh.RefreshUI();
			}
			if (pawn != null) {
				if (pawn.party != null) {
					pawn.party.Observed();
				}
				if (Manager<KingdomManager>.Instance.playerKingdom != null && Manager<KingdomManager>.Instance.playerKingdom.ruler != null) {
					Manager<KingdomManager>.Instance.playerKingdom.ruler.AddInformation(pawn.raceInfo);
					Manager<KingdomManager>.Instance.playerKingdom.ruler.AddInformation(pawn.kingdomInfo);
				}
			}
			for (int i = moments.Count - 1; i >= 0; i--) {
				moments[i].Discover();
			}
        }
    }
    #endregion

    #region Orderable Ally
    public bool orderableAlly { get; private set; }
    /// <summary>
    /// Orderable allies are enlisted on becoming allies and unenlisted when the flag is cleared.
    /// The portrait goes live or not according to WantsPortrait.
    /// </summary>
    public void SetOrderableAlly(bool orderableAlly)
    {
        this.orderableAlly = orderableAlly;
        SetEnlisted(orderableAlly);
        if (portrait != null)
        {
            portrait.SetLive(WantsPortrait());
        }
    }
    #endregion

    #region Controllable Ally
    public bool controllableAlly { get; private set; }
    /// <summary>
    /// Losing controllability releases the third-person camera if it followed this character and
    /// destroys any ControlledInstinct. Gaining it adds one ControlledInstinct if none exists.
    /// instincts is used without a null check, so this needs the character on the map.
    /// </summary>
    public void SetControllableAlly(bool controllableAlly)
    {
        this.controllableAlly = controllableAlly;
        if (!controllableAlly)
        {
            if (Manager<CameraManager>.Instance.thirdPersonTarget == this)
            {
                Manager<CameraManager>.Instance.SetThirdPersonTarget(null);
            }
            ControlledInstinct instinct = instincts.GetInstinctOfType<ControlledInstinct>();
            if (instinct != null)
            {
                instinct.Destroy();
            }
        }
        else
        {
            if (instincts.GetInstinctOfType<ControlledInstinct>() == null)
            {
                (new ControlledInstinct()).SetInstincts(instincts);
            }
        }
    }
    #endregion

    #region Icon
    private Texture2D icon;
    /// <summary>
    /// Shared block of transparent pixels for a 64 x 64 image, built once and copied into each new
    /// icon.
    /// </summary>
    private static Color[] iconInit;
    [OctSaveIgnoreField]
    private bool iconCaptured;
    /// <summary>
    /// Creates the icon texture on first request as a transparent 64 x 64 ARGB32 image. Tick later
    /// hands it to IconsBehavior to be captured once, when the behavior is visible and
    /// IconsBehavior has no other target.
    /// </summary>
    public Texture2D GetIcon()
    {
        if (icon == null)
        {
            icon = new Texture2D(64, 64, TextureFormat.ARGB32, false);
            icon.filterMode = FilterMode.Bilinear;
            icon.wrapMode = TextureWrapMode.Clamp;
            if (iconInit == null)
            {
                iconInit = new Color[64 * 64];
                for (int i = 0; i < 64 * 64; i++)
                {
                    iconInit[i] = Color.clear;
                }
            }
            icon.SetPixels(iconInit);
            icon.Apply();
        }
        return icon;
    }
    #endregion

    #region Position
    #region Nav Position
    /// <summary>
    /// Navigation tile, resolved from pos on every SetPos.
    /// </summary>
    public TilePos navPos { get; private set; }
    #endregion

    #region Set Position
    /// <summary>
    /// Besides moving, snaps the character to the floor or starts and ends falls. Floor handling is
    /// skipped while loading, while quitting, while attached to another actor and while
    /// interpolating. After the base move, a tile change is reported to the CharacterManager and
    /// navPos is resolved again.
    /// </summary>
    public override void SetPos(Vector3 pos)
    {
        if (!Manager<OctSaveManager>.Instance.isLoading && !ManagerBehavior.Instance.quitting && attachedTo == null)
        {
            CharacterFloor floor = GetMovement().FloorAt(this, pos);
            if (!interping)
            {
                if (falling)
                {
                    // Landing needs an upward speed of 2 or less, a walkable floor and a position
                    // within 0.15 above it. With floor height 3, pos.y 3.1 and fallVelocity.y -4,
                    // the character lands at y = 3.
                    if (fallVelocity.y <= 2 && floor.walkable && pos.y <= floor.height + 0.15f)
                    {
                        pos.y = floor.height;
                        fallVelocity = Vector3.zero;
                        falling = false;
                    }
                }
                else
                {
                    if (floor.walkable)
                    {
                        pos.y = floor.height;
                    }
                    else
                    {
                        // Stepping onto a non-walkable floor starts a fall whose horizontal
                        // velocity continues the controlled input, scaled by moveSpeedRamp.
                        // Uncontrolled characters have zero input and drop straight down.
                        fallVelocity = GetControlInput() * moveSpeedRamp;
                        falling = true;
                    }
                }
            }
        }
        TilePos originalT = tilePos;
        base.SetPos(pos);
        if (tilePos != originalT)
        {
            Manager<CharacterManager>.Instance.CharacterMovedTile(this, originalT, tilePos);
        }
        navPos = (TilePos)Manager<PathingManager>.Instance.ResolveNavPos(pos, null, BlockingQuery.Pathing);
    }
    #endregion
    #endregion

    #region Rot
    public Rotator interpToRot { get; private set; }
    /// <summary>
    /// Always records the target rotation. Only snap, or being attached, applies it at once, and to
    /// a current seat as well; otherwise Tick turns toward interpToRot over time.
    /// </summary>
    public override void SetRot(Rotator rawRot, bool snap = false)
    {
        interpToRot = rawRot;
        if (snap || attachedTo != null)
        {
            if (relaxSpot.seat != null)
            {
                relaxSpot.seat.SetRot(rawRot);
            }
            base.SetRot(rawRot);
        }
    }
    public bool IsRotating()
    {
        return rot != interpToRot;
    }
    #endregion

    #region Surface
    #region SnapToSurface
    /// <summary>
    /// True only for a free, non-interpolating body whose body verb is one of the dying, dead,
    /// downing, downed or resting verbs.
    /// </summary>
    public override bool SnapToSurface
    {
        get
        {
            if (attachedTo == null && !interping)
            {
                if (bodyVerbs != null)
                {
                    Verb verb = bodyVerbs.verb;
                    if (verb != null)
                    {
                        if (verb is DieVerb || verb is DeadVerb || verb is ToDownedVerb || verb is DownedVerb || verb is RestVerb || verb is FromRestVerb || verb is ToRestVerb)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
    #endregion

    #region SurfaceUpStrength
    /// <summary>
    /// During transition verbs the value follows animation progress. It grows from 0 to 1 while
    /// dying (once the Die clip plays), going down or lying down, and shrinks from 1 to 0 while
    /// getting up from rest. Otherwise the base value applies.
    /// </summary>
    public override float SurfaceUpStrength
    {
        get
        {
            if (bodyVerbs != null)
            {
                Verb verb = bodyVerbs.verb;
                if (verb != null)
                {
                    if (verb is DieVerb)
                    {
                        if (animations.IsPlaying("Armature|Die"))
                        {
                            return animations.AnimationPercent(0);
                        }
                    }
                    else if (verb is ToDownedVerb || verb is ToRestVerb)
                    {
                        return animations.AnimationPercent(0);
                    }
                    else if (verb is FromRestVerb)
                    {
                        return 1 - animations.AnimationPercent(0);
                    }
                }
            }
            return base.SurfaceUpStrength;
        }
    }
    #endregion
    #endregion

    #region Carry
    /// <summary>
    /// List order is the stacking order: entry i is attached 0.125 * i above the carry point, so
    /// removing an entry shifts the ones after it down.
    /// </summary>
    public List<Actor> carrying { get; private set; } = new List<Actor>();

    /// <summary>
    /// Needs an upper-body verb facet (humanoids only) that is, or can become, a CarryUpperVerb,
    /// and a successful reservation of the actor; on any failure nothing is attached. The new actor
    /// goes on top, offset by 0.125 times the previous count.
    /// </summary>
    public bool Carry(Actor actor)
    {
        if (upperVerbs != null)
        {
            if (!(upperVerbs.verb is CarryUpperVerb) && !upperVerbs.AttemptTransition(new CarryUpperVerb()))
            {
                return false;
            }
        }
        else
        {
            return false;
        }
        if (!TryReserve(actor, CancelCarryingReservation))
        {
            return false;
        }
        Attach(actor, "Carry", false, false);
        actor.UpdateAttachmentOffset(Vector3.up * 0.125f * carrying.Count, Rotator.Zero);
        carrying.Add(actor);
        return true;
    }
    /// <summary>
    /// Drops everything but except. An uncontrolled character keeps item actors not owned by the
    /// player faction: those owned by its own faction, or any of them when it has no faction, go
    /// into its inventory, and the rest are dropped.
    /// </summary>
    public void DropOrStoreAll(Actor except = null)
    {
        for (int i = carrying.Count - 1; i >= 0; i--)
        {
            if (carrying[i] != except)
            {
                if (!controlled && carrying[i] is ItemActor actor && !Manager<FactionManager>.Instance.IsPlayerFaction(actor.item.belonging.OwningFaction())) {
					if (faction != null) {
						if (actor.item.belonging.owner == faction.belongings) actor.item.SetInInventory(inventory);
						else Drop(carrying[i]);
					} else {
						actor.item.SetInInventory(inventory);
					}
                } else {
					Drop(carrying[i]);
				}
            }
        }
    }
    public void DropAll()
    {
        for (int i = carrying.Count - 1; i >= 0; i--)
        {
            Drop(carrying[i]);
        }
    }
    public void Drop(Actor actor, Vector3 pos)
    {
        actor.SetPos(pos);
        Drop(actor);
    }
    /// <summary>
    /// An actor not attached to this character is only removed from the list, and one attached but
    /// not in the list is only detached. Otherwise its reservation is released, the actors above it
    /// shift down one place and it is detached. When the list empties, the carry verb completes.
    /// </summary>
    public void Drop(Actor actor)
    {
        if (actor.attachedTo != this)
        {
            carrying.Remove(actor);
        }
        else
        {
            int index = carrying.IndexOf(actor);
            if (index == -1)
            {
                Detach(actor);
            }
            else
            {
                ReleaseIfReserved(carrying[index], CancelCarryingReservation);
                carrying.RemoveAt(index);
                for (int i = index; i < carrying.Count; i++)
                {
                    carrying[i].UpdateAttachmentOffset(Vector3.up * 0.125f * i, Rotator.Zero);
                }
                Detach(actor);
                if (carrying.Count == 0)
                {
                    if (upperVerbs != null && upperVerbs.verb is CarryUpperVerb)
                    {
                        upperVerbs.verb.Complete();
                    }
                }
            }
        }
    }
    /// <summary>
    /// Also covers actors detached without Drop: a carried actor leaves the list and the stack
    /// closes up before the base detach. When Drop has already removed it, the index is -1 and only
    /// the base runs.
    /// </summary>
    public override void Detach(Actor target)
    {
        int index = carrying.IndexOf(target);
        if (index != -1)
        {
            ReleaseIfReserved(target, CancelCarryingReservation);
            carrying.RemoveAt(index);
            for (int i = index; i < carrying.Count; i++)
            {
                carrying[i].UpdateAttachmentOffset(Vector3.up * 0.125f * i, Rotator.Zero);
            }
        }
        base.Detach(target);
    }
    /// <summary>
    /// While attached, the rotation target follows the current rotation so Tick doesn't turn the
    /// character afterwards.
    /// </summary>
    public override void Attached()
    {
        base.Attached();
        interpToRot = rot;
    }
    /// <summary>
    /// Running SetPos again after release snaps to the floor below or starts a fall.
    /// </summary>
    public override void Detached(Actor from)
    {
        base.Detached(from);
        SetPos(pos);
    }
    /// <summary>
    /// Reservation callback: a carried actor reserved by someone else is dropped.
    /// </summary>
    private void CancelCarryingReservation(Actor actor)
    {
        if (carrying.Contains(actor))
        {
            Drop(actor);
        }
    }
    #endregion

    #region Leveling
    /// <summary>
    /// Non-player characters, and any character while debug leveling is on, level up at once.
    /// Player characters instead get a one-time toast and canLevel, and the level is applied later
    /// by ApplyBankedLevels.
    /// </summary>
    public void NotifyOrAddLevel() {
        if (Manager<CharacterManager>.Instance.debugLeveling || !Manager<FactionManager>.Instance.IsPlayerFaction(faction)) {
            AddLevel();
        } else if (!canLevel) {
            Manager<ToastManager>.Instance.QueueToast(name + " can level up!", ToastStinger.Positive, 0, "Oct.Flow.Portraits"); 
            canLevel = true;
		}
    }
    /// <summary>
    /// Spends amount experience in random chunks across attributes. For each chunk one attribute is
    /// picked with weight 5 + potential offset + current stat. A High attribute at 10 (weight 18)
    /// is therefore picked about twelve times as often as a Very Low one at 1 (weight 1.5).
    /// </summary>
    private void GenerateXP(int amount)
    {
        int tries = amount;
        while (amount > 0)
        {
            int index = -1;
            float totalRoll = 0;
            for (int i = 0; i < attributes.Length; i++)
            {
                float roll = 5 + GetAttributeRawPotential(i);
                roll += stats.GetStatValue(type.attributes[i]);
                totalRoll += roll;
                // Reservoir step: the running total grows, and attribute i replaces the pick with
                // probability roll / totalRoll. In the end each attribute has been chosen in
                // proportion to its weight.
                if (UnityEngine.Random.value * totalRoll <= roll)
                {
                    index = i;
                }
            }
            // Chunk size is tries (the original amount) times a squared uniform value, rounded, at
            // least 1 and at most what is left. With amount 1000 a draw of 0.5 gives a chunk of
            // 250, so most chunks are small.
            int delta = Mathf.Min(Mathf.Max(Mathf.RoundToInt(Mathf.Pow(UnityEngine.Random.value, 2) * tries), 1), amount);
            amount -= delta;
            AwardExperience(attributes[index].name, delta, false);
        }
    }
    /// <summary>
    /// Applies one level. The level's requirement is subtracted from xp, floored at 0, health is
    /// bumped, and each attribute may gain a point. Player-faction gains go to history and research
    /// logs; other pawns simulate research instead. Non-player humanoids, or any with debug
    /// leveling, gain a random ability whenever they have fewer than level / 5.
    /// </summary>
    public void AddLevel()
    {
        int forXP = ExperienceNeeded(level);
        level++;
        xp -= forXP;
        if (xp < 0)
        {
            xp = 0;
        }
        bool isPlayerFaction = Manager<FactionManager>.Instance.IsPlayerFaction(faction);
        int hpBump = ApplyLevelUpHealthBump();
        if (isPlayerFaction)
        {
            new CharacterLevelUpHistoryEvent(this, level, hpBump);
            Manager<ResearchManager>.Instance.ResearchDirty();
        }
        LeveledUpResearchLogEntry researchEntry = null;
        for (int i = 0; i < type.attributes.Count; i++)
        {
            // Per attribute, half the level's requirement counts as full practice. The base chance
            // is (12 + 2 * potential offset) / 40, which is 0.3 for an average attribute, and
            // practice adds up to that much again without passing 1. At level 0, requireXP is 500;
            // attribute xp of 250 gives normalizedXP 0.5, an extra 0.15 and a chance of 0.45.
            float requireXP = forXP * 0.5f;
            float potentialFactor = GetAttributeRawPotential(i);
            float chanceToAward = 12 + potentialFactor * 2;
            float normalizedXP = Mathf.Min(attributes[i].xp / requireXP, 1);
            float normalizedAwardChance = chanceToAward / ((AttributeMax - 1) + 1) * 0.5f;
            float diminishedExtra = Mathf.Min(normalizedAwardChance * normalizedXP, 1 - normalizedAwardChance);
            // normalizedXP now holds the fraction of practice actually used, smaller when the
            // extra hit its cap. On success that much attribute xp is spent: 0.5 * 500 = 250 in
            // the example.
            normalizedXP = diminishedExtra / normalizedAwardChance;
            if (UnityEngine.Random.value <= normalizedAwardChance + diminishedExtra)
            {
                stats.DeltaStat(type.attributes[i], 1);
                if (isPlayerFaction)
                {
                    string attribute = type.attributes[i];
                    Job job = Manager<CommandManager>.Instance.GetJobFromAttribute(attribute);
                    if (job != null && commands != null && commands.IsAssignedTo(job.name) && Manager<ResearchManager>.Instance.IsRelevantToResearch(attribute))
                    {
                        if (researchEntry == null)
                        {
                            researchEntry = new LeveledUpResearchLogEntry(pawn);
                        }
                        new MaxSkillChangedResearchLogEntry(pawn, attribute, GetMaxModifiedAttributeLevel(attribute), 1);
                    }
                    new AttributeLevelUpHistoryEvent(this, type.attributes[i], Mathf.RoundToInt(stats.GetStatRawValue(type.attributes[i])));
                }
                else
                {
                    pawn.SimulateResearch(type.attributes[i]);
                }
                attributes[i].xp = Mathf.Max(0, attributes[i].xp - normalizedXP * requireXP);
            }
        }
        if (pawn != null)
        {
            pawn.UpdateProfession();
        }
        if (Manager<CharacterManager>.Instance.debugLeveling || !Manager<FactionManager>.Instance.IsPlayerFaction(faction))
        {
            // A random ability is added whenever the humanoid has fewer than level / 5 of them,
            // rounded down.
            if (type.genus == CharacterType.Genus.Humanoid && abilities.abilities.Count < Mathf.Floor(level/5f))
            {
                abilities.AddRandomAbility();
            }
        }
        if (isPlayerFaction)
        {
            Manager<CommandManager>.Instance.AutoAssignJobsDirty();
        }
    }
    /// <summary>
    /// Each attribute independently has a one-in-two chance to lose a point through a lasting Aging
    /// modifier: an existing one is lowered by 1, otherwise one of -1 is added. For the player
    /// faction, a research log notes losses in attributes tied to a job the character is assigned
    /// to.
    /// </summary>
    public void ApplyAgingAttributeLoss()
    {
        bool isPlayerFaction = Manager<FactionManager>.Instance.IsPlayerFaction(faction);
        AgedResearchLogEntry researchEntry = null;
        for (int i = 0; i < type.attributes.Count; i++)
        {
            if (UnityEngine.Random.value <= 0.5f)
            {
                if (isPlayerFaction)
                {
                    string attribute = type.attributes[i];
                    Job job = Manager<CommandManager>.Instance.GetJobFromAttribute(attribute);
                    if (job != null && commands.IsAssignedTo(job.name) && Manager<ResearchManager>.Instance.IsRelevantToResearch(attribute)) 
                    {
                        if (researchEntry == null)
                        {
                            researchEntry = new AgedResearchLogEntry(pawn);
                        }
                        new MaxSkillChangedResearchLogEntry(pawn, attribute, GetMaxModifiedAttributeLevel(attribute), -1);
                    }
                }
				bool amended = false;
				Stat stat = stats.GetStat(type.attributes[i]);
				if (stat.modifiers != null) {
					foreach (StatModifier mod in stat.modifiers) {
						if (mod.name == "Aging") {
                            mod.SetModifier(mod.modifier - 1f);
                            amended = true;
							break;
						}
					}
				}
				if (!amended) {
					stats.AddStatModifier(type.attributes[i], "Aging", -1, -1);
				}
            }
        }
        if (isPlayerFaction)
        {
            Manager<CommandManager>.Instance.AutoAssignJobsDirty();
        }
    }
    public int ApplyLevelUpHealthBump()
    {
        // Rolls a whole number of extra hit points from DistributedRandom(3, 9, 2) and adds it to
        // both MaxHealth and Health.
        int bump = Mathf.RoundToInt(OctoberMath.DistributedRandom(3f, 9f, 2f));
        stats.DeltaStat("MaxHealth", bump);
        stats.DeltaStat("Health", bump);
        if (charBeh != null)
        {
            charBeh.HealthChanged();
        }
        return bump;
    }
    /// <summary>
    /// Lowers MaxHealth through an Aging modifier by 3 to 13 (1 to 6 for important pawns); small
    /// losses are far likelier because the random value is raised to the fourth power. Without
    /// canDie the loss is capped to leave at least 1, so MaxHealth 8 and a roll of -12 give -7. If
    /// MaxHealth ends at 0 or below the character dies of old age. Returns the negative change.
    /// </summary>
    public int ApplyAgingHealthLoss(bool canDie)
    {
        int delta = -Mathf.RoundToInt(3f + Mathf.Pow(UnityEngine.Random.value, 4f) * 10f);
        if (pawn != null && pawn.important)
        {
            delta = -Mathf.RoundToInt(1f + Mathf.Pow(UnityEngine.Random.value, 4f) * 5f);
        }
        if (!canDie)
        {
            delta = Mathf.Max(-Mathf.RoundToInt(stats.GetStatValue("MaxHealth")) + 1, delta);
        }
        bool amended = false;
        Stat stat = stats.GetStat("MaxHealth");
        if (stat.modifiers != null)
        {
            foreach (StatModifier mod in stat.modifiers)
            {
                if (mod.name == "Aging")
                {
                    mod.SetModifier(mod.modifier + delta);
                    amended = true;
                }
            }
        }
        if (!amended)
        {
            stats.AddStatModifier("MaxHealth", "Aging", delta, -1f);
        }
        if (stats.GetStatValue("MaxHealth") <= 0)
        {
            TryToDie(null, false, "old age");
        }
        return delta;
    }
    #endregion

    #region Logic / Movement
    /// <summary>
    /// Turns to face a direction on the ground plane. The vertical part is dropped, and a zero
    /// direction leaves the rotation unchanged.
    /// </summary>
    public void SetForward(Vector3 forward, bool snap = false)
    {
        forward.y = 0;
        if (forward.magnitude == 0)
        {
            return;
        }
        Quaternion rot = Quaternion.LookRotation(forward);
        SetRot(new Rotator(rot.eulerAngles.y, 0, 0), snap);
    }
    /// <summary>
    /// Adds an Excitement bonus of 1 lasting a random time between min and max.
    /// </summary>
    public void Celebrate(float min = 5f, float max = 10f)
    {
        stats.AddStatModifier("Excitement", "Celebrate", 1, min + (UnityEngine.Random.value * (max - min)));
    }
    /// <summary>
    /// Zero unless controlled with a ControlledInstinct. The input vector is scaled by MoveSpeed
    /// times a factor. With stamina the factor is 4 sprinting or 3 walking (2.25 or 1.75 when
    /// strafing); without stamina it is 2.5 or 2 (2 or 1.5 when strafing).
    /// </summary>
    public Vector3 GetControlInput()
    {
        Vector3 input = Vector3.zero;
        if (controlled)
        {
            ControlledInstinct instinct = instincts.GetInstinctOfType<ControlledInstinct>();
            if (instinct != null)
            {
                float speed = stats.GetStatValue("MoveSpeed");
                if (stats.GetStatValue("Stamina") > 0)
                {
                    if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Controlling.Sprint"))
                    {
                        speed *= strafeMovement ? 2.25f : 4f;
                    }
                    else
                    {
                        speed *= strafeMovement ? 1.75f : 3f;
                    }
                }
                else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Controlling.Sprint"))
                {
                    speed *= strafeMovement ? 2f : 2.5f;
                }
                else
                {
                    speed *= strafeMovement ? 1.5f : 2f;
                }
                input = instinct.movementInput * speed;
            }
        }
        return input;
    }
    /// <summary>
    /// Chooses the movement mode by priority: interpolation, then falling, then direct walking for
    /// a controlled character unless third-person pathing is on, and pathing otherwise. Each mode
    /// is a shared instance.
    /// </summary>
    public CharacterMovement GetMovement()
    {
        if (interping)
        {
            return InstancedCharacterMovement<InterpingCharacterMovement>.Instance;
        }
        if (falling)
        {
            return InstancedCharacterMovement<FallingCharacterMovement>.Instance;
        }
        if (controlled && !CharacterManager.ThirdPersonPathingMovement)
        {
            return InstancedCharacterMovement<WalkingCharacterMovement>.Instance;
        }
        return InstancedCharacterMovement<PathingCharacterMovement>.Instance;
    }
    #endregion

    /// <summary>
    /// Counts carried items matching the filter, with a stack counting as its number of instances;
    /// a null filter gives 0.
    /// </summary>
    public int CarriedByFilter(IItemFilter filter)
    {
        if (filter == null)
        {
            return 0;
        }
        int count = 0;
        foreach (Actor actor in carrying)
        {
            if (actor is ItemActor iActor && filter.Includes(iActor.item.type))
            {
                if (iActor.item is StackedItem si)
                {
                    count += si.instances.Count;
                }
                else
                {
                    count++;
                }
            }
        }
        return count;
    }
    /// <summary>
    /// Moves up to count matching carried items into target, last carried first; a stack gives what
    /// its TransferInstances moves. Returns how many moved, so asking for 5 while carrying one
    /// stack of 3 returns 3 if all three transfer.
    /// </summary>
    public int DepositCarriedByFilter(IItemFilter filter, InventoryFacet target, int count)
    {
        int needed = count;
        for (int i = carrying.Count - 1; i >= 0; i--)
        {
            if (carrying[i] is ItemActor iActor && filter.Includes(iActor.item.type))
            {
                if (iActor.item is StackedItem si)
                {
                    needed -= si.TransferInstances(target, needed);
                    if (needed == 0)
                    {
                        return count;
                    }
                }
                else
                {
                    iActor.item.SetInInventory(target);
                    needed--;
                    if (needed == 0)
                    {
                        return count;
                    }
                }
            }
        }
        return count - needed;
    }

    #region Launch
    /// <summary>
    /// Throws the character: it is set falling with the given velocity and asked for a FallVerb,
    /// and Tick's falling step then applies gravity.
    /// </summary>
    public void Launch(Vector3 velocity)
    {
        falling = true;
        fallVelocity = velocity;
        bodyVerbs.AttemptTransition(new FallVerb());
    }
    #endregion

    #region Factionables
    #region FireHit
    /// <summary>
    /// Living characters, and dead ones whose corpse is not yet destroyed, can be hit by fire and
    /// can burn.
    /// </summary>
    public override bool CanFireHit()
    {
        return !dead || !corpseDestroyed;
    }
    #endregion
    #region Burn
    public override bool CanBurn()
    {
        return !dead || !corpseDestroyed;
    }
    /// <summary>
    /// A corpse takes 100 times the burn delta, and inventory items take the plain delta whether
    /// the character is alive or dead.
    /// </summary>
    public override void Burn(float delta)
    {
        if (dead)
        {
            if (corpseItem != null)
            {
                corpseItem.Damage(delta * 100);
            }
        }
        if (inventory != null)
        {
            for (int i = inventory.items.Count - 1; i >= 0; i--)
            {
                inventory.items[i].Damage(delta);
            }
        }
    }
    #endregion
    #region TransferTo
    /// <summary>
    /// Rolls at most once per interval. Humanoids wait a random DistributedRoll() * 20 and spread
    /// fire when a level-based SuccessRoll from 0.9 to 1 fails, so a level 10 humanoid spreads it
    /// 5% of the time. Other types roll every 0.25 with a 25% chance.
    /// </summary>
    public override bool CanTransferFireTo()
    {
        if (nextFireTransferRoll.IsZero() || Manager<TimeManager>.Instance.seconds >= nextFireTransferRoll)
        {
            if (type.genus == CharacterType.Genus.Humanoid)
            {
                nextFireTransferRoll = Manager<TimeManager>.Instance.seconds + DistributedRoll() * 20;
                return !SuccessRoll(null, 0.9f, 1);
            }
            else
            {
                nextFireTransferRoll = Manager<TimeManager>.Instance.seconds + EatingBudget;
                return UnityEngine.Random.value < EatingBudget;
            }
        }
        return false;
    }
    #endregion
    #region Dynamic
    public override bool UseDynamicFire()
    {
        return true;
    }
    public override int DynamicFireLimit()
    {
        return 5;
    }
    /// <summary>
    /// Fire sits 0.125 above a dead, downed or resting body and 0.25 above a standing one.
    /// </summary>
    public override Vector3 DynamicFireOffset()
    {
        return Vector3.up * (dead ? LodgingBudget * 0.25f : downed ? LodgingBudget * 0.25f : resting ? LodgingBudget * 0.25f : EatingBudget);
    }
    public override float DynamicFireRange()
    {
        return LodgingBudget * 0.25f;
    }
    #endregion
    #endregion

    #region UI
    /// <summary>
    /// Non-humanoids show their name, prefixed with Dead after death. A ruler's name is prefixed
    /// with the lexicon's title word, and other humanoids show the plain name.
    /// </summary>
    public override string GetName()
    {
        if (type.genus != CharacterType.Genus.Humanoid)
        {
            return dead ? "Dead " + name : name;
        }
        else if (pawn.title.type == PawnTitleType.Ruler)
        {
            return lexicon.Replacement("title") + " " + name;
        }
        else
        {
            return name;
        }
    }
    public string GetShortName()
    {
        return name;
    }
    /// <summary>
    /// Label for a group in multi-selection. The local name shadows the field and starts null, so a
    /// dead animal reads Dead followed by its type name. Humanoids get a label from the pawn: the
    /// faction name for mages and for unlisted titles, otherwise the kingdom plus Noble, Serf or
    /// Prisoner. A humanoid without a pawn gets only the prefix, or null when alive.
    /// </summary>
    public override string GetMultiselectName()
    {
        string name = null;
        if (dead)
        {
            name += "Dead ";
        }
        if (type != null && type.genus != CharacterType.Genus.Humanoid)
        {
            name += type.GetName();
        }
        else if (pawn != null)
        {
            if (pawn.mage)
            {
                name += faction.GetName();
            }
            else if (pawn.title.type >= PawnTitleType.Noble)
            {
                name += pawn.title.kingdom.GetSingularName() + " Noble";
            }
            else if (pawn.title.type == PawnTitleType.Serf)
            {
                name += pawn.title.kingdom.GetSingularName() + " Serf";
            }
            else if (pawn.title.type == PawnTitleType.Prisoner)
            {
                name += pawn.title.kingdom.GetSingularName() + " Prisoner";
            }
            else
            {
                name += faction.GetName();
            }
        }
        else
        {
            return name;
        }
        return name;
    }
    #region Appearance
    /// <summary>
    /// Writes the appearance as key=value lines. It covers identity, body sliders with three
    /// decimals and colors, then each cosmetic's own keys, then for each equipped item its type and
    /// either quality and colors or stack count, under keys prefixed by the slot name.
    /// PasteAppearance reads the same format.
    /// </summary>
    public string CopyAppearance()
    {
        Dictionary<string, string> dictionary = new Dictionary<string, string>();
        dictionary.Add("name", name);
        dictionary.Add("type", type.id);
        dictionary.Add("variant", variant.id);
        dictionary.Add("gender", gender);
        dictionary.Add("weight", weight.ToString("F3"));
        dictionary.Add("bust", bust.ToString("F3"));
        dictionary.Add("voice", voice);
        dictionary.Add("pitch", pitch.ToString("F3"));

        dictionary.Add("skinColor", skinColor.ToString("F3"));
        dictionary.Add("hairColor", hairColor.ToString("F3"));
        foreach(CharacterCosmeticInstance cosmetic in cosmetics) {
			cosmetic.CopyAppearance(dictionary);
		}
		dictionary.Add("inventory", "true");
        foreach (CharacterEquipmentSlot slot in inventory.equipmentSlots)
        {
            Item item = inventory.GetEquipped(slot.name);
            if (item != null)
            {
                if (item is InstancedItem instanceItem)
                {
                    dictionary.Add(slot.name + ".type", item.type.GetName());
                    dictionary.Add(slot.name + ".quality", instanceItem.GetQuality().ToString("F3"));
                    if (instanceItem.colors != null)
                    {
                        for (int i = 0; i < instanceItem.colors.Count; i++)
                        {
                            dictionary.Add(slot.name + ".color" + i, instanceItem.colors[i].ToString("F3"));
                        }
                    }
                }
                else if (item is StackedItem stackedItem)
                {
                    dictionary.Add(slot.name + ".type", item.type.GetName());
                    dictionary.Add(slot.name + ".count", stackedItem.instances.Count.ToString());
                }
            }
        }
        string str = null;
        foreach (KeyValuePair<string, string> pair in dictionary)
        {
            str += pair.Key + "=" + pair.Value + "\n";
        }
        return str;
    }
    /// <summary>
    /// Reads key=value lines and applies whichever keys are present. Numbers are parsed with the
    /// invariant culture. A type key naming a type of a different genus aborts before any field is
    /// set.
    /// </summary>
    public void PasteAppearance(string value)
    {
        bool matches = false;
        Dictionary<string, string> dictionary = new Dictionary<string, string>();
        if (value != null && value.Length > 0)
        {
            matches = true;
            System.IO.StringReader reader = new System.IO.StringReader(value);
            string str;
            while ((str = reader.ReadLine()) != null)
            {
                // A line must split into exactly two parts on '=', so a value that contains '=' is
                // skipped.
                string[] pair = str.Split('=');
                if (pair.Length == 2)
                {
                    dictionary[pair[0]] = pair[1];
                }
            }
        }
        if (matches)
        {
            if (dictionary.TryGetValue("type", out string typeId))
            {
                OctDatObject octDatObject = Manager<OctDatManager>.Instance.GetOctDatObject(typeId);
                if (octDatObject != null)
                {
                    CharacterType newType = octDatObject.Instance() as CharacterType;
                    if (newType != null)
                    {
                        // type is applied first, so this return leaves name, variant and every
                        // other field untouched.
                        if (newType.genus != type.genus)
                        {
                            return;
                        }
                        type = newType;
                    }
                }
            }
            if (dictionary.TryGetValue("name", out string nameValue))
            {
                name = nameValue;
            }
            if (dictionary.TryGetValue("variant", out string variantId))
            {
                OctDatObject octDatObject = Manager<OctDatManager>.Instance.GetOctDatObject(variantId);
                if (octDatObject != null)
                {
                    CharacterTypeVariant newVariant = octDatObject.Instance() as CharacterTypeVariant;
                    if (newVariant != null)
                    {
                        variant = newVariant;
                    }
                }
            }
            if (dictionary.TryGetValue("gender", out string genderValue))
            {
                gender = genderValue;
            }
            if (dictionary.TryGetValue("weight", out string weightValue))
            {
                weight = float.Parse(weightValue, System.Globalization.NumberFormatInfo.InvariantInfo);
                if (charBeh != null)
                {
                    charBeh.SetWeight(weight);
                }
            }
            if (dictionary.TryGetValue("bust", out string bustValue))
            {
                bust = float.Parse(bustValue, System.Globalization.NumberFormatInfo.InvariantInfo);
                if (charBeh != null)
                {
                    charBeh.SetBust(bust);
                }
            }
            if (dictionary.TryGetValue("voice", out string voiceValue))
            {
                voice = voiceValue;
            }
            if (dictionary.TryGetValue("pitch", out string pitchValue))
            {
                pitch = float.Parse(pitchValue, System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            if (dictionary.TryGetValue("skinColor", out string skinColorValue))
            {
                skinColor = OctoberUtils.ColorFromString(skinColorValue);
                if (charBeh != null)
                {
					charBeh.SetSkinColor(skinColor);
                }
            }
            if (dictionary.TryGetValue("hairColor", out string hairColorValue))
            {
                hairColor = OctoberUtils.ColorFromString(hairColorValue);
                if (charBeh != null)
                {
                    charBeh.SetHairColor(hairColor);
                }
            }
			// For each cosmetic slot of the possibly new variant, an existing cosmetic in that
			// slot is replaced. Only the first match is removed and the loop breaks at once, so
			// the foreach never continues over the list it just changed.
			foreach (CharacterCosmeticSlot slot in variant.cosmeticSlots) {
                if(dictionary.TryGetValue(slot.name, out string cosmeticId)) {
					OctDatObject octDatObject = Manager<OctDatManager>.Instance.GetOctDatObject(cosmeticId);
                    if (octDatObject != null)
                    {
                        foreach (CharacterCosmeticInstance existingInstance in cosmetics) {
							if(existingInstance.slot == slot.name) {
								cosmetics.Remove(existingInstance);
								break;
							}
                        }
                        CharacterCosmeticInstance instance = new CharacterCosmeticInstance(this, slot.name, octDatObject.Instance() as CharacterCosmetic);
                        instance.PasteAppearance(dictionary);
						cosmetics.Add(instance);
                    }
                }
            }
            if (dictionary.TryGetValue("inventory", out string hasInventory))
            {
                if (hasInventory == "true")
                {
                    // Equipped items are destroyed first, remembering whether a torch among them
                    // was lit so a pasted torch gets the same state. Instanced items take quality
                    // and colors from their slot keys, and stacks take their count.
                    bool hasTorch = false;
                    for (int i = inventory.items.Count - 1; i >= 0; i--)
                    {
                        if (inventory.items[i].equippedInSlot != -1)
                        {
                            if (inventory.items[i] is TorchStackedItem ts)
                            {
                                hasTorch = ts.lit;
                            }
                            inventory.items[i].Destroy();
                        }
                    }
                    foreach (CharacterEquipmentSlot slot in inventory.equipmentSlots)
                    {
                        if (dictionary.TryGetValue(slot.name + ".type", out string existing))
                        {
                            IItemType existingType = Manager<ItemManager>.Instance.GetItemType(existing);
                            if (existingType != null)
                            {
                                if (existingType.definition is InstancedItemType iit)
                                {
                                    InstancedItem instancedItem = iit.NewItem(existingType, new InstancedItemInitializer(0, 0.5f));
                                    if (dictionary.TryGetValue(slot.name + ".quality", out string existingQuality))
                                    {
                                        instancedItem.SetQuality(float.Parse(existingQuality, System.Globalization.NumberFormatInfo.InvariantInfo));
                                    }
                                    if (iit.colorSlots != null)
                                    {
                                        List<Color> colors = new List<Color>();
                                        for (int i = 0; i < iit.colorSlots.Count; i++)
                                        {
                                            if (dictionary.TryGetValue(slot.name + ".color" + i, out string existingColor))
                                            {
                                                colors.Add(OctoberUtils.ColorFromString(existingColor));
                                            }
                                        }
                                        instancedItem.SetColors(colors);
                                    }
                                    if (instancedItem.belonging != null)
                                    {
                                        instancedItem.belonging.SetOwner(belongings, BelongingFacet.OwnerChangeReason.General, false);
                                    }
                                    instancedItem.SetInInventory(inventory);
                                    inventory.Equip(slot.name, instancedItem);
                                }
                                else if (existingType.definition is StackedItemType)
                                {
                                    StackedItem stackedItem = existingType.NewItem() as StackedItem;
                                    if (dictionary.TryGetValue(slot.name + ".count", out string existingCount))
                                    {
                                        stackedItem.AddInstances(int.Parse(existingCount, System.Globalization.NumberFormatInfo.InvariantInfo), 1);
                                    }
                                    if (stackedItem.belonging != null)
                                    {
                                        stackedItem.belonging.SetOwner(faction.belongings, BelongingFacet.OwnerChangeReason.General, false);
                                    }
                                    stackedItem.SetInInventory(inventory);
                                    inventory.Equip(slot.name, stackedItem);
                                    if (stackedItem is TorchStackedItem ts)
                                    {
                                        if (hasTorch)
                                        {
                                            ts.Light();
                                        }
                                        else
                                        {
                                            ts.PutOut();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The existing game object is destroyed and the behavior rebuilt so the new appearance
            // shows.
            if (behavior != null)
            {
                ActorBehavior b = behavior;
                SetBehavior(null);
                UnityEngine.Object.Destroy(b.gameObject);
                Manager<CharacterManager>.Instance.RefreshCharacterBehavior(this);
            }
        }
    }
    #endregion
    #region Selection
    /// <summary>
    /// Decides whether another character may join this one in a selection. They must be friendly
    /// (same faction, or one is a player-faction member and the other an orderable ally) and share
    /// downed and dead states. If either side is not a humanoid the types must match exactly. Two
    /// humanoids match when both are Noble or higher, share a title, or either is a mage.
    /// </summary>
    public override bool CanAddToSelection(Actor selected)
    {
        if (base.CanAddToSelection(selected))
        {
            Character character = (Character)selected;
            if (character != null)
            {
                bool friendly = false;
                if (character.faction == faction)
                {
                    friendly = true;
                }
                else if (Manager<FactionManager>.Instance.IsPlayerFaction(character.faction) && orderableAlly)
                {
                    friendly = true;
                }
                else if (Manager<FactionManager>.Instance.IsPlayerFaction(faction) && character.orderableAlly)
                {
                    friendly = true;
                }
                if (friendly)
                {
                    if (character.downed == downed && character.dead == dead)
                    {
                        if (type.genus != CharacterType.Genus.Humanoid)
                        {
                            return type == character.type;
                        }
                        else
                        {
                            if (character.type.genus != CharacterType.Genus.Humanoid)
                            {
                                return type == character.type;
                            }
                            else
                            {
                                if (character.pawn.title.type >= PawnTitleType.Noble && pawn.title.type >= PawnTitleType.Noble)
                                {
                                    return true;
                                }
                                else if (character.pawn.title.type == pawn.title.type)
                                {
                                    return true;
                                }
                                else if (character.pawn.mage || pawn.mage)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
        }
        return false;
    }
    #endregion
    #region Care
    /// <summary>
    /// Care commands are hidden in tactical mode only when the selected character is an enemy of
    /// this one.
    /// </summary>
    public bool ShowCareCommands()
    {
        return !Manager<SelectionManager>.Instance.IsTactical() || !AreEnemies(Manager<SelectionManager>.Instance.GetSelectedCharacter(), true);
    }
    #endregion
    #region Properties
    /// <summary>
    /// Lists properties and commands for the selection UI. A dead humanoid with items offers Loot,
    /// and an existing corpse shows cause of death, corpse health and its actor's properties, plus
    /// materials, Butcher and (if storable) Bury outside tactical mode. Living characters show milk
    /// and tactics for the player faction and allies, Hunt or Tame for wild animals, Herd and
    /// Slaughter for owned ones, Treat, and Restrain for pawns of the player's kingdom.
    /// </summary>
    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);
        if (dead)
        {
            if (type.genus == CharacterType.Genus.Humanoid && dead && inventory.items.Count > 0)
            {
                visitor.VisitSharedCommandProperty("Loot", GetOrIssueLootCommand, lootCommand, true, Manager<CommandManager>.Instance.GetCommandType("Loot"), 0, true, "Primary");
            }
            if (corpseItem != null)
            {
                visitor.VisitSingleTextProperty("Cause of Death", death != null ? death.Obituary() : "Unknown");
                visitor.VisitSingleIntProperty("Corpse Health", Mathf.CeilToInt(corpseItem.durability));
                corpseItem.inActor.VisitProperties(visitor);
                if (!Manager<SelectionManager>.Instance.IsTactical())
                {
                    visitor.VisitSingleSubjectProperty("Hide", type.corpseType.hideType);
                    visitor.VisitSingleSubjectProperty("Leather", type.corpseType.leatherType);
                    visitor.VisitSingleSubjectProperty("Raw Meat", type.corpseType.rawMeatType);
                    visitor.VisitSingleSubjectProperty("Cooked Meat", type.corpseType.cookedMeatType);
                    visitor.VisitSharedCommandProperty("Butcher", GetOrIssueButcherCommand, butcherCommand, true, Manager<CommandManager>.Instance.GetCommandType("Butcher"), 0, true, "Secondary");
                    if (type.corpseType.canStore) visitor.VisitSharedCommandProperty("Bury", GetOrIssueBuryCommand, buryCommand, true, Manager<CommandManager>.Instance.GetCommandType("Bury"), 0, true, "Tertiary");
                }
            }
        }
        else
        {
            if (Manager<FactionManager>.Instance.IsPlayerFaction(faction) || orderableAlly || controllableAlly)
            {
                if (type.canBeMilked && type.milkingResearchEntry != null && type.milkingResearchEntry.AvailableFor(Manager<KingdomManager>.Instance.playerKingdom))
                {
                    // Shows the expected yield: Milk 4 at an average Ranching yield of 0.75 reads
                    // 3. Milk of 1 or less shows 0, and anything above it shows at least 1.
                    int milk = 0;
                    if (stats.GetStatValue("Milk") > 1)
                    {
                        float averageYield = Manager<FactionManager>.Instance.GetAverageYield("Ranching", 0.75f);
                        milk = Mathf.Max(1, Mathf.RoundToInt(stats.GetStatValue("Milk") * averageYield));
                    }
                    visitor.VisitSummedIntProperty("Milk", milk, true);
                    if (!Manager<SelectionManager>.Instance.IsTactical())
                    {
                        visitor.VisitSharedCommandProperty("Milk", GetOrIssueMilkCommand, milkCommand);
                    }
                }
                // Prisoners get no tactics toggles. The item-type toggles are enabled only for
                // enlisted non-mage humanoids.
                bool allow = true;
                if (pawn != null && pawn.title.type == PawnTitleType.Prisoner)
                {
                    allow = false;
                }
                if (allow)
                {
                    visitor.VisitSharedIconToggleProperty("Enlist", Manager<CharacterManager>.Instance.tacticsEnlistTexture, Manager<CharacterManager>.Instance.TacticsEnlist, enlisted, Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Enlist"), Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Tactics.Enlist", false, false));
                    visitor.VisitSharedIconToggleProperty("Melee", Manager<CharacterManager>.Instance.tacticsMeleeTexture, Manager<CharacterManager>.Instance.TacticsSetMeleeAllowed, meleeAllowed, enlisted && Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Enlist") && type.genus == CharacterType.Genus.Humanoid, Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Tactics.Melee", false, false));
                    visitor.VisitSharedIconToggleProperty("Ranged", Manager<CharacterManager>.Instance.tacticsRangedTexture, Manager<CharacterManager>.Instance.TacticsSetRangedAllowed, rangedAllowed, enlisted && Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Enlist") && type.genus == CharacterType.Genus.Humanoid, Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Tactics.Ranged", false, false));
                    for (int i = 0; i < Manager<CharacterManager>.Instance.tacticsItemTypes.Count; i++){
                        // Declared inside the loop, so each toggle's lambda captures its own item
                        // type.
                        ItemType tacticItemType = Manager<CharacterManager>.Instance.tacticsItemTypes[i];
                        visitor.VisitSharedIconToggleProperty(tacticItemType.name, tacticItemType.iconTexture, ()=>{Manager<CharacterManager>.Instance.TacticsSetItemTypeAllowed(tacticItemType);}, !IsDisallowedItemType(tacticItemType), enlisted && Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Enlist") && type.genus == CharacterType.Genus.Humanoid && (pawn == null || !pawn.mage), null);
                    }
                    visitor.VisitSharedIconToggleProperty("Hold", Manager<CharacterManager>.Instance.tacticsDefendTexture, Manager<CharacterManager>.Instance.TacticsSetDefend, tactic == "Defend", enlisted && Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Enlist"), Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Tactics.Defend", false, false));
                    visitor.VisitSharedIconToggleProperty("Push", Manager<CharacterManager>.Instance.tacticsPushTexture, Manager<CharacterManager>.Instance.TacticsSetPush, tactic == "Push", enlisted && Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Enlist"), Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Tactics.Push", false, false));
                }
            }
            if (type.genus == CharacterType.Genus.Animal)
            {
                if (Manager<FactionManager>.Instance.playerFaction != null)
                {
                    if (faction != Manager<FactionManager>.Instance.playerFaction)
                    {
                        if (faction == null && !Manager<SelectionManager>.Instance.IsTactical())
                        {
                            visitor.VisitSingleTextProperty("Aggression", Mathf.RoundToInt(type.aggression * 100) + "%");
                            visitor.VisitSharedCommandProperty("Hunt", GetOrIssueHuntCommand, huntCommand, true, Manager<CommandManager>.Instance.GetCommandType("Hunt"), 0, true, "Primary");
                        }
                        // Filter out from Taming if owned by a player wander quest or raid quest faction, which is by definition not tameable.
                        bool possiblyTameable = false;
                        if (faction == null)
                        {
                            possiblyTameable = true;
                        }
                        else if (faction.party != null && faction.party.members.Count == 0) // Prop herds to "belong" to the faction party as a whole instead, so we can recognize them.
						{
                            possiblyTameable = true;
                        }
                        if (possiblyTameable && type.tamingResearchEntry != null && type.tamingResearchEntry.AvailableFor(Manager<KingdomManager>.Instance.playerKingdom))
                        {
                            int progress = Mathf.FloorToInt(stats.GetStatValue("Tame"));
                            if (progress > 0)
                            {
                                visitor.VisitSingleTextProperty("Tame Progress", progress + "%");
                            }
                            if (!Manager<SelectionManager>.Instance.IsTactical())
                            {
                                visitor.VisitSharedCommandProperty("Tame", GetOrIssueTameCommand, tameCommand, true, Manager<CommandManager>.Instance.GetCommandType("Tame"), 0, true, "Secondary");
                            }
                        }
                    }
                    else if (!Manager<SelectionManager>.Instance.IsTactical())
                    {
                        visitor.VisitSharedCommandProperty("Herd", GetOrIssueHerdCommand, herdCommand, herdCommand != null);
						visitor.VisitSharedCommandProperty("Slaughter", GetOrIssueSlaughterCommand, slaughterCommand);
                    }
                }
            }
            if (type.genus != CharacterType.Genus.Monster)
            {
                if (Manager<FactionManager>.Instance.IsPlayerFaction(faction))
                {
                    visitor.VisitSharedCommandProperty("Treat", null, factionTreatWoundsCommand, factionTreatWoundsCommand != null);
                }
                else if (ShowCareCommands())
                {
                    visitor.VisitSharedCommandProperty("Treat", IssuePlayerTreatWoundsCommand, playerTreatWoundsCommand, TreatableInjuryCount() > 0);
                }
            }
            if (pawn != null && Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(pawn.title.kingdom))
            {
                // Restrain and Unrestrain share restrainCommand. Each is enabled only below Noble
                // and only for the matching current restraint state.
                visitor.VisitSharedCommandProperty("Restrain", IssueRestrainCommand, restrainCommand, !GetRestrained() && pawn.title.type < PawnTitleType.Noble);
                visitor.VisitSharedCommandProperty("Unrestrain", IssueUnrestrainCommand, restrainCommand, GetRestrained() && pawn.title.type < PawnTitleType.Noble);
            }
        }
    }
    #endregion
    #region Third Person Interaction
    /// <summary>
    /// Third-person prompts. A living humanoid who is not an enemy can be spoken to with a
    /// controlled SpeakToCommand. A dead body with a corpse offers Loot when its inventory holds
    /// items, plus the corpse actor's own interactions.
    /// </summary>
    public override void VisitThirdPersonInteractions(Character forCharacter, Action<IThirdPersonInteraction> visitor)
    {
        base.VisitThirdPersonInteractions(forCharacter, visitor);
        if (!dead)
        {
            if (charBeh.character.type.genus == CharacterType.Genus.Humanoid && !forCharacter.AreEnemies(this, true))
            {
                visitor.Invoke(new GenericThirdPersonInteraction(ThirdPersonInteractionType.Interact, this, "Speak To", ()=>{
                    forCharacter.commands.AttemptExecute(new SpeakToCommand(forCharacter, this, controlled: true));
                }));
            }
        }
        else
        {
            if (corpseItem != null)
            {
                if (inventory != null && inventory.items.Count > 0)
                {
                    visitor.Invoke(new VerbThirdPersonInteraction(ThirdPersonInteractionType.Interact, this, "Loot", () =>
                    {
                        return new LootCharacterVerb(this);
                    }));
                }
                if (corpseItem.inActor != null)
                {
                    corpseItem.inActor.VisitThirdPersonInteractions(forCharacter, visitor);
                }
            }
        }
    }
    #endregion
    #region Cell
    /// <summary>
    /// Returns the room at the tile only for an on-map prisoner standing in a room flagged as a
    /// cell, and null otherwise.
    /// </summary>
    public RoomActor GetCell()
    {
        RoomActor cellRoom = null;
        if (!offMap && pawn != null && pawn.title.type == PawnTitleType.Prisoner)
        {
            cellRoom = Manager<RoomManager>.Instance.GetRoomAt(tilePos);
            if (cellRoom != null && !cellRoom.cell)
            {
                cellRoom = null;
            }
        }
        return cellRoom;
    }
    #endregion
    #region Micro
    public Command IssueCaptureCommand(Character owner)
    {
        return new CaptureCharacterCommand(owner, this);
    }
    public Command IssueFreeCommand(Character owner)
    {
        return new FreeCharacterCommand(owner, this);
    }
    /// <summary>
    /// Refuses characters that carry the Ignored status, shows a notice and returns null.
    /// </summary>
    public Command IssueFightCommand(Character owner)
    {
        if (statusEffects.GetEffect("Ignored") == null)
        {
            return new FightCommand(owner, this);
        }
        Manager<SelectionManager>.Instance.DisplayNotice("Cannot target ignored characters!");
        return null;
    }
    /// <summary>
    /// A fight that does not end when the target goes down, used for Execute and Finish.
    /// </summary>
    public Command IssueFinishCommand(Character owner)
    {
        FightCommand command = new FightCommand(owner, this);
        command.SetCompleteWhenTargetDowned(false);
        return command;
    }
    public Command IssueSpeakCommand(Character owner)
    {
        return new SpeakToCommand(owner, this, controlled: true);
    }
    /// <summary>
    /// Pays coins from the faction's on-map coin stacks, visited from last to first. Each stack
    /// moves up to the remaining amount into a new player-owned stack dropped at this tile. Owing
    /// 30 with stacks of 20 and 50 visited in that order, the first gives 20 and the second 10.
    /// </summary>
    public void PayPlayer(int coins, string reason = null)
    {
        for (int i = faction.belongings.belongings.Count - 1; i >= 0; i--)
        {
            if (faction.belongings.belongings[i] is ItemBelongingFacet ibf && ibf.item.type == Manager<ItemManager>.Instance.coinsType && ibf.item.inInventory != null && !ibf.item.inInventory.actor.offMap)
            {
                StackedItem si = ibf.item as StackedItem;
                StackedItem dest = ibf.item.type.NewItem() as StackedItem;
                dest.belonging.SetOwner(Manager<FactionManager>.Instance.playerFaction.belongings, BelongingFacet.OwnerChangeReason.General, false);
                coins -= si.TransferInstances(dest, Mathf.Min(si.instances.Count, coins));
                Manager<ItemManager>.Instance.DropItem(tilePos, dest, Ignored.No, reason == null ? Log.None : Log.Added, reason);
                if (coins <= 0)
                {
                    break;
                }
            }
        }
    }
    /// <summary>
    /// Returns the crisis key only when both this character and the selected one are humanoids who
    /// are not enemies; any other pairing gives null.
    /// </summary>
    private string CrisisIfFriendlyHumanoid(string crisis)
    {
        Character c = Manager<SelectionManager>.Instance.GetSelectedCharacter();
        if (c != null && type.genus == CharacterType.Genus.Humanoid && c.type.genus == CharacterType.Genus.Humanoid && !c.AreEnemies(this, true))
        {
            return crisis;
        }
        return null;
    }
    /// <summary>
    /// Micro interactions for the selected character. Speak To appears only outside tactical mode,
    /// for a single selection by the living player ruler toward a non-enemy humanoid. Standing
    /// targets offer Attack, and downed ones Execute (humanoids) or Finish. Pawns can be captured
    /// unless already prisoners of the player's kingdom, and freed when they have a kingdom and a
    /// title of Serf or lower.
    /// </summary>
    public override void VisitMicroInteractions(IMicroInteractionVisitor visitor)
    {
        base.VisitMicroInteractions(visitor);
        Character c = Manager<SelectionManager>.Instance.GetSelectedCharacter();
        if (!dead)
        {
            if (type.genus == CharacterType.Genus.Humanoid)
            {
                if (!Manager<SelectionManager>.Instance.IsTactical())
                {
                    if (!c.AreEnemies(this, true))
                    {
                        if (Manager<SelectionManager>.Instance.selected.Count == 1)
                        {
                            if (c.pawn == Manager<FactionManager>.Instance.playerFaction.kingdom.ruler && !c.dead)
                            {
                                visitor.VisitMicroInteraction("Speak To", IssueSpeakCommand);
                            }
                        }
                    }
                }
            }
            if (!downed)
            {
                visitor.VisitMicroInteraction("Attack", IssueFightCommand, CrisisIfFriendlyHumanoid("Oct.Crisis.AttackFriendly"));
            }
            else
            {
                visitor.VisitMicroInteraction(type.genus == CharacterType.Genus.Humanoid ? "Execute" : "Finish", IssueFinishCommand, CrisisIfFriendlyHumanoid("Oct.Crisis.ExecuteFriendly"));
            }
            if (c != null && c.type.genus == CharacterType.Genus.Humanoid && pawn != null)
            {
                bool allow = true;
                if (Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(pawn.title.kingdom) && pawn.title.type == PawnTitleType.Prisoner)
                {
                    allow = false;
                }
                if (allow)
                {
                    visitor.VisitMicroInteraction("Capture", IssueCaptureCommand, CrisisIfFriendlyHumanoid("Oct.Crisis.CaptureFriendly"));
                }
                if (pawn.title.kingdom != null && pawn.title.type <= PawnTitleType.Serf)
                {
                    visitor.VisitMicroInteraction("Free", IssueFreeCommand);
                }
            }
        }
    }
    #endregion
    #endregion

    #region Audio
    /// <summary>
    /// Looks the clip up in the variant's audio, then the type's, then the global set, and returns
    /// the first match or null.
    /// </summary>
    public IAudioHandle GetAudioHandle(string name)
    {
        if (variant.audio != null)
        {
            IAudioHandle voiceHandle = variant.audio.GetHandle(name);
            if (voiceHandle != null)
            {
                return voiceHandle;
            }
        }
        if (type.audio != null)
        {
            IAudioHandle voiceHandle = type.audio.GetHandle(name);
            if (voiceHandle != null)
            {
                return voiceHandle;
            }
        }
        IAudioHandle handle = Manager<AudioManager>.Instance.@global?.GetHandle(name);
        if (handle != null)
        {
            return handle;
        }
        return null;
    }
    #endregion

    #region Debug
    public void DebugBeginSpeech()
    {
        Manager<ConversationManager>.Instance.BeginSpeech(this.pawn);
    }
    private void DebugLightOnFire()
    {
        // Spawns fire at a random point within 0.25 of a spot 0.5 above the character's position.
        Vector3 launchPosition = pos + Vector3.up * 0.5f + UnityEngine.Random.onUnitSphere * 25f / 100f;
        Manager<FireManager>.Instance.SpawnFire(new FireAnchor(this), launchPosition, launchPosition);
    }
    private void DebugRegenerateGear()
    {
        inventory.RegenerateEquipment();
    }
    private void DebugRerollValuations()
    {
        pawn.RerollValuations();
    }
    private void DebugSleep()
    {
        stats.DeltaStat("Sleep", -200);
    }
    private void DebugLeave()
    {
        if (pawn != null && pawn.party != null && pawn.party.quest is WanderQuest wq)
        {
            wq.TimeToLeave();
        }
    }
    /// <summary>
    /// Debug entries, offered only when CharacterManager.debugEnabled is set. Leave needs a party,
    /// Force Tame needs a non-player animal, and the title and kingdom entries need a pawn.
    /// </summary>
    public override void VisitContextFunctions(IContextFunctionVisitor visitor)
    {
        base.VisitContextFunctions(visitor);
        if (Manager<CharacterManager>.Instance.debugEnabled)
        {
            visitor.VisitContextFunction("Debug: Level Up", DebugLevelUp);
            visitor.VisitContextFunction("Debug: Kill", DebugKill);
            visitor.VisitContextFunction("Debug: Old Age", DebugOldAge);
            visitor.VisitContextFunction("Debug: Downed", DebugDowned);
            visitor.VisitContextFunction("Debug: Light On Fire", DebugLightOnFire);
            visitor.VisitContextFunction("Debug: Regenerate Gear", DebugRegenerateGear);
            visitor.VisitContextFunction("Debug: Reroll Valuations", DebugRerollValuations);
            visitor.VisitContextFunction("Debug: Sleep", DebugSleep);
            if (pawn != null && pawn.party != null)
            {
                visitor.VisitContextFunction("Debug: Leave", DebugLeave);
            }
            if (type.genus == CharacterType.Genus.Animal && !Manager<FactionManager>.Instance.IsPlayerFaction(faction))
            {
                visitor.VisitContextFunction("Debug: Force Tame", () =>
                {
                    SetFaction(Manager<FactionManager>.Instance.playerFaction);
                });
            }
            if (pawn != null)
            {
                if (pawn.title.type == PawnTitleType.Ruler)
                {
                    visitor.VisitContextFunction("Debug: Begin Speech", DebugBeginSpeech);
                }
                visitor.VisitContextFunction("Debug: Change Title", DebugChangeTitle);
                visitor.VisitContextFunction("Debug: Dissolve Kingdom", DebugDissolveKingdom);
            }
            visitor.VisitContextFunction("Debug: Destroy", DebugDestroy);
        }
    }
    /// <summary>
    /// Simulates the banked levels on copies of level and xp, then generates just enough experience
    /// to reach the next threshold. At level 0 with 1200 xp, 1000 is used to reach level 1, leaving
    /// 200, so 1350 - 200 = 1150 experience is generated.
    /// </summary>
    private void DebugLevelUp()
    {
        if (level < LevelMax)
        {
            int lv = level;
            float x = xp;
            while (x >= ExperienceNeeded(lv))
            {
                x -= ExperienceNeeded(lv);
                lv++;
            }
            if (lv < LevelMax)
            {
                GenerateXP(Mathf.CeilToInt(ExperienceNeeded(lv) - x));
            }
        }
    }
    private void DebugChangeTitle()
    {
        UISelectionPopupWindowContents contents = Manager<UIManager>.Instance.AddPopupWindow(true, false, false).InstanceContents<UISelectionPopupWindowContents>();
        contents.AddOption("Prisoner", PawnTitleType.Prisoner, null);
        contents.AddOption("Serf", PawnTitleType.Serf, null);
        contents.AddOption("Noble", PawnTitleType.Noble, null);
        contents.AddOption("Ruler", PawnTitleType.Ruler, null);
        contents.AddCallback((string selection, object obj) =>
        {
            pawn.ChangeTitle((PawnTitleType)obj);
        });
    }
    private void DebugKill()
    {
        // Deals one point more than the current health, with no causer.
        Damage(null, stats.GetStatValue("Health") + 1);
    }
    private void DebugOldAge()
    {
        // Repeats the aging health loss, which is allowed to kill, until the character is dead.
        while (!dead)
        {
            ApplyAgingHealthLoss(true);
        }
    }
    private void DebugDowned()
    {
        // Deals 95% of the current health, which leaves the character alive.
        Damage(null, stats.GetStatValue("Health") * 0.95f);
    }
    private void DebugDissolveKingdom()
    {
        if (pawn != null && pawn.title.kingdom != null)
        {
            pawn.title.kingdom.Dissolve();
        }
    }
    private void DebugDestroy()
    {
        Destroy();
    }
    #endregion

    #region Injury
    /// <summary>
    /// Active injuries. Each keeps the stat multiplier, status effect and Pain modifier it added,
    /// so RemoveInjury can undo exactly those.
    /// </summary>
    private List<CharacterInjury> injuries = new List<CharacterInjury>();
    /// <summary>
    /// Highest health seen since the last injury roll; Damage rolls for an injury for every 10
    /// points of health lost below it.
    /// </summary>
    private float lastInjuryHealth;
    /// <summary>
    /// Looks the injury type up by name and returns null for an unknown name or once the per-type
    /// limit is exceeded; a limit of -1 means unlimited. Otherwise history is recorded for
    /// characters in play, and the type's stat multiplier, status effect and pain are applied and
    /// kept on the injury. A treatable injury on the map also issues a faction treat-wounds
    /// command.
    /// </summary>
    public CharacterInjury AddInjury(string typeName)
    {
        CharacterInjuryType type = Manager<CharacterManager>.Instance.GetInjuryTypeByName(typeName);
        if (type == null)
        {
            return null;
        }
        if (type.limit != -1)
        {
            int count = 0;
            for (int i = 0; i < injuries.Count; i++)
            {
                if (injuries[i].type == type)
                {
                    count++;
                }
            }
            if (count > type.limit)
            {
                return null;
            }
        }
        if (pawn == null || pawn.place != null && pawn.place.playing)
        {
            new InjuryHistoryEvent(this, type, true);
        }
        CharacterInjury injury = new CharacterInjury();
        injury.character = this;
        injury.type = type;
        if (type.stat != null)
        {
            injury.multiplier = stats.AddStatMultiplier(type.stat, type.name, type.statMultiplier);
        }
        if (type.statusEffect != null)
        {
            injury.statusEffect = Manager<StatusEffectManager>.Instance.InstanceEffect(statusEffects, type.statusEffect);
        }
        if (type.pain > 0)
        {
            injury.pain = stats.AddStatModifier("Pain", type.name, type.pain);
        }
        injury.healTimeRemaining = type.healTime;
        injuries.Add(injury);
        if (!offMap && TreatableInjuryCount() > 0)
        {
            IssueFactionTreatWoundsCommand();
        }
        return injury;
    }
    /// <summary>
    /// Undoes each effect the injury added and records its end. Unless the game is resetting, it is
    /// replaced by the type's follow-up injury when one is named. With no treatable injury left,
    /// both treat-wounds commands are cancelled.
    /// </summary>
    public void RemoveInjury(CharacterInjury injury)
    {
        if (injury.multiplier != null)
        {
            GetFacet<StatFacet>().RemoveStatMultiplier(injury.multiplier);
        }
        if (injury.statusEffect != null)
        {
            injury.statusEffect.Destroy();
            injury.statusEffect = null;
        }
        if (injury.pain != null)
        {
            stats.RemoveStatModifier(injury.pain);
            injury.pain = null;
        }
        if (pawn == null || pawn.place != null && pawn.place.playing)
        {
            new InjuryHistoryEvent(this, injury.type, false);
        }
        injuries.Remove(injury);
        if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting && injury.type.injuryWhenHealed != null)
        {
            AddInjury(injury.type.injuryWhenHealed);
        }
        if (TreatableInjuryCount() == 0)
        {
            // Cancel Treatment
            if (factionTreatWoundsCommand != null)
            {
                factionTreatWoundsCommand.Cancel();
            }
            if (playerTreatWoundsCommand != null)
            {
                playerTreatWoundsCommand.Cancel();
            }
        }
    }
    public int TreatableInjuryCount()
    {
		int count = 0;
	    foreach (CharacterInjury injury in injuries)
	    {
	        if (injury.type.treatable) count++;
	    }
	    return count;
    }
    public CharacterInjury GetTreatableInjury()
    {
	    foreach (CharacterInjury injury in injuries)
	    {
		    if (injury.type.treatable) return injury;
	    }
	    return null;
    }
    #endregion

    #region Target Point
    /// <summary>
    /// Aim point: 0.25 above a downed or resting body, or 0.5 * type.scale above a standing one.
    /// </summary>
    public override Vector3 GetTargetPos()
    {
        Vector3 result = pos;
        if (downed || resting)
        {
            result += Vector3.up * EatingBudget;
        }
        else
        {
            result += Vector3.up * LodgingBudget * type.scale;
        }
        return result;
    }
    #endregion

    #region Melee State
    /// <summary>
    /// The type's ranged fire offset, rotated by the override when one is given and by the current
    /// rotation otherwise.
    /// </summary>
    public Vector3 GetRangedFirePos(Quaternion? rotOverride = null)
    {
        return pos + (rotOverride.HasValue ? rotOverride.Value : (Quaternion)rot) * type.rangedFirePos;
    }
    /// <summary>
    /// Predicted displacement after time. It is forward at the goto speed while walking, along the
    /// positioning direction at MoveSpeed while combat positioning, and zero otherwise.
    /// </summary>
    public Vector3 LeadBy(float time)
    {
        Vector3 deltaV = Vector3.zero;
        if (bodyVerbs != null)
        {
            Verb verb = bodyVerbs.verb;
            if (verb != null)
            {
                if (verb is GotoVerb gotov)
                {
                    deltaV = (Quaternion)rot * Vector3.forward * time * gotov.GetMoveSpeed();
                }
                else if (verb is CombatPositioningVerb cpv)
                {
                    deltaV = cpv.dir * stats.GetStatValue("MoveSpeed") * time;
                }
            }
        }
        return deltaV;
    }
    #endregion

    #region Rain
    /// <summary>
    /// Passes the rain hit to every inventory item, last item first.
    /// </summary>
    public override void RainHit()
    {
        if (inventory != null)
        {
            for (int i = inventory.items.Count - 1; i >= 0; i--)
            {
                inventory.items[i].RainHit();
            }
        }
    }
    #endregion

    #region Information
    /// <summary>
    /// Prefers what was said when it is more recent than what was heard and less than 30 old.
    /// Otherwise it returns what was heard within the last 30, and null if neither applies.
    /// </summary>
    public Information GetTopOfMindInformation()
    {
        if (!lastSpoke.IsZero() && (lastHeard.IsZero() || lastSpoke > lastHeard))
        {
            if (Manager<TimeManager>.Instance.seconds < lastSpoke + 30f)
            {
                return spokenInformation;
            }
        }
        if (!lastHeard.IsZero() && Manager<TimeManager>.Instance.seconds < lastHeard + 30f)
        {
            return heardInformation;
        }
        return null;
    }
    #endregion

    #region Damage
    /// <summary>
    /// A parry needs a character not being executed, a body verb of combat positioning, idle or
    /// controlled (or no verb facet at all), an inventory, and a drawn Primary weapon whose Damage
    /// stat is above 0.
    /// </summary>
    public bool CanParry()
    {
        if (beingExecuted)
        {
            return false;
        }
        if (bodyVerbs != null)
        {
            Verb verb = bodyVerbs.verb;
            if (verb == null || !(verb is CombatPositioningVerb) && !(verb is IdleVerb) && !(verb is ControlledVerb))
            {
                return false;
            }
        }
        if (inventory == null)
        {
            return false;
        }
        if (!inventory.IsDrawn("Primary"))
        {
            return false;
        }
        InstancedItem weapon = inventory.GetEquipped("Primary") as InstancedItem;
        if (weapon != null)
        {
            return weapon.GetStat("Damage") > 0;
        }
        return false;
    }
    /// <summary>
    /// Applies a hit. Armor and the downed state adjust the amount, and a character causer then
    /// gets a parry chance, experience and a history entry. Afterwards health falls, injuries may
    /// be added, death or a stagger follows, and every character facet is told. A projectile causer
    /// is replaced by its owner for all of this. Dead characters stop after the base call.
    /// </summary>
    public override void Damage(Actor causer, float damage)
    {
        base.Damage(causer, damage);
        if (dead)
        {
            return;
        }
        ProjectileActor projectile = causer as ProjectileActor;
        if (causer != null)
        {
            // A character being executed takes 10000 extra, so any hit with a causer kills it.
            if (beingExecuted)
            {
                damage += 10000;
            }
            if (projectile != null)
            {
                causer = projectile.owner;
                // A wild animal shot by a controlled character gets a hunt command, which
                // SpawnCorpseItemActor turns into a butcher command once the corpse appears.
                if (type.genus == CharacterType.Genus.Animal && faction == null)
                {
                    Character causerc = causer as Character;
                    if (causerc != null && causerc.controlled && huntCommand == null)
                    {
                        GetOrIssueHuntCommand();
                    }
                }
            }
            float xHealth = 0;
            float xArmor = 0;
            float armor = stats.GetStatValue("Armor");
            // Once armor's magnitude exceeds 0.25 it changes damage by -(armor * 0.053 / (0.9 +
            // armor * 0.048)) times damage. With armor 10 and damage 10 the factor is about 0.384,
            // so 3.84 is absorbed into xHealth and 6.16 remains. Negative armor makes the delta
            // positive, adding damage recorded as xArmor.
            if (Mathf.Abs(armor) > EatingBudget)
            {
                float delta = -(armor * 0.053f / (0.9f + armor * 0.048f)) * damage;
                if (delta > 0)
                {
                    xArmor = delta;
                    damage += xArmor;
                }
                else
                {
                    xHealth = -delta;
                    damage -= xHealth;
                }
            }
            // A downed character takes double damage, and the added share is recorded in xArmor.
            if (downed && damage > 0)
            {
                xArmor += damage;
                damage *= 2;
            }
            Character characterCauser = causer as Character;
            if (characterCauser != null)
            {
                lastAttacked = Manager<TimeManager>.Instance.seconds;
                foreach (Moment moment in moments)
                {
                    moment.TookDamage(this, characterCauser);
                }
                if (type.genus == CharacterType.Genus.Animal && characterCauser.type.genus == CharacterType.Genus.Animal && characterCauser.rabid && UnityEngine.Random.value < EatingBudget)
                {
                    BecomeRabid();
                }
                if (damage > 0)
                {
                    // A parry is ruled out off the map, while downed, when CanParry fails, or when
                    // the attacker has no inventory, has no drawn Primary weapon or is Ignored.
                    // The body verb must then also accept the ParryVerb.
                    bool parryAllowed = true;
                    if (offMap)
                    {
                        parryAllowed = false;
                    }
                    else if (downed)
                    {
                        parryAllowed = false;
                    }
                    else if (!CanParry())
                    {
                        parryAllowed = false;
                    }
                    else if (characterCauser.inventory == null)
                    {
                        parryAllowed = false;
                    }
                    else if (!characterCauser.inventory.IsDrawn("Primary"))
                    {
                        parryAllowed = false;
                    }
                    else if (characterCauser.statusEffects.GetEffect("Ignored") != null)
                    {
                        parryAllowed = false;
                    }
                    ParryVerb pv = null;
                    if (parryAllowed)
                    {
                        pv = new ParryVerb(causer);
                        parryAllowed = bodyVerbs.CanTransitionTo(pv);
                    }
                    if (parryAllowed)
                    {
                        // A controlled character parries only while defending with stamina left,
                        // and a parry costs stamina equal to the blocked damage. Without stamina
                        // an audio cue plays and the hit lands.
                        if (controlled)
                        {
                            bool parryActivated = false;
                            ControlledInstinct instinct = instincts.GetInstinctOfType<ControlledInstinct>();
                            if (instinct != null && instinct.defending)
                            {
                                if (stats.GetStatValue("Stamina") > 0)
                                {
                                    parryActivated = true;
                                }
                                else
                                {
                                    Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.@global.GetHandle("InsufficientStamina"));
                                }
                            }
                            if (parryActivated)
                            {
                                stats.DeltaStat("Stamina", -damage);
                                characterCauser.AwardExperience("Melee", AttributeFailureXP * 5f, true);
                                AwardExperience("Melee", AttributeSuccessXP * 5f, true);
                                bodyVerbs.AttemptTransition(pv);
                                damage = 0;
                                new DamageHistoryEntry(characterCauser, this, 0, true, true, xHealth, 0);
                            }
                            else
                            {
                                characterCauser.AwardExperience("Melee", AttributeSuccessXP * 5f, true);
                                AwardExperience("Melee", AttributeFailureXP * 5f, true);
                                new DamageHistoryEntry(characterCauser, this, damage, true, false, xHealth, xArmor);
                            }
                        }
                        else
                        {
                            // An uncontrolled defender parries when a second roll of its own Melee
                            // beats the first, both on the 0 to 20 scale that DistributedIntRoll
                            // gives.
                            int niceRoll = DistributedIntRoll("Melee");
                            if (DistributedIntRoll("Melee") > niceRoll)
                            {
                                characterCauser.AwardExperience("Melee", AttributeFailureXP * 5f, true);
                                AwardExperience("Melee", AttributeSuccessXP * 5f, true);
                                bodyVerbs.AttemptTransition(pv);
                                damage = 0;
                                if (observed && !offMap)
                                {
                                    new DamageHistoryEntry(characterCauser, this, 0, true, true, xHealth, 0);
                                }
                            }
                            else
                            {
                                characterCauser.AwardExperience("Melee", AttributeSuccessXP * 5f, true);
                                AwardExperience("Melee", AttributeFailureXP * 5f, true);
                                if (observed && !offMap)
                                {
                                    new DamageHistoryEntry(characterCauser, this, damage, true, false, xHealth, xArmor);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Hits that can't be parried, ranged ones included, still teach the
                        // attacker Melee or Ranged.
                        characterCauser.AwardExperience(projectile == null ? "Melee" : "Ranged", AttributeSuccessXP * 5f, true);
                        if (observed && !offMap && !beingExecuted)
                        {
                            new DamageHistoryEntry(characterCauser, this, damage, false, false, xHealth, xArmor);
                        }
                    }
                }
                else
                {
                    characterCauser.AwardExperience(projectile == null ? "Melee" : "Ranged", AttributeSuccessXP * 5f, true);
                    if (observed && !offMap && !beingExecuted)
                    {
                        new DamageHistoryEntry(characterCauser, this, 0, false, false, xHealth, xArmor);
                    }
                }
            }
            else
            {
                if (observed && !offMap && !beingExecuted)
                {
                    new DamageHistoryEntry(null, this, damage, false, false, xHealth, xArmor);
                }
            }
        }
        else
        {
            if (observed && !offMap && !beingExecuted)
            {
                new DamageHistoryEntry(null, this, damage, false, false, 0, 0);
            }
        }
        // Only positive damage touches health. A parried or fully absorbed hit skips to the facet
        // notification.
        if (damage > 0)
        {
            PingHealthBar();
            if (type.genus == CharacterType.Genus.Monster)
            {
                Character causerc = causer as Character;
                if (causerc != null && causerc.type.genus != CharacterType.Genus.Monster)
                {
                    EndlessMonsterMoment moment = Manager<MomentManager>.Instance.GetMoment("EndlessMonsterMoment") as EndlessMonsterMoment;
                    if (moment != null)
                    {
                        moment.stats.LogDamage(causerc, damage);
                    }
                }
            }
            if (audio != null && causer is Character)
            {
                Manager<AudioManager>.Instance.PlayOneShot(pos, GetAudioHandle("MeleeHit"));
            }
            float health = stats.GetStatValue("Health");
            // Raises the high-water mark to the health before the hit, so loss is measured from
            // the highest health reached since the last roll.
            if (lastInjuryHealth < health)
            {
                lastInjuryHealth = health;
            }
            stats.DeltaStat("Health", -damage);
            if (charBeh != null)
            {
                charBeh.HealthChanged();
            }
            bool dropLoot = true;
            // A projectile type with an injury attaches that injury to the projectile instead of
            // rolling random injuries.
            if (projectile != null && projectile.type.injury != null)
            {
                CharacterInjury injury = AddInjury(projectile.type.injury);
                if (injury != null)
                {
                    projectile.SetInjury(injury);
                    dropLoot = false;
                }
            }
            if (dropLoot)
            {
                health = stats.GetStatValue("Health");
                // One roll per 10 health below the mark: a fall from 35 to 12 gives two rolls and
                // leaves the mark at 15. For a character causer each roll has a half chance to add
                // an injury picked from type.injuries, weighted by weight.
                while (lastInjuryHealth >= health + 10)
                {
                    if (causer is Character && UnityEngine.Random.value <= 0.5f)
                    {
                        // choose injury
                        CharacterInjuryType iType = null;
                        float totalWeight = 0;
                        foreach (string injuryName in type.injuries)
                        {
                            CharacterInjuryType ciType = Manager<CharacterManager>.Instance.GetInjuryTypeByName(injuryName);
                            if (ciType != null && ciType.weight > 0)
                            {
                                float weight = ciType.weight;
                                if (ciType.treatable)
                                {
                                    // Change it to the post-healed version if we are not reserved on a place.
                                    if (pawn == null || pawn.place == null || !pawn.place.playing)
                                    {
										ciType = Manager<CharacterManager>.Instance.GetInjuryTypeByName(ciType.injuryWhenHealed);
									}
                                }
                                if (ciType != null)
                                {
                                    totalWeight += weight;
                                    if (UnityEngine.Random.value * totalWeight <= weight)
                                    {
                                        iType = ciType;
                                    }
                                }
                            }
                        }
                        if (iType != null)
                        {
                            AddInjury(iType.name);
                        }
                    }
                    lastInjuryHealth -= 10;
                }
            }
            if (behavior != null)
            {
                // Blood emitter attached to the character, created only when a behavior exists.
                BlobDebrisEmitterActor emitter = Manager<DebrisManager>.Instance.MaybeSpawnEmitter(type.blood, pos + Vector3.up * 0.75f, 1);
                if (emitter != null)
                {
                    Attach(emitter, null, true, false);
                }
            }
            if (health <= 0)
            {
                TryToDie(causer as Character, true);
            }
            else
            {
                // A survivor of a character's hit may stagger: always when the attacker is chasing
                // it as it flees, and otherwise, if not staggered within the last 10, with
                // probability 1 - 10 * damage / max health. At a tenth of max health or more that
                // chance is 0. Types that don't react to damage only play a Hurt sound.
                Character cCauser = causer as Character;
                if (cCauser != null)
                {
                    if (type.reactToDamage)
                    {
                        if (bodyVerbs != null)
                        {
                            bool doSmallReact = false;
                            if (cCauser.TargetIsFleeing(this))
                            {
                                doSmallReact = true;
                            }
                            else if (Manager<TimeManager>.Instance.seconds > lastStunned + 10f && UnityEngine.Random.value <= 1 - damage / stats.GetStatMax("Health") * 10)
                            {
                                doSmallReact = true;
                            }
                            if (doSmallReact)
                            {
                                if (bodyVerbs.AttemptTransition(new ReactVerb(causer)))
                                {
                                    lastStunned = Manager<TimeManager>.Instance.seconds;
                                }
                            }
                        }
                    }
                    else if (audio != null && !audio.IsVoiceActive("React"))
                    {
                        audio.PlayAudio(type.audio.GetHandle("Hurt"), "React", false, 1f);
                    }
                }
            }
        }
        // Every character facet receives the final damage value, which is 0 after a parry.
        foreach (Facet iFacet in facets)
        {
            CharacterFacet cFacet = iFacet as CharacterFacet;
            if (cFacet != null){
                cFacet.TookDamage(causer, damage, projectile);
            }
        }
    }
    /// <summary>
    /// Adds amount to Health after the base heal and refreshes the health display.
    /// </summary>
    public override void Heal(float amount)
    {
        base.Heal(amount);
        stats.DeltaStat("Health", amount);
        if (charBeh != null)
        {
            charBeh.HealthChanged();
        }
    }
    #endregion

    #region Generate
    private TimeStamp produceMilkAfter;
    /// <summary>
    /// Milk stops accruing for 60 after each milking; Tick adds milk only once produceMilkAfter has
    /// passed.
    /// </summary>
    public void Milked()
    {
        produceMilkAfter = Manager<TimeManager>.Instance.seconds + 60f;
    }
	public static string AttributePotentialToString(CharacterAttributePotential potential){
		switch (potential) {
			case CharacterAttributePotential.High: return "High (++)";
			case CharacterAttributePotential.AboveAverage: return "Above Average (+)";
			case CharacterAttributePotential.BelowAverage: return "Below Average (-)";
			case CharacterAttributePotential.Low: return "Low (--)";
			case CharacterAttributePotential.VeryLow: return "Very Low (---)";
			default: return "Average";
		}
	}
    /// <summary>
    /// Humanoids are given an Old Crown in the Cap slot, owned by their own belongings, and the
    /// portrait is redrawn.
    /// </summary>
    public void Crown()
    {
        if (type.genus == CharacterType.Genus.Humanoid)
        {
            InstancedItemType sit = Manager<ItemManager>.Instance.GetItemType("Old Crown") as InstancedItemType;
            InstancedItem si = sit.NewItem(sit, new InstancedItemInitializer(EatingBudget, 1f));
            si.belonging.SetOwner(belongings, BelongingFacet.OwnerChangeReason.General, false);
            si.SetInInventory(inventory);
            inventory.Equip("Cap", si);
            portrait.MarkDirty();
        }
    }
    #endregion

    #region Behavior
    #region Process
    /// <summary>
    /// Static scratch space shared by every character: a valuation cache cleared at the start of
    /// each GenerateLoot, physics result buffers that hold at most 32 hits, and the blocker list
    /// that MoveBlocked rebuilds on every call.
    /// </summary>
    private static System.Collections.Generic.Dictionary<IItemType, float> cachedValuation = new System.Collections.Generic.Dictionary<IItemType, float>();
    private static Collider[] blockedOverlapBuffer = new Collider[32];
    private static RaycastHit[] blockedHitBuffer = new RaycastHit[32];
    private static List<Actor> blockers = new List<Actor>();
    /// <summary>
    /// Per-frame update. On the map it ramps move speed, captures the icon, keeps wound treatment
    /// queued, prints footsteps, plays the intro, turns toward interpToRot, runs the health-bar
    /// timer and moves stuck characters. The dead stop after that. Living ones then handle combat
    /// state, mana, perception, herding, scat, falling and milk, heal injuries over time, and on
    /// the map apply health, food, inebriation and sleep rates; off the map they slowly heal
    /// instead.
    /// </summary>
    public override void Tick(float dt)
    {
        base.Tick(dt);
        if (!offMap)
        {
			if (dt > 0) {
				if (rot != interpToRot) {
					lastMove = Manager<TimeManager>.Instance.seconds;
				}
				if (Manager<TimeManager>.Instance.seconds < lastMove + EatingBudget) {
					// moveSpeedLerp climbs by 2 per unit of dt while the character moved within
					// the last 0.25, so it reaches 1 after 0.5. Any pause resets it to 0, and
					// EaseOutCubic shapes the ramp.
					moveSpeedLerp = Mathf.Clamp(moveSpeedLerp + dt * 2, 0, 1);
				} else {
					moveSpeedLerp = 0;
				}
				moveSpeedRamp = EasingFunction.EaseOutCubic(0, 1, moveSpeedLerp);
			}
            if (icon != null && !iconCaptured && behavior != null && behavior.layerVisible && IconsBehavior.Instance.target == null)
            {
                IconsBehavior.Instance.SetTarget(behavior.gameObject, icon, () => {
                    iconCaptured = true;
                });
            }
            if (faction != null && !dead && TreatableInjuryCount() > 0 && factionTreatWoundsCommand == null)
            {
                IssueFactionTreatWoundsCommand();
            }
            if (feet.Length > 0)
            {
                // A footstep needs recent movement and 0.1 since the last one. The next foot in
                // turn prints only if its world position moved at least 0.125 * scale since its
                // last print, and monsters larger than scale 2 also shake the camera.
                if (Manager<TimeManager>.Instance.seconds < lastMove + EatingBudget && Manager<TimeManager>.Instance.seconds > lastFootstep + 0.1f)
                {
                    int index = lastFoot + 1;
                    if (index >= feet.Length)
                    {
                        index = 0;
                    }
                    Vector3 worldPos = pos + (Quaternion)rot * feet[index].foot.offset;
                    if ((worldPos - feet[index].pos).magnitude >= 0.125f * type.scale)
                    {
                        feet[index].pos = worldPos;
                        if (type.genus == CharacterType.Genus.Monster && type.scale > 2)
                        {
                            Manager<CameraManager>.Instance.TriggerCameraShake(worldPos, 0.125f, 1);
                        }
                        // A foot that steps in debris takes half its volume and removes a quarter
                        // of that from the source. A dirty foot then leaves a decal of
                        // Min(Max(volume / 4, 2), volume): a foot holding 10 leaves 2.5, one
                        // holding 1 leaves 1 and is clean. A clean foot leaves a plain footprint
                        // decal.
                        DebrisActor debris = Manager<DebrisManager>.Instance.StepIn(worldPos, feet[index].debris);
                        if (debris != null)
                        {
                            feet[index].debris = debris.type;
                            float localVolume = debris.volume * 0.5f;
                            feet[index].volume += localVolume;
                            debris.SetVolume(debris.volume - localVolume * 0.25f);
                        }
                        DebrisType dType = feet[index].debris;
                        if (dType != null)
                        {
                            float sub = Mathf.Min(Mathf.Max(feet[index].volume * 0.25f, 2), feet[index].volume);
                            DecalDebrisActor decal = Manager<DebrisManager>.Instance.GetMergeableDecalDebris(dType, worldPos);
                            if (decal != null)
                            {
                                decal.SetVolume(decal.volume + sub);
                            }
                            else
                            {
                                new DecalDebrisActor(dType, feet[index].foot.decal, worldPos, rot, feet[index].foot.scale, sub);
                            }
                            feet[index].volume -= sub;
                            if (feet[index].volume <= 0)
                            {
                                feet[index].debris = null;
                                feet[index].volume = 0;
                            }
                        }
                        else
                        {
                            Manager<DecalManager>.Instance.AllocActor(worldPos, rot, feet[index].foot.scale, feet[index].foot.decal, new Color(0.16f, 0.075f, 0.03f), 3);
                        }
                    }
                    lastFoot = index;
                    lastFootstep = Manager<TimeManager>.Instance.seconds;
                }
            }
            // The intro emote is attempted each Tick until the body accepts it, and never again
            // after that.
            if (!dead && type.introAnim != null && !playedIntro && Manager<BreachManager>.Instance.BreachAt(tilePos) == null && bodyVerbs.AttemptTransition(new EmoteVerb(type.introAnim, 0f)))
            {
                playedIntro = true;
            }
            if (rot != interpToRot)
            {
                // Turns at (180 + 180 * moveSpeedRamp) * rotSpeed degrees per unit of dt: 180
                // standing still and 360 at full ramp for rotSpeed 1. A seat turns with its
                // sitter.
                Rotator next = (Rotator)Quaternion.RotateTowards((Quaternion)rot, (Quaternion)interpToRot, ((180 + 180 * moveSpeedRamp) * type.rotSpeed) * dt);
                base.SetRot(next);
                if (relaxSpot.seat != null)
                {
                    relaxSpot.seat.SetRot(next);
                }
            }
            if (healthBarCooldown > 0)
            {
                healthBarCooldown -= dt;
                if (healthBarCooldown <= 0f)
                {
                    healthBarCooldown = 0;
                    if (behavior != null)
                    {
        				charBeh.HideHealthBar();
                    }
                }
            }
			if (!dead) {
				if (!controlled) {
					// An uncontrolled living character standing on a tile it can't walk is moved
					// to the nearest pathing spot and then to a valid point within 10 of it. A
					// controlled one is moved the same way when the point 0.75 above its feet is
					// in water.
					if (!falling && !interping && !Manager<PathingManager>.Instance.IsWalkable(this, (TilePos)pos, BlockingQuery.Movement)) {
						TilePos target = (TilePos)pos;
						if (Manager<PathingManager>.Instance.ClosestNavSpot(null, target, ref target, BlockingQuery.Pathing, true, false, null, 1000)) {
                            Vector3 pickPos;
							if(PickValidSpawn((Vector3)target, 10, out pickPos, 10)){
								SetPos(pickPos);
							}
						}
					}
				} else {
					if (Manager<WaterManager>.Instance.WaterAt((TileIndex)((TilePos)(pos + Vector3.up * 0.75f)))) {
						TilePos target = (TilePos)pos;
						if (Manager<PathingManager>.Instance.ClosestNavSpot(null, target, ref target, BlockingQuery.Pathing, true, false, null, 1000)) {
                            Vector3 pickPos;
							if(PickValidSpawn((Vector3)target, 10, out pickPos, 10)){
								SetPos(pickPos);
							}
						}
					}
				}
			}
        }
        if (dead)
        {
            // A day after death the portrait checks WantsPortrait again, which then returns false.
            if (portrait != null && portrait.live && Manager<TimeManager>.Instance.seconds > timeOfDeath + TimeManager.SecondsPerDay)
            {
                portrait.SetLive(WantsPortrait());
            }
            return;
        }
        if (!offMap)
        {
            if (enlisted)
            {
                ManagerBehavior.Instance.InCombat();
            }
            if (!dead && pawn != null && pawn.mage)
            {
                Stat manaStat = stats.GetStat("Mana");
                // Mages regain 100 Mana per 60 units of dt once 5 have passed since their last
                // Mana loss.
                if (manaStat != null && Manager<TimeManager>.Instance.seconds > manaStat.lastLoss + 5)
                {
                    stats.DeltaStat("Mana", dt * 100 / 60f);
                }
            }
            // Rabid characters and monsters perceive every on-map, living character that has a
            // faction.
            bool percieveAll = false;
            if (rabid)
            {
                percieveAll = true;
            }
            else if (type.genus == CharacterType.Genus.Monster)
            {
                percieveAll = true;
            }
            if (percieveAll)
            {
                Manager<CharacterManager>.Instance.VisitCharacters((potTarget) =>
                {
                    if (potTarget.offMap)
                    {
                        return;
                    }
                    if (potTarget.dead)
                    {
                        return;
                    }
                    if (potTarget.faction == null)
                    {
                        return;
                    }
                    perception.PerceiveCharacter(potTarget);
                }, false, false);
            }
            if (type.genus == CharacterType.Genus.Animal && Manager<FactionManager>.Instance.IsPlayerFaction(faction))
            {
                // A player-owned animal checks every 30 to 90 whether it stands outside the home
                // zone, and gets a herd command if so.
                if (belonging.owner == faction.belongings)
                {
                    if (Manager<TimeManager>.Instance.seconds > nextHerdCheck)
                    {
                        nextHerdCheck = Manager<TimeManager>.Instance.seconds + 60f * (0.5f + UnityEngine.Random.value);
                        if (!Manager<ZoneManager>.Instance.home.tiles.Contains(tilePos))
                        {
                            GetOrIssueHerdCommand();
                        }
                    }
                }
            }
            if (Manager<TimeManager>.Instance.seconds > nextScatTime)
            {
                // The next scat is due in 360 to 1080.
                nextScatTime = Manager<TimeManager>.Instance.seconds + 720f * (0.5f + UnityEngine.Random.value);
                BlobDebrisEmitterActor emitter = Manager<DebrisManager>.Instance.MaybeSpawnEmitter("Scat", pos + Vector3.up * EatingBudget);
                if (emitter != null)
                {
                    emitter.SetRot(rot);
                }
            }
            if (falling)
            {
                // Falling: horizontal velocity eases toward the control input at rate 4 per dt
                // while vertical speed drops by 10 per dt, then the move runs and SetPos ends the
                // fall on landing. A FallVerb faces the input, or the fall direction without
                // input, and completes on landing. If the body verb is not a FallVerb it is asked
                // to become one.
                float oldY = fallVelocity.y;
                Vector3 wantsToGo = GetControlInput();
                fallVelocity = Vector3.Lerp(fallVelocity, GetControlInput() * moveSpeedRamp, dt * 4);
                fallVelocity = new Vector3(fallVelocity.x, oldY - 10 * dt, fallVelocity.z);
                Moving();
                Actor trash;
                Move(fallVelocity * dt, dt, out trash);
                if (bodyVerbs.verb is FallVerb)
                {
                    if (wantsToGo.magnitude > 0)
                    {
                        SetForward(wantsToGo);
                    }
                    else
                    {
                        SetForward(fallVelocity);
                    }
                    if (!falling)
                    {
                        bodyVerbs.verb.Complete();
                    }
                }
                else
                {
                    bodyVerbs.AttemptTransition(new FallVerb());
                }
            }
            else if (bodyVerbs.verb is FallVerb)
            {
                bodyVerbs.verb.Complete();
            }
            if (type.canBeMilked && Manager<TimeManager>.Instance.seconds > produceMilkAfter)
            {
                stats.DeltaStat("Milk", dt * (10f / (24f * 60f)));
            }
        }
		// Injuries heal over dt unless a projectile is still lodged. Reverse iteration lets
		// RemoveInjury take entries out, even when it appends a follow-up injury at the end.
		for (int i = injuries.Count - 1; i >= 0; i--) {
			CharacterInjury injury = injuries[i];
		    if (injury.healTimeRemaining > 0 && injury.projectile == null) {
			    injury.healTimeRemaining -= dt * 1f;
				if (injury.healTimeRemaining <= 0) {
				    RemoveInjury(injury);
				}
			}
		}

        if (!offMap)
        {
            // HealthPerMinute accumulates per unit of dt and is applied only when it would change
            // the rounded-up health. Health 7.2 with -0.1 pending keeps the ceiling at 8 and
            // waits; at -0.3 the ceiling would drop to 7, so 0.3 damage is dealt and the
            // accumulator resets.
            float healthModifier = stats.GetStatValue("HealthPerMinute") * 1 * dt;
            deltaHealthAccum += healthModifier;
            if (Mathf.CeilToInt(stats.GetStatValue("Health") + deltaHealthAccum) != Mathf.CeilToInt(stats.GetStatValue("Health")))
            {
                if (deltaHealthAccum < 0)
                {
                    Damage(null, -deltaHealthAccum);
                }
                else
                {
                    Heal(deltaHealthAccum);
                }
                deltaHealthAccum = 0;
            }
            // Rates count a day as 24 * 60 units of dt. Food changes by FoodPerDay over that span,
            // Inebriation falls by 100 per 240, and Sleep falls by 100 per 1080 except while
            // resting.
            stats.DeltaStat("Food", stats.GetStatValue("FoodPerDay") * dt / (24f * 60));
            stats.DeltaStat("Inebriation", -100f * (dt / (60f * 4f)));
			if (!(bodyVerbs.verb is RestVerb)) stats.DeltaStat("Sleep", -100f * (dt / (60f * 18f)));
            // When Move has not already called MoveBlocked this frame, a stationary check still
            // damages anything the body overlaps.
            if (moveBlockedFrame != Time.frameCount)
            {
                MoveBlocked(pos, Vector3.zero, 0, null, dt);
            }
        }
        else if (stats.GetStatValue("Health") < stats.GetStatValue("MaxHealth"))
        {
            // Off the map a wounded character heals MaxHealth per 1440 units of dt, applied in
            // whole points while the fraction carries over.
            deltaHealthAccum += dt * (stats.GetStatValue("MaxHealth") / (60f * 24f));
            if (deltaHealthAccum > 1)
            {
                float heal = Mathf.Floor(deltaHealthAccum);
                Heal(heal);
                deltaHealthAccum -= heal;
            }
        }
    }
    #endregion

    #region Move State
    [OctSaveIgnoreField]
    private int moveBlockedFrame;
    /// <summary>
    /// Only types of scale 2 or more, or any type while walkthrough testing is on, damage what
    /// blocks them. Blockers come from the reported blocker, from actors overlapping the body
    /// capsule when there is no direction, or from a capsule sweep along the attempted move. Only
    /// props whose build has started, foliage and terrain gatherables count, each once.
    /// </summary>
    private void MoveBlocked(Vector3 from, Vector3 dir, float dist, Actor moveBlocker, float dt)
    {
        moveBlockedFrame = Time.frameCount;
        if (CharacterManager.TestWalkthrough || type.scale >= 2)
        {
            blockers.Clear();
            if (moveBlocker != null)
            {
                blockers.Add(moveBlocker);
            }
            Vector3 p0 = from + Vector3.up * 0.2f * type.scale;
            Vector3 p1 = from + Vector3.up * 0.8f * type.scale;
            if (dir == Vector3.zero)
            {
                int overlapCount = Physics.OverlapCapsuleNonAlloc(p0, p1, 0.2f * type.scale + 0.1f, blockedOverlapBuffer);
                for (int i = 0; i < overlapCount; i++)
                {
                    if (blockedOverlapBuffer[i] != null)
                    {
                        ActorBehavior b = blockedOverlapBuffer[i].GetComponentInParent<ActorBehavior>();
                        if (b != null)
                        {
                            Actor blocker = b.actor;
							if (blocker is PropActor prop) {
								if (prop.buildStarted && !blockers.Contains(b.actor)) {
									blockers.Add(b.actor);
								}
							} else {
		                        if (blocker is Foliage || blocker is TerrainGatherableActor)
		                        {
		                            if (!blockers.Contains(b.actor))
		                            {
		                                blockers.Add(b.actor);
		                            }
		                        }
							}
                        }
                    }
                }
            }
            else
            {
                int hitCount = Physics.CapsuleCastNonAlloc(p0, p1, 0.2f * type.scale + 0.1f, dir, blockedHitBuffer, dist + 0.1f);
                for (int i = 0; i < hitCount; i++)
                {
                    if (blockedHitBuffer[i].collider != null)
                    {
                        ActorBehavior b = blockedHitBuffer[i].collider.GetComponentInParent<ActorBehavior>();
                        if (b != null)
                        {
                            Actor blocker = b.actor;
							if (blocker is PropActor prop) {
								if (prop.buildStarted && !blockers.Contains(b.actor)) {
									blockers.Add(b.actor);
								}
							} else {
		                        if (blocker is Foliage || blocker is TerrainGatherableActor)
		                        {
		                            if (!blockers.Contains(b.actor))
		                            {
		                                blockers.Add(b.actor);
		                            }
		                        }
							}
                        }
                    }
                }
            }
            if (blockers.Count > 0)
            {
                // 150 damage per unit of dt is split randomly. Starting at a random blocker, each
                // takes a squared random share of what is left, and the last takes the rest. At dt
                // 0.02 that is 3, so with two blockers the first might take 0.75 and the second
                // 2.25.
                float damage = 150f * dt;
                int first = UnityEngine.Random.Range(0, blockers.Count);
                for (int i = 0; i < blockers.Count && damage > 0; i++)
                {
                    int index = (i + first) % blockers.Count;
                    float currentDamage = Mathf.Pow(UnityEngine.Random.value, 2) * damage;
                    if (i == blockers.Count - 1)
                    {
                        currentDamage = damage;
                    }
                    damage -= currentDamage;
                    blockers[index].Damage(this, currentDamage);
                }
            }
        }
    }
    #endregion

    #region Move
    /// <summary>
    /// Moves by delta in up to three steps of the current movement mode, each of which may turn and
    /// shorten the remaining direction and distance. The first blocker met is reported. Returns
    /// false while seated, or when the horizontal result differs from delta by 0.01 or more; a zero
    /// delta counts as success. A shortfall or blocker is passed to MoveBlocked along the path
    /// actually taken.
    /// </summary>
    public bool Move(Vector3 delta, float dt, out Actor blocker)
    {
        blocker = null;
        if (relaxSpot.sit)
        {
            return false;
        }
		float dist = delta.magnitude;
        Vector3 og = pos;
        if (dist <= 0) {
            return true;
        }
        Vector3 dir = delta / dist;
        for (int i = 0; i < 3 && dist >= 0.001f; i++) {
            Vector3 newPos;
            Actor moveBlocker;
            GetMovement().Move(this, pos, ref dir, ref dist, out newPos, out moveBlocker);
            if (blocker == null) {
                blocker = moveBlocker;
            }
            SetPos(newPos);
        }
        Vector3 moved = pos - og;
        Vector3 deltaDif = moved - delta;
        deltaDif.y = 0;
        bool movedButDidNotMove = deltaDif.magnitude >= 0.01f;
        if (movedButDidNotMove || blocker != null)
        {
            if (moved.magnitude > 0)
            {
                dir = moved.normalized;
            }
            MoveBlocked(og, dir, moved.magnitude, blocker, dt);
        }
        return !movedButDidNotMove;
    }
    #endregion

    #region Move Space
    #region LocalOffMap
    /// <summary>
    /// Takes the character off the map. It frees its tile, ends rentals and abandons props (started
    /// ones are unowned first and queued for dismantling, others destroyed). Then it clears feet
    /// and treatable injuries, leaves moments, removes the corpse actor, takes carried characters
    /// off the map while dropping other carried actors, and destroys the map-only facets.
    /// </summary>
    public override void SetOffMap()
    {
        Manager<CharacterManager>.Instance.CharacterMovedTile(this, tilePos, TilePos.Invalid);
        base.SetOffMap();
        if (belongings != null)
        {
            belongings.FinishRentals(true);
            for (int i = belongings.belongings.Count - 1; i >= 0; i = Mathf.Min(i, belongings.belongings.Count) - 1)
            {
                BelongingFacet bf = belongings.belongings[i];
                if (bf.actor is PropActor prop)
                {
                    if (prop.buildStarted)
                    {
                        bf.SetOwner(null, BelongingFacet.OwnerChangeReason.General, false); // Set before UnsetFaction to prevent an additional loss of morale or subsequent TransferTo
                        prop.SetFaction(null);
                        prop.SetParty(null);
                        prop.IssuePlayerDismantleCommand();
                    }
                    else
                    {
                        // Flush partial items.
                        prop.Destroy();
                    }
                }
            }
        }
        feet = null;
		for (int i = injuries.Count - 1; i >= 0; i--) {
			if (injuries[i].type.treatable) {
			    if (injuries[i].projectile != null) injuries[i].projectile.Decay();
			    injuries[i].Destroy();
			}
		}
        for (int i = moments.Count - 1; i >= 0; i--)
        {
            moments[i].ParticipantLeftMap(this);
        }
        if (corpseItem != null && corpseItem.inActor != null)
        {
            corpseItem.inActor.Destroy();
        }
        for (int i = carrying.Count - 1; i >= 0; i--)
        {
            if (carrying[i] is Character ca)
            {
                ReleaseIfReserved(carrying[i], CancelCarryingReservation);
                carrying.RemoveAt(i);
                ca.SetOffMap();
            }
            else
            {
                Drop(carrying[i]);
            }
        }
        if (portrait != null && portrait.live)
        {
            portrait.SetLive(false);
        }
        if (perception != null)
        {
            perception.Destroy();
            perception = null;
        }
        if (instincts != null)
        {
            instincts.Destroy();
            instincts = null;
        }
        if (needs != null)
        {
            needs.Destroy();
            needs = null;
        }
        if (commands != null)
        {
            commands.Destroy();
            commands = null;
        }
        if (bodyVerbs != null)
        {
            bodyVerbs.Destroy();
            bodyVerbs = null;
        }
        if (upperVerbs != null)
        {
            upperVerbs.Destroy();
            upperVerbs = null;
        }
        if (animations != null)
        {
            animations.Destroy();
            animations = null;
        }
        if (pather != null)
        {
            pather.Destroy();
            pather = null;
        }
        if (audio != null)
        {
            audio.Destroy();
            audio = null;
        }
        arrived = false;
        observed = false;
    }
	#endregion

	#region Place
    /// <summary>
    /// Places the character and builds its map-only facets. Animations come before the verb facets,
    /// and the first body verb is Dead or Idle according to the dead flag. Monsters face the
    /// nearest player member. Living humanoids roll valuations, equipment and loot and re-own
    /// faction items; they then get an escape instinct below Noble in the player faction, or
    /// otherwise a pack, berries and torches. The behavior is refreshed last.
    /// </summary>
    protected override void PlaceOnMap(Vector3 pos)
    {
        base.PlaceOnMap(pos);
        Manager<CharacterManager>.Instance.CharacterMovedTile(this, TilePos.Invalid, tilePos);
        if (type.genus == CharacterType.Genus.Monster && Manager<FactionManager>.Instance.playerFaction != null)
        {
            Vector3 closestDir = Vector3.zero;
            float dist = float.MaxValue;
            Manager<FactionManager>.Instance.playerFaction.VisitFactionMembers((character) =>
            {
                Vector3 v = character.pos - pos;
                v.y = 0;
                float d = v.magnitude;
                if (d > 0)
                {
                    if (d < dist)
                    {
                        closestDir = v.normalized;
                        dist = d;
                    }
                }
            });
            // Turns only when some player member stands at a horizontal distance above 0.
            if (dist < float.MaxValue && dist > 0)
            {
                SetForward(closestDir, true);
            }
        }
        if (TreatableInjuryCount() > 0)
        {
            IssueFactionTreatWoundsCommand();
        }
		audio = new AudioFacet(this);
        pather = new PathingFacet(this);
        animations = new AnimationFacet(this, type.animations);
        commands = new CommandCharacterFacet(this);
        bodyVerbs = new VerbCharacterFacet(this, "body");
		if (type.scale != 1) {
			animations.SetBlendScale(type.scale);
		}
        if (dead)
        {
            bodyVerbs.AttemptTransition(new DeadVerb());
        }
        else
        {
            bodyVerbs.AttemptTransition(new IdleVerb());
        }
        if (type.genus == CharacterType.Genus.Humanoid)
        {
            upperVerbs = new VerbCharacterFacet(this, "upper");
        }
        needs = new NeedsCharacterFacet(this);
        instincts = new InstinctCharacterFacet(this);
        perception = new PerceptionCharacterFacet(this);
        nextScatTime = Manager<TimeManager>.Instance.seconds + 720f * (0.5f + UnityEngine.Random.value);
        if (type.herd || faction != null)
        {
            if (instincts.GetInstinctOfType<HerdInstinct>() == null)
            {
                (new HerdInstinct()).SetInstincts(instincts);
            }
        }
        feet = new CharacterFoot[type.feet.Count];
        for (int i = 0; i < type.feet.Count; i++)
        {
            feet[i].foot = type.feet[i];
        }
        if (!dead)
        {
            UpdateIdleAnimation();
            if (type.genus == CharacterType.Genus.Humanoid)
            {
                pawn.RollValuations();
                if (!ManagerBehavior.Instance.isIntro)
                {
                    inventory.GenerateEquipment();
                    inventory.ResetEquipmentEvaluationCooldown();
                }
                bool raiding = false;
                if (pawn != null && pawn.party != null && pawn.party.quest is RaidQuest)
                {
                    raiding = true;
                }


				// Morale rewards for belongings are suppressed while starting gear and loot are
				// assigned, and re-enabled afterwards.
				belongings.SupressBelongingMoraleRewards(true);
				if (pawn.title.kingdom != null && (pawn.title.kingdom.ruler != pawn && pawn.title.kingdom.ruler.valuations == null))
				{
					pawn.title.kingdom.ruler.RollValuations();
				}


				if (!Manager<CharacterManager>.Instance.noLoot)
                {
                    if (pawn.title.kingdom != null)
                    {
                        // Kingdom pawns get loot worth their clamped ambition times 1 to 3, and
                        // others their prestige times 0.75 to 1.5. Raiders carry an eighth or a
                        // quarter of that.
                        GenerateLoot(pawn.GetClampedAmbition() * OctoberMath.DistributedRandom(1f, 3f, 2) * (raiding ? 0.125f : 1), false);
                    }
                    else
                    {
                        GenerateLoot(pawn.GetPrestige() * OctoberMath.DistributedRandom(0.75f, 1.5f, 2) * (raiding ? 0.25f : 1), false);
                    }
                }
                if (faction != null && inventory != null)
                {
                    for (int i = inventory.items.Count - 1; i >= 0; i--)
                    {
                        Item item = inventory.items[i];
                        if (item.belonging != null)
                        {
                            if (item.belonging.factionOwnership || item.belonging.owner.actor is Faction)
                            {
                                item.belonging.SetOwner(faction.belongings, BelongingFacet.OwnerChangeReason.General, true);
                            }
                        }
                    }
                }
				belongings.SupressBelongingMoraleRewards(false);
                if (Manager<FactionManager>.Instance.IsPlayerFaction(faction))
                {
                    Observed();
                    if (pawn.title.type < PawnTitleType.Noble)
                    {
                        new EscapeInstinct().SetInstincts(instincts);
                    }
                }
                else
                {
                    if (!raiding)
                    {
                        GivePack();
                    }
                    // Raiders and members of the player's party or kingdom carry 0 to 4 berries,
                    // and others 12 to 20. Raiders carry one torch and others 1 to 3, which are
                    // equipped in the Torch slot.
                    bool fewBerries = raiding;
                    if (Manager<KingdomManager>.Instance.IsPlayerParty(pawn.party))
                    {
                        fewBerries = true;
                    }
                    else if (Manager<KingdomManager>.Instance.IsPlayerKingdom(pawn.title.kingdom))
                    {
                        fewBerries = true;
                    }
                    StackedItem items = Manager<ItemManager>.Instance.GetItemType("Octoberberries").NewItem() as StackedItem;
                    items.belonging.SetOwner(faction.belongings, BelongingFacet.OwnerChangeReason.General, false);
                    items.AddInstances(Mathf.RoundToInt(fewBerries ? UnityEngine.Random.Range(0, 5) : UnityEngine.Random.Range(12, 21)), 0.5f);
                    items.SetInInventory(inventory);
                    TorchStackedItem torches = Manager<ItemManager>.Instance.GetItemType("Torches").NewItem() as TorchStackedItem;
                    torches.belonging.SetOwner(faction.belongings, BelongingFacet.OwnerChangeReason.General, false);
                    torches.AddInstances(Mathf.RoundToInt(raiding ? 1 : UnityEngine.Random.Range(1, 4)), 1f);
                    torches.SetInInventory(inventory);
                    inventory.Equip("Torch", torches);
                }
                portrait.SetLive(WantsPortrait());
            }
        }
        Manager<CharacterManager>.Instance.RefreshCharacterBehavior(this);
    }
    /// <summary>
    /// Equips a Traveler Pack in an empty Back slot, with quality Min(ambition / 250, 1) * 0.59.
    /// </summary>
    public void GivePack()
    {
        InstancedItem pack = inventory.GetEquipped("Back") as InstancedItem;
        if (pack == null)
        {
            InstancedItemType packType = Manager<ItemManager>.Instance.GetItemType("Traveler Pack") as InstancedItemType;
            if (packType != null)
            {
                pack = packType.NewItem(packType, new InstancedItemInitializer(Mathf.Min(pawn.GetAmbition() / 250f, 1) * 0.59f, 1)) as InstancedItem;
                pack.SetInInventory(inventory);
                inventory.Equip("Back", pack);
            }
        }
    }
    /// <summary>
    /// Destroys whatever instanced item is equipped in the Back slot.
    /// </summary>
    public void KillPack()
    {
        InstancedItem pack = inventory.GetEquipped("Back") as InstancedItem;
        if (pack != null)
        {
            pack.Destroy();
        }
    }
    /// <summary>
    /// Fills the inventory, or the ground when drop is set, with goods worth about worth.
    /// Unequipped faction-owned items are destroyed first, so repeated calls don't pile up. Unless
    /// dropping or raiding the player, a share of 0.125 to 0.375 becomes coins. The rest is spent
    /// in random portions, each turned into an item type picked by weight from carry chance and
    /// pawn valuation.
    /// </summary>
    public void GenerateLoot(float worth, bool drop)
    {
        if (inventory != null)
        {
            for (int i = inventory.items.Count - 1; i >= 0; i--)
            {
                Item item = inventory.items[i];
                if (item.belonging != null)
                {
                    if (item.belonging.factionOwnership || item.belonging.owner.actor is Faction)
                    {
                        if (item.equippedInSlot == -1)
                        {
                            item.Destroy();
                        }
                    }
                }
            }
        }
        cachedValuation.Clear();
        float remaining = worth;
        bool raidOnPlayer = false;
        if (pawn != null && pawn.party != null)
        {
            RaidQuest rq = pawn.party.quest as RaidQuest;
            if (rq != null)
            {
                if (Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(rq.targetKingdom))
                {
                    raidOnPlayer = true;
                }
            }
        }
        if (!drop && !raidOnPlayer)
        {
            StackedItemType coinsType = Manager<ItemManager>.Instance.GetItemType("Coins") as StackedItemType;
            if (coinsType != null)
            {
                int coins = UnityEngine.Mathf.RoundToInt(OctoberMath.DistributedRandom(0.125f, 0.375f, 2) * worth);
                // Tops coins up to the target: new stacks are added until the inventory counts at
                // least coins.
                while (true)
                {
                    int count = inventory.CountByFilter(coinsType);
                    if (count >= coins)
                    {
                        break;
                    }
                    StackedItem si = coinsType.NewItem() as StackedItem;
                    si.belonging.SetOwner(faction.belongings, BelongingFacet.OwnerChangeReason.General, false);
                    si.AddInstances(coins - count, 1f);
                    si.SetInInventory(inventory);
                }
                remaining -= coins;
            }
        }
        while (remaining >= 1f)
        {
            IItemType closestType = null;
            float closestValue = float.MaxValue;
            float totalWeight = 0;
            // Each portion is 1 plus worth times a skewed random fraction, capped at what remains;
            // the loop ends once less than 1 is left.
            float myWorth = Mathf.Min(remaining, 1 + worth * OctoberMath.DistributedRandom(0, 1, 1.5f) * Mathf.Pow(UnityEngine.Random.value, 2));
            for (int i = Manager<ItemManager>.Instance.types.Count - 1; i >= 0; i--)
            {
                IItemType type = Manager<ItemManager>.Instance.types[i];
                if (!type.definition.cosmeticOnly && ((type.definition.raidFlowGate == null || !raidOnPlayer) || Manager<FlowManager>.Instance.IsGateOpen(type.definition.raidFlowGate)))
                {
                    // Ground drops and raids on the player leave out anything with nutrition.
                    if (raidOnPlayer || drop)
                    {
						INutrition test = type.definition as INutrition;
						if (test != null && test.NutritionPer() > 0) continue;
                    }
                    if (type is InstancedItemType iit)
                    {
                        if (iit.exclusive == null)
                        {
                            InstancedItemStat? vstat = iit.GetStat("Value");
                            if (vstat.HasValue && vstat.Value.min <= myWorth && vstat.Value.max >= myWorth)
                            {
                                float appliedTestWeight = Mathf.Min(myWorth, vstat.Value.max);
                                float weight = OctoberMath.DistributedRandom(0.5f, 1.5f, 2) * iit.carryChance;
                                if (weight > 0)
                                {
                                    if (pawn != null)
                                    {
                                        if (!cachedValuation.TryGetValue(type, out float cval))
                                        {
                                            cval = pawn.GetValuation(type);
                                            cachedValuation[type] = cval;
                                        }
                                        weight *= cval;
                                    }
                                    totalWeight += weight;
                                    if (UnityEngine.Random.value * totalWeight <= weight)
                                    {
                                        closestType = type;
                                        closestValue = appliedTestWeight;
                                    }
                                }
                            }
                        }
                    }
                    else if (type is StackedItemType sit)
                    {
                        if (myWorth / sit.value >= 0)
                        {
                            float weight = OctoberMath.DistributedRandom(0.5f, 1.5f, 2) * sit.carryChance;
                            if (pawn != null)
                            {
                                if (!cachedValuation.TryGetValue(type, out float cval))
                                {
                                    cval = pawn.GetValuation(type);
                                    cachedValuation[type] = cval;
                                }
                                weight *= cval;
                            }
                            totalWeight += weight;
                            if (UnityEngine.Random.value * totalWeight <= weight)
                            {
                                closestType = type;
                                closestValue = Mathf.Min(myWorth, sit.value);
                            }
                        }
                    }
                }
            }
            // An abstract type is narrowed to a concrete one by the pawn's item type preference.
            if (!closestType.IsConcrete())
            {
                if (closestType is ItemType it && pawn != null)
                {
                    closestType = it.ResolveType(null, new TypeResolutionScorer(pawn.ItemTypePreference));
                }
            }
            if (closestType.definition is InstancedItemType siType)
            {
                // The portion's value sets the quality and its spread, and the pawn's buff
                // preference shapes the item's buffs.
                siType.ValueToQuality(closestValue, out float attemptedQuality, out float attemptedDistribution);
                InstancedItem i = siType.NewItem(closestType, new InstancedItemInitializer(attemptedQuality, attemptedDistribution, pawn != null ? new InstancedItemBuffInfluencer(pawn.ItemBuffPreference) : null)) as InstancedItem;
                if (drop)
                {
                    Manager<ItemManager>.Instance.DropItem(pos, i, Ignored.No, Log.Added, "looted");
                }
                else
                {
                    // Loot that isn't dropped is still put on the ground, logged as donated, for a
                    // player-faction character; anyone else keeps it, owned by their faction.
                    if (Manager<FactionManager>.Instance.IsPlayerFaction(faction))
                    {
                        Manager<ItemManager>.Instance.DropItem(pos, i, Ignored.No, Log.Added, "donated");
                    }
                    else
                    {
                        i.SetInInventory(inventory);
                        i.belonging.SetOwner(faction.belongings, BelongingFacet.OwnerChangeReason.General, false);
                    }
                }
            }
            else if (closestType.definition is StackedItemType sit)
            {
                // Stack size is the portion's share of the type's value times the stack limit: a
                // portion of 5 for a type of value 10 and stack limit 20 gives 10.
                int instances = OctoberMath.FloorToInt(closestValue / sit.value * sit.stackLimit);
                if (instances > 0)
                {
                    if (drop)
                    {
                        Manager<ItemManager>.Instance.DropStack(pos, closestType, instances, 1, Ignored.No, Log.Added, "looted");
                    }
                    else
                    {
                        if (Manager<FactionManager>.Instance.IsPlayerFaction(faction))
                        {
                            Manager<ItemManager>.Instance.DropStack(pos, closestType, instances, 1, Ignored.No, Log.Added, "donated");
                        }
                        else
                        {
                            inventory.AddInstancesByType(closestType, instances);
                        }
                    }
                }
            }
            // closestValue is subtracted even when the stack size rounds to 0, so every pass
            // reduces remaining.
            remaining -= closestValue;
        }
    }
    /// <summary>
    /// Tries up to tries + 1 random whole-number offsets within radius around pos, drops each to
    /// the floor below and accepts the first walkable, reachable tile. With radius 0 only pos
    /// itself is checked, once. On failure result is negative infinity.
    /// </summary>
    public bool PickValidSpawn(Vector3 pos, float radius, out Vector3 result, int tries = 100)
    {
        result = Vector3.negativeInfinity;
        bool valid = false;
        while (!valid && tries-- >= 0)
        {
            result = pos;
            if (radius > 0)
            {
                result.x += OctoberMath.FloorToInt(UnityEngine.Random.Range(-radius, radius));
                result.z += OctoberMath.FloorToInt(UnityEngine.Random.Range(-radius, radius));
                TilePos tile = (TilePos)result;
                if (tile.IsInBounds())
                {
                    BlockingResult res;
                    result.y = Manager<PathingManager>.Instance.GetFloorBelow(this, result, BlockingQuery.Movement, out res);
                    tile = (TilePos)result;
                    valid = Manager<PathingManager>.Instance.IsWalkableAndReachable(null, tile);
                }
            }
            else
            {
                TilePos tile = (TilePos)result;
                if (!tile.IsInBounds())
                {
                    break;
                }
                valid = Manager<PathingManager>.Instance.IsWalkableAndReachable(null, tile);
                break; // No point since we don't even have a radius to try and jump onto.
            }
        }
        if (!valid)
        {
            result = Vector3.negativeInfinity;
        }
        return valid;
    }
    /// <summary>
    /// Living characters need a valid spawn point near pos; dead ones are placed exactly where
    /// asked.
    /// </summary>
    public override bool TryPlaceOnMap(Vector3 pos, float radius = 0f)
    {
        if (!dead)
        {
            if (!PickValidSpawn(pos, radius, out pos))
            {
                return false;
            }
        }
        PlaceOnMap(pos);
        return true;
    }
    #endregion
    #endregion

    #region Fleeing
    /// <summary>
    /// The target counts as fleeing when it is not strafing, is walking under a GotoVerb, and faces
    /// within 90 degrees of this character's facing, so it is heading the same way as its pursuer.
    /// </summary>
    public bool TargetIsFleeing(Character target)
    {
        if (target.strafeMovement)
        {
            return false;
        }
        if (target.bodyVerbs != null && target.bodyVerbs.verb is GotoVerb && Vector3.Dot((Quaternion)target.rot * Vector3.forward, (Quaternion)rot * Vector3.forward) > 0)
        {
            return true;
        }
        return false;
    }
    #endregion

    #region TitleChanged
    /// <summary>
    /// Updates state after a title change. For the player faction, non-Nobles lose a desertion
    /// warning, titles below Noble gain an EscapeInstinct while higher titles lose it and their
    /// restraints, non-prisoners get a Job want if missing, and prisoners lose commands and
    /// enlistment and are restrained. Other factions lose personal commands, the live portrait and
    /// any EscapeInstinct.
    /// </summary>
    public void TitleChanged()
    {
        if (Manager<FactionManager>.Instance.IsPlayerFaction(faction))
        {
            if (pawn.title.type != PawnTitleType.Noble)
            {
                ClearDesertionWarning();
            }
            if (instincts != null)
            {
                EscapeInstinct escape = instincts.GetInstinctOfType<EscapeInstinct>();
                if (pawn.title.type < PawnTitleType.Noble)
                {
                    if (escape == null)
                    {
                        escape = new EscapeInstinct();
                        escape.SetInstincts(instincts);
                    }
                }
                else if (escape != null)
                {
                    escape.Destroy();
                    SetRestrained(false);
                }
            }
            Manager<CommandManager>.Instance.AutoAssignJobsDirty();
            Manager<ResearchManager>.Instance.ResearchDirty();
            if (pawn.title.type != PawnTitleType.Prisoner)
            {
                WantType type = Manager<WantsManager>.Instance.GetWantType("Job");
                if (!wants.HasWantOfType(type.instanceType))
                {
                    new JobAssignmentCharacterWant(type, wants);
                }
            }
            else
            {
                CancelPersonalCommands();
                SetEnlisted(false);
                SetRestrained(true);
            }
            portrait.SetLive(WantsPortrait());
        }
        else
        {
            CancelPersonalCommands();
            if (portrait != null)
            {
                portrait.SetLive(false);
            }
            if (instincts != null)
            {
                EscapeInstinct escape = instincts.GetInstinctOfType<EscapeInstinct>();
                if (escape != null)
                {
                    escape.Destroy();
                    SetRestrained(false);
                }
            }
        }
        CharacterBehavior cb = behavior as CharacterBehavior;
        if (cb != null)
        {
            cb.RefreshUI();
        }
    }
    #endregion
    #endregion

    #region Content

    #region Getters/ Setters
    /// <summary>
    /// Returns Average for names that are not among this character's attributes.
    /// </summary>
    public CharacterAttributePotential GetAttributePotentialByName(string name)
    {
        foreach (CharacterAttribute attribute in attributes)
        {
            if (attribute.name == name)
            {
                return attribute.potential;
            }
        }
        return CharacterAttributePotential.Average;
    }
    /// <summary>
    /// Copies the element out, changes it and writes it back, since the array holds values; an
    /// unknown name changes nothing.
    /// </summary>
    public void SetAttributePotentialByName(string name, CharacterAttributePotential potential)
    {
        for (int i = 0; i < attributes.Length; i++)
        {
            CharacterAttribute attribute = attributes[i];
            if (attribute.name == name)
            {
                attribute.potential = potential;
                attributes[i] = attribute;
                return;
            }
        }
    }
    public float GetAttributeRawPotential(string name)
    {
        for (int i = 0; i < attributes.Length; i++)
        {
            if (attributes[i].name == name)
            {
                return GetAttributeRawPotential(i);
            }
        }
        return 0;
    }
    /// <summary>
    /// Offsets by potential: Very Low -4.5, Low -3, Below Average -1.5, Average 0, Above Average
    /// +1.5, High +3. GenerateXP and AddLevel build on these, and AwardExperience repeats the same
    /// table.
    /// </summary>
    private float GetAttributeRawPotential(int index)
    {
        float raw = 0;
        switch (attributes[index].potential)
        {
            case CharacterAttributePotential.VeryLow:
                raw -= 4.5f;
                break;
            case CharacterAttributePotential.Low:
                raw -= 3;
                break;
            case CharacterAttributePotential.BelowAverage:
                raw -= 1.5f;
                break;
            case CharacterAttributePotential.AboveAverage:
                raw += 1.5f;
                break;
            case CharacterAttributePotential.High:
                raw += 3;
                break;
            default:
                break;
        }
        return raw;
    }
    #endregion

    public int GetInjuryCount()
    {
        return injuries.Count;
    }
    public string GetInjuryName(int index)
    {
        return injuries[index].type.name;
    }
    public bool ClosestLivingNonTargetCharacterPred(Character character)
    {
        return !character.offMap && !character.dead && character != this && character != target;
    }
    public string GetAttributeString(string attribute)
    {
        return attribute + ": " + GetAttributeLevelAndPotential(attribute);
    }
    /// <summary>
    /// The custom character window is used only for a single selected humanoid.
    /// </summary>
    public override bool UseCustomPropertiesWindow()
    {
        return Manager<SelectionManager>.Instance.selected.Count == 1 && type.genus == CharacterType.Genus.Humanoid;
    }
    public override UIWindowBehavior ShowCustomPropertiesWindow(UIElementBaseBehavior parent)
    {
        UICharacterWindowContents.Instance.window.SetActive(true);
        UICharacterWindowContents.Instance.window.transform.SetParent(parent.transform, false);
        UICharacterWindowContents.Instance.SetCharacter(this);
        return UICharacterWindowContents.Instance.window;
    }
    /// <summary>
    /// Stat value plus ability modifiers, rounded down.
    /// </summary>
    public int GetMaxModifiedAttributeLevel(string name, bool available = false)
    {
        return OctoberMath.FloorToInt(stats.GetStatValue(name) + abilities.GetAvailableAttributeModifier(name, available));
    }
    /// <summary>
    /// Gives the stat rounded down followed by the potential marks, so a High attribute at 7.8
    /// reads 7++; Average adds nothing.
    /// </summary>
    public string GetAttributeLevelAndPotential(string name)
    {
        string pString = "";
        switch (GetAttributePotentialByName(name))
        {
            case CharacterAttributePotential.VeryLow:
                pString = "---";
                break;
            case CharacterAttributePotential.Low:
                pString = "--";
                break;
            case CharacterAttributePotential.BelowAverage:
                pString = "-";
                break;
            case CharacterAttributePotential.AboveAverage:
                pString = "+";
                break;
            case CharacterAttributePotential.High:
                pString = "++";
                break;
        }
        return OctoberMath.FloorToInt(stats.GetStatValue(name)) + pString;
    }
    /// <summary>
    /// Opinion strength minus 2; GetJobPreferenceColor adds the 2 back to index preferenceColors.
    /// </summary>
    public int GetJobPreference(string name)
    {
        Job job = Manager<CommandManager>.Instance.GetJob(name);
        return (int)pawn.GetOpinionStrength(job) - 2;
    }
    public UnityEngine.Color GetJobPreferenceColor(string name)
    {
        return ManagerBehavior.Instance.preferenceColors[GetJobPreference(name) + 2];
    }
    /// <summary>
    /// Overload with the arguments in the other order, forwarding to the main AwardExperience.
    /// </summary>
    public float AwardExperience(float delta, string attribute = null, bool modifyByAgeAndPotential = true)
    {
        return AwardExperience(attribute, delta, modifyByAgeAndPotential);
    }
    /// <summary>
    /// Learning multiplier by age: 1 at 18, falling to 0 at 46 and staying there. At 32 it is 1 -
    /// 0.5^0.9 ≈ 0.46.
    /// </summary>
    public static float AgeXPRate(int age)
    {
        return (1 - Mathf.Min(Mathf.Pow((age - 18) / 28f, 0.9f), 1));
    }
    /// <summary>
    /// Adds experience for humanoids only and returns the amount credited. Serfs learn at 0.75 and
    /// prisoners at 0.5. With modification, a named attribute scales by 1 + offset / 5 (High 1.6,
    /// Very Low 0.1), then by 4 / DaysPerYear and by AgeXPRate. So 10 Melee for a High serf aged 32
    /// with 4 days per year gives 10 * 0.75 * 1.6 * 1 * 0.46 ≈ 5.5. Crossing the threshold below
    /// LevelMax levels up or notifies.
    /// </summary>
    public float AwardExperience(string attribute, float delta, bool modifyByAgeAndPotential = true)
    {
        if (type.genus != CharacterType.Genus.Humanoid)
        {
            return 0;
        }
        if (pawn != null)
        {
            if (pawn.title.type == PawnTitleType.Serf)
            {
                delta *= 0.75f;
            }
            else if (pawn.title.type == PawnTitleType.Prisoner)
            {
                delta *= 0.5f;
            }
        }
        int index = -1;
        if (attribute != null)
        {
            for (int i = 0; i < attributes.Length; i++)
            {
                if (attributes[i].name == attribute)
                {
                    index = i;
                    break;
                }
            }
        }
        if (modifyByAgeAndPotential)
        {
            if (index != -1)
            {
                float raw = 0;
                switch (attributes[index].potential)
                {
                    case CharacterAttributePotential.VeryLow:
                        raw -= 4.5f;
                        break;
                    case CharacterAttributePotential.Low:
                        raw -= 3;
                        break;
                    case CharacterAttributePotential.BelowAverage:
                        raw -= 1.5f;
                        break;
                    case CharacterAttributePotential.AboveAverage:
                        raw += 1.5f;
                        break;
                    case CharacterAttributePotential.High:
                        raw += 3;
                        break;
                    default:
                        break;
                }
                delta *= 1 + raw / 5f;
            }
            delta *= 4f / Manager<SettingsManager>.Instance.GetGameFloatValue("Oct.Settings.Game.DaysPerYear");
            delta *= AgeXPRate(age);
        }
        xp += delta;
        if (index != -1)
        {
            attributes[index].xp += delta;
        }
        if (level < LevelMax && xp >= ExperienceNeeded(level))
        {
            NotifyOrAddLevel();
        }
        return delta;
    }
    public float AttributeExperience(string name)
    {
        foreach (CharacterAttribute attribute in attributes)
        {
            if (attribute.name == name)
            {
                return attribute.xp;
            }
        }
        return 0;
    }
    /// <summary>
    /// 1000 plus 350 per level: 1000 for level 0, 2050 for level 3.
    /// </summary>
    public int ExperienceNeeded(int forLevel)
    {
        return Mathf.RoundToInt(1000 + 350 * forLevel);
    }
    /// <summary>
    /// The chance runs from baseChance at 0 to maxChance at 20 in the rounded stat, or in the level
    /// when no attribute is given. Stat 10 with a range of 0.5 to 1 gives 0.75.
    /// </summary>
    public bool SuccessRoll(string attribute = null, float baseChance = 0.5f, float maxChance = 1)
    {
        float value = UnityEngine.Random.value;
        float normalized = attribute != null ? Mathf.Round(stats.GetStatValue(attribute)) / 20f : level * 1f / 20f;
        float calculatedChance = baseChance + normalized * (maxChance - baseChance);
        return value <= calculatedChance;
    }
    public bool SuccessRoll(float normalizedAttribute, float baseChance = 0.5f, float maxChance = 1)
    {
        float value = UnityEngine.Random.value;
        float calculatedChance = baseChance + normalizedAttribute * (maxChance - baseChance);
        return value <= calculatedChance;
    }
    /// <summary>
    /// Quality from a roll: the precision shortfall over baseSkill plus the roll, times 0.5 +
    /// roll², divided by 10 * difficulty, clamped to 0..1 and raised to curve / 2. Roll 0.5,
    /// precision 3, baseSkill 1, difficulty 1 and curve 2 give 2.5 * 0.75 / 10 = 0.1875.
    /// </summary>
    public static float DistributedQualityResult(float roll, float precision, float baseSkill, float difficulty, float curve)
    {
        float subtract = Mathf.Max(precision - baseSkill, 0) + roll;
        float base_ = (0.5f + Mathf.Pow(roll, 2));
        float mp = subtract * base_;
        float mult = difficulty * 10f;
        float div = mp / mult;
        float clamped = Mathf.Clamp(div, 0, 1);
        float powed = Mathf.Pow(clamped, curve * 0.5f);
        return powed;
    }
    /// <summary>
    /// Centers the roll at 0.5, keeps its sign but raises its distance to exp, then adds skill and
    /// 1.25 - difficulty and clamps to 0..max. With r 0.75, skill 0.5, difficulty 1 and exp 2 this
    /// gives 0.0625 + 0.5 + 0.25 = 0.8125.
    /// </summary>
    public static float DistributedResult(float r, float normalizedSkill, float difficulty = 1, float exp = 2, float max = 1)
    {
        return Mathf.Clamp((Mathf.Sign(r - 0.5f) * Mathf.Pow(Mathf.Abs(r - 0.5f), exp)) + normalizedSkill + (1.25f - difficulty), 0, max);
    }
    public static float DistributedRoll(float normalizedSkill, float difficulty = 1, float exp = 2, float max = 1)
    {
        return DistributedResult(UnityEngine.Random.value, normalizedSkill, difficulty, exp, max);
    }
    /// <summary>
    /// The same result without the random term, as for r = 0.5.
    /// </summary>
    public static float AverageRoll(float normalizedSkill, float difficulty = 1, float exp = 2, float max = 1)
    {
        return Mathf.Clamp(normalizedSkill + (1.25f - difficulty), 0, max);
    }
    /// <summary>
    /// Humanoid pawns work at their MoveSpeed, lowered to 0.75 of it for restrained serfs and 0.5
    /// for restrained prisoners; everything else has effort 1.
    /// </summary>
    public float GetEffort()
    {
        float effort = 1;
        if (type.genus == CharacterType.Genus.Humanoid)
        {
            if (pawn != null)
            {
                effort *= stats.GetStatValue("MoveSpeed");
                // Serf is getting beat with whips, slight work performance penalty
                if (pawn.title.type == PawnTitleType.Serf)
                {
                    if (GetRestrained())
                    {
                        effort *= 0.75f;
                    }
                }
                // Prisoner is getting beat with whips and carrying chained/cuffed, central work performance penalty
                else if (pawn.title.type == PawnTitleType.Prisoner)
                {
                    if (GetRestrained())
                    {
                        effort *= 0.5f;
                    }
                }
            }
        }
        return effort;
    }
    /// <summary>
    /// Yield variant that allows results up to 1.75 and defaults to difficulty 0.75.
    /// </summary>
    public static float DistributedYieldResult(float r, float normalizedSkill, float difficulty = 0.75f)
    {
        return DistributedResult(r, normalizedSkill, difficulty, 2, 1.75f);
    }
    /// <summary>
    /// Skill is the rounded stat times effort over 20, or the level over 20 when no attribute is
    /// given.
    /// </summary>
    public float DistributedYieldRoll(string attribute = null, float difficulty = 0.75f)
    {
        return DistributedRoll(attribute != null ? Mathf.Round(stats.GetStatValue(attribute)) * GetEffort() / 20f : level * 1f / 20f, difficulty, 2, 1.75f);
    }
    /// <summary>
    /// Scales the roll to a whole number from 0 to 20.
    /// </summary>
    public int DistributedIntRoll(string attribute = null, float difficulty = 1, float max = 1)
    {
        if (attribute != null)
        {
            return Mathf.RoundToInt(DistributedRoll(attribute, difficulty, max) * 20);
        }
        else
        {
            return Mathf.RoundToInt(DistributedRoll(level, difficulty, max) * 20);
        }
    }
    public float DistributedRoll(string attribute = null, float difficulty = 1, float max = 1)
    {
        return DistributedRoll(attribute != null ? Mathf.Round(stats.GetStatValue(attribute)) * GetEffort() / 20f : level * 1f / 20f, difficulty, 2, max);
    }
    public float DistributedDamageRoll(string attribute = null)
    {
        return DistributedDamageRoll(attribute != null ? stats.GetStatValue(attribute) / 20f : level * 1f / 20f);
    }
    /// <summary>
    /// (1 + 1.5 * skill * effort) times a uniform value, clamped to 0..2; skill 0.5 with effort 1
    /// gives up to 1.75.
    /// </summary>
    public float DistributedDamageRoll(float normalizedAttribute)
    {
        return Mathf.Clamp((1 + normalizedAttribute * 1.5f * GetEffort()) * UnityEngine.Random.value, 0, 2);
    }
    #endregion

    #region IFactionable
    /// <summary>
    /// Facets keep ticking for a character under direct control.
    /// </summary>
    public override bool AlwaysTickFacets()
    {
        return controlled;
    }
    #endregion

    #region Life
    /// <summary>
    /// Used when loading a save; the base constructor takes the state from the initializer.
    /// </summary>
    public Character(OctSaveInitializer initializer) : base(initializer)
    {
    }
    /// <summary>
    /// Builds a new character. A variant is chosen in proportion to weight, falling back to the
    /// first when none has weight. Name, materials, lexicon, gender, body sliders, voice and pitch
    /// are rolled and the type's stats added. Humanoids also get health, facets and attribute
    /// potentials and live out birthdays from 18 until a target age or ambition; other types only
    /// receive a random age. The character registers with CharacterManager at the end.
    /// </summary>
    public Character(int identifier, CharacterType type, Pawn pawn, int targetAmbition)
    {
        id = identifier;
        this.pawn = pawn;
        if (pawn != null)
        {
            pawn.SetCharacter(this);
        }
        this.type = type;
        level = 0;
        age = 18;
        variant = type.variants[0];
        float totalWeight = 0;
        foreach (CharacterTypeVariant candidate in type.variants)
        {
            if (candidate.weight > 0)
            {
                totalWeight += candidate.weight;
                if (UnityEngine.Random.value * totalWeight <= candidate.weight)
                {
                    variant = candidate;
                }
            }
        }
        name = variant.names[UnityEngine.Random.Range(0, variant.names.Count)];
        foreach (CharacterTypeMaterialSlot slot in variant.materialSlots)
        {
            CharacterMaterial material = slot.Roll();
            if (material != null)
            {
                materials.Add(material);
            }
        }
        if (variant.lexicon != null)
        {
            lexicon = new CharacterLexicon(variant.lexicon);
        }
        gender = variant.gender;
        if (gender != "Male")
        {
            bust = UnityEngine.Random.value;
        }
        weight = UnityEngine.Random.value;
        if (variant.voices.Count > 0)
        {
            voice = variant.voices[UnityEngine.Random.Range(0, variant.voices.Count)];
        }
        pitch = UnityEngine.Random.Range(-0.25f, 0.25f);
        stats = new StatFacet(this);
        foreach (StatType statType in type.stats)
        {
            stats.AddStat(statType);
        }
        if (type.genus == CharacterType.Genus.Humanoid)
        {
            float health = Mathf.RoundToInt(OctoberMath.DistributedRandom(3f, 9f, 2f));
            stats.DeltaStat("MaxHealth", health);
            stats.DeltaStat("Health", health);
            belongings = new BelongingsFacet(this);
            abilities = new AbilityCharacterFacet(this);
            wants = new CharacterWantsFacet(this);
            portrait = new PortraitFacet(this);
            attributes = new CharacterAttribute[type.attributes.Count];
            for (int i = 0; i < type.attributes.Count; i++)
            {
                attributes[i].name = type.attributes[i];
                float roll = UnityEngine.Random.value;
                // Symmetric cubic spread around 2.5 over 0 to 5, so middle values are common. A
                // roll of 0.8 gives 2.5 + 0.6³ * 2.5 = 3.04, which rounds to 3, and only rolls
                // near 0 or 1 reach the ends.
                float potential = 2.5f + Mathf.Sign(roll - 0.5f) * Mathf.Pow(Mathf.Abs(roll - 0.5f) * 2f, 3f) * 2.5f;
                attributes[i].potential = (CharacterAttributePotential)Mathf.RoundToInt(potential);
            }
            // Seeds the attributes with one level's worth of experience before aging begins.
            GenerateXP(ExperienceNeeded(level));
            // Without a target ambition the character ages to 18 + 50 * r², that is 18 to 68,
            // skewed young.
            int targetAge = 18 + Mathf.RoundToInt(Mathf.Pow(UnityEngine.Random.value, 2f) * 50f);
            float lastAmbition = 0;
            while (true)
            {
                bool allowLevel = true;
                // With a target ambition, aging continues while the next level would stay under
                // it. Once the next level would reach it, leveling stops, and aging ends when
                // ambition already meets the target or on a coin flip. If ambition fell since last
                // year, greed rises in 0.25 steps until the target is met or greed reaches 2.5,
                // steps back once when still under 2.5, and aging ends.
                if (targetAmbition >= 0)
                {
                    float ambition = CharacterWantsFacet.AmbitionFor(level, age + 1, stats.GetStatValue("MaxHealth"), wants.greed);
                    if (CharacterWantsFacet.AmbitionFor(level + 1, age + 1, stats.GetStatValue("MaxHealth"), wants.greed) >= targetAmbition)
                    {
                        allowLevel = false;
                        if (ambition >= targetAmbition || UnityEngine.Random.value < 0.5f)
                        {
                            break;
                        }
                    }
                    else if (ambition < lastAmbition)
                    {
                        while (wants.greed < 2.5f && CharacterWantsFacet.AmbitionFor(level, age, stats.GetStatValue("MaxHealth"), wants.greed) < targetAmbition)
                        {
                            wants.SetGreed(wants.greed + 0.25f);
                        }
                        if (wants.greed < 2.5f)
                        {
                            wants.SetGreed(wants.greed - 0.25f);
                        }
                        break;
                    }
                    lastAmbition = ambition;
                }
                else if (age >= targetAge)
                {
                    break;
                }
                age++;
                Birthday(age, allowLevel, false);
            }
            inventory = new CharacterInventoryFacet(this);
            foreach (string slotName in type.equipmentSlots)
            {
                inventory.AddSlot(Manager<CharacterManager>.Instance.GetEquipmentSlotByName(slotName));
            }
            stats.SetStat("Aggression", UnityEngine.Random.value * 1f);
        }
        else
        {
            // Non-humanoids get 0 to 40 extra years, skewed low by the cube.
            age += OctoberMath.FloorToInt(Mathf.Pow(UnityEngine.Random.value, 3f) * 40f);
        }
        statusEffects = new StatusEffectFacet(this);
        if (type.canBeMilked)
        {
            // Milk starts at 0 to 10 and may accrue at once.
            produceMilkAfter = Manager<TimeManager>.Instance.seconds;
            stats.DeltaStat("Milk", UnityEngine.Random.value * 10f);
        }
        Manager<CharacterManager>.Instance.AddCharacter(this);
    }
    /// <summary>
    /// Each day, a pawn that is neither important nor placed may die with chance (age - 18) *
    /// 0.0005 * crowding, crowding being the pawn count over 13 times the place count. At 58 with
    /// crowding 1 that is 2% a day. Every character facet then gets NewDay.
    /// </summary>
    public void NewDay()
    {
        if (dead)
        {
            return;
        }
        if (pawn != null && !pawn.important && pawn.place == null)
        {
            float crowding = Manager<KingdomManager>.Instance.pawns.Count / (Manager<KingdomManager>.Instance.places.Count * 13f);
            if (UnityEngine.Random.value <= (age - 18) * 0.0005f * crowding)
            {
                TryToDie(null, false);
            }
        }
        foreach (Facet iFacet in facets)
        {
            CharacterFacet cFacet = iFacet as CharacterFacet;
            if (cFacet != null)
            {
                cFacet.NewDay();
            }
        }
    }
    /// <summary>
    /// Ages by one year. Player-faction characters can't level from the birthday roll.
    /// </summary>
    public void NewYear()
    {
        if (dead)
        {
            return;
        }
        age++;
        Birthday(age, !Manager<FactionManager>.Instance.IsPlayerFaction(faction), true);
        foreach (Facet iFacet in facets)
        {
            CharacterFacet cFacet = iFacet as CharacterFacet;
            if (cFacet != null)
            {
                cFacet.NewYear();
            }
        }
    }
    public void DebugBirthday()
    {
        if (dead)
        {
            return;
        }
        age++;
        Birthday(age, true, true);
    }
    /// <summary>
    /// Yearly growth or decline for humanoids, with chance = growth - ((year - 18) / 40)^1.5 * 1.7
    /// and growth 0.85 (1.25 for important pawns). A positive chance, with canLevel, may generate
    /// enough experience for the next level. Otherwise health is lost to age, and above level 1
    /// attributes are lost with probability -chance. At 38 the chance is 0.85 - 0.60 = 0.25; at 48
    /// it is -0.25.
    /// </summary>
    public void Birthday(int year, bool canLevel = true, bool canDie = true)
    {
        if (type.genus == CharacterType.Genus.Humanoid)
        {
            float growth = 0.85f;
            if (pawn.important)
            {
                growth = 1.25f;
            }
            float chance = growth - Mathf.Pow((year - 18) / 40f, 1.5f) * 1.7f;
            if (chance > 0)
            {
                if (level < LevelMax)
                {
                    if (canLevel && UnityEngine.Random.value <= chance)
                    {
                        GenerateXP(OctoberMath.CeilToInt(ExperienceNeeded(level) - xp));
                    }
                }
            }
            else
            {
                ApplyAgingHealthLoss(canDie);
                if (level > 1 && UnityEngine.Random.value <= -chance)
                {
                    ApplyAgingAttributeLoss();
                }
            }
            if (!dead && pawn.title.kingdom != null && wants != null)
            {
                wants.UpdateOffMapPrestige();
            }
        }
        if (!dead)
        {
            foreach (Facet iFacet in facets)
            {
                CharacterFacet cFacet = iFacet as CharacterFacet;
                if (cFacet != null)
                {
                    cFacet.Birthday();
                }
            }
        }
    }
    /// <summary>
    /// Applies every level whose experience is already banked, then clears the level-up flag.
    /// </summary>
    public void ApplyBankedLevels()
    {
        if (dead)
        {
            return;
        }
        while (xp >= ExperienceNeeded(level))
        {
            AddLevel();
        }
        canLevel = false;
    }
    #endregion

    #region Stuck
    /// <summary>
    /// Moves a stuck character to the nearest pathing spot and then to a valid point within 10 of
    /// it, giving up after 11 tries.
    /// </summary>
    public void Stuck()
    {
        TilePos target = (TilePos)pos;
        if (Manager<PathingManager>.Instance.ClosestNavSpot(null, target, ref target, BlockingQuery.Pathing, true, false, null, 1000)) {
            Vector3 pickPos;
        	if(PickValidSpawn((Vector3)target, 10, out pickPos, 10)){
				SetPos(pickPos);
			}
        }
    }
    #endregion

    #region Get
    /// <summary>
    /// 1 plus half the Hauling stat, rounded down: Hauling 5 gives 3.
    /// </summary>
    public int GetCarryLimit()
    {
        return 1 + Mathf.FloorToInt(stats.GetStatValue("Hauling") / 2f);
    }
    #endregion

    #region Loop Sequence
    /// <summary>
    /// After loading, facets saved without a type get the manager's default type, and animations
    /// bind to the type's clips again.
    /// </summary>
    public override void Loaded()
    {
        base.Loaded();
        if (inventory != null && inventory.type == null)
        {
            inventory.SetType(Manager<CharacterManager>.Instance.inventoryFacetType);
        }
        if (instincts != null && instincts.type == null)
        {
            instincts.SetType(Manager<CharacterManager>.Instance.instinctsFacetType);
        }
        if (needs != null && needs.type == null)
        {
            needs.SetType(Manager<CharacterManager>.Instance.needsFacetType);
        }
        if (animations != null)
        {
            animations.SetAnimations(type.animations);
        }
    }

    /// <summary>
    /// Off-map characters drop treatable injuries, and living on-map ones re-enter the tile index.
    /// Stats the type gained since the save are created, the dead leave any bed, and milk producers
    /// with a zero stamp may produce at once.
    /// </summary>
    public override void PostLoad()
    {
        base.PostLoad();
        if (offMap)
        {
			for (int i = injuries.Count - 1; i >= 0; i--) {
			    if (injuries[i].type.treatable) {
			        injuries[i].Destroy();
				}
			}
        }
        else if (!dead)
        {
            Manager<CharacterManager>.Instance.CharacterMovedTile(this, TilePos.Invalid, tilePos);
        }
        if (!dead && stats != null)
        {
            foreach (StatType t in type.stats)
            {
                if (!stats.HasStat(t.name))
                {
                    stats.AddStat(t);
                }
            }
        }
        if (dead)
        {
            if (inBed != null)
            {
                SetInBed(null);
            }
        }
        if (type.canBeMilked && produceMilkAfter.IsZero())
        {
            produceMilkAfter = Manager<TimeManager>.Instance.seconds;
        }
    }
    /// <summary>
    /// Unlinks everything before the base teardown: the belonging, the faction (through SetFaction,
    /// so belongings move back), pending tame and milk commands, the corpse, moments, the character
    /// registry, the party and the pawn.
    /// </summary>
    protected override void Destroyed()
    {
        if (belonging != null)
        {
            belonging.Destroy();
        }
        if (faction != null)
        {
            SetFaction(null);
        }
        if (tameCommand != null)
        {
            tameCommand.Cancel();
        }
        if (milkCommand != null)
        {
            milkCommand.Cancel();
        }
        if (corpseItem != null)
        {
            corpseItem.Destroy();
        }
        for (int i = moments.Count - 1; i >= 0; i--)
        {
            moments[i].RemoveParticipant(this);
        }
        Manager<CharacterManager>.Instance.RemoveCharacter(this);
        if (nonPawnParty != null)
        {
            nonPawnParty.RemoveNonPawn(this);
        }
        if (pawn != null)
        {
            pawn.Destroy();
        }
        base.Destroyed();
    }
    #endregion

    #region Relations
    public bool IsAssignedTo(string jobName)
    {
        return commands != null && commands.IsAssignedTo(jobName);
    }
    /// <summary>
    /// Kingdom-level war between the two pawns' kingdoms; false without pawns or without a kingdom.
    /// With includePrisoners false, a prisoner on either side gives false.
    /// </summary>
    public bool IsAtWarWith(Character other, bool includePrisoners = true)
    {
        if (pawn != null && pawn.title.kingdom != null)
        {
            if (!includePrisoners)
            {
                if (pawn.kingdomInfo.title == PawnTitleType.Prisoner)
                {
                    return false;
                }
            }
            if (other.pawn != null)
            {
                if (!includePrisoners)
                {
                    if (other.pawn.kingdomInfo.title == PawnTitleType.Prisoner)
                    {
                        return false;
                    }
                }
                return pawn.title.kingdom.AtWar(other.pawn.title.kingdom);
            }
        }
        return false;
    }
    public bool IsPrisoner()
    {
        return pawn != null && pawn.title.type == PawnTitleType.Prisoner;
    }
    public bool IsInBattleWith(Character other, bool includePrisoners = true)
    {
        // Aggro above 25 from the other character counts as being in battle, even without faction
        // hostility: its own aggro, without the threat a battle adds (that threat asks this again).
        return Manager<FactionManager>.Instance.IsInBattleWith(this, other, includePrisoners) || other.perception != null && other.perception.GetAggro(this, false) > 25;
    }
    /// <summary>
    /// Checked in order. A monster and a non-monster are always enemies, a rabid character is
    /// everyone's enemy, and then battle state counts. Two characters who both have factions are
    /// enemies only when at war; if either lacks a faction, aggro above 25 either way makes them
    /// enemies.
    /// </summary>
    public bool AreEnemies(Character other, bool includePrisoners = true)
    {
        if (type.genus == CharacterType.Genus.Monster)
        {
            if (other.type.genus != CharacterType.Genus.Monster)
            {
                return true;
            }
        }
        else if (other.type.genus == CharacterType.Genus.Monster)
        {
            return true;
        }
        if (rabid)
        {
            return true;
        }
        if (IsInBattleWith(other, includePrisoners))
        {
            return true;
        }
        if (faction != null && other.faction != null)
        {
            if (IsAtWarWith(other, includePrisoners))
            {
                return true;
            }
            return false;
        }
        else
        {
            if (perception != null && perception.GetAggro(other) > 25)
            {
                return true;
            }
            if (other.perception != null && other.perception.GetAggro(this) > 25)
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Against a whole faction: rabid characters and monsters always, otherwise a battle with that
    /// faction or a war between the kingdoms.
    /// </summary>
    public bool AreEnemies(Faction otherFaction)
    {
        if (rabid)
        {
            return true;
        }
        if (type.genus == CharacterType.Genus.Monster)
        {
            return true;
        }
        if (otherFaction != null)
        {
            if (Manager<FactionManager>.Instance.IsInBattleWith(this, otherFaction, false))
            {
                return true;
            }
            if (faction != null && faction.kingdom != null && otherFaction.kingdom != null && faction.kingdom.AtWar(otherFaction.kingdom))
            {
                return true;
            }
        }
        return false;
    }
    #endregion

    #region Control
    /// <summary>
    /// Cancels every command assigned to this character's command facet, walking the manager's list
    /// backwards while cancelling.
    /// </summary>
    public void CancelPersonalCommands()
    {
        if (commands != null)
        {
            for (int i = Manager<CommandManager>.Instance.commands.Count - 1; i >= 0; i--)
            {
                Command command = Manager<CommandManager>.Instance.commands[i];
                if (command.assignee == commands)
                {
                    command.Cancel();
                }
            }
        }
    }
    public bool IsUpset()
    {
        return statusEffects.GetEffect("Upset") != null;
    }
    /// <summary>
    /// Non-humanoids and characters outside the player faction may always fight. Player humanoids
    /// may fight when a moment allows it, or when enlisted, upset, rabid, ordered to fight or
    /// capture this target, or assigned to Guarding.
    /// </summary>
    public bool AllowedToFight(Character target = null)
    {
        if (type.genus != CharacterType.Genus.Humanoid)
        {
            return true;
        }

        if (faction != Manager<FactionManager>.Instance.playerFaction)
        {
            return true;
        }
        if (moments.Count > 0)
        {
            foreach (Moment moment in moments)
            {
                if (moment.AllowedToFight(this, target))
                {
                    return true;
                }
            }
        }
        if (enlisted)
        {
            return true;
        }
        if (IsUpset())
        {
            return true;
        }
		if(rabid) {
			return true;
		}
        if (commands.command is FightCommand command && command.target == target)
        {
            return true;
        }
        if (commands.command is CaptureCharacterCommand capture && capture.target == target)
        {
            return true;
        }
        if (commands.jobs.Contains(Manager<CommandManager>.Instance.GetJob("Guarding")))
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Direct control also needs the pawn's opinion of itself to be above 0.
    /// </summary>
    public bool CanControl(bool reportNotice = false)
    {
        if (!CanMicro(reportNotice))
        {
            return false;
        }
        if (pawn.GetOpinionStrength(pawn) <= 0)
        {
            if (reportNotice)
            {
                Manager<SelectionManager>.Instance.DisplayNotice("Cannot Control: Self Esteem too low!");
            }
            return false;
        }
        return true;
    }
    /// <summary>
    /// Checks in sequence and, when asked, reports the first failure: dead, a moment forbidding
    /// orders, panic, downed, upset; and unless full control is on, outside the player faction
    /// without being an orderable ally, or a prisoner.
    /// </summary>
    public bool CanMicro(bool reportNotice = false)
    {
        if (dead)
        {
            if (reportNotice)
            {
                Manager<SelectionManager>.Instance.DisplayNotice("Cannot Order: Dead!");
            }
            return false;
        }
		foreach (Moment moment in moments){
			if (moment.PreventMicro(this)){
                if (reportNotice)
                {
                    Manager<SelectionManager>.Instance.DisplayNotice("Cannot Order: Moment In Progress!");
                }
                return false;
			}
		}
        if (panicing)
        {
            if (reportNotice)
            {
                Manager<SelectionManager>.Instance.DisplayNotice("Cannot Order: Panicing!");
            }
            return false;
        }
        if (downed)
        {
            if (reportNotice)
            {
                Manager<SelectionManager>.Instance.DisplayNotice("Cannot Order: Downed!");
            }
            return false;
        }
        if (IsUpset())
        {
            if (reportNotice)
            {
                Manager<SelectionManager>.Instance.DisplayNotice("Cannot Order: Upset!");
            }
            return false;
        }
        if (!Manager<CharacterManager>.Instance.fullControlEnabled)
        {
            if (!Manager<FactionManager>.Instance.IsPlayerFaction(faction) && !orderableAlly)
            {
                if (reportNotice)
                {
                    Manager<SelectionManager>.Instance.DisplayNotice("Cannot Order: Wrong Faction!");
                }
                return false;
            }
            if (pawn != null && pawn.title.type == PawnTitleType.Prisoner)
            {
                if (reportNotice)
                {
                    Manager<SelectionManager>.Instance.DisplayNotice("Cannot Order: Prisoner!");
                }
                return false;
            }
        }
        return true;
    }
    #endregion

    #region Portraits
    /// <summary>
    /// Portraits are for characters with a faction only. The current conversation pawn always has
    /// one; otherwise only player-faction members or orderable allies do, and the dead only for a
    /// day after death.
    /// </summary>
    public bool WantsPortrait()
    {
        if (faction == null)
        {
            return false;
        }
        if (pawn != null && pawn == Manager<ConversationManager>.Instance.pawn)
        {
            return true;
        }
        if (faction != Manager<FactionManager>.Instance.playerFaction && !orderableAlly)
        {
            return false;
        }
        if (dead && Manager<TimeManager>.Instance.seconds > timeOfDeath + TimeManager.SecondsPerDay)
        {
            return false;
        }
        return true;
    }
    #endregion
}
