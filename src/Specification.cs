/*
 * Base class for rules that match an actor's belongings. Evaluate takes a list of unused belonging
 * facets by ref and may remove the facets it uses or replace the list. The lists come from a
 * static pool that all specifications share: AllocWorkspace takes one and ReleaseWorkspace clears
 * it and returns it. A list must not be used after it has been released.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UIElements;

public abstract class Specification : OctDatGlobal
{
  public string name;
  /// <summary>
  /// Once calculatedValue is set, the cached minValue and maxValue are never recomputed.
  /// </summary>
  protected bool calculatedValue;
  protected int minValue;
  protected int maxValue;

  /// <summary>
  /// The pool is static and is not locked, so every specification across the game draws from this
  /// one list.
  /// </summary>
  static List<List<BelongingFacet>> workspaces = new List<List<BelongingFacet>>();

  public Specification(OctDatGlobalInitializer initializer) : base(initializer)
  {

  }

  public static List<BelongingFacet> AllocWorkspace()
  {
    List<BelongingFacet> workspace = null;
    if (workspaces.Count > 0)
    {
      // Takes from the front of the pool. A new list is created only when the pool is empty.
      workspace = workspaces[0];
      workspaces.RemoveAt(0);
    }
    else
    {
      workspace = new List<BelongingFacet>();
    }
    return workspace;
  }

  public static void ReleaseWorkspace(List<BelongingFacet> workspace)
  {
    // Cleared on release, so the next caller always receives an empty list.
    workspace.Clear();
    workspaces.Add(workspace);
  }

  protected UILabelBehavior AddVisualization(UIElementBehavior parent, int depth, string description)
  {
    // Indents five spaces per nesting level. Example: depth 2 gives 10 leading spaces.
    var visual = UIManager.Instance.AddLabel(parent, new String(' ', depth * 5) + description);
    visual.SizeWidthToContent();
    return (UILabelBehavior)visual;
  }

  public abstract void GetValueRange(out int min, out int max);

  public virtual int GetMinValue()
  {
    return 0;
  }

  /// <summary>
  /// The default accepts everything and consumes nothing.
  /// </summary>
  public virtual bool Evaluate(Actor actor, ref List<BelongingFacet> remaining, int depth, UIElementBehavior visualizationParent)
  {
    return true;
  }
}
