using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using static Play;

/// <summary>
/// Quests seen from their start to their end in a game of their own: an escapee's and their pursuers' moment quests,
/// the pursuers' way home (a GoHomeQuest) once sent away, and a kingdomless party's settling (a SettleQuest).
/// </summary>
[Collection("Game")]
public class StoryQuestTests
{
	static Kingdom Kingdom => Manager<KingdomManager>.Instance.playerKingdom;
	static ConversationManager Conversations => Manager<ConversationManager>.Instance;

	[Fact]
	public void AnEscapeeTakenInIsPursuedAndThePursuersSentAwayGoHome()
	{
		Start();
		// Options → Game: the raid chance down to nothing (the rival's raiders would fight the household while days pass).
		Press(Key.Escape);
		Wait(() => GameScene.FindClickable("Options") != null);
		Click("Options");
		Wait(() => GameScene.FindClickable("Game") != null);
		Click("Game");
		Wait(() => Buttons("Back").Length == 1);
		ManagerBehavior.Instance.canvas.GetComponentsInChildren<UILabelBehavior>().First(l => l.GetText() == "Raid Chance")
			.transform.parent.GetComponentInChildren<Slider>().value = 0f; // dragged
		Buttons("Back")[0].LeftClick();
		Wait(() => GameScene.FindClickable("Back") != null);
		Click("Back");
		Wait(() => GameScene.FindClickable("Resume") != null);
		Click("Resume");
		Wait(() => !Manager<UIManager>.Instance.sceneStack.Any(s => s is UIMenuScene), 300);

		// Escapees flee only to a kingdom that has stood four days: the days pass at the fastest speed, what is asked
		// meanwhile answered; then the Debug tab's Moments → Draw until one flees here (a moment quest to the home).
		Press(Key.F4);
		StoryWorldTests.ToggleLudicrous();
		try
		{
			var moments = Manager<MomentManager>.Instance;
			Run(Key.F4, () => { AnswerAsked(); return (double)Manager<TimeManager>.Instance.SecondsFromStartOfPlay() >= 4 * TimeManager.SecondsPerDay; }, 12000);
			for (int i = 0; i < 100 && moments.MomentOfType<EscapeeMoment>() == null; i++)
			{
				AnswerAsked();
				StoryWorldTests.Debug("Moments", "Draw");
			}
			for (int i = 0; i < 3 && Manager<ToolsManager>.Instance.root.activeChild != null; i++) Press(Key.Escape);
			var escapee = Assert.IsAssignableFrom<EscapeeMoment>(moments.MomentOfType<EscapeeMoment>());
			var fled = escapee.escapee;
			var walk = Assert.IsType<MomentQuest>(fled.party.quest);

			// Seen at home, they ask for refuge (the petition opens their conversation): the ruler takes them in, and
			// their walk ends.
			Run(Key.F4, () => { AnswerAsked(fled); return Conversations.importantConversations.Any(c => c.pawn == fled); }, 6000);
			StoryWorldTests.Choose(Conversations.importantConversations.Single(c => c.pawn == fled), "Take them in");
			Assert.Same(Kingdom, fled.title.kingdom);
			Assert.Null(walk.executor);

			// The pursuers come (a moment quest of their own), ask for the escapee by name and are sent away: the moment and
			// their quest end, and they go home.
			Wait(() => escapee.pursuingParty != null, 300);
			var pursuers = escapee.pursuingParty;
			var pursuit = Assert.IsType<MomentQuest>(pursuers.quest);
			Run(Key.F4, () => { AnswerAsked(pursuers.leader); return Conversations.importantConversations.Any(c => c.pawn.party == pursuers); }, 6000);
			string demand = StoryWorldTests.Choose(Conversations.importantConversations.First(c => c.pawn.party == pursuers), "Send them away");
			Assert.Contains("has come for " + fled.GetName() + " on behalf of", demand);
			Assert.DoesNotContain("{", demand);
			Wait(() => escapee.ended, 300);
			Assert.Null(pursuit.executor);
			Wait(() => pursuers.quest is GoHomeQuest, 300);
			var home = (GoHomeQuest)pursuers.quest;
			var leader = pursuers.leader;
			Run(Key.F4, () => { AnswerAsked(); return home.executor == null; }, 6000);
			Assert.Contains(leader, escapee.pursuingKingdom.home.present);
		}
		finally { StoryWorldTests.ToggleLudicrous(); }
	}

