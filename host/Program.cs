// The start: a short console program that does Unity's part for this game.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// dotnet run --project host -- [--frames N] [--data DIR] [--click "Menu Entry"]... [-skipmenu] [-skipintro]
/// builds the scene and runs frames until Application.Quit() or N frames; --data sets persistentDataPath, --click
/// presses a menu entry once it takes clicks. The game reads -skipmenu and -skipintro itself.
/// </summary>
public static class Program
{
	public static int Main(string[] args)
	{
		int frames = int.MaxValue;
		string data = null;
		var clicks = new Queue<string>();
		for (int i = 0; i < args.Length - 1; i++)
		{
			if (args[i] == "--frames") frames = int.Parse(args[++i]);
			else if (args[i] == "--data") data = args[++i];
			else if (args[i] == "--click") clicks.Enqueue(args[++i]);
		}

		var mb = GameScene.Build(data);
		var state = mb.state;
		string shown = "";
		Console.WriteLine("[host] frame 0: " + state + ", " + mb.managers.Count + " managers");
		int run = GameScene.RunUntil(() =>
		{
			if (mb.state != state) Console.WriteLine("[host] frame " + Time.frameCount + ": " + (state = mb.state));
			string now = string.Join(", ", GameScene.Clickables().Select(l => l.GetText()).Where(t => t != ""));
			if (now != shown) Console.WriteLine("[host] frame " + Time.frameCount + ": clickable: " + (shown = now));
			if (clicks.Count > 0 && GameScene.FindClickable(clicks.Peek()) is UIClickableLabelBehavior entry)
			{
				Console.WriteLine("[host] frame " + Time.frameCount + ": click " + clicks.Dequeue());
				entry.LeftClick();
			}
			return Application.isQuitRequested;
		}, frames);
		Console.WriteLine("[host] stopped after " + run + " frames in state " + mb.state + (Application.isQuitRequested ? " (quit)" : ""));
		var kingdoms = Manager<KingdomManager>.Instance;
		if (kingdoms?.playerKingdom != null)
			Console.WriteLine("[host] player kingdom " + kingdoms.playerKingdom.GetName() + " of " + kingdoms.playerKingdom.members.Count + " members ruled by " + kingdoms.playerKingdom.ruler.GetName()
				+ "; " + kingdoms.kingdoms.Count + " kingdoms, " + kingdoms.places.Count + " places, " + Manager<PathingManager>.Instance.lastReachableCount + " reachable tiles");
		return 0;
	}
}
