using System;
using System.Collections.Generic;
using UnityEngine;

public class Ability
{
    public AbilityType type { get; private set; }
    public AbilityCharacterFacet abilities { get; private set; }
    public AbilityActivation activation { get; private set; }
    public UIPopupTriggerIconBehavior trigger { get; private set; }
    public bool active { get; private set; }
    public bool deactivating { get; private set; }
    public List<Actor> targets { get; private set; } = new List<Actor>();
    public List<AbilityAction> actions { get; private set; } = new List<AbilityAction>();

    public Ability(AbilityType type)
    {
        this.type = type;

        this.activation = (AbilityActivation)Activator.CreateInstance(this.type.activation.activationType, new object[] { this });
    }
    public Ability(OctSaveInitializer initializer)
    {
    }


    public void Destroyed()
    {
        Deactivate(AbilityResolution.Cancelled);

        if (this.trigger != null)
        {
            this.trigger.Cleanup();
            this.trigger = null;
        }
    }

    /// <summary>
    /// Sums stat deltas this ability would add if activated; returns 0 while active or for
    /// non-active activations, so nothing is counted twice.
    /// </summary>
    public float GetAvailableAttributeModifier(string name, bool available=false)
    {
        float total = 0.0f;

        if (!active)
        {
            ActiveAbilityActivation a = this.activation as ActiveAbilityActivation;
            if (a != null)
            {
                // When available is true, only abilities that could fire right now contribute.
                if (!available || a.CanActivate())
                {
                    foreach (AbilityActionType action in type.actions)
                    {
                        StatModifierAbilityActionType sma = action as StatModifierAbilityActionType;
                        if (sma != null && sma.stat == name)
                            total += sma.delta;
                    }
                }
            }
        }

        return total;
    }

