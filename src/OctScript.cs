/*
 * Runs a data-defined script: Score multiplies its conditions' scores and Execute runs its
 * non-null operations in order. Score returns 0 at the first condition that brings the product to
 * zero or below; e.g. conditions scoring 0.5 and 0.8 give 0.4.
 */
using System.Collections.Generic;
using UnityEngine;

public class OctScript : OctDatGlobal
{
  public List<OctScriptCondition> conditions = new List<OctScriptCondition>();
  public List<OctScriptOperation> operations = new List<OctScriptOperation>();

  public OctScript(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  public float Score(OctScriptContext context)
  {
    float score = 1;

    foreach (var condition in this.conditions)
    {
      score *= condition.Score(context);

      if (score <= 0)
      {
        MaybeTrace("Condition Failed", condition);

        return 0;
      }
    }

    return score;
  }

  public void Execute(OctScriptContext context)
  {
    foreach (var operation in this.operations)
    {
      if (operation != null)
      {
        operation.Execute(context);
      }
    }
  }

  public static bool trace;
  public bool debug;

  public static void SetTrace(bool newTrace)
  {
    trace = newTrace;
  }

  /// <summary>
  /// Logs only when both ManagerBehavior.IncludeDebug and the static trace flag are set.
  /// </summary>
  public static void MaybeTrace(string message, OctDatGlobal global)
  {
    if (ManagerBehavior.IncludeDebug && trace)
    {
      Debug.LogError("Script: " + message + " at " + global.octDatObj.context.path + " : " + global.octDatObj.context.line);
    }
  }
}