	[Fact]
	public void TheRulerDeadTheHeirRulesAndTheSuccessionIsTold()
	{
		// Debug tab, Characters, Toggle Debug: the ruler's context menu offers Debug: Kill.
		Start();
		var old = Kingdom.ruler;
		if (!Manager<CharacterManager>.Instance.debugEnabled) StoryWorldTests.Debug("Characters", "Toggle Debug");
		for (int i = 0; i < 3 && Manager<ToolsManager>.Instance.root.activeChild != null; i++) Press(Key.Escape);
		StoryWorldTests.RightClickEntry(old.character, "Debug: Kill").LeftClick();
		Assert.True(old.character.dead);

		// Some seconds later a noble of the household rules, and the player is told (a scene a click moves on).
		Press(Key.F4);
		Wait(() => Conversations.scriptableInstance?.conversation.caption == "Succession", 3000);
		Assert.NotSame(old, Kingdom.ruler);
		Assert.False(Kingdom.ruler.character.dead);
		Wait(() => { AnswerAsked(); return Conversations.scriptableInstance == null; }, 600);
	}

	[Fact]
	public void KingdomsEndedAKingdomlessPartySettlesTheFreePlaceAndFoundsAKingdom()
	{
		// The world starts with a kingdom in every place; a party settles only where places outnumber the kingdoms by
		// more than one. Debug tab, Characters, Toggle Debug: two visiting envoys' kingdoms are ended from their context
		// menu (Debug: Dissolve Kingdom), and their members, now kingdomless, go their own ways.
		Start();
		var kingdoms = Manager<KingdomManager>.Instance;
		if (!Manager<CharacterManager>.Instance.debugEnabled) StoryWorldTests.Debug("Characters", "Toggle Debug");
		for (int i = 0; i < 3 && Manager<ToolsManager>.Instance.root.activeChild != null; i++) Press(Key.Escape);
		var before = kingdoms.kingdoms.ToList();
		var settlers = new System.Collections.Generic.List<(SettleQuest quest, Pawn leader)>();
		Press(Key.F4);
		StoryWorldTests.ToggleLudicrous();
		try
		{
			var tried = new System.Collections.Generic.HashSet<Pawn>();
			System.Collections.Generic.IEnumerable<Pawn> Envoys() => kingdoms.parties
				.Where(p => p.place == Kingdom.home && p.leader?.title.kingdom is Kingdom k && k != Kingdom).SelectMany(p => p.members)
				.Where(m => !m.character.offMap && m.character.observed && !m.character.dead && !tried.Contains(m));
			for (int i = 0; i < 10 && kingdoms.kingdoms.Count > kingdoms.places.Count - 2; i++)
			{
				Run(Key.F4, () => { AnswerAsked(); return Envoys().Any(); }, 6000);
				if (Manager<TimeManager>.Instance.currentSpeed != 0) Press(Key.Space); // paused, they stand still to be pointed at
				var envoy = Envoys().FirstOrDefault(m => tried.Add(m) && TryPointAt(m.character));
				if (envoy == null) continue;
				StoryWorldTests.RightClickEntry(envoy.character, "Debug: Dissolve Kingdom").LeftClick();
				Assert.Null(envoy.title.kingdom);
			}
			Assert.True(kingdoms.kingdoms.Count <= kingdoms.places.Count - 2, "two envoys' kingdoms not ended");

			// One of those who settle walks to a free place and founds a kingdom there, the rest of the party its nobles;
			// the party, all gone into it, disbands and the quest ends.
			Run(Key.F4, () =>
			{
				AnswerAsked();
				foreach (var quest in kingdoms.parties.Select(p => p.quest).OfType<SettleQuest>().Where(q => !settlers.Any(s => s.quest == q)))
					settlers.Add((quest, quest.executor.leader));
				return settlers.Any(s => s.quest.executor == null && s.quest.target.kingdom?.ruler == s.leader);
			}, 20000);
			var (settled, founder) = settlers.First(s => s.quest.executor == null && s.quest.target.kingdom?.ruler == s.leader);
			Assert.DoesNotContain(settled.target.kingdom, before);
			Assert.Same(settled.target, founder.place);
			Assert.Null(founder.party);
		}
		finally { StoryWorldTests.ToggleLudicrous(); }
	}

	/// <summary>
	/// Answers what holds time still meanwhile (a scene's choice takes its first answer, a line moves on with a click, a
	/// feast's speech is finished), except the conversations of the one awaited and their party.
	/// </summary>
	internal static void AnswerAsked(Pawn awaited = null)
	{
		if (Conversations.inSpeech && Buttons("Finish Speech").FirstOrDefault(b => b.usable) is UIButtonBehavior finish)
			finish.LeftClick();
		var asked = Conversations.scriptableInstance;
		if (asked == null || (awaited != null && asked is ImportantConversation important
			&& (important.pawn == awaited || (awaited.party != null && important.pawn.party == awaited.party))))
			return;
		if (asked.step is PlayerChoiceScriptableConversationStep choice)
			Buttons(choice.options[0].caption).FirstOrDefault(b => b.usable)?.LeftClick();
		else if (Time.frameCount % 10 == 0)
			asked.scriptableScene?.LeftClick();
	}
}
