using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Play;

/// <summary>The intro a new game plays without -skipintro: the ruler chosen by a click in the diorama, the kingdom founded and named.</summary>
[Collection("Game")]
public class StoryIntroTests
{
	[Fact]
	public void NewGameIntroChoosesTheRulerByAClickFoundsAndNamesTheKingdom()
	{
		var game = StartTests.Start(skipMenu: false);
		KingdomManager.SkipIntro = false;
		Wait(() => GameScene.FindClickable("New Game") != null, 2000);
		Click("New Game");
		var conversations = Manager<ConversationManager>.Instance;
		Wait(() => conversations.scriptableInstance?.step is ChooseRulerScriptableConversationStep, 3000);
		Assert.True(game.isIntro);
		Assert.Null(Manager<KingdomManager>.Instance.playerKingdom);

		var intro = Assert.IsType<IntroQuest>(Manager<KingdomManager>.Instance.playerParty.quest);

		// The party stands in the diorama; the mouse over one of them shows the popup, a click makes them the ruler.
		var diorama = Assert.IsType<IntroDioramaBehavior>(DioramaBooth.Instance.dioramaBeh);
		Assert.Equal(4, diorama.characters.Count);
		var chosen = diorama.characters[2];
		PointAt(chosen.behavior.transform.position + Vector3.up * 0.4f);
		Wait(() => diorama.popup != null, 300);
		Click(0);

		// Founded unnamed, then named: another name is drawn until the player takes one.
		var kingdoms = Manager<KingdomManager>.Instance;
		Wait(() => Buttons("So be it").Length > 0, 300);
		var kingdom = kingdoms.playerKingdom;
		Assert.Same(chosen.speaker, kingdom.ruler);
		Assert.True(kingdom.named);
		Wait(() => Buttons("Another name").Any(b => b.usable), 30);
		Buttons("Another name")[0].LeftClick();
		Wait(() => Buttons("So be it").Any(b => b.usable), 30);
		Buttons("So be it")[0].LeftClick();

		// The dissenter's parting words on the map end the intro, and play begins.
		Wait(() => !game.isIntro, 3000);
		Assert.Equal(ManagerBehavior.GameState.Playing, game.state);
		Assert.Null(DioramaBooth.Instance.dioramaBeh);
		Assert.DoesNotContain(Manager<UIManager>.Instance.sceneStack, s => s is UIMenuScene || s is UIScriptableConversationScene);
		Assert.Same(kingdom, kingdoms.playerKingdom);
		Assert.NotEqual("???", kingdom.GetName());
		Assert.Equal(3, kingdom.members.Count);
		Assert.All(kingdom.members, m => Assert.False(m.character.offMap));
		Assert.Null(intro.executor);
		Assert.False(Time.timeScale == 0f);
	}
}

/// <summary>One started game (with -skipintro) for the story jobs that don't disturb each other.</summary>
public class StoryWorld
{
	public readonly ManagerBehavior game;
	public StoryWorld() { game = Start(); }
}

/// <summary>
/// Speaking to a character and the ruler's speech, as the player reaches them on the map (the Debug tab where the game
/// offers no other way).
/// </summary>
[Collection("Game")]
public class StoryWorldTests : IClassFixture<StoryWorld>
{
	public StoryWorldTests(StoryWorld world) { }
	static ManagerBehavior game => ManagerBehavior.Instance;

	static Kingdom Kingdom => Manager<KingdomManager>.Instance.playerKingdom;
	static ConversationManager Conversations => Manager<ConversationManager>.Instance;

	/// <summary>Clicks the portrait of the character twice: selected, and the camera brought over them.</summary>
	internal static void SelectByPortrait(Character character)
	{
		var portrait = game.canvas.GetComponentsInChildren<PortraitUIWindowContents>().Single(p => p.character == character);
		portrait.GetComponentInChildren<UIButtonBehavior>().LeftClick();
		portrait.GetComponentInChildren<UIButtonBehavior>().LeftClick();
		SettleCamera();
	}

