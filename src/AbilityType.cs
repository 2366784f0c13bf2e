/*
 * Data-defined ability kind holding its activation, target rule and list of actions, plus the
 * scoring used to pick random abilities. Each non-default instance registers itself with the
 * ability manager on construction.
 */
using System.Collections.Generic;
using UnityEngine;

public delegate void AbilityTypeVisitor(AbilityType type);

public class AbilityType : OctDatGlobal
{
    public string name { get; private set; }
    public string description { get; private set; }

    public bool autocast { get; private set; } = true;

    public bool spell { get; private set; }

    public AbilityActivationType activation { get; private set; }
    public AbilityTargetType targetType { get; private set; }

    public List<AbilityActionType> actions { get; private set; } = new List<AbilityActionType>();

    public Texture icon { get; private set; }
    public Texture modifierIcon { get; private set; }

    public List<string> attributes { get; private set; } = new List<string>();

    /// <summary>
    /// The default limit never excludes a type from random draws.
    /// </summary>
    public int limit { get; private set; } = int.MaxValue;
    public float weight { get; private set; } = 1;

    /// <summary>
    /// Takes the best attribute. For each attribute, the score is its raw potential plus the
    /// preference for the first job using it, floored at zero, plus the current stat value. Spells
    /// score 0, so they are never drawn at random. Example: potential 3, preference -5 and stat 4
    /// give max(0, -2) + 4 = 4.
    /// </summary>
    public virtual float ScoreForSelection(AbilityCharacterFacet abilities)
    {
        if (spell)
            return 0;

        float score = 0;
        foreach (string attribute in attributes)
        {
            float item = abilities.character.GetAttributeRawPotential(attribute);

            // include the character's preference for any jobs owned by this attribute
            foreach (var job in Manager<CommandManager>.Instance.jobs)
            {
                if (job.relevantAttribute == attribute)
                {
                    item += abilities.character.GetJobPreference(job.name);
                    break;
                }
            }

            // include the effects of current skill levels, since they may not have trained the most relevant skill to a notable level
            item = Mathf.Max(0, item) + abilities.character.stats.GetStatValue(attribute);

            if (item > score)
                score = item;
        }

        return score;
    }

    public AbilityType(OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
        {
            Manager<AbilityManager>.Instance.AddAbilityType(this);
        }
    }
}
