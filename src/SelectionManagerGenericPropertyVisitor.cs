/*
 * Forwards every visited actor property to the matching AddSelected method on the shared
 * SelectionManager, passing the arguments through in the same order. Unlike the contextual
 * visitor, it filters nothing and keeps no actor, so each property reaches the manager as
 * received. Each visit results in exactly one manager call, so calls reach the manager in the
 * order the caller visits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SelectionManagerGenericPropertyVisitor : IActorPropertyVisitor, IOctSaveIgnore
{
	/// <summary>
	/// All eight arguments pass through, including unavailable commands and null delegates, which
	/// the contextual visitor would drop.
	/// </summary>
	public void VisitSharedCommandProperty(string name, CommandGetOrIssueDelegate getOrIssue, Command existing, bool available = true, CommandType commandType = null, int order = 0, bool includeIconToggle = false, string iconToggleHotkey = null)
	{
		Manager<SelectionManager>.Instance.AddSelectedSharedCommandProperty(name, getOrIssue, existing, available, commandType, order, includeIconToggle, iconToggleHotkey);
	}

	public void VisitSingleTextProperty(string name, string value)
	{
		Manager<SelectionManager>.Instance.AddSelectedSingleTextProperty(name, value);
	}

	public void VisitSingleSubjectProperty(string name, ISubject subject)
	{
		Manager<SelectionManager>.Instance.AddSelectedSingleSubjectProperty(name, subject);
	}

	/// <summary>
	/// Multiple text goes to its own AddSelectedMultipleTextProperty rather than the single-text
	/// one, so the manager receives the two kinds separately.
	/// </summary>
	public void VisitMultipleTextProperty(string name, string value)
	{
		Manager<SelectionManager>.Instance.AddSelectedMultipleTextProperty(name, value);
	}

	public void VisitSharedButtonProperty(string name, Action onPress, bool available = true)
	{
		Manager<SelectionManager>.Instance.AddSelectedSharedButtonProperty(name, onPress, available);
	}

	public void VisitSharedSliderProperty(string name, float value, Action<float> onChange, float min, float max, Func<float, bool, string> formatFunc = null, bool available = true)
	{
		Manager<SelectionManager>.Instance.AddSelectedSharedSliderProperty(name, value, onChange, min, max, formatFunc, available);
	}

	public void VisitSharedToggleProperty(string name, bool value, Action<bool> onToggle, bool available = true)
	{
		Manager<SelectionManager>.Instance.AddSelectedSharedToggleProperty(name, value, onToggle, available);
	}

	public void VisitSingleIntProperty(string name, int value)
	{
		Manager<SelectionManager>.Instance.AddSelectedSingleIntProperty(name, value);
	}

	/// <summary>
	/// value and approx reach the manager unchanged, and this visitor does no summing itself.
	/// </summary>
	public void VisitSummedIntProperty(string name, int value, bool approx)
	{
		Manager<SelectionManager>.Instance.AddSelectedSummedIntProperty(name, value, approx);
	}

	public void VisitSharedChoiceProperty(string name, string value, Action onClick, bool enabled = true, bool available = true)
	{
		Manager<SelectionManager>.Instance.AddSelectedSharedChoiceProperty(name, value, onClick, enabled, available);
	}

	public void VisitSharedCycleProperty(string name, string value, Action onLeftClick, Action onRightClick, bool available = true)
	{
		Manager<SelectionManager>.Instance.AddSelectedSharedCycleProperty(name, value, onLeftClick, onRightClick, available);
	}

	public void VisitSharedColorProperty(string name, Color value, List<Color> values, Action<Color> onChange, bool available = true)
	{
		// This call and the two icon button calls below append a constant 0 as a final argument
		// that the visitor's own parameters do not supply.
		Manager<SelectionManager>.Instance.AddSelectedSharedColorProperty(name, value, values, onChange, available, 0);
	}

	public void VisitSingleIconButtonProperty(string name, Texture icon, Action onPress, bool available = true)
	{
		Manager<SelectionManager>.Instance.AddSelectedSingleIconButtonProperty(name, icon, onPress, available, 0);
	}

	public void VisitSharedIconButtonProperty(string name, Texture icon, Action onPress, bool available = true)
	{
		Manager<SelectionManager>.Instance.AddSelectedSharedIconButtonProperty(name, icon, onPress, available, 0);
	}

	public void VisitSharedIconToggleProperty(string name, Texture icon, Action onPress, bool value = false, bool available = true, string hotkey = null)
	{
		// Unlike the other icon calls, this one adds no trailing 0 and forwards the hotkey
		// instead.
		Manager<SelectionManager>.Instance.AddSelectedSharedIconToggleProperty(name, icon, onPress, value, available, hotkey);
	}

	/// <summary>
	/// Goes to AddCustomSelectedProperty, the one manager method whose name breaks the AddSelected
	/// pattern; the add and update callbacks pass through unchanged.
	/// </summary>
	public void VisitCustomPropertiesWindow(string name, Action<UIWindowBehavior> add, Action<UIWindowBehavior> update)
	{
		Manager<SelectionManager>.Instance.AddCustomSelectedProperty(name, add, update);
	}
}
