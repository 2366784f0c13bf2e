using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Play;

/// <summary>
/// Combat, prisoners and care, taking control, breaches and the catapult, played as a user does: the Debug tab spawns
/// the foes, the tactics and control keys and the mouse give the orders, and the characters do the rest.
/// </summary>
[Collection("Game")]
public class CombatTests
{
	static Character Ruler => Manager<KingdomManager>.Instance.playerKingdom.ruler.character;

	/// <summary>
	/// Ground tiles on the square ring at this distance from the character that the mouse can point at and the
	/// character can reach.
	/// </summary>
	static IEnumerable<TilePos> Tiles(Character from, int distance)
	{
		var terrain = Manager<TerrainManager>.Instance;
		TilePos at = from.tilePos;
		foreach (var (dx, dz) in Enumerable.Range(-distance, 2 * distance + 1).SelectMany(dx => Enumerable.Range(-distance, 2 * distance + 1), (dx, dz) => (dx, dz))
			.Where(d => Math.Max(Math.Abs(d.dx), Math.Abs(d.dz)) == distance))
		{
			var t = new TilePos(at.x + dx, terrain.GetHeight(at.x + dx, at.z + dz) + 1, at.z + dz);
			PointAt(t);
			TilePos under = TilePos.Invalid;
			Vector3 exact = Vector3.zero;
			if (Manager<SelectionManager>.Instance.SelectGroundTile(Input.mousePosition, ref under, ref exact) && under == t
				&& Manager<PathingManager>.Instance.IsWalkableAndReachable(from, t))
				yield return t;
		}
	}

	/// <summary>
	/// Right-clicks the actor and clicks the entry with this caption (alone, or before the target's name) in the popup
	/// that opens; clicks again while another actor in front of it takes the click.
	/// </summary>
	static void RightClick(Actor actor, string caption)
	{
		UIButtonBehavior Entry() => ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIButtonBehavior>()
			.FirstOrDefault(b => !b.IsHidden() && (b.GetText() == caption || b.GetText().StartsWith(caption + " ")));
		for (int clicks = 0; clicks < 4 && Entry() == null; clicks++)
		{
			PointAt(actor);
			Click(1);
			GameScene.RunUntil(() => Entry() != null, 15);
		}
		Assert.True(Entry() != null, caption + " not among: " + string.Join(", ", ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIButtonBehavior>()
			.Where(b => !b.IsHidden()).Select(b => b.GetText())) + " (selected: " + string.Join(", ", Manager<SelectionManager>.Instance.selected.Select(s => s.actor?.GetName())) + ")");
		Entry().LeftClick();
		Frames();
	}

	/// <summary>Selects the character by a click on its portrait.</summary>
	static void SelectByPortrait(ManagerBehavior game, Character character)
	{
		var portrait = game.canvas.GetComponentsInChildren<PortraitUIWindowContents>().Single(p => p.character == character);
		portrait.GetComponentInChildren<UIButtonBehavior>().LeftClick();
		Assert.Contains(character.behavior, Manager<SelectionManager>.Instance.selected);
	}

	static List<Character> Characters()
	{
		var all = new List<Character>();
		Manager<CharacterManager>.Instance.VisitCharacters(c => all.Add(c));
		return all;
	}

	/// <summary>Spawns by the Debug entry on the first tile at this distance from the ruler where someone appears.</summary>
	internal static List<Character> DebugSpawn(int distance, params string[] entry)
	{
		var before = Characters();
		return DebugSpawnAt(new[] { distance }, () => Characters().Except(before).Any(), entry);
	}