	/// <summary>Right-clicks the character (it may be walking: tried again a few times) and returns the context menu's entry.</summary>
	internal static UIButtonBehavior RightClickEntry(Character character, string entry)
	{
		for (int i = 0; i < 5; i++)
		{
			TryPointAt(character);
			Click(1);
			if (Buttons(entry).Length > 0) return Buttons(entry).Single();
			if (Manager<UIManager>.Instance.popupStack.Count > 0) Press(Key.Escape);
		}
		throw new Xunit.Sdk.XunitException("no " + entry + " on " + character.GetName());
	}

	/// <summary>Opens the Debug tab (its key, unless open) and clicks the entries.</summary>
	internal static void Debug(params string[] entries)
	{
		if (!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Debug")) Press(Key.Backquote);
		Tool("Debug", entries);
	}

	/// <summary>Debug, Time, Toggle Ludicrous: the time speed four times over (or back); the tab closes again.</summary>
	internal static void ToggleLudicrous()
	{
		Debug("Time", "Toggle Ludicrous");
		for (int i = 0; i < 3 && Manager<ToolsManager>.Instance.root.activeChild != null; i++) Press(Key.Escape);
	}

	/// <summary>Debug, Moments, Draw until a moment of the type runs (a draw picks a type by weight, or none).</summary>
	internal static T DrawUntil<T>() where T : Moment
	{
		var moments = Manager<MomentManager>.Instance;
		for (int i = 0; i < 60 && moments.MomentOfType<T>() == null; i++) Debug("Moments", "Draw");
		for (int i = 0; i < 3 && Manager<ToolsManager>.Instance.root.activeChild != null; i++) Press(Key.Escape);
		return Assert.IsAssignableFrom<T>(moments.MomentOfType<T>());
	}

	/// <summary>Waits until the last line is spoken and the ruler's replies are offered.</summary>
	static void WaitForTheAnswer() =>
		Wait(() => Conversations.speaker == null && Conversations.topic == Conversations.responseTopic && Buttons("Back").Length > 0, 900);

	/// <summary>Records the opinion changes the game reports while the action runs.</summary>
	static List<(Pawn pawn, ISubject of, float delta)> OpinionChanges(System.Action action, int frames)
	{
		var changes = new List<(Pawn, ISubject, float)>();
		PawnOpinionDeltaCallback record = (pawn, of, delta, reason) => { if (reason.info != null) changes.Add((pawn, of, delta)); };
		Manager<PawnManager>.Instance.RegisterDeltaCallback(record);
		try { action(); Frames(frames); }
		finally { Manager<PawnManager>.Instance.DeregisterDeltaCallback(record); }
		return changes;
	}

	[Fact]
	public void SpeakToOpensTheConversationWhereAnAnswerInWordsChangesAnOpinion()
	{
		var ruler = Kingdom.ruler.character;
		var other = Kingdom.members.Select(m => m.character).First(c => c != ruler && TryPointAt(c)); // one the camera shows
		SelectByPortrait(ruler);
		RightClickEntry(other, "Speak To " + other.GetName()).LeftClick();
		Assert.IsType<SpeakToCommand>(ruler.commands.command);
		Wait(() => Conversations.inConversation, 900);
		Assert.Same(other.pawn, Conversations.pawn);
		Frames();
		Assert.NotNull(game.canvas.GetComponentInChildren<UIConversationWindowContents>());

		// Asked about the ruler, the other answers in words; what is said changes what one of them thinks (the
		// ruler replies, or asks on, until it does).
		var changes = new List<(Pawn pawn, ISubject of, float delta)>();
		PawnOpinionDeltaCallback record = (pawn, of, delta, reason) => { if (reason.info != null) changes.Add((pawn, of, delta)); };
		Manager<PawnManager>.Instance.RegisterDeltaCallback(record);
		try
		{
			Buttons("Advanced Topics...").Single().LeftClick();
			Frames();
			Buttons("Ask about...").Single().LeftClick();
			Frames();
			Buttons("Ask about me").Single().LeftClick();
			WaitForTheAnswer();
			var answer = Enumerable.Range(0, Conversations.GetLogCount()).Select(Conversations.GetLogEntry).Last(w => w.speaker == other.pawn);
			Assert.Matches("^[A-Z\"].*[a-z].*[.!?\"]$", answer.lines);
			Assert.DoesNotContain("<", answer.lines);
			for (int round = 0; round < 4 && !changes.Any(c => c.pawn == other.pawn || c.pawn == Kingdom.ruler); round++)
			{
				var options = game.canvas.GetComponentInChildren<UIConversationWindowContents>().GetComponentsInChildren<UIButtonBehavior>()
					.Where(b => !b.IsHidden() && !new[] { "", "...", "Back", "End Conversation" }.Contains(b.GetText())).ToList();
				(options.FirstOrDefault(b => !b.GetText().EndsWith("?")) ?? options.First()).LeftClick();
				WaitForTheAnswer();
			}
		}
		finally { Manager<PawnManager>.Instance.DeregisterDeltaCallback(record); }
		Assert.Contains(changes, c => c.pawn == other.pawn || c.pawn == Kingdom.ruler);

		// The Back key ends it and the window goes (its last frame runs without the pawn).
		Press(Key.Escape);
		Frames(2);
		Assert.False(Conversations.inConversation);
		Assert.Null(game.canvas.GetComponentInChildren<UIConversationWindowContents>());
	}

	[Fact]
	public void TheRulersSpeechRecognizingAMemberChangesOpinions()
	{
		// Debug tab, Characters, Toggle Debug: the ruler's context menu offers the speech.
		var ruler = Kingdom.ruler.character;
		if (!Manager<CharacterManager>.Instance.debugEnabled) Debug("Characters", "Toggle Debug");
		Assert.True(Manager<CharacterManager>.Instance.debugEnabled);
		for (int i = 0; i < 3 && Manager<ToolsManager>.Instance.root.activeChild != null; i++) Press(Key.Escape);
		SelectByPortrait(ruler);
		Press(Key.Escape);
		Assert.Empty(Manager<SelectionManager>.Instance.selected);
		RightClickEntry(ruler, "Debug: Begin Speech").LeftClick();
		Frames();
		Assert.True(Conversations.inSpeech);

		// (A feast drawn at random may have begun the speech already: its calls for a speech come first.)
		var member = Kingdom.members.Where(m => m != Kingdom.ruler).OrderBy(m => m.GetShortName()).First();
		Wait(() => Buttons("Recognize Accomplishments...").Length > 0, 900);
		Buttons("Recognize Accomplishments...").Single().LeftClick();
		Frames();
		var changes = OpinionChanges(() => Buttons("Recognize Accomplishments of " + member.GetName()).First().LeftClick(), 1);
		Assert.Contains(changes, c => c.pawn != Kingdom.ruler && (c.of == Kingdom.ruler || c.of == member));

		// Finishing it: the ruler's closing lines, the celebration, and the speech ends.
		Wait(() => Buttons("Finish Speech").Length > 0, 900);
		Buttons("Finish Speech").Single().LeftClick();
		Wait(() => !Conversations.inSpeech, 900);
		Assert.Null(game.canvas.GetComponentInChildren<UIConversationWindowContents>());
	}

	/// <summary>Speaks to the one asking, chooses their request among the topics and gives the answer.</summary>
	internal static void Answer(ImportantConversation asking, string answer)
	{
		SelectByPortrait(Kingdom.ruler.character);
		RightClickEntry(asking.pawn.character, "Speak To " + asking.pawn.GetName()).LeftClick();
		Wait(() => Conversations.inConversation, 900);
		Frames();
		Buttons(asking.GetCaption()).Single().LeftClick();
		Choose(asking, answer);
		Press(Key.Escape);
	}

	/// <summary>Gives the answer in the open conversation of the one asking; returns the scene's text shown with the choice.</summary>
	internal static string Choose(ImportantConversation asking, string answer)
	{
		// Their line first: a click on the scene moves on once it is written out.
		Wait(() =>
		{
			if (Buttons(answer).Length == 0 && Time.frameCount % 10 == 0) Conversations.scriptableInstance?.scriptableScene?.LeftClick();
			return Buttons(answer).Length > 0;
		}, 600);
		Wait(() => Buttons(answer).Any(b => b.usable), 30);
		string shown = string.Join("\n", Conversations.scriptableInstance?.scriptableScene?.GetComponentsInChildren<UILabelBehavior>().Select(l => l.GetText()) ?? new string[0]);
		Buttons(answer).Single().LeftClick();
		Wait(() => asking.destroyed, 300);
		return shown;
	}
}

/// <summary>
/// Moments drawn at random (Debug tab, Moments, Draw) as the player reaches them on the map, each in a game of its own:
/// what the draws bring along stays out of the other story jobs' game.
/// </summary>
[Collection("Game")]
public class StoryMomentTests
{
	static Kingdom Kingdom => Manager<KingdomManager>.Instance.playerKingdom;
	static ConversationManager Conversations => Manager<ConversationManager>.Instance;

