using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Play;
using static FarmingTests;

/// <summary>
/// A workbench's order rules other than Quantity, played as a user does: the task added from the bench's window, its rule
/// switched there, the characters bringing the wood and making the bowls themselves.
/// </summary>
[Collection("Game")]
public class FarmingWorkbenchRulesTests : IClassFixture<FastWorld>
{
	readonly FastWorld world;

	public FarmingWorkbenchRulesTests(FastWorld world) => this.world = world;

	static Character Ruler => Manager<KingdomManager>.Instance.playerKingdom.ruler.character;

	/// <summary>The frames (of 1/6 s) all let pass as FarmingOrdersTests.WaitAnswering does, watch called on each.</summary>
	static void Pass(int frames, Action watch) =>
		Assert.Throws<Xunit.Sdk.TrueException>(() => FarmingOrdersTests.WaitAnswering(() => { watch(); return false; }, frames, 1f / 6f)); // (it times out)

	/// <summary>Free ground tiles (Play.FreeGround) three or more tiles from the ruler that no test took; each is marked taken.</summary>
	IEnumerable<TilePos> FreeTiles() => Enumerable.Range(3, 10).SelectMany(r => FreeGround(Ruler, r)).Where(t => world.taken.Add(t));

	/// <summary>
	/// A workbench placed from the Build tab's Workshops with its wood dropped beside it and built by the characters, then
	/// selected, a Wooden Bowl task added (Add Task) and its rule switched from Quantity to the one named (its button,
	/// then the popup's option); the task's details stay open.
	/// </summary>
	CraftItemCommand BowlTask(string rule)
	{
		var job = Task("Wooden Bowl");
		ManagerBehavior.Instance.canvas.GetComponentInChildren<UIWorkbenchJobRuleWindowContents>().ruleButton.LeftClick();
		Frames();
		Buttons(rule).Last().LeftClick();
		Frames();
		return job;
	}

	/// <summary>A workbench built (see BowlTask), selected, and the recipe named queued from its window: Add Task, the recipe.</summary>
	CraftItemCommand Task(string recipe)
	{
		var tiles = FreeTiles().Take(2).ToArray();
		Spawn("Wood", 2, tiles[1]);
		Tool("Build", "Workshops", "Workbench");
		PointAt(tiles[0]);
		Frames(2);
		Click(0);
		Manager<ToolsManager>.Instance.DeactivateAll();
		var bench = (WorkbenchPropActor)PropAt(tiles[0], "Workbench");
		FarmingOrdersTests.WaitAnswering(() => bench.buildComplete, 3000);
		FarmingOrdersTests.Select(bench);
		Frames(2); // its window
		Buttons("Add Task").First().LeftClick();
		Frames();
		Buttons(recipe).First().LeftClick(); // queued, its details shown
		Frames();
		return (CraftItemCommand)bench.commands.Single();
	}

	/// <summary>The task removed from its workbench: the bench selected, the task's icon in its queue clicked (its details), Remove.</summary>
	static void RemoveTask(CraftItemCommand job)
	{
		FarmingOrdersTests.Select(job.workbench);
		Frames(2);
		ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIItemIconBehavior>().First(i => i.obj == job).LeftClick(); // its details
		Frames();
		Buttons("Remove").Last().LeftClick();
		Frames();
		Assert.True(job.destroyed);
		Deselect();
	}

	/// <summary>Whether it is a whole bowl of the player's.</summary>
	static bool IsOurs(Item i) => i.type.definition.GetName() == "Wooden Bowl" && !i.partial && i.belonging?.owner == Manager<FactionManager>.Instance.playerFaction.belongings;

	/// <summary>Whether it is a whole Travel Meals stack of the player's (wanderers' wares are not).</summary>
	static bool IsOurMeal(Item i) => i.type.definition.GetName() == "Travel Meals" && !i.partial && i.belonging?.owner == Manager<FactionManager>.Instance.playerFaction.belongings;

	/// <summary>The player's own bowls, lying or carried (a wanderer's wares come and go with him).</summary>
	static int Bowls() => Manager<ItemManager>.Instance.items.Where(IsOurs).Sum(Count);

