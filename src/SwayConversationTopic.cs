/*
 * Conversation topic for swaying opinions of a subject, offering one option per
 * ConversationManager subject with no offset. Choosing a subject pushes a
 * SwayDirectionConversationTopic, which calls Swayed once a direction is picked. From then on this
 * topic, and through it the direction topic, is no longer relevant.
 */
using UnityEngine;
using SimpleJSON;

public class SwayConversationTopic : ConversationTopic {
    private string filter;
    private bool swayed;

    public void Swayed() { swayed = true; }
    
    public SwayConversationTopic() { }
    public SwayConversationTopic(OctSaveInitializer initializer) : base(initializer) { }

    public override void FilterOptions(string filter) {
        this.filter = filter;
    }

    public override string GetFilter() {
        return filter;
    }

    public override bool CanFilterOptions() {
        return true;
    }

    public override string GetCaption() {
        return "Sway Opinions...";
    }

    public override int GetOptionCount() {
        return Manager<ConversationManager>.Instance.subjects.Count;
    }

    public override string GetOptionCaption(int entry) {
        return "Sway Opinions of " + Manager<ConversationManager>.Instance.subjects[entry].GetName() + "...";
    }

    public override bool StillRelevant(OctScriptContext context) {
        // Swaying is allowed only once per topic instance.
        return !swayed;
    }

    public override void DisplayOptionTooltip(UIWindowBehavior popup, int entry) {
        ISubject subject = Manager<ConversationManager>.Instance.subjects[entry];
        // Hovering an option shows the subject's opinions tooltip.
        UIOpinionsWindowContents.InstanceTooltip(popup, subject, "Opinions");
    }

    /// <summary>
    /// Beyond the base filter, only subjects of the kingdom, kingdoms, pawns and generated item
    /// types are offered; every other subject is hidden.
    /// </summary>
    public override bool OptionFiltered(int entry) {
        if(base.OptionFiltered(entry)) {
            return true;
        }
        ISubject subject = Manager<ConversationManager>.Instance.subjects[entry];
        if(Manager<KingdomManager>.Instance.subjects.Contains(subject)) {
            return false;
        }
        if(subject is Kingdom) {
            return false;
        }
        if(subject is Pawn) {
            return false;
        }
        if(subject is GeneratedItemType) {
            return false;
        }
        return true;
    }

    public override void OptionChosen(int entry) {
        ISubject subject = Manager<ConversationManager>.Instance.subjects[entry];
        Manager<ConversationManager>.Instance.PushTopic(new SwayDirectionConversationTopic(this, subject));
    }
}
