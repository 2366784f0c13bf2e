/*
 * Keeps a character's abilities and decides when new ones arrive. AddAbility attaches an ability
 * and, for player characters, records a history event and any research log for an assigned job's
 * stat that the ability modifies; the facet then ticks its abilities, sums their attribute
 * modifiers and destroys them. ChooseRandomAbility makes a weighted draw over every registered
 * ability type, and non-player, non-mage characters draw one automatically in Tick once their
 * level passes five levels per owned ability. A pending list from SetAbilityChoices blocks further
 * offers until it is cleared.
 */
using System.Collections.Generic;
using UnityEngine;

public class AbilityCharacterFacet : CharacterFacet
{
    public List<Ability> abilities { get; private set; } = new List<Ability>();

    /// <summary>
    /// Pending choices offered to the character; while this is set, CanOfferNewAbility returns
    /// false.
    /// </summary>
    public List<AbilityType> choices;
    int lastLevelAbilityOffered;

    public AbilityCharacterFacet(Character character) : base(character, null)
    {
    }

    public AbilityCharacterFacet(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public override void Destroyed()
    {
        // Counting down keeps the loop valid if an ability's Destroyed call removes it from this
        // list.
        for (int i = abilities.Count - 1; i >= 0; --i)
        {
            abilities[i].Destroyed();
        }

        base.Destroyed();
    }

    public void AddAbility(Ability ability)
    {
        // record log entries to player research logs for skill acquisitions
        AbilityLearnedSkillResearchLogEntry entry = null;
        // These carry the matched stat across the add, so the maximum level can be compared before
        // and after the ability is attached.
        string attributeName = null;
        bool changed = false;
        int previousMax = 0;
        if (Manager<FactionManager>.Instance.IsPlayerFaction(character.faction))
        {
            if (Manager<FactionManager>.Instance.IsPlayerFaction(character.faction))
            {
                // does this ability affect a trained/assigned attribute?   try using actions first
                foreach (AbilityActionType action in ability.type.actions)
                {
                    StatModifierAbilityActionType statModifier = action as StatModifierAbilityActionType;
                    if (statModifier != null)
                    {
                        attributeName = statModifier.stat;
                        Job job = Manager<CommandManager>.Instance.GetJobFromAttribute(attributeName);
                        if (job != null)
                        {
                            if (character.commands.IsAssignedTo(job.name))
                            {
                                if (Manager<ResearchManager>.Instance.IsRelevantToResearch(attributeName))
                                {
                                    if (entry == null) entry = new AbilityLearnedSkillResearchLogEntry(character.pawn,ability.type);
                                    changed = true;
                                    // Read before the ability is listed and attached, so the later
                                    // difference includes its effect.
                                    previousMax = character.GetMaxModifiedAttributeLevel(attributeName, false);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            new AbilityChangeHistoryEvent(character, ability.type, true);
        }

        abilities.Add(ability);
        
        ability.SetAbilities(this);

        // Example: a maximum of 8 before and 10 after logs 10 with a change of 2.
        if (changed && attributeName!=null)
        {
            int newMax = character.GetMaxModifiedAttributeLevel(attributeName, false);
            new MaxSkillChangedResearchLogEntry(character.pawn,attributeName, newMax, newMax - previousMax);
        }
    }

    public void RemoveAbility(Ability ability)
    {   
        if (Manager<FactionManager>.Instance.IsPlayerFaction(character.faction))
        {
            new AbilityChangeHistoryEvent(character, ability.type, false);
        }
        ability.SetAbilities(null);

        abilities.Remove(ability);
    }

    public void AddAbilityOfType(AbilityType type)
    {
        AddAbility(new Ability(type));

        lastLevelAbilityOffered = (abilities.Count + 1) * 5 - 1;   //  ugly..
        // Toast, celebration and job reassignment only happen for player characters during play,
        // so abilities granted outside play or to other factions pass silently.
        if (ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing &&
                Manager<FactionManager>.Instance.IsPlayerFaction(character.faction))
        {
            Manager<ToastManager>.Instance.QueueToast(character.GetName() + " gained the " + type.name + " Ability!", ToastStinger.Positive);

            character.Celebrate();

            Manager<CommandManager>.Instance.AutoAssignJobsDirty();
        }
    }

    public Ability GetAbility(AbilityType type)
    {
        foreach (Ability ability in abilities)
        {
            if (ability.type == type)
                return ability;
        }
        return null;
    }

    public void SetAbilityChoices(List<AbilityType> choices)
    {
        this.choices = choices;
        lastLevelAbilityOffered = (abilities.Count + 1) * 5;
    }

    public void ClearAbilityChoices()
    {
        choices = null;
    }

    public bool CanOfferNewAbility()
    {
        // The threshold is five levels per owned ability plus one: with two abilities, the next
        // offer needs level 15.
        return choices == null && character.level >= (abilities.Count + 1) * 5;
    }

    public void AddRandomAbility()
    {
        AddAbilityOfType(ChooseRandomAbility());
    }

    public void DumpAbilities()
    {
        for (int i = abilities.Count - 1; i >= 0; --i)
        {
            abilities[i].Destroyed();
        }
        abilities.Clear();
    }

    /// <summary>
    /// Roulette draw: a first pass sums every type's score, then each roll walks the types,
    /// subtracting scores until the roll fits. Each copy already owned multiplies a type's score by
    /// 0.1, and a type owned more times than its limit is skipped. With limit 1, a type owned once
    /// still counts at a tenth; owned twice, it is skipped.
    /// </summary>
    public AbilityType ChooseRandomAbility(List<AbilityType> ignore = null)
    {
        float totalScore = 0;
        Manager<AbilityManager>.Instance.VisitAbilityTypes((AbilityType type) =>
        {
            int matches = 0;
            float exclude = 1;
            foreach (Ability a in abilities)
            {
                if (a.type == type)
                {
                    exclude *= 0.1f;

                    if (++matches > type.limit)
                        return;
                }
            }

            // Example: score 10, weight 2 and one owned copy give 10 * 2 * 0.1 = 2.
            float score = type.ScoreForSelection(this) * type.weight * exclude;
            totalScore += score;
        });

        AbilityType chosenType = null;
        do
        {
            // If every score is zero, the roll is zero and the first type not skipped is taken,
            // since 0 <= 0.
            float roll = totalScore * Random.value;
            chosenType = null;
            Manager<AbilityManager>.Instance.VisitAbilityTypes((AbilityType type) =>
            {
                if (chosenType != null)
                    return;

                int matches = 0;
                float exclude = 1;
                foreach (Ability a in abilities)
                {
                    if (a.type == type)
                    {
                        exclude *= 0.1f;

                        if (++matches > type.limit)
                            return;
                    }
                }

                float score = type.ScoreForSelection(this) * type.weight * exclude;
                if (roll <= score)
                {
                    chosenType = type;
                    return;
                }

                roll -= score;
            });
        } while (ignore != null && ignore.Contains(chosenType));
        return chosenType;
    }

    public Ability GetRangedAbility()
    {
        foreach (Ability a in abilities)
        {
            if (a.activation is SpellRangedAttackAbilityActivation)
                return a;
        }
        return null;
    }

    public float GetAvailableAttributeModifier(string name, bool available = false)
    {
        float value = 0;
        foreach (var ability in abilities)
        {
            value += ability.GetAvailableAttributeModifier(name, available);
        }
        return value;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        // Only non-mage, living, non-player characters gain abilities automatically. With no
        // abilities, the first comes at level 6, since the comparison is strict.
        if (!(character.pawn.mage || character.dead || Manager<FactionManager>.Instance.IsPlayerFaction(character.faction)))
        {
            if ((abilities.Count + 1) * 5 < character.level)
            {
                lastLevelAbilityOffered = character.level;
                AddRandomAbility();
            }
        }


        // Counting down keeps the loop valid if a tick removes the current ability from the list.
        for (int i = abilities.Count - 1; i >= 0; --i)
        {
            abilities[i].Tick(dt);
        }
    }
}
