/*
 * Runs a quest's conversation between the executing kingdom's leader and the player ruler. When
 * the quest has a reason, it fills a formatted reason into the conversation context, and it tells
 * the quest when the conversation completes.
 */
using UnityEngine;

public class DiplomaticActionScriptableConversationInstance : ScriptableConversationInstance {
	public Quest quest;
	public DiplomaticActionScriptableConversationInstance (Quest quest) : base(quest.executor.leader, Manager<KingdomManager>.Instance.playerKingdom.ruler, quest.executor, quest.action.conversation) {
		this.quest = quest;
		if (quest.reason != null) {
			// The skip-reason flag is present in the context only while the reason details are
			// built, then it is removed.
			this.context.SetValue("information.skipreason", true);
			this.context.SetValue("reason", Information.FormatReason(quest.reason.GetDetails(quest.executor.leader, Manager<KingdomManager>.Instance.playerKingdom.ruler, this.context)));
			this.context.RemoveValue("information.skipreason");
		}
	}
	
	public DiplomaticActionScriptableConversationInstance (OctSaveInitializer initializer) : base (initializer) {}

	public override void Complete () {
		base.Complete ();
		this.quest.ConversationComplete();
	}
	
	public virtual void Tick (float dt) {}
}
