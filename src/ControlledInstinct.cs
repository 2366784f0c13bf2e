/*
 * Turns player input into movement, interactions, melee and ranged attacks and stamina use for a
 * character, and scores 50 only while that character is controlled and can be controlled. Each
 * Execute call reads the camera-relative movement keys, sphere-casts ahead to pick a focus target,
 * gathers that target's third-person interactions and resolves mouse input into aiming, defending,
 * queued or immediate attacks. It then may hand the body layer to a ControlledVerb, and draws or
 * stows weapons depending on how recent the last combat action was. AttemptVerb is the shared
 * entry point for starting verbs. Activate allocates the script context that holds a queued attack
 * and Deactivate frees it, so Execute relies on Activate having run first. Tick regenerates
 * stamina, and the two static focus lists are shared by every instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ControlledInstinct : Instinct, IOctSavePostLoad {
  /// <summary>
  /// Sizes the shared hit cache; SphereCastNonAlloc writes at most this many hits per cast, and any
  /// further hits are dropped.
  /// </summary>
  private const int MaxHits = 20;

  /// <summary>
  /// Filled with every eligible behavior the sphere casts find in the current Execute call; it is
  /// used only to prune focusScroll of targets that are no longer in view.
  /// </summary>
  private static List<ActorBehavior> focusWorkspace = new List<ActorBehavior>();
  /// <summary>
  /// Targets the player has scrolled past. Each entry adds 100 times (index + 1) to that target's
  /// score in AssessTarget, so index 0 adds 100 and index 1 adds 200, letting the next candidate
  /// win the focus.
  /// </summary>
  private static List<ActorBehavior> focusScroll = new List<ActorBehavior>();

  /// <summary>
  /// Realtime seconds when the character was last seen not falling; Jump is allowed only within
  /// 0.25 seconds of this.
  /// </summary>
  [OctSaveIgnoreField]
  private double lastGrounded;
  [OctSaveIgnoreField]
  private List<IThirdPersonInteraction> interactions = new List<IThirdPersonInteraction>();
  [OctSaveIgnoreField]
  private float lastStamina;
  private static RaycastHit[] hitCache = new RaycastHit[MaxHits];
  [OctSaveIgnoreField]
  private double mouseButtonDown;
  /// <summary>
  /// Holds a queued melee attack as "buffer" = "attack" plus its "direction". Allocated in Activate
  /// and freed and nulled in Deactivate; Execute and Interact use it without null checks.
  /// </summary>
  private OctScriptContext buffer;

  public bool inCombat { get; private set; }
  public bool defending { get; private set; }
  public TimeStamp lastAttack { get; private set; }
  /// <summary>
  /// Any nonzero value within 15 seconds of now keeps inCombat true at the end of Execute;
  /// TimeStamp.Zero means no recent combat.
  /// </summary>
  public TimeStamp lastCombatAction { get; private set; }
  public CharacterRangedAttackType lastRangedAttack { get; private set; }
  [field: OctSaveIgnoreField]
  public ActorBehavior lastInteractionTarget { get; private set; }
  [field: OctSaveIgnoreField]
  public IThirdPersonInteraction lastInteraction { get; private set; }
  /// <summary>
  /// Verb started by the last interaction or melee attack. Execute clears it once the verb has no
  /// executor, and a new interaction calls Failed on it before replacing it.
  /// </summary>
  public Verb lastInteractionVerb { get; private set; }
  public Verb bodyVerb { get; private set; }
  /// <summary>
  /// Realtime seconds until which movement may not interrupt a running melee or body verb;
  /// AttemptVerb pushes it half a second ahead.
  /// </summary>
  public double interruptBlock { get; private set; }
  [field: OctSaveIgnoreField]
  public Vector3 movementInput { get; private set; } = Vector3.zero;
  [OctSaveIgnoreField]
  private TimeStamp aimStarted;
  [OctSaveIgnoreField]
  private IThirdPersonInteraction interactInteraction;

  public ControlledInstinct() : base() {
  }

  public ControlledInstinct(OctSaveInitializer initializer) : base(initializer) {
  }

  /// <summary>
  /// Restores the stamina stat when loaded stats lack it; the null-conditional chain tolerates a
  /// load that has no character or stats yet.
  /// </summary>
  public void PostLoad() {
    if (this.instincts?.character?.stats != null && this.instincts.character.stats.GetStat("Stamina") == null) {
      this.instincts.character.stats.AddStat(Manager<CharacterManager>.Instance.staminaStat);
    }
  }

  public override void SetInstincts(InstinctCharacterFacet instincts) {
    base.SetInstincts(instincts);
    // Stamina exists only while this instinct is attached: it is added here and removed by name in
    // Destroy.
    instincts.character.stats.AddStat(Manager<CharacterManager>.Instance.staminaStat);
  }
  public override void Destroy() {
    this.instincts?.character?.stats?.RemoveStat("Stamina");
    base.Destroy();
  }

  public override float Score() {
    // 50 only while the character is both flagged as controlled and allowed to be controlled;
    // otherwise 0.
    if (this.instincts.character.controlled && this.instincts.character.CanControl()) {
      return 50f;
    }
    return 0f;
  }

  public override void Activate() {
    base.Activate();
    // Must happen before Execute, which reads and writes the buffer without checking for null.
    this.buffer = OctScriptContext.AllocateContext();
    this.instincts.character.SetRelaxSpot(RelaxSpot.None);
  }

  /// <summary>
  /// Returns the character to normal play: it resets combat timing, stows the drawn weapon
  /// (secondary before primary), ends any ControlledVerb or ranged upper verb, clears the camera
  /// target and drops or stores everything carried.
  /// </summary>
  public override void Deactivate() {
    base.Deactivate();
    if (this.buffer != null) {
      this.buffer.Free();
      this.buffer = null;
    }
    this.lastAttack = TimeStamp.Zero;
    this.lastCombatAction = TimeStamp.Zero;
    this.lastRangedAttack = null;
    if (this.inCombat) {
      this.inCombat = false;
      if (this.instincts.character.inventory.IsDrawn("Secondary")) {
        this.instincts.character.inventory.Stow("Secondary");
      } else if (this.instincts.character.inventory.IsDrawn("Primary")) {
        this.instincts.character.inventory.Stow("Primary");
      }
      this.instincts.character.SetStrafeMovement(false);
    }
    this.lastInteractionTarget = null;
    // The focus lists are static, so they are emptied to keep a stale focus from carrying into the
    // next controlled session.
    focusWorkspace.Clear();
    focusScroll.Clear();
    if (this.instincts.character.bodyVerbs.verb is ControlledVerb) {
      this.instincts.character.bodyVerbs.verb.Complete();
    }
    if (this.instincts.character.upperVerbs.verb is RangedAttackUpperVerb) {
      this.instincts.character.upperVerbs.verb.Complete();
    }
    Manager<CameraManager>.Instance.SetThirdPersonControlTarget(null);
    this.instincts.character.DropOrStoreAll();
  }

  public override NeedDeltaReason ComfortState() {
      // Being controlled counts as a comfort change of -5 under the reason "Controlled".
      return new NeedDeltaReason("Controlled", -5f);
  }
  /// <summary>
  /// While a melee attack is running, this starts a new interaction only if the attack can chain
  /// and stamina is above zero. Otherwise it starts when no interaction verb is live, or when the
  /// interaction or its target differs from the last one. Repeating the same interaction on the
  /// same target while its verb is live does nothing.
  /// </summary>
  private void Interact(IThirdPersonInteraction interaction) {
    if (interaction != null) {
      bool flag = false;
      if (interaction.available) {
        if (this.instincts.character.bodyVerbs.verb is MeleeAttackVerb ma) {
          if(this.instincts.character.stats.GetStatValue("Stamina") > 0) {
            flag = ma.canChain;
          } else {
            Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("InsufficientStamina"));
          }
        } else if (this.lastInteractionVerb == null) {
          flag = true;
        } else if (interaction != this.lastInteraction) {
          flag = true;
        } else if (interaction.target != this.lastInteraction.target) {
          flag = true;
        }
      }
      if (flag) {
        Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Control.Interact");
        // Starting an interaction drops any queued attack, fails the previous interaction verb and
        // leaves combat by stowing every weapon.
        this.buffer.Clear();
        if (this.lastInteractionVerb != null) {
          this.lastInteractionVerb.Failed();
          this.lastInteractionVerb = null;
        }
        if (this.inCombat) {
          this.inCombat = false;
          this.instincts.character.inventory.StowAll();
          this.instincts.character.SetStrafeMovement(false);
        }
        bool flag2 = false;
        // A generic interaction counts as done at once; a verb interaction counts only if
        // AttemptVerb accepts its verb.
        if (interaction is GenericThirdPersonInteraction interact) {
          interact.interact();
          flag2 = true;
        } else if (interaction is VerbThirdPersonInteraction verbInteract) {
          Verb verb = verbInteract.createVerb();
          if (this.AttemptVerb(verb)) {
            flag2 = true;
            this.lastInteractionVerb = verb;
          }
        }
        // Zeroing the combat timestamps makes the check at the end of Execute treat the character
        // as out of combat.
        if (flag2) {
          this.lastInteraction = interaction;
          this.lastAttack = TimeStamp.Zero;
          this.lastCombatAction = TimeStamp.Zero;
          this.lastRangedAttack = null;
        }
      }
    }
  }
  public void Interact() {
    // Input is ignored unless the camera has a third-person target and the cursor is hidden, for
    // example while the selection popup is open.
    if (Manager<CameraManager>.Instance.thirdPersonTarget != null && !Manager<CameraManager>.Instance.thirdPersonCursor) {
      this.Interact(this.interactInteraction);
    }
  }
  public void InteractMore() {
    if (Manager<CameraManager>.Instance.thirdPersonTarget != null && !Manager<CameraManager>.Instance.thirdPersonCursor) {
      // A popup is shown only when there are more choices than the default one. With
      // interactInteraction set and two interactions it opens; with one it falls back to Interact.
      // The cursor stays visible until the window closes, unless the game is quitting, and any
      // choice goes through the private Interact checks.
      if(this.interactions.Count > (this.interactInteraction != null ? 1 : 0)) {
        Manager<CameraManager>.Instance.SetThirdPersonCursor(true);
        UIWindowBehavior windowBehavior = Manager<UIManager>.Instance.AddPopupWindow(true, false, false);
        UISelectionPopupWindowContents contents = windowBehavior.InstanceContents<UISelectionPopupWindowContents>();
        foreach (IThirdPersonInteraction interaction in this.interactions) {
          contents.AddOption(interaction.name, interaction, null);
        }
        contents.AddCallback((string selection, object obj) => {
          this.Interact(obj as IThirdPersonInteraction);
        });
        windowBehavior.onClose += () => {
          if (!ManagerBehavior.Instance.quitting) {
            Manager<CameraManager>.Instance.SetThirdPersonCursor(false);
          }
        };
      } else {
        this.Interact();
      }
    }
  }
  public void Drop() {
    if (Manager<CameraManager>.Instance.thirdPersonTarget != null && !Manager<CameraManager>.Instance.thirdPersonCursor) {
      // Dropping ends a carry upper verb; other upper verbs are left alone.
      if (this.instincts.character.upperVerbs.verb is CarryUpperVerb carryVerb) {
        carryVerb.Complete();
      }
    }
  }

  public void Jump() {
    // Jumping is allowed up to 0.25 realtime seconds after leaving the ground, and the 10 stamina
    // is charged only if the JumpVerb is accepted.
    if (Manager<CameraManager>.Instance.thirdPersonTarget != null && !Manager<CameraManager>.Instance.thirdPersonCursor && Manager<TimeManager>.Instance.realtimeSeconds - this.lastGrounded <= 0.25) {
      if (this.AttemptVerb(new JumpVerb())) {
        this.instincts.character.stats.DeltaStat("Stamina", -10f, float.MinValue, float.MaxValue);
      }
    }
  }

  /// <summary>
  /// UpperVerbs go to the upper layer and every other verb goes to the body layer. On success the
  /// current command is marked blocked and any relax spot is left, and only body verbs are
  /// remembered in bodyVerb. interruptBlock is moved forward even when the attempt fails.
  /// </summary>
  public bool AttemptVerb(Verb potVerb) {
    this.interruptBlock = Manager<TimeManager>.Instance.realtimeSeconds + 0.5;
    if (potVerb is UpperVerb) {
      if (this.instincts.character.upperVerbs.AttemptTransition(potVerb)) {
        this.instincts.character.commands.command?.BlockedFor(this.instincts.character.commands.command.executor);
        if ((this.instincts.character.relaxSpot.valid)) {
          this.instincts.character.SetRelaxSpot(RelaxSpot.None);
        }

        return true;
      }
    }else {
      if (this.instincts.character.bodyVerbs.AttemptTransition(potVerb)) {
        this.instincts.character.commands.command?.BlockedFor(this.instincts.character.commands.command.executor);
        if ((this.instincts.character.relaxSpot.valid)) {
          this.instincts.character.SetRelaxSpot(RelaxSpot.None);
        }
        this.bodyVerb = potVerb;
        return true;
      }

    }
    return false;
  }

  /// <summary>
  /// Compares kinds of target rather than identity, so a chained swing may move to another actor of
  /// the same type; two null targets compare as equal.
  /// </summary>
  Type AttackTargetTypeOrNull(Actor target) { return target == null ? null : target.GetType(); }
  public override void Execute() {
    base.Execute();
    // A verb with no executor is no longer running, so these references are dropped before they
    // are used below.
    if(bodyVerb != null && bodyVerb.executor == null) {
      bodyVerb = null;
    }
    if (lastInteractionVerb != null && lastInteractionVerb.executor == null) {
      lastInteractionVerb = null;
    }
    // Prompts are cleared here and rebuilt later in this call, so any that are not re-added
    // disappear.
    Manager<CameraManager>.Instance.ClearThirdPersonControls();
    if (!instincts.character.falling) {
      lastGrounded = Manager<TimeManager>.Instance.realtimeSeconds;
    }
    movementInput = Vector3.zero;

    // direction starts as camera forward. Forward or back can be combined with right or left, and
    // right wins if both are held; right or left alone gives a pure sideways direction. With no
    // key held during a melee attack, direction follows the attack target, or the attack's own
    // direction when it has no target.
    Vector3 direction = CameraController.Instance.camera.transform.forward;
    if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Controlling.Move.Forward")) {
      direction = CameraController.Instance.camera.transform.forward;
      movementInput = CameraController.Instance.camera.transform.forward;
      if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Controlling.Move.Right")) {
        direction += CameraController.Instance.camera.transform.right;
        direction.Normalize();
        movementInput += CameraController.Instance.camera.transform.right;
      } else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Controlling.Move.Left")) {
        direction += -CameraController.Instance.camera.transform.right;
        direction.Normalize();
        movementInput += -CameraController.Instance.camera.transform.right;
      }
    } else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Controlling.Move.Back")) {
      direction = -CameraController.Instance.camera.transform.forward;
      movementInput = -CameraController.Instance.camera.transform.forward;
      if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Controlling.Move.Right")) {
        direction += CameraController.Instance.camera.transform.right;
        direction.Normalize();
        movementInput += CameraController.Instance.camera.transform.right;
      } else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Controlling.Move.Left")) {
        direction += -CameraController.Instance.camera.transform.right;
        direction.Normalize();
        movementInput += -CameraController.Instance.camera.transform.right;
      }
    } else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Controlling.Move.Right")) {
      direction = CameraController.Instance.camera.transform.right;
      movementInput = CameraController.Instance.camera.transform.right;
    } else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Controlling.Move.Left")) {
      direction = -CameraController.Instance.camera.transform.right;
      movementInput = -CameraController.Instance.camera.transform.right;
    } else if (this.instincts.character.bodyVerbs.verb is MeleeAttackVerb mSpin) {
      if(mSpin.target != null) {
        direction = mSpin.target.pos - this.instincts.character.pos;
        direction.Normalize();
      } else {
        direction = mSpin.direction;
      }
    }
    // The vertical component is taken from the camera's forward, so the casts and swings tilt with
    // the camera's pitch.
    direction.y = CameraController.Instance.camera.transform.forward.y;
    direction.Normalize();

    // Flattened to the ground plane; with no key held it stays zero, because Unity's normalized
    // returns zero for a zero vector.
    movementInput = new Vector3(movementInput.x, 0, movementInput.z).normalized;

    bool combatSettingsPass = false;
    // Targeting and combat input run only outside build mode and while the cursor is hidden.
    if (Manager<PropManager>.Instance.buildMode == BuildingMode.None && !Manager<CameraManager>.Instance.thirdPersonCursor) {
      combatSettingsPass = true;
    }

    // Reset on every call; only a held left button in the non-aiming branch sets it again.
    this.defending = false;
    if (combatSettingsPass) {
      ActorBehavior interactionTarget = null;
      // Casts three spheres that step outward and widen as they shorten: j = 0 starts 0.6 up with
      // radius 0.1 and length 1.4, j = 1 starts 0.2 ahead with radius 0.3 and length 1.0, and j =
      // 2 starts 0.4 ahead with radius 0.5 and length 0.6. The lowest metric wins; when combatOnly
      // is true, only hostile props and enemy characters may win.
      void AssessTarget(bool combatOnly) {
        interactionTarget = null;
        float interactionTargetMetric = float.MaxValue;
        for (int j = 0; j < 3; j++) {
          int hits = Physics.SphereCastNonAlloc(instincts.character.pos + Vector3.up * 0.6f + (direction * (0.2f * j)), (0.1f + (0.2f * j)), direction, hitCache, (1.4f - (0.4f * j)));
          for (int i = 0; i < hits; i++) {
            if (hitCache[i].collider != null) {
              ActorBehavior behavior = hitCache[i].collider.gameObject.GetComponentInParent<ActorBehavior>();
              // Skips the character itself, anything attached to it, and destroyed or off-map
              // actors.
              if (behavior != null && behavior.actor != null && !behavior.actor.destroyed && !behavior.actor.offMap && behavior.actor != this.instincts.actor && behavior.actor.attachedTo != this.instincts.actor && behavior != interactionTarget) {
                // Recorded before the later filters, so an item held by something attached to the
                // character, or an item being dropped, still keeps its focusScroll entry.
                focusWorkspace.Add(behavior);
                if (behavior.actor.attachedTo == null || behavior.actor.attachedTo.attachedTo != this.instincts.actor) {
                  if (!(behavior.actor is ItemActor item && item.storageState == ItemActor.StorageState.Dropping)) {
                    // The metric is hit distance plus 5 per cast step plus any scroll penalty. For
                    // example, a door hit at 0.8 in the second cast scores 0.8 + 5 - 0.5 = 5.3,
                    // while a living enemy hit at 1.0 in the first cast scores 1 - 1 - 10000 =
                    // -10000 and outranks it.
                    float metric = hitCache[i].distance;
                    metric += 5 * j;
                    if (focusScroll.Contains(behavior)) {
                      metric += 100 * (focusScroll.IndexOf(behavior) + 1);
                    }
                    bool combatTarget = false;
                    if (behavior is PropBaseBehavior propTarget && !Manager<FactionManager>.Instance.IsPlayerFaction(propTarget.prop.faction)) {
                        combatTarget = true;
                        metric -= 25;
                    }
                    if (behavior is DoorPropBehavior) {
                      metric -= 0.5f;
                    }else if (behavior is CharacterBehavior characterTarget) {
                      if (!characterTarget.character.dead) {
                        metric -= 1;
                        if (this.instincts.character.AreEnemies(characterTarget.character, true)) {
                          combatTarget = true;
                          // While the character is downed, enemies get only a -50 bonus instead of
                          // -10000, so other targets can still compete.
                          if (this.instincts.character.downed) {
                            metric -= 50;
                          } else {
                            metric -= 10000;
                          }
                        } else if (characterTarget.character.huntCommand != null) {
                          metric -= 25;
                        } else if (characterTarget.character.slaughterCommand != null) {
                          metric -= 10;
                        }
                      }
                    } else if (behavior is BlobDebrisBehavior) {
                      metric += 10;
                    }
                    if ((!combatOnly || combatTarget) && metric < interactionTargetMetric) {
                      interactionTarget = behavior;
                      interactionTargetMetric = metric;
                    }
                  }
                }
              }
            }
          }
        }
      }
      focusWorkspace.Clear();
      // A mouse-wheel move sends the current target to the end of focusScroll, which gives it the
      // largest penalty so the next candidate takes focus.
      if (this.lastInteractionTarget != null && Input.mouseScrollDelta.y != 0) {
        focusScroll.Remove(this.lastInteractionTarget);
        focusScroll.Add(this.lastInteractionTarget);
      }
      AssessTarget(false);
      this.lastInteractionTarget = interactionTarget;

      // Iterates backwards so RemoveAt does not skip entries; targets not seen in this call lose
      // their scroll penalty.
      for (int i = focusScroll.Count - 1; i >= 0; i--) {
        if (!focusWorkspace.Contains(focusScroll[i])) {
          focusScroll.RemoveAt(i);
        }
      }

      // Only characters become the camera's interactee; other targets pass null through the as
      // cast.
      Manager<CameraManager>.Instance.SetThirdPersonInteractee(interactionTarget as CharacterBehavior);

      IThirdPersonInteraction attackInteraction = null;
      // Interact-type entries are listed, and the highest priority is kept, with ties keeping the
      // first seen. Secondary entries are only listed. Attack entries are ignored during a melee
      // attack; otherwise the highest priority is kept.
      void AssessInteraction(IThirdPersonInteraction potInteraction) {
        if (potInteraction.type == ThirdPersonInteractionType.Interact) {
          interactions.Add(potInteraction);
          if (interactInteraction == null) {
            interactInteraction = potInteraction;
          } else if (potInteraction.priority > interactInteraction.priority) {
            interactInteraction = potInteraction;
          }
        } else if (potInteraction.type == ThirdPersonInteractionType.Secondary) {
          interactions.Add(potInteraction);
        } else if (potInteraction.type == ThirdPersonInteractionType.Attack) {
          if (!(this.instincts.character.bodyVerbs.verb is MeleeAttackVerb)) {
            if (attackInteraction == null) {
              attackInteraction = potInteraction;
            } else if (potInteraction.priority > attackInteraction.priority) {
              attackInteraction = potInteraction;
            }
          }
        }
      }

      attackInteraction = null;
      void ProcessInteractions() {
        // Recomputed from scratch every call, so the prompts and the Interact key always match the
        // current target.
        this.interactions.Clear();
        this.interactInteraction = null;
        if (interactionTarget != null) {
          interactionTarget.actor.VisitThirdPersonInteractions(this.instincts.character, AssessInteraction);
        }

        bool aggressive = false;
        Actor violenceVictim = null;
        // Enemies, humanoids without a faction, humanoids under a slaughter command, and started
        // non-player props become the melee victim directly, and any attack interaction is
        // discarded for them. Otherwise an attack interaction makes the target actor the victim.
        if (interactionTarget is CharacterBehavior characterTarget) {
          Character victim = characterTarget.character;
          if (victim != null && !victim.dead) {
            if (this.instincts.character.AreEnemies(victim, true)) {
              violenceVictim = victim;
              attackInteraction = null;
            } else if (victim.type.genus == CharacterType.Genus.Humanoid) {
              if (victim.faction == null) {
                violenceVictim = characterTarget.character;
                attackInteraction = null;
              } else if (characterTarget.character.slaughterCommand != null) {
                violenceVictim = characterTarget.character;
                attackInteraction = null;
              }
            }
          }
        } else if (interactionTarget is PropBehavior propTarget && propTarget.prop.buildStarted && !Manager<FactionManager>.Instance.IsPlayerFaction(propTarget.prop.faction)) {
          violenceVictim = propTarget.prop;
          attackInteraction = null;
        }
        if (attackInteraction != null && attackInteraction.type == ThirdPersonInteractionType.Attack) {
          violenceVictim = interactionTarget.actor;
        }

        // A running ranged attack keeps its type. Otherwise, holding the right button with a
        // ranged attack available selects it, and lastRangedAttack is cleared when none is
        // available.
        CharacterRangedAttackType potRangedAttackByState = null;
        if (this.instincts.character.upperVerbs.verb is RangedAttackUpperVerb rav) {
          potRangedAttackByState = rav.attack;
        } else {
          CharacterRangedAttackType potRangedAttack = this.instincts.character.GetRangedAttackType(false);
          if (potRangedAttack != null) {
            if (Input.GetMouseButton(1)) {
              potRangedAttackByState = potRangedAttack;
            }
          } else if (this.lastRangedAttack != null) {
            this.lastRangedAttack = null;
          }
        }

        // Mages pay no stamina to fire and can switch out of a chainable melee attack with no
        // stamina.
        bool mageStaminaFree = this.instincts.character.pawn.mage;

        // Aiming needs the body layer in a ControlledVerb. During a chainable melee attack the
        // switch needs stamina or mage status; a melee attack that cannot chain cancels the aim
        // and the queued attack; any failed switch cancels the aim.
        if (potRangedAttackByState != null && !(this.instincts.character.bodyVerbs.verb is ControlledVerb)) {
          if (this.instincts.character.bodyVerbs.verb is MeleeAttackVerb ma) {
            if (ma.canChain) {
              if (mageStaminaFree || this.instincts.character.stats.GetStatValue("Stamina") > 0) {
                if (!this.AttemptVerb(new ControlledVerb())) {
                  potRangedAttackByState = null;
                }
              } else {
                potRangedAttackByState = null;
                Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("InsufficientStamina"));
              }
            } else {
              this.buffer.Clear();
              potRangedAttackByState = null;
            }
          } else if (!this.AttemptVerb(new ControlledVerb())) {
            potRangedAttackByState = null;
          }
        }

        if (!Manager<CameraManager>.Instance.thirdPersonAiming) {
          if (potRangedAttackByState != null) {
            aimStarted = Manager<TimeManager>.Instance.seconds;
            Manager<CameraManager>.Instance.SetThirdPersonAiming(true);
          }
        } else {
          // Aiming stays on while a ranged upper verb is still running, even after the right
          // button is released.
          if (potRangedAttackByState == null && !(this.instincts.character.upperVerbs.verb is RangedAttackUpperVerb)) {
            Manager<CameraManager>.Instance.SetThirdPersonAiming(false);
          }
        }

        // While aiming, each call counts as combat and forgets interactions, but only until the
        // ranged verb starts. A left press fires at the camera's aim target at a cost of (0.2 + 1
        // - roll) × 10; a roll of 0.7 costs 5.
        if (potRangedAttackByState != null) {
          if (!(this.instincts.character.upperVerbs.verb is RangedAttackUpperVerb)) {
            this.lastCombatAction = Manager<TimeManager>.Instance.seconds;
            this.lastRangedAttack = potRangedAttackByState;
            this.lastInteraction = null;
            this.lastInteractionVerb = null;
            this.buffer.Clear();
            if (Input.GetMouseButtonDown(0)) {
              if (this.AttemptVerb(new RangedAttackUpperVerb(Manager<CameraManager>.Instance.thirdPersonAimTarget, potRangedAttackByState, RangedAttackSafety.None))) {
                this.lastAttack = Manager<TimeManager>.Instance.seconds;
                if (!mageStaminaFree) {
                  this.instincts.character.stats.DeltaStat("Stamina", -(0.2f + (1 - this.instincts.character.DistributedRoll("Ranged"))) * 10f, float.MinValue, float.MaxValue);
                }
              }
            }
          }
        } else {
          if (Input.GetMouseButtonDown(0)) {
            this.mouseButtonDown = Manager<TimeManager>.Instance.realtimeSeconds;
          }
          // Holding the button defends and keeps combat alive; after 0.25 seconds of holding, any
          // queued attack is dropped.
          if (Input.GetMouseButton(0)) {
            this.defending = true;
            this.lastCombatAction = Manager<TimeManager>.Instance.seconds;
            this.lastRangedAttack = null;
            if (Manager<TimeManager>.Instance.realtimeSeconds - this.mouseButtonDown >= 0.25) {
              this.buffer.Clear();
            }
          } else if (Input.GetMouseButtonUp(0) && Manager<TimeManager>.Instance.realtimeSeconds - this.mouseButtonDown < 0.25) {
            // A click during a melee attack counts only when the victim is of the same type as the
            // current target. A chainable attack swings now; otherwise the attack and its
            // direction are queued for later.
            if (this.instincts.character.bodyVerbs.verb is MeleeAttackVerb ma) {
              if (AttackTargetTypeOrNull(violenceVictim) == AttackTargetTypeOrNull(ma.target)) {
                if (ma.canChain) {
                  if (this.instincts.character.stats.GetStatValue("Stamina") > 0) {
                    aggressive = true;
                  } else {
                    Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("InsufficientStamina"));
                  }
                } else {
                  if (this.instincts.character.stats.GetStatValue("Stamina") > 0) {
                    this.buffer.SetValue("buffer", "attack");
                    this.buffer.SetValue("direction", direction);
                  } else {
                    Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("InsufficientStamina"));
                  }
                }
              }
            } else {
              aggressive = true;
            }
          } else {
            // Replays a queued attack once the melee attack can chain, or once no melee attack is
            // running, as long as stamina remains. It uses the stored direction and re-casts with
            // combatOnly, so only hostiles are picked and all interactions are discarded.
            if (this.buffer.GetValue("buffer") is "attack") {
              bool valuable = false;
              if (this.instincts.character.bodyVerbs.verb is MeleeAttackVerb ma) {
                if (ma.canChain) {
                  if (AttackTargetTypeOrNull(violenceVictim) == AttackTargetTypeOrNull(ma.target)) {
                    if (this.instincts.character.stats.GetStatValue("Stamina") > 0) {
                      valuable = true;
                    } else {
                      this.buffer.Clear();
                    }
                  } else {
                    this.buffer.Clear();
                  }
                }
              } else {
                if (this.instincts.character.stats.GetStatValue("Stamina") > 0) {
                  valuable = true;
                } else {
                  this.buffer.Clear();
                }
              }
              if (valuable) {
                direction = this.buffer.GetValue<Vector3>("direction");
                AssessTarget(true);
                violenceVictim = interactionTarget != null ? interactionTarget.actor : null;
                this.interactions.Clear();
                this.interactInteraction = null;
                attackInteraction = null;
                aggressive = true;
                Manager<CameraManager>.Instance.SetThirdPersonInteractee(interactionTarget as CharacterBehavior);
              }
            }
          }
          if (aggressive) {
            if (attackInteraction == null) {
              bool valuableStamina = false;
              // A random right-hand attack is chosen, and a random left-hand one replaces it when
              // InWindow reports the right-hand animation inside the given window.
              string attackAnim = this.instincts.character.type.rightAttacks[UnityEngine.Random.Range(0, this.instincts.character.type.rightAttacks.Count)];
              if (this.instincts.character.bodyVerbs.verb is MeleeAttackVerb) {
                valuableStamina = true;
              }
              if (this.instincts.character.animations.InWindow(attackAnim, 0f, 0.875f, 0.25f)) {
                attackAnim = this.instincts.character.type.leftAttacks[UnityEngine.Random.Range(0, this.instincts.character.type.leftAttacks.Count)];
              }

              if (violenceVictim != null) {

                Verb attackVerb = new MeleeAttackVerb(violenceVictim, attackAnim, false);
                if (this.AttemptVerb(attackVerb)) {
                  this.lastCombatAction = Manager<TimeManager>.Instance.seconds;
                  this.lastAttack = Manager<TimeManager>.Instance.seconds;
                  this.lastInteractionVerb = attackVerb;
                  // Chaining from a running melee attack doubles the cost: with a roll of 0.7 a
                  // fresh swing costs 0.5 × 10 = 5 and a chained one costs 10.
                  this.instincts.character.stats.DeltaStat("Stamina", -(0.2f + (1 - this.instincts.character.DistributedRoll("Melee"))) * (valuableStamina ? 20 : 10), float.MinValue, float.MaxValue);

                  this.buffer.Clear();
                  this.lastInteraction = null;
                  this.lastRangedAttack = null;
                }
              } else {

                // With no victim, the swing goes along direction instead of at an actor.
                Verb attackVerb = new MeleeAttackVerb(direction, attackAnim);
                if (this.AttemptVerb(attackVerb)) {
                  this.lastCombatAction = Manager<TimeManager>.Instance.seconds;
                  this.lastAttack = Manager<TimeManager>.Instance.seconds;
                  this.lastInteractionVerb = attackVerb;
                  this.instincts.character.stats.DeltaStat("Stamina", -(0.2f + (1 - this.instincts.character.DistributedRoll("Melee"))) * (valuableStamina ? 20 : 10), float.MinValue, float.MaxValue);

                  this.buffer.Clear();
                  this.lastInteraction = null;
                  this.lastRangedAttack = null;
                }
              }
            } else {
              // Mirrors the private Interact. It runs only when no melee attack is active, and
              // when a verb is live it needs a different target or name from lastInteraction; a
              // null lastInteraction with a live verb blocks it.
              if (attackInteraction.type == ThirdPersonInteractionType.Attack) {
                bool potLastValid = false;
                if (attackInteraction.available && !(this.instincts.character.bodyVerbs.verb is MeleeAttackVerb)) {
                  if (this.lastInteractionVerb == null) {
                    potLastValid = true;
                  } else {
                    if (this.lastInteraction != null) {
                      if (attackInteraction.target != this.lastInteraction.target) {
                        potLastValid = true;
                      }else if (attackInteraction.name != this.lastInteraction.name) {
                        potLastValid = true;
                      }
                    }
                  }
                }
                if (potLastValid) {
                  if (this.lastInteractionVerb != null) {
                    this.lastInteractionVerb.Failed();
                    this.lastInteractionVerb = null;
                  }
                  if (this.inCombat) {
                    this.inCombat = false;
                    this.instincts.character.inventory.StowAll();
                    this.instincts.character.SetStrafeMovement(false);
                  }
                  bool flag2 = false;
                  if (attackInteraction is GenericThirdPersonInteraction interact) {
                    interact.interact();
                    flag2 = true;
                  } else if (attackInteraction is VerbThirdPersonInteraction verbInteract) {
                    Verb verb = verbInteract.createVerb();
                    if (this.AttemptVerb(verb)) {
                      flag2 = true;
                      this.lastInteractionVerb = verb;
                    }
                  }
                  if (flag2) {
                    this.lastAttack = TimeStamp.Zero;
                    this.lastCombatAction = TimeStamp.Zero;
                    this.lastInteraction = attackInteraction;
                    this.lastRangedAttack = null;
                  }
                }
              }
            }
          }

          // These are only filled while visiting interactionTarget, so the target is shown
          // whenever any of them is set.
          if (attackInteraction != null || this.interactInteraction != null || this.interactions.Count > 0) {
            Manager<CameraManager>.Instance.SetThirdPersonControlTarget(interactionTarget.actor);
            if (interactionTarget.actor is Character character) {
              Manager<CameraManager>.Instance.SetThirdPersonControlTargetText(character.GetName(), CharacterBehavior.GetCharacterColor(character));
            } else {
              Manager<CameraManager>.Instance.SetThirdPersonControlTargetText(interactionTarget.actor.GetName());
            }
          }else {
            Manager<CameraManager>.Instance.SetThirdPersonControlTarget(null);
          }
          if(attackInteraction != null) {
            Manager<CameraManager>.Instance.AddThirdPersonControl("[L Click]", attackInteraction.name, attackInteraction.available);
          }
          if (this.interactInteraction != null) {
            Manager<CameraManager>.Instance.AddThirdPersonControl(Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Controlling.Interact", true, true), this.interactInteraction.name, this.interactInteraction.available);
          }
          // Uses the same test as InteractMore, so the More prompt appears exactly when that key
          // would open the popup.
          if(this.interactions.Count > (this.interactInteraction != null ? 1 : 0)) {
            Manager<CameraManager>.Instance.AddThirdPersonControl(Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Controlling.InteractMore", true, true), "More");
          }
          if (this.instincts.character.upperVerbs.verb is CarryUpperVerb) {
            Manager<CameraManager>.Instance.AddThirdPersonGlobalControl(Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Controlling.DropAll", true, true), "Drop All");
          }
        }
      }

      ProcessInteractions();
    } else {
      // Outside targeting, all focus state is dropped. In build mode the label names the build
      // type and uses the disabled colour while there are no preview actors.
      this.interactions.Clear();
      this.interactInteraction = null;

      this.lastInteractionTarget = null;
      focusWorkspace.Clear();
      focusScroll.Clear();
      Manager<CameraManager>.Instance.SetThirdPersonControlTarget(null);
      if (Manager<PropManager>.Instance.buildMode != BuildingMode.None && Manager<PropManager>.Instance.buildType != null) {
        if(Manager<PropManager>.Instance.previewActors.Count > 0) {
          Manager<CameraManager>.Instance.SetThirdPersonControlTargetText("Build " + Manager<PropManager>.Instance.buildType.name);
        } else {
          Manager<CameraManager>.Instance.SetThirdPersonControlTargetText("Build " + Manager<PropManager>.Instance.buildType.name, ManagerBehavior.Instance.disabledTextColor);
        }
      }
    }
    // Decides whether to hand the body to a ControlledVerb. Jump and interp verbs are never cut. A
    // melee attack is cut only if it can chain, nothing is queued and stamina remains, and then
    // only by movement after interruptBlock or by a remembered ranged attack. Commands are cut by
    // movement. Idle is cut at once, or only by movement at a relax spot. Other verbs this
    // instinct started are cut by movement after interruptBlock.
    if (!(this.instincts.character.bodyVerbs.verb is ControlledVerb)) {
      bool needPassthrough = false;
      Verb priorityVerb = this.instincts.character.bodyVerbs.verb;
      if (priorityVerb is JumpVerb || priorityVerb is InterpVerb) {
      } else if (priorityVerb is MeleeAttackVerb ma) {
        if (!ma.canChain || this.buffer.GetValue<string>("buffer") == "attack") {
        } else if (this.instincts.character.stats.GetStatValue("Stamina") > 0) {
          if (movementInput.magnitude > 0) {
            if (Manager<TimeManager>.Instance.realtimeSeconds > this.interruptBlock) {
              needPassthrough = true;
            }
          } else if (this.lastRangedAttack != null) {
            needPassthrough = true;
          }
        } else {
          Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("InsufficientStamina"));
        }
      } else if (this.instincts.character.commands.command != null) {
        if (movementInput.magnitude > 0) {
          needPassthrough = true;
        }
      } else if (this.instincts.character.bodyVerbs.verb is IdleVerb) {
        if (this.instincts.character.relaxSpot.valid) {
          if (movementInput.magnitude > 0) {
            needPassthrough = true;
          }
        } else {
          needPassthrough = true;
        }
      } else if (this.bodyVerb != null) {
        if (movementInput.magnitude > 0 && Manager<TimeManager>.Instance.realtimeSeconds > this.interruptBlock) {
          needPassthrough = true;
        }
      }
      if (needPassthrough) {
        if(this.AttemptVerb(new ControlledVerb())) {
          this.buffer.Clear();
        }
      }
    }

    // Within 15 seconds of the last combat action, the secondary weapon is drawn after a
    // secondary-weapon ranged attack and the primary otherwise, and strafing follows aiming or
    // defending. Leaving combat stows one weapon, secondary first.
    if (!this.lastCombatAction.IsZero() && Manager<TimeManager>.Instance.seconds < this.lastCombatAction + 15) {
      this.inCombat = true;
      if (this.lastRangedAttack is SecondaryWeaponCharacterRangedAttackType) {
        if (!this.instincts.character.inventory.IsDrawn("Secondary")) {
          this.instincts.character.inventory.Draw("Secondary");
        }
      } else {
        if (!this.instincts.character.inventory.IsDrawn("Primary")) {
          this.instincts.character.inventory.Draw("Primary");
        }
      }
      this.instincts.character.SetStrafeMovement(Manager<CameraManager>.Instance.thirdPersonAiming || this.defending);
    } else {
      if (this.inCombat) {
        this.inCombat = false;
        if (this.instincts.character.inventory.IsDrawn("Secondary")) {
          this.instincts.character.inventory.Stow("Secondary");
        } else if (this.instincts.character.inventory.IsDrawn("Primary")) {
          this.instincts.character.inventory.Stow("Primary");
        }
        this.instincts.character.SetStrafeMovement(false);
      }
    }
  }
  /// <summary>
  /// Once 2 seconds have passed since the last stamina loss, stamina regenerates at 800/60, about
  /// 13.3 per second; a dt of 0.1 adds about 1.33. Within those 2 seconds, the out-of-stamina sound
  /// plays once, when the value first falls from above zero to zero or below.
  /// </summary>
  public override void Tick(float dt) {
    base.Tick(dt);
    if (this.instincts?.character?.stats is StatFacet stats && stats.GetStat("Stamina") is Stat stamina) {
      if (Manager<TimeManager>.Instance.seconds > stamina.lastLoss + 2) {
        stats.DeltaStat("Stamina", dt * 800f / 60f, float.MinValue, float.MaxValue);
      }else {
        if(this.lastStamina > 0 && stamina.GetValue() <= 0) {
          Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("OutOfStamina"));
        }
      }
      this.lastStamina = stamina.GetValue();
    }
  }
}