    /// <summary>
    /// 1) Determines if Ability can be activated, 2) determines who is targeted by Ability, 3) activates the activation, 4) begins Ability actions, 5) notifies UI associated with Ability, 6) marks Ability as active
    /// </summary>
    /// <returns>TRUE if activation Command should be marked FINISHED or FALSE if Ability is deactivated; should the Command be aborted?</returns>
    public virtual bool TryActivate(bool manual = false)
    {
        // Targets are cleared on every failure path so a failed attempt leaves no stale targets
        // behind.
        if (!this.activation.CanActivate())
        {
            this.targets.Clear();
            return false;
        }

        if (this.type.targetType != null)
        {
            if (!this.type.targetType.CollectTargets(this, manual))
            {
                this.targets.Clear();
                return false;
            }
        }

        // Abilities with delays or long runtimes may set a flag to deactivate it once they expire; 
        // This prevents such Abilities from ticking or doing other per-frame Activate-based stuff like consuming a charge
        // and doing targeting
        if (this.activation.Activate())
        {
            // Sound plays only for player-triggered use, not autocast or passive activation.
            if (manual)
                Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("AbilityTriggered"), 1.0f, 1.0f);

            // Execute the action(s) of the Ability
            for (int k = 0; k < this.type.actions.Count; k++)
                this.type.actions[k].Begin(this);

            // Notify UI associated with Ability
            if (this.trigger != null)
                this.trigger.Activated();

            // Set after actions begin, so actions see active as false during their Begin.
            this.active = true;

            return true; // Command that triggered Ability should not be aborted
        }
        else
        {
            this.targets.Clear();
            return false; // Command that triggered Ability should be aborted
        }
    }

    public void AddTarget(Actor actor)
    {
        this.targets.Add(actor);
    }

    public Actor FirstTarget()
    {
        if (targets.Count > 0)
        {
            return targets[0];
        }
        else
        {
            return null;
        }
    }

    public void AddAction(AbilityAction action)
    {
        this.actions.Add(action);
    }

    public void RemoveAction(AbilityAction action)
    {
        this.actions.Remove(action);
    }
    public UseAbilityOnCommand useCmd { get; private set; }

    public void IssueUseCommand(Actor target)
    {
        // Without an owning character and command queue there is nothing to queue the use command
        // on.
        if (this.abilities == null)
            return;

        if (this.abilities.character == null)
            return;

        if (this.abilities.character.commands == null)
            return;

        this.useCmd = new UseAbilityOnCommand(this.abilities.character, this, target);
        // The trigger's queued marker is cleared when the command is destroyed, keeping it in step
        // with useCmd.
        this.useCmd.onDestroy += ClearUseCommand;

        // When a command is running, the use is added as its child instead of replacing it.
        if (this.abilities.character.commands.command != null)
            this.abilities.character.commands.command.AttemptExecuteChild(this.useCmd);
        else
            this.abilities.character.commands.AttemptExecute(this.useCmd, false, false);

        if (this.trigger != null)
            this.trigger.SetQueued(true);
    }

    public void ClearUseCommand(Command command)
    {
        if (this.trigger != null)
            this.trigger.SetQueued(false);

        this.useCmd = null;
    }


    public void AbilityTriggeredFromUI()
    {
        if (this.activation is ActiveAbilityActivation)
        {
            // Selected-target abilities enter targeting mode first; all others try to fire
            // immediately.
            if (this.type.targetType is SelectedAbilityTargetType)
                Manager<AbilityManager>.Instance.BeginTargeting(this);
            else
                TryActivate(true);
        }
    }

    /// <summary>
    /// Deactivates the activation, ends the actions and clears the targets. While this is being called,
    /// member variable this.deactivating is TRUE.
    /// </summary>
    protected virtual void Deactivated(AbilityResolution resolution)
    {
        this.activation.Deactivate();

        // Notify Actions
        for (int k = this.actions.Count - 1; k >= 0; k--)
            this.actions[k].End(resolution);

        this.targets.Clear();

        this.deactivating = false;
        this.active = false;
    }

    public void Deactivate(AbilityResolution resolution)
    {
        if (!this.active)
            return;

        // Guards against re-entry when an action's End calls Deactivate again.
        if (this.deactivating)
            return;

        this.deactivating = true;

        this.Deactivated(resolution);
    }

    /// <summary>
    /// Update on Ability.
    /// </summary>
    /// <param name="dt">Delta-time.</param>
    public virtual void Tick(float dt)
    {
        this.activation.Tick(dt);

        if (this.active)
        {
            // The loop stops early if an action deactivates the ability mid-tick.
            for (int k = this.actions.Count - 1; k >= 0 && this.active; k--) // Active may be set false as actions are removed
                this.actions[k].Tick(dt);
        }

        ActiveAbilityActivation activeAct = this.activation as ActiveAbilityActivation;
        if (activeAct != null && !ManagerBehavior.Instance.isMainMenu)
        {
            CharacterBehavior charBehav = this.abilities.character.behavior as CharacterBehavior;
            if (charBehav != null)
            {
                bool cancelledJob = false; //if player must cancel current job to activate ability!

                bool showTrigger = (this.abilities.character.commands.command != null);
                if (showTrigger)
                {
                    // The trigger only shows while the current command uses a skill this ability
                    // covers.
                    if (!this.type.attributes.Contains(this.abilities.character.commands.command.RelevantSkill()))
                        showTrigger = false;
                    else
                    {
                        ResearchCommand r = this.abilities.character.commands.command as ResearchCommand;
                        if (r != null)
                        {
                            var entry = r.GetEntry();
                            if (entry != null && this.abilities.character.stats.GetStatValue(entry.skill) < entry.requiredSkill)
                            {
                                // Research below the entry's required skill rules out manual use,
                                // but autocast may still fire.
                                cancelledJob = true;
                            }
                        }
                    }
                }

                if (showTrigger && !activeAct.CanActivate())
                {
                    // Cannot activate because of charges
                    showTrigger = false;
                }

                if (showTrigger && this.type.targetType != null && !this.type.targetType.CanActivate(this))
                {
                    // Cannot activate because of targets not available (example: ability is triggered by attack)
                    showTrigger = false;
                }

                //Cooldown: Updated always, regardless of will or not to show
                if (showTrigger)
                    this.relevantCooldown -= Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                else
                    this.relevantCooldown = 0.25f;

                //If turned off every time this check runs, can_show will be turned off
                bool can_show = false;

                // Neither manual nor autocast use happens while downed, resting or already
                // casting.
                if (this.relevantCooldown <= 0 && !this.abilities.character.downed && !this.abilities.character.resting && !(this.abilities.character.bodyVerbs.verb is CastAbilityVerb)) // Can't be busy
                {
                    if (!cancelledJob && this.abilities.character.CanMicro(false)) // manual
                    {
                        // We can manually activate the Ability
                        if ((Manager<CameraManager>.Instance.thirdPersonTarget == null || Manager<CameraManager>.Instance.thirdPersonCursor) && Manager<PropManager>.Instance.IsVisible("Ability Triggers") && !Manager<CameraManager>.Instance.cinematic)
                        {
                            // Can only manually use an Ability if we can mouseover units (in third person cam)
                            can_show = true;
                        }
                    }
                    else if (type.autocast)   // autocast
                    {
                        // Do not say this is autocast - TryActivate is on that! This is automated by conditions!!
                        TryActivate(false);
                    }
                }

                if (can_show)
                {
                    if (this.trigger == null)
                    {
                        // Create and show the ability trigger
                        this.trigger = Manager<UIManager>.Instance.AddPopupTriggerIcon(charBehav);
                        this.trigger.SetTexture(this.type.icon);
                        this.trigger.AddLeftClickHandler(AbilityTriggeredFromUI);
                        // The tooltip text is built on demand, so name changes show without
                        // recreating the icon.
                        this.trigger.SetTooltipProvider(new UIElementBehaviorTooltipProvider(popup =>
                        {
                            TextTooltipWindowContents.InstanceTooltip(popup, "Trigger " + abilities.character.GetName() + "'s " + type.name + " Ability<br>" + type.description);
                        }));

                        // Restores the queued marker when the icon is recreated while a use
                        // command is still pending.
                        this.trigger.SetQueued(this.useCmd != null);
                    }
                }
                else
                {
                    // Try to hide the trigger (might not exist - doesnt matter)
                    if (this.trigger != null)
                    {
                        this.trigger.Cleanup();
                        this.trigger = null;
                    }
                }
            }
        }
    }

    public void SetTrigger(UIPopupTriggerIconBehavior trigger)
    {
        this.trigger = trigger;
    }

    [OctSaveIgnoreField]
    private float relevantCooldown;

    public virtual void SetAbilities(AbilityCharacterFacet abilities)
    {
        this.abilities = abilities;

        // Passive abilities activate as soon as they are given an owner.
        if (abilities != null && this.activation is PassiveAbilityActivation)
        {
            this.TryActivate(false);
        }
    }
}