	/// <summary>
	/// Starts a game of its own and draws until a moment of the type runs. A visiting mage drawn on the way stands as an
	/// enlisted ally once seen, which the game counts as combat, and combat ends a feast: a draw that brought one is
	/// started over.
	/// </summary>
	static T DrawInAGameOfItsOwn<T>() where T : Moment
	{
		for (int tries = 0; ; tries++)
		{
			Start();
			var moment = StoryWorldTests.DrawUntil<T>();
			if (Manager<MomentManager>.Instance.MomentOfType<MagicianMoment>() == null || tries == 4) return moment;
		}
	}

	/// <summary>What the party's members ask the ruler.</summary>
	static IEnumerable<ImportantConversation> Asking(Party party) => Conversations.importantConversations.Where(c => c.pawn.party == party);

	[Fact]
	public void RecruitsWanderAtHomeUntilSentOnTheirWay()
	{
		// Newcomers drawn at random walk in and visit (a wander quest to the player's home).
		var recruits = DrawInAGameOfItsOwn<RecruitsMoment>();
		var party = recruits.party;
		var wander = Assert.IsType<WanderQuest>(party.quest);
		Assert.Same(Kingdom.home, wander.target);
		Press(Key.F4);
		Wait(() => { StoryQuestTests.AnswerAsked(party.leader); return wander.discovered && wander.went; }, 3000); // what others ask answered (a scene holds time)

		// Sent on their way (Debug: Leave on one of them); one asking to join is told "Not now" first.
		if (!Manager<CharacterManager>.Instance.debugEnabled) StoryWorldTests.Debug("Characters", "Toggle Debug");
		if (Manager<SelectionManager>.Instance.selected.Count > 0) Press(Key.Escape);
		var visitor = party.leader.character;
		StoryWorldTests.RightClickEntry(visitor, "Debug: Leave").LeftClick();
		for (int round = 0; round < 5 && wander.executor != null; round++)
		{
			Wait(() => { StoryQuestTests.AnswerAsked(party.leader); return wander.executor == null || Asking(party).Any(); }, 900);
			foreach (var asking in Asking(party).ToList())
				StoryWorldTests.Answer(asking, "Not now");
		}
		Assert.Null(wander.executor);

		// Gone from home, the moment ends; the party takes up its next quest elsewhere.
		Wait(() => { StoryQuestTests.AnswerAsked(party.leader); return recruits.ended; }, 3000);
		Wait(() => party.quest != null && party.quest != wander, 300);
		Assert.NotSame(Kingdom.home, party.place);
	}

