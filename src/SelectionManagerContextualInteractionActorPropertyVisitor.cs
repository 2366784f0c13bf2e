/*
 * Turns an actor's shared command properties into contextual interactions on the shared
 * SelectionManager, bound to the actor held in target. It skips a command already registered for
 * the same actor, name and existing command. Every other property kind reaches an empty method, so
 * it adds nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Oct.Selection;

public class SelectionManagerContextualInteractionActorPropertyVisitor : IActorPropertyVisitor, IOctSaveIgnore
{
	/// <summary>
	/// Actor stored on every interaction this visitor adds and used in the duplicate test; set it
	/// before visiting, since its current value is what gets stored.
	/// </summary>
	public Actor target;

	public void VisitSharedCommandProperty(string name, CommandGetOrIssueDelegate getOrIssue, Command existing, bool available = true, CommandType commandType = null, int order = 0, bool includeIconToggle = false, string iconToggleHotkey = null)
	{
		// Nothing is added when the command is unavailable, or when both existing and getOrIssue
		// are null; commandType, order and the icon toggle arguments are never used here.
		if (available && (existing != null || getOrIssue != null))
		{
			bool dupe = false;
			// Scans all registered interactions, and only CommandContextualInteraction entries can
			// match, so visiting the same actor twice adds its command once.
			Manager<SelectionManager>.Instance.VisitContextualInteractions(delegate(ContextualInteraction interaction)
			{
				if (interaction is CommandContextualInteraction commandContextualInteraction && commandContextualInteraction.target == target && commandContextualInteraction.name == name && commandContextualInteraction.existing == existing)
				{
					dupe = true;
				}
			});
			if (!dupe)
			{
				Manager<SelectionManager>.Instance.AddContextualInteraction(new CommandContextualInteraction(target, name, getOrIssue, existing));
			}
		}
	}

	/// <summary>
	/// Each remaining visit method has an empty body, so these property kinds produce no
	/// interaction.
	/// </summary>
	public void VisitSingleTextProperty(string name, string value)
	{
	}

	public void VisitSingleSubjectProperty(string name, ISubject subject)
	{
	}

	public void VisitMultipleTextProperty(string name, string value)
	{
	}

	public void VisitSharedButtonProperty(string name, Action onPress, bool available = true)
	{
	}

	public void VisitSharedSliderProperty(string name, float value, Action<float> onChange, float min, float max, Func<float, bool, string> formatFunc = null, bool available = true)
	{
	}

	public void VisitSharedToggleProperty(string name, bool value, Action<bool> onToggle, bool available = true)
	{
	}

	public void VisitSingleIntProperty(string name, int value)
	{
	}

	public void VisitSummedIntProperty(string name, int value, bool approx)
	{
	}

	public void VisitSharedChoiceProperty(string name, string value, Action onClick, bool enabled = true, bool available = true)
	{
	}

	public void VisitSharedCycleProperty(string name, string value, Action onLeftClick, Action onRightClick, bool available = true)
	{
	}

	public void VisitSharedColorProperty(string name, Color value, List<Color> values, Action<Color> onChange, bool available = true)
	{
	}

	public void VisitSingleIconButtonProperty(string name, Texture icon, Action onPress, bool available = true)
	{
	}

	public void VisitSharedIconButtonProperty(string name, Texture icon, Action onPress, bool available = true)
	{
	}

	public void VisitSharedIconToggleProperty(string name, Texture icon, Action onPress, bool value = false, bool available = true, string hotkey = null)
	{
	}

	public void VisitCustomPropertiesWindow(string name, Action<UIWindowBehavior> add, Action<UIWindowBehavior> update)
	{
	}
}
