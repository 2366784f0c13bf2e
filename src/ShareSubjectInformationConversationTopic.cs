using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Offers a topic in which the ruler shares what the player's kingdom knows about one subject. The
/// known information is gathered once, and each entry becomes an option captioned by its details.
/// Entries already discussed in this conversation are filtered out, and choosing one makes the
/// ruler speak it.
/// </summary>
public class ShareSubjectInformationConversationTopic : ConversationTopic
{
	private ISubject subject;
	private string filter;
	private List<Information> info;

	public ShareSubjectInformationConversationTopic(ISubject subject)
	{
		this.subject = subject;
		// info is a snapshot taken at construction, so information learned later does not appear.
		Manager<KingdomManager>.Instance.playerKingdom.GetKnown(subject, out info);
	}

	public ShareSubjectInformationConversationTopic(OctSaveInitializer initializer) : base(initializer) {}

	public override void FilterOptions(string filter)
	{ 
		this.filter = filter;
	}

	public override string GetFilter()
	{ 
		return filter;
	}

	public override bool CanFilterOptions()
	{ 
		return true;
	}

	public override string GetCaption()
	{
		string inflect;
		// The subject is named from the ruler's view: the ruler is "myself", the other pawn is
		// "them", and anyone else is named.
		if(subject == Manager<ConversationManager>.Instance.ruler)
		{
			inflect = "myself";
		}
		else if(subject == Manager<ConversationManager>.Instance.pawn)
		{
			inflect = "them";
		}
		else
		{
			inflect = subject.GetName();
		}

		return "Share information about " + inflect + "...";
	}

	public override int GetOptionCount()
	{
		return info.Count;
	}

	public override string GetOptionCaption(int entry)
	{
		return info[entry].GetDetails(Manager<ConversationManager>.Instance.ruler, Manager<ConversationManager>.Instance.pawn);
	}

	public override bool OptionFiltered(int entry)
	{
		if(base.OptionFiltered(entry))
		{
			return true;
		}
		
		return Manager<ConversationManager>.Instance.WasDiscussedInConversation(info[entry]);
	}

	public override void OptionChosen(int entry)
	{
		Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Speaking.TellThemAbout");
		Manager<ConversationManager>.Instance.RulerSpeak(info[entry], null);
	}
}
