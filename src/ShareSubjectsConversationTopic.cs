/*
 * Conversation topic listing things to share information about: the first two options are the
 * speaking pair, followed by every subject known to ConversationManager. Picking one pushes a
 * ShareSubjectInformationConversationTopic for it.
 */
using UnityEngine;
using SimpleJSON;

public class ShareSubjectsConversationTopic : ConversationTopic {
    public string filter;

    public ShareSubjectsConversationTopic() { }
    public ShareSubjectsConversationTopic(OctSaveInitializer initializer) : base(initializer) { }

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
        return "Share information about...";
    }

    public override int GetOptionCount() {
        // Two fixed entries come before the subject list, so option i of 2 or more maps to
        // subjects[i - 2].
        return Manager<ConversationManager>.Instance.subjects.Count + 2;
    }

    public override string GetOptionCaption(int entry) {
        if(entry == 0) {
            return "Share information about me...";
        } else if(entry == 1) {
            return "Share information about them...";
        } else {
            ISubject subject = Manager<ConversationManager>.Instance.subjects[entry - 2];
            return "Share information about " + subject.GetName() + "...";
        }
    }

    public override void OptionChosen(int entry) {
        ISubject subject = null;
        if(entry == 0) {
            // Option 0 shares about the ruler and option 1 about the pawn.
            subject = Manager<ConversationManager>.Instance.ruler;
        } else if(entry == 1) {
            subject = Manager<ConversationManager>.Instance.pawn;
        } else {
            subject = Manager<ConversationManager>.Instance.subjects[entry - 2];
        }
        // A missing ruler or pawn leaves the choice with no effect.
        if(subject != null) {
            ShareSubjectInformationConversationTopic topic = new ShareSubjectInformationConversationTopic(subject);
            Manager<ConversationManager>.Instance.PushTopic(topic);
        }
    }
}
