/*
 * Callback interface through which an actor's properties are reported one at a time, with one
 * Visit method per kind: int, text, subject, command, button, slider, toggle, choice, cycle,
 * colour, icon button, icon toggle and custom window. The Single, Multiple, Summed and Shared
 * prefixes split the calls into groups, and most interactive ones take an available flag
 * defaulting to true plus Action callbacks passed along with the value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public interface IActorPropertyVisitor
{
	void VisitSingleIntProperty(string name, int value);

	void VisitSingleTextProperty(string name, string value);

	void VisitSingleSubjectProperty(string name, ISubject subject);

	void VisitMultipleTextProperty(string name, string value);

	/// <summary>
	/// approx defaults to false, so callers that omit it report the sum without that flag.
	/// </summary>
	void VisitSummedIntProperty(string name, int value, bool approx = false);

	/// <summary>
	/// Receives both a getter that returns or issues a Command and an existing Command;
	/// commandType, order, icon toggle and hotkey are optional, defaulting to null, 0, false and
	/// null.
	/// </summary>
	void VisitSharedCommandProperty(string name, CommandGetOrIssueDelegate getOrIssue, Command existing, bool available = true, CommandType commandType = null, int order = 0, bool includeIconToggle = false, string iconToggleHotkey = null);

	void VisitSharedButtonProperty(string name, Action onPress, bool available = true);

	/// <summary>
	/// min and max travel with the value; formatFunc defaults to null and maps a float and a bool
	/// to a string.
	/// </summary>
	void VisitSharedSliderProperty(string name, float value, Action<float> onChange, float min, float max, Func<float, bool, string> formatFunc = null, bool available = true);

	void VisitSharedToggleProperty(string name, bool value, Action<bool> onToggle = null, bool available = true);

	void VisitSharedChoiceProperty(string name, string value, Action onClick, bool enabled = true, bool available = true);

	void VisitSharedCycleProperty(string name, string value, Action onLeftClick, Action onRightClick, bool available = true);

	void VisitSharedColorProperty(string name, Color value, List<Color> values, Action<Color> onChange, bool available = true);

	void VisitSingleIconButtonProperty(string name, Texture icon, Action onPress, bool available = true);

	void VisitSharedIconButtonProperty(string name, Texture icon, Action onPress, bool available = true);

	void VisitSharedIconToggleProperty(string name, Texture icon, Action onPress, bool value = false, bool available = true, string hotkey = null);

	/// <summary>
	/// Takes two UIWindowBehavior callbacks, add and update, in place of a value.
	/// </summary>
	void VisitCustomPropertiesWindow(string name, Action<UIWindowBehavior> add, Action<UIWindowBehavior> update);
}