	/// <summary>
	/// Opens the Debug tab (`), picks the entry under Characters, Spawn, and clicks the ground on tiles at these
	/// distances from the ruler until came() holds; returns the characters that came.
	/// </summary>
	internal static List<Character> DebugSpawnAt(int[] distances, Func<bool> came, params string[] entry)
	{
		var before = Characters();
		Press(Key.Backquote);
		Tool("Debug", new[] { "Characters", "Spawn" }.Concat(entry).ToArray());
		foreach (var t in distances.SelectMany(d => Tiles(Ruler, d)))
		{
			PointAt(t);
			Click(0);
			if (came())
				break;
		}
		Assert.True(came(), "nothing came on the rings " + string.Join(", ", distances) + " (scene: " + Manager<ConversationManager>.Instance.scriptableInstance?.conversation.caption
			+ ", moments: " + Manager<MomentManager>.Instance.MomentOfType<Moment>()?.type.id + ")");
		Press(Key.Escape);
		Press(Key.Escape);
		Press(Key.Backquote);
		return Characters().Except(before).ToList();
	}

	[Fact]
	public void HostileRaidersAndTheEnlistedFightUntilOneSideIsDown()
	{
		var game = Start();
		// A bow and arrows dropped by the ruler (the Debug tab): a free fellow takes them up.
		var at = FreeGround(Ruler, 2).First();
		Spawn("Short Bow", 1, at);
		Spawn("Wooden Arrows", 20, at);
		Character bowman = null;
		Run(Key.F3, () => (bowman = Characters().FirstOrDefault(c => c.faction == Ruler.faction && c.inventory?.GetEquipped("Secondary")?.type.definition.GetName() == "Short Bow"
			&& c.inventory.GetEquipped("Ammo") != null)) != null, 3000);
		Press(Key.F2);
		int Arrows() => bowman.inventory.GetEquipped("Ammo") is Item ammo ? Count(ammo) : 0;
		int arrows = Arrows();
		// Two raiders, so that the fight lasts past the first shots and comes to blows too.
		var raiders = DebugSpawn(6, "Hostile", "Human").Concat(DebugSpawn(7, "Hostile", "Human")).ToList();
		Assert.All(raiders, raider => Assert.IsType<RaidQuest>(raider.pawn.party.quest));
		// Each of the player's own enlisted by his portrait (G), the bowman told to shoot too.
		var side = game.canvas.GetComponentsInChildren<PortraitUIWindowContents>().Select(p => p.character).Where(c => c.faction == Ruler.faction).ToList();
		foreach (var fellow in side)
		{
			SelectByPortrait(game, fellow);
			Press(Key.G);
			Assert.True(fellow.enlisted);
		}
		SelectByPortrait(game, bowman);
		if (!bowman.rangedAllowed)
			Press(Key.J);
		Assert.True(bowman.enlisted && bowman.rangedAllowed);
		var battles = Manager<FactionManager>.Instance.activeBattles;
		Run(Key.F3, () => battles.Count > 0, 1500);
		// Melee blows and shots in the battle, until one side is down (what is asked meanwhile answered: a visiting mage's
		// greeting holds time).
		bool melee = false, ranged = false;
		int frames = 0;
		Run(Key.F3, () =>
		{
			StoryQuestTests.AnswerAsked();
			Manager<CharacterManager>.Instance.VisitCharacters(c =>
			{
				melee |= c.bodyVerbs?.verb is MeleeAttackVerb && battles.Count > 0;
				ranged |= (c.bodyVerbs?.verb is RangedAttackVerb || c.upperVerbs?.verb is RangedAttackUpperVerb) && battles.Count > 0;
			});
			return raiders.All(c => c.downed || c.dead) || side.All(c => c.downed || c.dead) || ++frames == 5900;
		}, 6000);
		string State(Character c) => $"{c.GetName()} at {c.pos} {c.commands.command?.GetType().Name}/{c.bodyVerbs.verb?.GetType().Name} health {c.stats.GetStatValue("Health")}";
		Assert.True(raiders.All(c => c.downed || c.dead) || side.All(c => c.downed || c.dead), "no side down: " + string.Join("; ", side.Concat(raiders).Select(State)) + "; battles " + battles.Count);
		Assert.True(melee, "no melee blow");
		Assert.True(ranged && Arrows() < arrows, $"no shot: ranged verb {ranged}, arrows {arrows} -> {Arrows()}, after {frames} frames; bowman {State(bowman)}; "
			+ string.Join("; ", side.Concat(raiders).Select(c => State(c) + (c.downed ? " downed" : ""))));
	}

