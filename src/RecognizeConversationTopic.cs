/*
 * Lists the nobles and serfs of the player kingdom, sorted and filterable, so the ruler can
 * publicly recognize one of them. Hovering an option previews how others would react to that
 * recognition. Choosing one queues the ruler's line, records a Recognized moral interaction while
 * reactions are routed to the conversation, and makes the member celebrate. Only one recognition
 * is allowed per instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RecognizeConversationTopic : ConversationTopic
{
    private List<Pawn> members = new List<Pawn>();
    private string filter;
    /// <summary>
    /// Set on the first choice. StillRelevant then returns false, so RootConversationTopic.Chosen
    /// removes the topic.
    /// </summary>
    private bool recognizedSomeone;

    public RecognizeConversationTopic()
    {
        // Only the Noble and Serf title types are listed. Any other title type is left out.
        foreach (var pawn in Manager<KingdomManager>.Instance.playerKingdom.members)
        {
            if (pawn.title.type == PawnTitleType.Noble)
            {
                members.Add(pawn);
            }
            else if (pawn.title.type == PawnTitleType.Serf)
            {
                members.Add(pawn);
            }
        }
        // The list is sorted by short name, while captions show the full name from GetName.
        members.Sort((a, b) =>
        {
            return a.GetShortName().CompareTo(b.GetShortName());
        });
    }

    public RecognizeConversationTopic(OctSaveInitializer initializer) : base(initializer)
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
        return "Recognize Accomplishments...";
    }

    public override int GetOptionCount()
    {
        return members.Count;
    }

    public override string GetOptionCaption(int entry)
    {
        return "Recognize Accomplishments of " + members[entry].GetName();
    }

    public override bool StillRelevant(OctScriptContext context)
    {
        return !recognizedSomeone;
    }

    public override void DisplayOptionTooltip(UIWindowBehavior popup, int entry)
    {
        base.DisplayOptionTooltip(popup, entry);

        // The context is a temporary allocation that only lives for this preview, so it is freed
        // after the tooltip contents are built.
        OctScriptContext context = OctScriptContext.AllocateContext();
        context.SetValue("ruler", Manager<ConversationManager>.Instance.ruler);
        context.SetValue("interactee", members[entry]);
        // The provider names the Recognized interaction and the context keys, with the ruler
        // acting and the hovered member as interactee. The preview therefore uses the same
        // interaction type that OptionChosen records.
        ReactionTooltipWindowContents.BucketReactions(new MoralInteractionReactionProvider(Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Recognized"), "ruler", "ruler", "interactee", "opposee"), context, false);
        popup.InstanceContents<ReactionTooltipWindowContents>();
        context.Free();
    }

    public override void OptionChosen(int entry)
    {
        recognizedSomeone = true;

        var member = members[entry];

        Manager<ConversationManager>.Instance.QueueLine(Manager<ConversationManager>.Instance.ruler, "Let us take a moment to recognize " + member.GetName() + " for their efforts.");
        // The callback is registered only while the MoralInteractionInformation is created, so
        // only the reactions it causes are shown as reactions to the ruler's speech.
        Manager<PawnManager>.Instance.RegisterDeltaCallback(Manager<ConversationManager>.Instance.ShowReactionToNewSpeechInformation);
        new MoralInteractionInformation(Manager<ConversationManager>.Instance.ruler, member, Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Recognized"));
        Manager<PawnManager>.Instance.DeregisterDeltaCallback(Manager<ConversationManager>.Instance.ShowReactionToNewSpeechInformation);

        member.character.Celebrate(5f, 10f);
    }
}
