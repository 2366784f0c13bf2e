using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using static Play;

/// <summary>The intro a new game plays without -skipintro: choosing the ruler in the diorama, founding and naming the kingdom.</summary>
[Collection("Game")]
public class StoryIntroTests
{
	readonly ITestOutputHelper output;
	public StoryIntroTests(ITestOutputHelper output) => this.output = output;

	[Fact]
	public void NewGameIntroChoosesTheRulerByAClickFoundsAndNamesTheKingdom()
	{
		var game = StartTests.Start(skipMenu: false);
		KingdomManager.SkipIntro = false;
		Wait(() => GameScene.FindClickable("New Game") != null, 2000);
		Click("New Game");
		var conversations = Manager<ConversationManager>.Instance;
		Wait(() => conversations.scriptableInstance?.step is ChooseRulerScriptableConversationStep, 3000);
		var diorama = (IntroDioramaBehavior)DioramaBooth.Instance.dioramaBeh;
		output.WriteLine("characters " + diorama.characters.Count);
		Frames(5);
		var chosen = diorama.characters[1];
		PointAt(chosen.behavior.transform.position + Vector3.up * 0.4f);
		Wait(() => diorama.popup != null, 300);
		var ruler = (Pawn)chosen.speaker;
		Click(0);
		Wait(() => Buttons("So be it").Length > 0, 300);
		var kingdoms = Manager<KingdomManager>.Instance;
		output.WriteLine("kingdom " + kingdoms.playerKingdom);
		string first = kingdoms.playerKingdom.GetName();
		Frames(10);
		var sc0 = conversations.scriptableInstance.scriptableScene;
		var listField = typeof(UIScriptableConversationScene).GetField("choiceList", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance);
		output.WriteLine("list before " + ((Component)listField.GetValue(sc0)).gameObject.activeSelf);
		Buttons("Another name")[0].LeftClick();
		output.WriteLine("list after " + ((Component)listField.GetValue(sc0)).gameObject.activeSelf);
		Frames(1);
		output.WriteLine("list after1 " + ((Component)listField.GetValue(sc0)).gameObject.activeSelf);
		var sc = conversations.scriptableInstance.scriptableScene;
		output.WriteLine("state " + typeof(UIScriptableConversationScene).GetField("state", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).GetValue(sc) + " layout " + sc.choiceLayout.gameObject.activeSelf);
		Frames(30);
		foreach (var b in (UIButtonBehavior[])typeof(UIScriptableConversationScene).GetField("choiceButtons", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).GetValue(sc))
		{
			output.WriteLine("button '" + b.GetText() + "' hidden " + b.IsHidden() + " active " + b.gameObject.activeInHierarchy);
			for (var t = b.transform; t != null; t = t.parent) output.WriteLine("  " + t.name + " " + t.gameObject.activeSelf);
		}
		output.WriteLine("state " + typeof(UIScriptableConversationScene).GetField("state", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).GetValue(sc) + " layout " + sc.choiceLayout.gameObject.activeSelf);
		output.WriteLine("step " + conversations.scriptableInstance?.step + " " + conversations.scriptableInstance?.step?.id + " buttons " + string.Join(",", game.canvas.GetComponentsInChildren<UIButtonBehavior>().Select(b => b.GetText() + (b.IsHidden() ? "(h)" : ""))));
		Wait(() => Buttons("So be it").Length > 0, 300);
		output.WriteLine("kingdom " + kingdoms.playerKingdom);
		Frames(10);
		Buttons("So be it")[0].LeftClick();
		Wait(() => !game.isIntro, 3000);
		output.WriteLine("state " + game.state + " " + Time.frameCount + " scenes " + Manager<UIManager>.Instance.sceneStack.Count);
		output.WriteLine("ruler " + kingdoms.playerKingdom.ruler + " chosen " + ruler + " members " + kingdoms.playerKingdom.members.Count);
	}
}
