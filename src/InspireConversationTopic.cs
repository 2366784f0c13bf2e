/*
 * Offers one option per job that is not level-based, sorted by name and filterable by text.
 * Choosing a job gives every member of the player kingdom a random, temporary "Inspired" bonus to
 * that job's relevant attribute, marks job assignment for rework, and has the ruler announce it.
 * The topic can be used once per instance and then reports itself no longer relevant.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class InspireConversationTopic : ConversationTopic
{
    private List<Job> jobs = new List<Job>();
    private string filter;
    /// <summary>
    /// Set by OptionChosen. Once true, StillRelevant returns false, so RootConversationTopic.Chosen
    /// removes this topic.
    /// </summary>
    private bool inspired;

    public InspireConversationTopic()
    {
        foreach (var job in Manager<CommandManager>.Instance.jobs)
        {
            if (job.levelBased)
            {
                continue;
            }

            jobs.Add(job);
        }
        // Options are indexed by position in this sorted list, so entry numbers from the UI map
        // straight to jobs.
        jobs.Sort((a, b) =>
        {
            return a.name.CompareTo(b.name);
        });
    }

    public InspireConversationTopic(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public override void FilterOptions(string filter)
    {
        this.filter = filter;
    }

    public override string GetFilter()
    {
        return this.filter;
    }

    public override bool CanFilterOptions()
    {
        return true;
    }

    public override string GetCaption()
    {
        return "Inspire Efforts...";
    }

    public override int GetOptionCount()
    {
        return jobs.Count;
    }

    public override string GetOptionCaption(int entry)
    {
        return "Inspire " + jobs[entry].GetName() + " Efforts";
    }

    public override bool StillRelevant(OctScriptContext context)
    {
        return !inspired;
    }

    public override void OptionChosen(int entry)
    {
        inspired = true;

        Job job = jobs[entry];
        foreach (var pawn in Manager<KingdomManager>.Instance.playerKingdom.members)
        {
            // Each pawn gets its own roll. Cubing the random value skews the amount low: 0.8 gives
            // 0.512 × 5 = 2.56, which floors to 2. The result is clamped to at least 1 and reaches
            // 5 only at a value of 1.
            int amount = Mathf.Max(OctoberMath.FloorToInt(Mathf.Pow(UnityEngine.Random.value, 3) * 5), 1);
            // The duration is 1 to 6 days. A value of 0.64 gives 0.64^1.5 = 0.512, so 1 + 2.56 =
            // 3.56 days.
            float time = (1f + Mathf.Pow(UnityEngine.Random.value, 1.5f) * 5) * TimeManager.SecondsPerDay;
            pawn.character.stats.AddStatModifier(job.relevantAttribute, "Inspired", amount, time);
        }
        Manager<CommandManager>.Instance.AutoAssignJobsDirty();

        Manager<ConversationManager>.Instance.QueueLine(Manager<ConversationManager>.Instance.ruler, "We must double our " + job.GetName() + " efforts!");
        // The callback is registered only around the creation of InspiredInformation, so just the
        // deltas raised by that information reach ShowReactionToNewSpeechInformation.
        Manager<PawnManager>.Instance.RegisterDeltaCallback(Manager<ConversationManager>.Instance.ShowReactionToNewSpeechInformation);
        new InspiredInformation(Manager<ConversationManager>.Instance.ruler, job);
        Manager<PawnManager>.Instance.DeregisterDeltaCallback(Manager<ConversationManager>.Instance.ShowReactionToNewSpeechInformation);
    }
}
