/*
 * Three conversation menu topics built on ConversationTopic. The advanced topic keeps its own list
 * of sub-topics and offers them as options. A chosen sub-topic is either pushed onto the
 * conversation manager's topic stack or run in place. Each time the advanced topic is chosen, it
 * drops sub-topics that are no longer relevant to the manager's current context. The
 * subject-asking topic poses a fixed question and records a tip action. The ask-about topic lists
 * the pawn, the ruler and each subject held by the conversation manager, and stores a filter
 * string for callers to read back.
 */
using UnityEngine;
using System.Collections.Generic;

public class AdvancedConversationTopic : ConversationTopic {

	/// <summary>
	/// Sub-topics shown as options. Option indices index this list directly, so an out-of-range
	/// entry throws.
	/// </summary>
	private List<ConversationTopic> topics = new List<ConversationTopic>();

    public AdvancedConversationTopic() : base() {
    }

	public AdvancedConversationTopic(OctSaveInitializer initializer) : base(initializer) { }

	public override string GetCaption() {
		return "Advanced Topics...";
	}

    public void AddTopic(ConversationTopic topic) {
        this.topics.Add(topic);
    }

    public void ClearOptions() {
        this.topics.Clear();
    }

    public override int GetOptionCount() {
        return this.topics.Count;
    }

	public override string GetOptionCaption(int entry) {
        return this.topics[entry].GetCaption();
	}

	public override void OptionChosen(int entry) {
        // Topics that ask to be pushed become the active topic on the manager's stack. All others
        // run their Chosen action without changing the stack.
        if(this.topics[entry].PushWhenChosen()) {
		    Manager<ConversationManager>.Instance.PushTopic(this.topics[entry]);
        }
        else {
            this.topics[entry].Chosen();
        }
	}

    public override void Chosen() {
        base.Chosen();
        // Iterates backwards so that RemoveAt does not shift the indices still to be visited. For
        // example, removing index 2 of four leaves indices 0 and 1 untouched.
        for(int i = this.topics.Count - 1; i >= 0; i--) {
            ConversationTopic topic = this.topics[i];

            if (!topic.StillRelevant(Manager<ConversationManager>.Instance.context)) {
                this.topics.RemoveAt(i);
            }
        }
    }
}

public class AskForSubjectConversationTopic : ConversationTopic {

    public AskForSubjectConversationTopic() : base() {
    }

	public AskForSubjectConversationTopic(OctSaveInitializer initializer) : base(initializer) { }

	public override string GetCaption() {
		return "Ask what's on their mind";
	}

    public override bool PushWhenChosen() {
        return false;
    }

	public override void Chosen() {
        base.Chosen();
		Manager<ConversationManager>.Instance.AskForSubject("What's on your mind?");

		Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Speaking.AskWhatIsOnTheirMind");
	}
}
    
public class AskSubjectsConversationTopic : ConversationTopic {
	private string filter;
	
    public AskSubjectsConversationTopic() : base() {
    }

	public AskSubjectsConversationTopic(OctSaveInitializer initializer) : base(initializer) { }

	public override void FilterOptions(string filter) {
		this.filter = filter;
	}

	public override string GetFilter() {
		return this.filter;
	}

    public override bool CanFilterOptions() {
        return true;
    }

	public override string GetCaption() {
		return "Ask about...";
	}

	public override int GetOptionCount() {
		// Two fixed entries precede the subjects. For example, with 3 subjects there are 5
		// options, and entries 2 to 4 map to subjects[0] to subjects[2].
		return Manager<ConversationManager>.Instance.subjects.Count + 2; // +2 for ruler and pawn
	}
	
	public override string GetOptionCaption(int entry) {
		if(entry == 0) {
			return "Ask about them";
		}
		else if(entry == 1) {
			return "Ask about me";
		}
		else {
			ISubject subject = Manager<ConversationManager>.Instance.subjects[entry-2];
			
			return "Ask about " + subject.GetName();
		}
	}

	public override void OptionChosen(int entry) {
		ISubject subject = null;
		// A negative entry leaves subject null, so nothing is asked.
		if(entry == 0) {
			subject = Manager<ConversationManager>.Instance.pawn;
		}
		else if(entry == 1) {
			subject = Manager<ConversationManager>.Instance.ruler;
		}
		else if(entry > 1) {
			subject = Manager<ConversationManager>.Instance.subjects[entry-2];
		}
		
		if(subject != null) {
			string name = null;
			// Compared by identity, so a subject-list entry that is the pawn or the ruler object
			// gets the same phrasing as entries 0 and 1.
			if(subject == Manager<ConversationManager>.Instance.pawn) {
				name = "yourself";
			}
			else if(subject == Manager<ConversationManager>.Instance.ruler) {
				name = "me";
			}
			else {
				name = subject.GetName();
			}
			string dialog = "What can you tell me about " + name + "?";
			
			Manager<ConversationManager>.Instance.AskAbout(subject, dialog);
		}
	}
}
