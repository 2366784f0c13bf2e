/*
 * Second step of swaying: offers Upwards or Downwards for one subject, has the ruler speak the
 * matching line, and creates SwayedOpinionInformation with a weight of +1 or -1. It stays relevant
 * only while the parent sway topic has not been used.
 */
using UnityEngine;
using SimpleJSON;

public class SwayDirectionConversationTopic : ConversationTopic {
    private ISubject subject;
    private SwayConversationTopic sway;

    public SwayDirectionConversationTopic(SwayConversationTopic sway, ISubject subject) {
        this.sway = sway;
        this.subject = subject;
    }

    public SwayDirectionConversationTopic(OctSaveInitializer initializer) : base(initializer) { }

    public override string GetCaption() {
        return "Sway Opinion of " + subject + "...";
    }

    public override int GetOptionCount() {
        return 2;
    }

    public override string GetOptionCaption(int entry) {
        if(entry == 0) {
            return "Upwards";
        }
        return "Downwards";
    }

    public override bool StillRelevant(OctScriptContext context) {
        return sway.StillRelevant(context);
    }

    public override void OptionChosen(int entry) {
        // Marks the parent first, so both topics drop out once a direction is chosen.
        sway.Swayed();
        if(entry == 0) {
            Manager<ConversationManager>.Instance.QueueLine(Manager<ConversationManager>.Instance.ruler, "We must come to love " + subject.GetName() + ".");
        } else {
            Manager<ConversationManager>.Instance.QueueLine(Manager<ConversationManager>.Instance.ruler, "We must embrace our hatred of " + subject.GetName() + ".");
        }
        
        // The reaction callback is registered only around creating the information, so only the
        // opinion changes that it causes are shown as reactions to this speech.
        Manager<PawnManager>.Instance.RegisterDeltaCallback(new PawnOpinionDeltaCallback(Manager<ConversationManager>.Instance.ShowReactionToNewSpeechInformation));
        new SwayedOpinionInformation(Manager<ConversationManager>.Instance.ruler, subject, entry == 0 ? 1.0f : -1.0f);
        Manager<PawnManager>.Instance.DeregisterDeltaCallback(new PawnOpinionDeltaCallback(Manager<ConversationManager>.Instance.ShowReactionToNewSpeechInformation));
    }
}