	[Fact]
	public void AFeastDrawnAtRandomRunsToItsEnd()
	{
		var feast = DrawInAGameOfItsOwn<FeastMoment>();
		Assert.Same(Kingdom.ruler, feast.host);
		Press(Key.F4);
		Wait(() => { StoryQuestTests.AnswerAsked(); return feast.ended; }, 3000); // what is asked meanwhile answered (a scene holds time), the speech it calls for finished
		Assert.True(feast.hadSpeech);
		Assert.False(Conversations.inSpeech);
		Assert.NotSame(feast, Manager<MomentManager>.Instance.MomentOfType<FeastMoment>()); // (the daily draw may begin another)
	}
}

/// <summary>Envoys of peace in a game of their own (a war with the rival; the other story jobs' visitors and moments
/// stay out of its way).</summary>
[Collection("Game")]
public class StoryPeaceTests
{
	static Kingdom Kingdom => Manager<KingdomManager>.Instance.playerKingdom;

	[Fact]
	public void EnvoysOfPeaceFromAKingdomAtWarAreAnsweredAndGoHome()
	{
		Start();
		// The war a raid declares when its raiders are seen (the raid is the diplomacy part's), with the kingdom
		// nearest the player's home: parties cross the world map straight at one pace, so each day its envoys are
		// the first to reach the player's home, which holds visitors up to twice its members and turns back the rest
		// (the other kingdoms' envoys, sent the same day, fill it). The rival is at war too, so it sends no raids.
		var kingdoms = Manager<KingdomManager>.Instance;
		var enemy = kingdoms.kingdoms.Where(k => k != Kingdom && !k.ruler.character.dead)
			.OrderBy(k => (k.home.pos - Kingdom.home.pos).magnitude).First();
		WarInformation Declare(Kingdom k)
		{
			var declared = new DeclaredWarInformation(k.ruler, k.ruler, Kingdom.ruler).war;
			k.AddWar(declared);
			Kingdom.AddWar(declared);
			return declared;
		}
		var war = Declare(enemy);
		if (kingdoms.playerRival != null && kingdoms.playerRival != enemy)
			Declare(kingdoms.playerRival);

		// The daily diplomacy sends envoys of peace while the war lasts; at the fastest speed they arrive and are
		// seen, and their notification opens the conversation. Other envoys seen are sent away (wanderers staying
		// may still fill the home on a day: the envoys of peace are turned back and sent again the next), and
		// petitions asked meanwhile answered.
		Press(Key.F4);
		StoryWorldTests.ToggleLudicrous();
		try
		{
			OfferPeaceQuest quest = null;
			Run(Key.F4, () =>
			{
				AnswerPetition();
				SendAwayOtherEnvoys();
				quest = kingdoms.parties.Select(p => p.quest).OfType<OfferPeaceQuest>().FirstOrDefault(q => q.from.kingdom == enemy && q.discovered);
				return quest != null;
			}, 9000);
			ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIClickableLabelBehavior>()
				.Single(l => l.obj is DiplomaticActionPopupNotification n && n.quest == quest).LeftClick();
			Wait(() => Buttons("Make peace").Any(b => b.usable), 300);
			Buttons("Make peace").Single().LeftClick();
			Wait(() => !Kingdom.AtWar(enemy), 60);
			Assert.IsType<AcceptedPeaceInformation>(war.resolution);

			// They leave at once, reach home and the quest ends.
			Run(Key.F4, () => { AnswerPetition(); return quest.executor == null; }, 3000);
			Assert.True(quest.returned);
		}
		finally { StoryWorldTests.ToggleLudicrous(); }
	}

	/// <summary>A choice asked meanwhile (a petition's scene holds time still) is answered: other envoys are sent away,
	/// anything else takes its first answer.</summary>
	static void AnswerPetition()
	{
		if (Manager<ConversationManager>.Instance.scriptableInstance?.step is PlayerChoiceScriptableConversationStep asked
			&& Buttons(asked.options.Select(o => o.caption).FirstOrDefault(c => c == "Send them away") ?? asked.options[0].caption)
				.FirstOrDefault(b => b.usable) is UIButtonBehavior answer)
			answer.LeftClick();
	}

	/// <summary>Clicks the notification of other kingdoms' envoys seen and not yet answered, opening their conversation.</summary>
	static void SendAwayOtherEnvoys()
	{
		if (Manager<ConversationManager>.Instance.scriptableInstance != null) return;
		ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIClickableLabelBehavior>()
			.FirstOrDefault(l => l.obj is DiplomaticActionPopupNotification n && n.quest.GetType() == typeof(EnvoyQuest) && n.quest.outcome == null && n.quest.conversation == null)
			?.LeftClick();
	}
}