	/// <summary>The player's bowls by stacks, lying or carried by whom.</summary>
	static string BowlsShown() => string.Join(", ", Manager<ItemManager>.Instance.items.Where(IsOurs).Select(i => Count(i) + (i.inActor != null ? " lying" : " carried by " + i.inInventory?.actor?.GetName())));

	[Fact]
	public void ATravelMealsTaskAtAWorkbenchIsCookedFromBerries()
	{
		var job = Assert.IsType<CookItemCommand>(Task("Travel Meals"));
		var commands = Manager<CommandManager>.Instance;
		Assert.Equal("Cooking", commands.GetJob(commands.GetCommandType(job))?.name); // the job that takes it
		Buttons("Close").Last().LeftClick();
		Deselect();
		Spawn("Octoberberries", 3, FreeTiles().First()); // (more than it needs: some may be eaten)
		string cook = null;
		FarmingOrdersTests.WaitAnswering(() =>
		{
			if (job.executor?.command == job)
				cook = job.executor.character.GetName(); // a character cooking
			return job.workbench.item?.item is Item meal && IsOurMeal(meal); // a whole meal of the player's on the bench
		}, 6000, 1f / 6f);
		Assert.NotNull(cook);
	}

	[Fact]
	public void AWorkbenchTaskSetToMaintainKeepsItsCountOfBowls()
	{
		var job = BowlTask("Maintain");
		var maintain = Assert.IsType<MaintainProductionRule>(job.rule);
		int goal = Bowls() + 2;
		var rule = ManagerBehavior.Instance.canvas.GetComponentInChildren<UIMaintainWorkbenchJobRuleWindowContents>();
		while (maintain.minimum < goal)
		{
			rule.GetComponentsInChildren<UIIconButtonBehavior>()[1].LeftClick(); // the minimum's plus
			Frames();
		}
		Buttons("Close").Last().LeftClick();
		Deselect();
		// Production stops, the rule's count (bowls lying, at intervals) at the minimum: every worker told it is satisfied.
		bool stopped() => job.blockedRecords.Count > 0 && job.blockedRecords.Values.All(r => r.code == ProductionCommand.PRODUCTION_COMMAND_BLOCKED_PRODUCTION_SATISFIED)
			&& Manager<PropManager>.Instance.ProductionInProgress(job) == 0;
		try
		{
			Spawn("Wood", 3, FreeTiles().First()); // one more than it needs
			FarmingOrdersTests.WaitAnswering(() => Bowls() >= goal && stopped(), 6000, 1f / 6f);
			// No more made while it is kept: the rule keeps the count at or above its minimum, so one more may be made only
			// when a recount comes while a bowl is being carried (those are not counted).
			int made = Bowls(), carried = 0;
			Pass(600, () => carried = Math.Max(carried, Manager<ItemManager>.Instance.items.Where(i => IsOurs(i) && i.inActor == null).Sum(Count)));
			Assert.True(Bowls() >= made && Bowls() <= made + carried, Bowls() + " bowls, " + made + " when it stopped: " + BowlsShown());
			// Bowls used up (a stack of them gone) are made again, their wood dropped.
			var used = Manager<ItemManager>.Instance.items.Where(i => IsOurs(i) && i.inActor != null).OrderBy(Count).First();
			int gone = Count(used);
			used.Destroy();
			Spawn("Wood", gone, FreeTiles().First());
			FarmingOrdersTests.WaitAnswering(() => Bowls() >= goal, 6000, 1f / 6f);
			Assert.False(job.destroyed); // the task stays, to make more should the count fall
		}
		finally
		{
			RemoveTask(job); // (else it would take the wood the other tests drop)
		}
	}

	[Fact]
	public void AWorkbenchTaskSetToInfiniteGoesOnMakingBowlsUntilRemoved()
	{
		var job = BowlTask("Infinite");
		Assert.IsType<InfiniteProductionRule>(job.rule);
		Buttons("Close").Last().LeftClick();
		Deselect();
		int bowls = Bowls();
		Spawn("Wood", 5, FreeTiles().First());
		try
		{
			FarmingOrdersTests.WaitAnswering(() => Bowls() >= bowls + 3, 6000, 1f / 6f); // one after another, past any quantity set
			Assert.False(job.destroyed);
		}
		finally
		{
			RemoveTask(job); // (else it goes on taking the wood the other tests drop)
		}
	}
}
