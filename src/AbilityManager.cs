/*
 * Holds every registered ability type and runs the player's manual targeting of one ability at a
 * time. AbilityType constructors register into the type list, which GetAbilityType searches and
 * VisitAbilityTypes walks. BeginTargeting stores the ability and shows a prompt label. TryTarget
 * then validates a clicked actor and either activates on it or sends the character to use it. Tick
 * cancels targeting when the ability loses its owner, the right mouse button is pressed, or the
 * camera takes a third-person target.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class AbilityManager : Manager<AbilityManager> 
{
    [field: OctSaveIgnoreField]
    public List<AbilityType> mageAbilities { get; private set; } = new List<AbilityType>();

    [OctSaveIgnoreField]
    List<AbilityType> types = new List<AbilityType>();
    List<AbilityCharacterFacet> facets = new List<AbilityCharacterFacet>();

    [OctSaveIgnoreField]
    Ability targetingAbility = null;

    [OctSaveIgnoreField]
    UILabelBehavior targetingLabel;

    public AbilityManager()
    {
        targetingLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(ManagerBehavior.Instance.upperCenter, "").SetAlignment(TextAlignmentOptions.Top).SetFontStyle(FontStyles.Bold).SetFontSize(36).SetFontColor(ManagerBehavior.Instance.headerTextColor).SizeWidthToContent().SizeHeightToContent();
    }

    public override void BeginInitialization()
    {
        base.BeginInitialization();
        Manager<PropManager>.Instance.AddVisibileCategory("Ability Triggers", true);
    }

    public void AddAbilityType(AbilityType type)
    {
        types.Add(type);
    }

    public bool IsTargetingAbility()
    {
        return targetingAbility != null;
    }

    public void BeginTargeting(Ability ability)
    {
        // Clears any previous targeting first, so its trigger and label are reset.
        CancelTargeting();

        targetingAbility = ability;

        targetingLabel.SetText("Choose target for " + ability.type.name);

        if (targetingAbility.trigger != null)
        {
            targetingAbility.trigger.SetTargeting(true);
        }
    }

    public void TryTarget(Actor actor)
    {
        if (targetingAbility != null)
        {
            // An invalid target is ignored and targeting stays open.
            if (targetingAbility.type.targetType.TargetIsValid(actor))
            {
                if (targetingAbility.type.targetType.TargetWithinRange(targetingAbility, actor))
                {
                    targetingAbility.AddTarget(actor);

                    targetingAbility.TryActivate(true);

                    // If activation fails, targeting stays open so another target can be tried.
                    if (targetingAbility.active)
                    {
                        CancelTargeting();
                    }
                }
                else
                {
                    // issue move command for targeted ability
                    targetingAbility.IssueUseCommand(actor);
                    CancelTargeting();
                }
            }
        }
    }

    public void CancelTargeting()
    {
        if (targetingAbility != null)
        {
            if (targetingAbility.trigger != null)
            {
                targetingAbility.trigger.SetTargeting(false);
            }
            targetingLabel.SetText("");
            targetingAbility = null;
        }
    }

    public AbilityType GetAbilityType(string name)
    {
        foreach (AbilityType type in types)
        {
            if (type.name == name)
                return type;
        }
        return null;
    }

    public void VisitAbilityTypes(AbilityTypeVisitor visitor)
    {
        foreach (AbilityType type in types)
        {
            visitor(type);
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (targetingAbility != null)
        {
            // An ability removed from its facet, or whose facet lost its character, can no longer
            // be aimed.
            if (targetingAbility.abilities == null)
            {
                CancelTargeting();
            }
            else if (targetingAbility.abilities.character == null)
            {
                CancelTargeting();
            }

            // Cancelling is a no-op when already cleared, so this check still runs safely after
            // the ones above.
            if (Input.GetMouseButtonDown(1))
            {
                CancelTargeting();
                return;
            }


            // cancel targeting if the player changes third person target (i.e. enters building preview mode?) 
            if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
            {
                CancelTargeting();
            }
        }
    }
}