	[Fact]
	public void TheDebugCatapultIsRaisedByItsRaidersAndFires()
	{
		Start();
		// Stools put up complete here and there (Debug tab, Props, Place Blueprints: now Place Complete): the catapult aims
		// at what the kingdom has built where a stone lands on it (with nothing built, at the map's middle, which may be a
		// lake a stone sinks through).
		Press(Key.Backquote);
		Tool("Debug", "Props", "Place Blueprints");
		Press(Key.Escape);
		Press(Key.Backquote);
		DiplomacyPlay.Build("Furniture", "Stool", new[] { 2, 4, 6, 8 }.SelectMany(d => FreeGround(Ruler, d).Take(1)).ToArray());
		Press(Key.Backquote);
		Tool("Debug", "Props", "Place Complete");
		Press(Key.Escape);
		Press(Key.Backquote);
		Frames(2);
		CatapultPropActor catapult = null;
		var crew = DebugSpawnAt(new[] { 30, 27, 24, 21, 18, 33, 15, 36 }, () =>
		{
			Manager<PropManager>.Instance.VisitProps(p => catapult = p as CatapultPropActor ?? catapult, PropState.PlacedStartedOrCompleted);
			return catapult != null;
		}, "Hostile", "Catapult");
		Assert.All(crew, c => Assert.IsType<RaidQuest>(c.pawn.party.quest));
		Run(Key.F4, () => catapult.buildComplete || crew.All(c => c.downed || c.dead), 3000);
		Assert.True(catapult.buildComplete, "the crew fell before the catapult stood");
		var stones = (List<ProjectileActor>)typeof(ProjectileManager).GetField("actors", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
			.GetValue(Manager<ProjectileManager>.Instance);
		Run(Key.F4, () => stones.OfType<CatapultProjectileActor>().Any(s => s.owner == catapult) || crew.All(c => c.downed || c.dead), 3000);
		Assert.Contains(stones, s => s is CatapultProjectileActor && s.owner == catapult);
	}

	[Fact]
	public void F6TakesControlOfTheRulerAndF7OfAVisitingMageWhoseAbilityKeyCastsItsSpellUntilTheVisitEnds()
	{
		Start();
		var camera = Manager<CameraManager>.Instance;
		Press(Key.F6);
		Assert.Same(Ruler, camera.thirdPersonTarget);
		Press(Key.F6);
		Assert.Null(camera.thirdPersonTarget);

		// The Debug tab's Moments, Draw until the wandering mage comes (about one draw in twenty brings him); he lends a
		// hand once met.
		Press(Key.Backquote);
		for (int draws = 0; draws < 150 && Manager<KingdomManager>.Instance.localMage == null; draws++)
			Tool("Debug", "Moments", "Draw");
		Press(Key.Escape);
		Press(Key.Backquote);
		var mage = Manager<KingdomManager>.Instance.localMage.character;
		var visit = Manager<MomentManager>.Instance.MomentOfType<MagicianMoment>();
		// Met, the mage greets the ruler (a scene that holds time) and is welcomed.
		var conversations = Manager<ConversationManager>.Instance;
		Run(Key.F3, () => { StoryQuestTests.AnswerAsked(mage.pawn); return conversations.importantConversations.Any(c => c.pawn == mage.pawn); }, 3000);
		string greeting = StoryWorldTests.Choose(conversations.importantConversations.Single(c => c.pawn == mage.pawn), "Welcome the mage");
		Assert.Contains(" of " + Manager<KingdomManager>.Instance.localMageCollectivePlural + " is passing by", greeting);
		Assert.DoesNotContain("the The", greeting);
		Run(Key.F3, () => mage.controllableAlly && mage.CanControl(false), 3000);
		Press(Key.F2);
		Press(Key.F7);
		Assert.Same(mage, camera.thirdPersonTarget);
		var spell = mage.abilities.abilities.Single(a => a.activation is ActiveAbilityActivation);
		float mana = mage.stats.GetStatValue("Mana");
		Press(Key.Numpad1);
		Wait(() => spell.active, 100);
		Assert.True(mage.stats.GetStatValue("Mana") < mana);

		// Control given back (F7), the mage leaves half a day to a day and a half after the greeting, and the visit ends.
		Press(Key.F7);
		Assert.Null(camera.thirdPersonTarget);
		StoryWorldTests.ToggleLudicrous();
		int frames = 0;
		try { Run(Key.F4, () => { StoryQuestTests.AnswerAsked(); return visit.ended || ++frames == 11900; }, 12000); }
		finally { StoryWorldTests.ToggleLudicrous(); }
		Assert.True(visit.ended, $"the visit goes on: mage's party {mage.pawn.party?.place?.GetName()} leaving {mage.pawn.party?.leaving}");
	}

	[Fact]
	public void ADebugBreachOpensAndItsMonstersComeOutAndFight()
	{
		// Nothing throws meanwhile (a throw ends that frame's ticking of the managers after the one that threw).
		var exceptions = new List<string>();
		Application.LogCallback logged = (condition, stack, type) => { if (type == LogType.Exception) exceptions.Add(condition); };
		Application.logMessageReceived += logged;
		try { BreachWaves(); }
		finally { Application.logMessageReceived -= logged; }
		Assert.Empty(exceptions);
	}

	void BreachWaves()
	{
		var game = Start();
		// Six more of the household (the Debug tab's Spawn, Kingdom), to hold the breach: the imps finish whom they down.
		foreach (int ring in new[] { 3, 4, 5, 3, 4, 5 })
			DebugSpawn(ring, "Kingdom", "Human");
		var breaches = Manager<BreachManager>.Instance.breaches;
		DebugSpawnAt(new[] { 6, 7, 8 }, () => breaches.Count > 0, "Hostile", "Breach");
		var breach = breaches.Single();
		// The Debug tab stays on (`): a right click on the carbuncle with no one selected shows its debug functions.
		Press(Key.Backquote);
		Assert.Empty(Manager<SelectionManager>.Instance.selected);
		RightClick(breach, "Debug: Open");
		Press(Key.Backquote);
		Assert.True(breach.open);
		// The household enlisted by their portraits (G) while the first wave's imps are on their way.
		foreach (var fellow in game.canvas.GetComponentsInChildren<PortraitUIWindowContents>().Select(p => p.character).Where(c => c.faction == Ruler.faction).ToList())
		{
			SelectByPortrait(game, fellow);
			Press(Key.G);
		}
		var moment = Manager<MomentManager>.Instance.MomentOfType<EndlessMonsterMoment>();
		Wait(() => moment.participants.Count > 0);
		var wave = moment.participants.ToList();
		// The imps come out and go for the household, not only for who has hurt them.
		var monsters = new List<Character>();
		Run(Key.F3, () =>
		{
			monsters = Characters().Where(c => c.type.genus == CharacterType.Genus.Monster).ToList();
			return monsters.Any(m => m.commands.command is FightCommand fight && fight.target.actor is Character target && m.perception.GetAggro(target, false, false) == 0);
		}, 3000);
		Run(Key.F3, () => monsters.Any(m => m.downed || m.dead || m.stats.GetStatValue("Health") < m.stats.GetStatValue("MaxHealth"))
			|| Characters().Any(c => c.faction == Ruler.faction && c.stats.GetStatValue("Health") < c.stats.GetStatValue("MaxHealth")), 3000);
		// The wave is fought to its end, past the first who falls (what is asked meanwhile answered), and the breach's moment
		// goes on to its next wave.
		Run(Key.F3, () => { StoryQuestTests.AnswerAsked(); return moment.ended || moment.participants.Any(next => !wave.Contains(next)); }, 4000);
		Assert.False(moment.ended);
		Assert.All(wave, imp => Assert.True(imp.dead));
		// The next wave's imps and brute come onto the map (through their portals, or the breach itself), and are fought.
		var next = moment.participants.Except(wave).ToList();
		Assert.Contains(next, m => m.type.name == "Brute");
		Run(Key.F3, () => { StoryQuestTests.AnswerAsked(); return next.All(m => !m.offMap || m.dead) && next.Any(m => m.stats.GetStatValue("Health") < m.stats.GetStatValue("MaxHealth")); }, 3000);
		// The speed keys still take.
		Press(Key.F1);
		Assert.Equal(1, Manager<TimeManager>.Instance.currentSpeed);
	}

	[Fact]
	public void ADownedRaiderIsCapturedByTheRulerThroughTheRightClickPopupAndFreedAgain()
	{
		var game = Start();
		// The Debug tab's Characters, Toggle Debug; the raider spawned, the game paused (Space) before he walks off (into a
		// cave, on some maps) and a right click on him (no one selected): Debug: Downed.
		Press(Key.Backquote);
		Tool("Debug", "Characters", "Toggle Debug");
		Press(Key.Escape);
		Press(Key.Backquote);
		var raider = DebugSpawn(6, "Hostile", "Human").Single();
		if (Manager<TimeManager>.Instance.currentSpeed != 0)
			Press(Key.Space);
		Press(Key.Backquote);
		RightClick(raider, "Debug: Downed");
		Press(Key.Backquote);
		Assert.True(raider.downed);

		// The ruler selected, a right click on the downed raider offers Capture.
		SelectByPortrait(game, Ruler);
		RightClick(raider, "Capture");
		Run(Key.F3, () => raider.pawn.title.type == PawnTitleType.Prisoner, 3000);
		Assert.Same(Ruler.pawn.title.kingdom, raider.pawn.title.kingdom);


		// The ruler still selected, a right click on the prisoner offers Free, and he lets him go.
		Assert.Equal(new ActorBehavior[] { Ruler.behavior }, Manager<SelectionManager>.Instance.selected);
		RightClick(raider, "Free");
		Run(Key.F3, () => raider.pawn.title.type != PawnTitleType.Prisoner, 1500);
	}

	[Fact]
	public void TheRightClickPopupOnAFellowOffersItsEntriesAndEachIssuesItsCommand()
	{
		var game = Start();
		var fellow = Characters().Where(c => c != Ruler && c.faction == Ruler.faction && c.pawn != null)
			.OrderBy(c => (c.pos - Ruler.pos).sqrMagnitude).First(TryPointAt); // the nearest the camera shows
		SelectByPortrait(game, Ruler);
		string[] Entries() => ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIButtonBehavior>()
			.Where(b => !b.IsHidden() && b.GetText().EndsWith(" " + fellow.GetName())).Select(b => b.GetText()).ToArray();
		// A right click on a fellow near the ruler (his aggro asked whether they fight: it once asked back for ever); again
		// while the ruler in front of him takes it.
		void RightClickFellow()
		{
			for (int clicks = 0; clicks < 4 && Entries().Length == 0; clicks++)
			{
				PointAt(fellow);
				Click(1);
				GameScene.RunUntil(() => Entries().Length > 0, 15);
			}
			Assert.NotEmpty(Entries());
		}
		RightClickFellow();
		var entries = Entries();
		Assert.Contains("Go To " + fellow.GetName(), entries);
		foreach (string entry in entries)
		{
			Command before = Ruler.commands.command;
			RightClick(fellow, entry);
			// A capture may be done within the frame: the ruler stands beside him after their talk, and a won Melee roll takes him at once.
			bool captured = entry.StartsWith("Capture ") && fellow.pawn.title.type == PawnTitleType.Prisoner;
			Assert.True(Ruler.commands.command != null && Ruler.commands.command != before || captured, entry + " issued nothing");
			if (entry.StartsWith("Speak To "))
			{
				// The talk opens once the ruler reaches him; ended, the ruler is selected again for the next entry.
				Wait(() => Buttons("End Conversation").Length > 0, 1500);
				Buttons("End Conversation").Single().LeftClick();
				Frames();
				SelectByPortrait(game, Ruler);
			}
		}
	}
}
