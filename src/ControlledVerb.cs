/*
 * Drives a character directly from player input while it has a ControlledInstinct. Each Tick moves
 * by the control input scaled by the speed ramp, drains stamina while the sprint input is held,
 * and picks the run or strafe animation or the idle one. Facing follows movement unless the camera
 * is in third-person aiming, where it turns toward the aim point, or the instinct is defending,
 * where it turns along the camera's yaw. The verb completes once the instinct is gone.
 */
using System;

using UnityEngine;

public class ControlledVerb : Verb {
    /// <summary>
    /// Not saved; it only remembers whether sprint was held on the previous tick so the low-stamina
    /// sound plays once when sprinting starts.
    /// </summary>
    [OctSaveIgnoreField]
    private bool wasSprinting;

    public ControlledVerb() { }

    public ControlledVerb(OctSaveInitializer initializer) : base(initializer) { }

    /// <summary>
    /// Besides the base rules, this verb can take over a melee attack that allows chaining, or any
    /// other verb when the character CanMicro.
    /// </summary>
    public override bool CanTransitionTo(VerbCharacterFacet executor) {
        if (base.CanTransitionTo(executor)) {
            return true;
        }

        if (executor.verb is MeleeAttackVerb) {
            MeleeAttackVerb meleeAttackVerb = (MeleeAttackVerb)executor.verb;
            if (meleeAttackVerb.canChain) {
                return true;
            }
        } else if (executor.character.CanMicro()) {
            return true;
        }

        return false;
    }

    public override void Tick(float dt) {
        base.Tick(dt);

        ControlledInstinct controllable = executor.character.instincts.GetInstinctOfType<ControlledInstinct>();
        // Losing the instinct ends direct control.
        if (controllable == null) {
            Complete();
            return;
        }

        Vector3 input = executor.character.GetControlInput();
        if (input.magnitude > 0f) {
            executor.character.Moving();
            Vector3 delta = input * executor.character.moveSpeedRamp * dt;
            executor.character.Move(delta, dt, out Actor _dominant);

            if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Controlling.Sprint")) {
                // Drains 800/60, about 13.3 stamina per second while sprint is held; a 0.5 second
                // tick removes about 6.7.
                executor.character.stats.DeltaStat("Stamina", -dt * 800f / 60f);
                // Plays the warning only on the first sprinting tick and only if stamina is
                // already at or below zero.
                if (!wasSprinting && executor.character.stats.GetStatValue("Stamina") <= 0f) {
                    Manager<UIManager>.Instance.PlayAudio(
                        Manager<AudioManager>.Instance.global.GetHandle("InsufficientStamina"), 1f, 1f);
                }
                wasSprinting = true;
            } else {
                wasSprinting = false;
            }

            string anim = executor.character.strafeMovement ?
                "Armature|CombatStrafeForward" : "Armature|Run";
            // The animation restarts only when layer 0 is playing a different clip; otherwise only
            // its rate is changed so the running cycle is not reset.
            if (executor.character.animations.layers[0].anim != anim) {
                executor.character.animations.PlayAnimation(anim,
                    input.magnitude * executor.character.type.runRate *
                    executor.character.moveSpeedRamp);
            } else {
                executor.character.animations.AdjustRate(
                    input.magnitude * executor.character.type.runRate *
                    executor.character.moveSpeedRamp, 0);
            }

            // Faces the movement direction except while aiming or defending, whose facing is set
            // below.
            if (!Manager<CameraManager>.Instance.thirdPersonAiming &&
                !controllable.defending) {
                executor.character.SetForward(delta);
            }
        } else if (executor.character.animations.layers[0].anim != executor.character.idleAnimation) {
            // With no input, the idle animation is started once rather than restarted every tick.
            executor.character.animations.PlayAnimation(executor.character.idleAnimation);
        }

        if (Manager<CameraManager>.Instance.thirdPersonAiming) {
            Vector3 diff = Manager<CameraManager>.Instance.thirdPersonAimTarget - executor.character.pos;
            diff.y = 0f;
            diff.Normalize();
            executor.character.SetForward(diff);
        } else if (controllable.defending) {
            // Builds a forward vector from the camera rotation and drops its vertical part, so the
            // defending character turns with the camera's horizontal direction.
            Vector3 forward = Quaternion.Euler(Manager<CameraManager>.Instance.euler) * Vector3.forward;
            forward.y = 0f;
            forward.Normalize();
            executor.character.SetForward(forward);
        }
    }
}
