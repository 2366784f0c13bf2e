/*
 * Job definition built from data through an OctDat initializer and registered with the
 * CommandManager as it is built. It holds an ordered list of command types that callers look up by
 * position, and hooks that subclasses override to react when a character takes the job or drops
 * it. A character's level in the job comes either from the character's overall level, when
 * levelBased is set, or from an attribute. That attribute is the one named by attribute, or the
 * job's own name when none is given.
 */
using System.Collections.Generic;

public class Job : OctDatGlobal, ISubject, IGrammarIsDefectiveNoun
{
    public string name;
    public string tooltip;

    public List<string> nouns = new List<string>();
    public List<CommandType> commands { get; private set; } = new List<CommandType>();

    public int CommandTypeCount()
    {
        return commands.Count;
    }

    public int CommandTypeIndex(CommandType commandType)
    {
        // Returns -1 when the command type is not in this job's list.
        return commands.IndexOf(commandType);
    }

    /// <summary>
    /// Left null, the job name doubles as the attribute name.
    /// </summary>
    string attribute = null;
    public bool levelBased;
    public float basePriority;

    public float work;
    public float workforce;

    public Job(OctDatGlobalInitializer initializer) : base(initializer)
    {
        // Objects built for defaults are not registered, so only real job definitions reach the
        // command manager.
        if (!initializer.forDefaults)
        {
            Manager<CommandManager>.Instance.AddJob(this);
        }
    }

    public virtual void JobAssigned(Character character)
    {
    }

    public virtual void JobUnassigned(Character character)
    {

    }

    public string relevantAttribute
    {
        get
        {
            // Level-based jobs have no attribute, so callers must handle a null name.
            if (levelBased)
            {
                return null;
            }
            return attribute ?? name;
        }
    }

    public float GetLevel(Character character, bool includeBuffs = true)
    {
        if (levelBased)
        {
            return character.level;
        }
        // With buffs, the highest modified level is used; without them, the raw stat value.
        if (includeBuffs)
        {
            return character.GetMaxModifiedAttributeLevel(relevantAttribute);
        }
        return character.stats.GetStatRawValue(relevantAttribute);
    }

    public string GetLevelAndPotential(Character character)
    {
        if (levelBased)
        {
            return character.level.ToString();
        }
        return character.GetAttributeLevelAndPotential(relevantAttribute);
    }

    /// <summary>
    /// Fixed weight: 0.5 for level-based jobs, 0.75 for attribute-based ones.
    /// </summary>
    public float GetImportance(float opinionDot = 0f)
    {
        if (levelBased)
        {
            return 0.5f;
        }
        else
        {
            return 0.75f;
        }
    }

    public string GetName()
    {
        return name;
    }

    public string GetLogName()
    {
        return name;
    }

    public override string ToString()
    {
        return name;
    }

    public bool IsDefectiveNoun(OctScriptContext context)
    {
        // Answers true in every context.
        return true;
    }
}
